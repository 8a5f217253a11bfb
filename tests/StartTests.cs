/*
 * Tests the programs around the server and a few of its parts. DotNetVersionTests runs the
 * config-choosing tool under Mono with a registry folder of its own. ServerStartTests starts
 * SosService.exe from a settings file it writes and then talks to it, and DigestTests checks the
 * server's internal md5 class against the framework's MD5 through reflection. LoginTests uses the
 * shared server fixture to check the greeting and the login replies. Each process test works in a
 * new folder of its own.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using ClassicService;
using Xunit;

namespace Tests
{
	public class DotNetVersionTests
	{
		/// <summary>
		/// A path under the private registry folder; Run makes the key exist simply by creating
		/// this directory.
		/// </summary>
		private const string Key = "LocalMachine/software/microsoft/net framework setup/ndp/v2.0.50727";

		/// <summary>
		/// Runs the tool on folder "svc" with both config files present, under the names it builds
		/// ("svc\..." is one file name here), and Mono's registry in a folder of the test's own.
		/// </summary>
		private static string Run(bool withKey, out string dir, params string[] args)
		{
			dir = TestPaths.NewFolder();
			File.WriteAllText(Path.Combine(dir, "svc\\SosService.exe.config.1"), "one");
			File.WriteAllText(Path.Combine(dir, "svc\\SosService.exe.config.2"), "two");
			string registry = Path.Combine(dir, "registry");
			Directory.CreateDirectory(withKey ? Path.Combine(registry, Key) : registry);
			// MONO_REGISTRY_PATH makes the tool's registry reads use this folder.
			Dictionary<string, string> env = new Dictionary<string, string> { { "MONO_REGISTRY_PATH", registry } };
			string[] all = new string[args.Length + 1];
			all[0] = TestPaths.Program("DotNetVersion.exe");
			args.CopyTo(all, 1);
			Process p = TestPaths.StartMono(dir, env, all);
			Assert.True(p.WaitForExit(30000));
			// The tool reports its outcome only in DotNetVersion.log in the working folder, read
			// after it exits.
			return File.ReadAllText(Path.Combine(dir, "DotNetVersion.log"));
		}

		[Fact]
		public void WithoutTheKeyItCopiesTheFirstConfig()
		{
			string dir;
			string log = Run(false, out dir, "svc");
			Assert.Contains("Framework 1.1 assumed", log);
			Assert.Equal("one", File.ReadAllText(Path.Combine(dir, "svc\\SosService.exe.config")));
		}

		[Fact]
		public void WithTheKeyItCopiesTheSecondConfig()
		{
			string dir;
			string log = Run(true, out dir, "svc");
			Assert.Contains("Framework 2.0 detected", log);
			Assert.Equal("two", File.ReadAllText(Path.Combine(dir, "svc\\SosService.exe.config")));
		}

		[Fact]
		public void WithoutAnArgumentItLogsAndCopiesNothing()
		{
			string dir;
			string log = Run(true, out dir);
			Assert.Contains("Invalid argument... cannot proceed", log);
			Assert.False(File.Exists(Path.Combine(dir, "svc\\SosService.exe.config")));
		}
	}

	public class ServerStartTests
	{
		private static Process Start(string dir, params string[] settings)
		{
			// The settings are written into the folder that becomes the process's working folder,
			// before the process starts.
			WriteSettings(dir, settings);
			return TestPaths.StartMono(dir, null, TestPaths.Program("SosService.exe"), "1");
		}

		private static void WriteSettings(string dir, params string[] settings)
		{
			File.WriteAllLines(Path.Combine(dir, "sossvr.prp"), settings);
			// A one-user database file (admin, password admin), the one named by server.databases.
			File.WriteAllLines(Path.Combine(dir, "srcsafe.ini"), new string[] { "[Users]", "admin = admin" });
		}

		/// <summary>
		/// Connects once the server listens, trying for 20 seconds.
		/// </summary>
		private static SosClient Connect(int port)
		{
			// Up to 101 tries 200 ms apart, about 20 seconds in all, after which the last
			// exception is rethrown.
			for (int i = 0; ; i++)
			{
				try { return new SosClient(port); }
				catch (Exception) { if (i == 100) throw; Thread.Sleep(200); }
			}
		}

		private static string ReadLog(string dir)
		{
			// FileShare.ReadWrite lets the log be read while the running server still holds it
			// open for writing.
			using (StreamReader reader = new StreamReader(new FileStream(Path.Combine(dir, "log.txt"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
				return reader.ReadToEnd();
		}

		/// <summary>
		/// Neither a refused serial number nor a user registered by hand gives a licence.
		/// </summary>
		[Theory]
		[InlineData("server.serialnumbers=000000010010000000000000deadbeef", "Refused serial number: 000000010010000000000000deadbeef")]
		[InlineData("server.user1=admin", "listen for connections")]
		public void StartListensAndLogsAndRefusesALoginWithoutALicence(string setting, string logged)
		{
			string dir = TestPaths.NewFolder();
			int port = TestPaths.FreePort();
			Process p = Start(dir, "server.unsecureport=" + port, "server.databases=srcsafe.ini", "server.logtype=2", setting);
			try
			{
				SosClient client = Connect(port);
				Reply challenge = client.Read();
				Assert.Equal(200, challenge.Number);
				Assert.Equal("srcsafe.ini", challenge.Lines[0]);

				// No licence, so the login is answered, then refused.
				Reply login = client.Request(100, "Database", "srcsafe.ini", "Username", "admin", "Password", "admin", "Protocol-Version", "2.0");
				Assert.Equal(300, login.Number);
				// The login's 300 is followed by a second, unasked reply 411, read with Read.
				Assert.Equal(411, client.Read().Number);
				client.Dispose();

				string log = ReadLog(dir);
				Assert.Contains("listen for connections on unsecure port " + port, log);
				Assert.Contains(logged, log);
			}
			finally
			{
				// Killed in finally so a failed assertion does not leave the server holding the
				// port.
				p.Kill();
			}
		}

		/// <summary>
		/// The service start: mono-service hosts it as the service control manager does, and
		/// SIGTERM to the process id in its lock file stops it.
		/// </summary>
		[Fact]
		public void ServiceStartsUnderMonoServiceAndStopsOnTerm()
		{
			string dir = TestPaths.NewFolder();
			int port = TestPaths.FreePort();
			string lockFile = Path.Combine(dir, "sos.lock");
			WriteSettings(dir, "server.unsecureport=" + port, "server.databases=srcsafe.ini", "server.logtype=2");
			ProcessStartInfo info = new ProcessStartInfo("mono-service", "-l:" + lockFile + " -d:" + dir + " " + TestPaths.Program("SosService.exe"));
			info.UseShellExecute = false;
			// mono-service exits while the service keeps running, so its exit is awaited and the
			// port is then polled.
			Assert.True(Process.Start(info).WaitForExit(30000));

			using (SosClient client = Connect(port))
				Assert.Equal(200, client.Read().Number);
			// The lock file holds the service's process id. After TERM the log is polled for up to
			// 20 seconds for the stop line.
			Process.Start("kill", "-TERM " + File.ReadAllText(lockFile).Trim()).WaitForExit(30000);
			for (int i = 0; i < 100 && !ReadLog(dir).Contains("Stopping the service."); i++)
				Thread.Sleep(200);
			Assert.Contains("Stopping the service.", ReadLog(dir));
		}

		[Fact]
		public void StartFailsWithoutAPort()
		{
			Process p = Start(TestPaths.NewFolder(), "server.databases=srcsafe.ini");
			Assert.True(p.WaitForExit(30000));
			Assert.NotEqual(0, p.ExitCode);
			// Without server.unsecureport the process exits with a non-zero code and writes this
			// error to standard error.
			Assert.Contains("Error starting the 'SOS 4' server", p.StandardError.ReadToEnd());
		}
	}

	public class DigestTests
	{
		[Fact]
		public void MdGivesTheFrameworksMd5()
		{
			Type md5 = typeof(Server).Assembly.GetType("ClassicService.md5");
			// The lengths straddle MD5's 64-byte blocks. Up to 55 bytes, the padding and length
			// fit in one block; 56 spills into a second, 64 is one full block, and 119 and 200
			// span more.
			foreach (int length in new int[] { 0, 3, 55, 56, 64, 119, 200 })
			{
				byte[] bytes = new byte[length];
				for (int i = 0; i < length; i++)
					bytes[i] = (byte)(i * 37 + 200);
				// The double cast lets the byte array pass as the sbyte[] the constructor takes.
				object m = Activator.CreateInstance(md5, BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { (sbyte[])(Array)bytes }, null);
				// calc runs before ToString, which is expected to return the digest as lowercase
				// hex.
				md5.GetMethod("calc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(m, null);
				// BitConverter gives uppercase pairs joined by dashes, so the dashes are removed
				// and the text lowered to match.
				string expected = BitConverter.ToString(MD5.Create().ComputeHash(bytes)).Replace("-", "").ToLower();
				Assert.Equal(expected, m.ToString());
			}
		}
	}

	[Collection("server")]
	public class LoginTests
	{
		private readonly ServerFixture _server;

		public LoginTests(ServerFixture server)
		{
			_server = server;
		}

		[Fact]
		public void LoginAnswersTheChallengeAndLogsIn()
		{
			SosClient client = new SosClient(_server.Port);
			Reply challenge = client.Read();
			Assert.Equal(200, challenge.Number);
			// The greeting's first body line names the database file, srcsafe.ini.
			Assert.Equal("srcsafe.ini", challenge.Lines[0]);
			Reply login = client.Request(100, "Database", _server.NewDatabase(), "Username", "admin", "Password", "admin", "Protocol-Version", "2.0");
			Assert.Equal(300, login.Number);
			Assert.Equal("yes", login["VSS6 Build"]);
			Assert.Equal(300, client.Request(123).Number);
			client.Dispose();
		}

		[Theory]
		[InlineData("admin", "wrong", null, 403)]
		[InlineData("admin", null, null, 404)]
		[InlineData("nobody", "x", "421", 400)]
		public void LoginRefusals(string user, string password, string errorId, int number)
		{
			SosClient client = new SosClient(_server.Port);
			client.Read();
			// A null password leaves the Password header out, which gets 404 instead of 403.
			Reply reply = password == null
				? client.Request(100, "Database", _server.NewDatabase(), "Username", user, "Protocol-Version", "2.0")
				: client.Request(100, "Database", _server.NewDatabase(), "Username", user, "Password", password, "Protocol-Version", "2.0");
			Assert.Equal(number, reply.Number);
			// Only the unknown user gets an Error-ID header (421); the other refusals have none.
			Assert.Equal(errorId, reply["Error-ID"]);
			client.Dispose();
		}
	}
}
