/*
 * Runs one server for every test class in the "server" collection and gives the tests a raw
 * protocol client. ServerFixture writes a sossvr.prp into a fresh temp folder, starts the service
 * through its non-public OnStart and then sets the licence count. Tests call NewDatabase and
 * Login, then drive the returned SosClient with Send, Read and the request helpers. Each request
 * is a numbered message with name/value headers, followed by a body when a Content-Length header
 * announces one, and each answer is read back into a Reply. TestPaths supplies temp folders, free
 * ports and child processes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using ClassicService;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Starts the server once, as ClassicService.OnStart does for the argument "1", in a folder of
	/// its own that holds the sossvr.prp it reads. Licences are never shipped, so the fixture sets
	/// the licence count itself.
	/// </summary>
	public class ServerFixture : IDisposable
	{
		/// <summary>
		/// Field initializers run before the constructor body, so Dir and Port are set by the time
		/// the prp file is written.
		/// </summary>
		public readonly string Dir = TestPaths.NewFolder();
		public readonly int Port = TestPaths.FreePort();
		public readonly string DeployDir;
		/// <summary>
		/// Typed as object because OnStart and OnStop are reached only by reflection, through Call.
		/// </summary>
		private readonly object _service = new global::ClassicService.ClassicService();

		public ServerFixture()
		{
			DeployDir = Path.Combine(Dir, "deploy");
			File.WriteAllLines(Path.Combine(Dir, "sossvr.prp"), new string[] {
				"server.unsecureport=" + Port,
				"server.databases=srcsafe.ini",
				"server.tempfolder=temp",
				"server.logtype=2",
				"server.excludedextensions=exe, dll",
				"server.webprojects=$/web=" + DeployDir });
			// Set before OnStart because the prp file is written into Dir by name and not handed
			// to the service.
			Environment.CurrentDirectory = Dir;
			Call(_service, "OnStart", new object[] { new string[] { "1" } });
			// Runs after OnStart, so the count is in place before any test logs in.
			SetLicenses(100);
		}

		public static void SetLicenses(int count)
		{
			// If the private static field is renamed, GetField returns null and SetValue throws
			// NullReferenceException.
			typeof(Server).GetField("_nLicenses", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, count);
		}

		private static void Call(object target, string method, object[] args)
		{
			// Finds a non-public instance method by name only; an exception thrown inside it
			// arrives wrapped in a TargetInvocationException.
			target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
		}

		/// <summary>
		/// A srcsafe.ini of its own, so each test opens a database of its own.
		/// </summary>
		public string NewDatabase()
		{
			// A GUID in the name keeps databases from colliding inside the one shared Dir.
			string ini = Path.Combine(Dir, Guid.NewGuid().ToString("N") + ".ini");
			// Each user's password equals the user name, which Login relies on when it sends the
			// user as the password.
			File.WriteAllLines(ini, new string[] { "[Users]", "admin = admin", "bob = bob" });
			return ini;
		}

		public SosClient Login(string database, string user = "admin")
		{
			SosClient client = new SosClient(Port);
			// The server sends 200 before the client says anything; the login request must then be
			// answered with 300.
			Assert.Equal(200, client.Read().Number);
			Reply reply = client.Request(100, "Database", database, "Username", user, "Password", user, "Protocol-Version", "2.0");
			Assert.Equal(300, reply.Number);
			return client;
		}

		public void Dispose()
		{
			Call(_service, "OnStop", new object[0]);
		}
	}

	/// <summary>
	/// xUnit shares one ServerFixture across every class marked [Collection("server")] and runs the
	/// tests of that collection one at a time rather than in parallel.
	/// </summary>
	[CollectionDefinition("server")]
	public class ServerCollection : ICollectionFixture<ServerFixture>
	{
	}

	public class Reply
	{
		public int Number;
		public ProtocolMessage Message;
		public byte[] Body;

		public string this[string header]
		{
			get { return Message.GetHeaderValue(header); }
		}

		public string Text
		{
			get { return ServerUtil.BlocksToString(Body); }
		}

		/// <summary>
		/// The body's lines; the server ends them with Environment.NewLine.
		/// </summary>
		public string[] Lines
		{
			// CRLF is folded to LF first so the split works with either line end; a body that ends
			// in a line end yields a final empty element.
			get { return Text.Replace("\r\n", "\n").Split('\n'); }
		}
	}

	/// <summary>
	/// The client side of the protocol, through the project's own ProtocolMessage and MessageBody.
	/// </summary>
	public class SosClient : IDisposable
	{
		public readonly Socket Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
		/// <summary>
		/// Counts per client, so the first message a client sends carries Message-ID 1.
		/// </summary>
		private int _messageId;

		public SosClient(int port)
		{
			Socket.ReceiveTimeout = 20000;
			Socket.Connect(IPAddress.Loopback, port);
		}

		public Reply Read()
		{
			ProtocolMessage message = ProtocolMessage.ParseStream(Socket, null);
			if (message == null)
				return null;
			Reply reply = new Reply();
			reply.Number = message.Number;
			reply.Message = message;
			string length = message.GetHeaderValue("Content-Length");
			// With no Content-Length, or a value of 0, no body bytes follow and Body is an empty
			// array; a non-numeric value makes long.Parse throw.
			reply.Body = length != null && long.Parse(length) > 0 ? MessageBody.Receive(Socket, long.Parse(length), null) : new byte[0];
			return reply;
		}

		/// <summary>
		/// Sends a message with the headers given as name, value pairs, and the body if any.
		/// </summary>
		public void Send(int number, byte[] body, params string[] headers)
		{
			ProtocolMessage message = new ProtocolMessage(null);
			message.Number = number;
			message.AddHeader(new ProtocolHeader("Message-ID", (++_messageId).ToString()));
			// Headers must come in name, value pairs; an odd count makes headers[i + 1] run past
			// the end.
			for (int i = 0; i < headers.Length; i += 2)
				message.AddHeader(new ProtocolHeader(headers[i], headers[i + 1]));
			// A non-null empty body still sends Content-Length 0 but no body bytes, while Request
			// passes null and so sends no such header.
			if (body != null)
				message.AddHeader(new ProtocolHeader("Content-Length", body.Length.ToString()));
			message.Send(Socket);
			if (body != null && body.Length > 0)
				MessageBody.Send(Socket, null, body);
		}

		public Reply Request(int number, params string[] headers)
		{
			Send(number, null, headers);
			return Read();
		}

		public Reply Upload(int number, string text, params string[] headers)
		{
			Send(number, Encoding.ASCII.GetBytes(text), headers);
			return Read();
		}

		public void CreateProject(string project)
		{
			Assert.Equal(300, Request(103, "Project", project).Number);
		}

		public void AddFile(string project, string file, string text)
		{
			Assert.Equal(303, Upload(104, text, "Project", project, "File", file).Number);
		}

		public void Checkin(string project, string file, string text)
		{
			Assert.Equal(304, Request(106, "Project", project, "File", file).Number);
			// The file must first be answered with 304 before the new text is uploaded, and that
			// upload must get 301.
			Assert.Equal(301, Upload(110, text, "Project", project, "File", file).Number);
		}

		public string GetFile(string project, string file)
		{
			Reply reply = Request(105, "Project", project, "File", file);
			Assert.Equal(203, reply.Number);
			return reply.Text;
		}

		public void Dispose()
		{
			Socket.Close();
		}
	}

	public static class TestPaths
	{
		public static string NewFolder()
		{
			string dir = Path.Combine(Path.GetTempPath(), "sos-tests", Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		public static int FreePort()
		{
			// Port 0 lets the system pick a free port; the listener is stopped at once so the
			// server can bind that port.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		/// <summary>
		/// The built program named, beside this test assembly.
		/// </summary>
		public static string Program(string name)
		{
			return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
		}

		public static Process StartMono(string workingDir, Dictionary<string, string> env, params string[] args)
		{
			// Each argument is wrapped in double quotes, so a path with spaces stays one argument.
			ProcessStartInfo info = new ProcessStartInfo("mono", String.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")));
			info.WorkingDirectory = workingDir;
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			// Both outputs are redirected, so the caller has to read them.
			info.RedirectStandardError = true;
			// The given variables are added to the ones inherited from the test process, or
			// override them.
			if (env != null)
			{
				foreach (KeyValuePair<string, string> pair in env)
					info.EnvironmentVariables[pair.Key] = pair.Value;
			}
			return Process.Start(info);
		}
	}
}
