/*
 * Exercises the server's bug-tracking messages end to end. Each test's constructor copies the
 * tracker's XML data file into a fresh folder and starts the tracker executable through
 * TestPaths.StartMono on a free local port. It then waits for the tracker's startup line and
 * points the static Server.BugTrackingURL at it; Dispose kills that process and clears the URL.
 * Login opens a client on the shared server fixture and logs in to a new database. The update test
 * then deserializes the copied data file with XmlSerializer to see what the tracker stored.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using ClassicService;
using DragnetWebService;
using Xunit;

namespace Tests
{
	/// <summary>
	/// GET_BUGS and UPDATE_BUGS against the bug-tracker stand-in, started on a free port with a
	/// copy of its data file, and the server pointed at it.
	/// </summary>
	[Collection("server")]
	public class BugTrackingTests : IDisposable
	{
		private readonly ServerFixture _server;
		private readonly string _data;
		private readonly Process _tracker;

		public BugTrackingTests(ServerFixture server)
		{
			_server = server;
			string dir = TestPaths.NewFolder();
			_data = Path.Combine(dir, "dragnet.xml");
			File.Copy(TestPaths.Program("dragnet.xml"), _data);
			int port = TestPaths.FreePort();
			_tracker = TestPaths.StartMono(dir, null, TestPaths.Program("DragnetWebService.exe"), "127.0.0.1", port.ToString(), _data);
			// ReadLine waits for the tracker's first output line, so no request is made before it
			// has printed its listening message.
			Assert.StartsWith("Bug tracker stand-in listening", _tracker.StandardOutput.ReadLine());
			// The URL is static and seen by every test in the server collection, so Dispose resets
			// it to null.
			Server.BugTrackingURL = "http://127.0.0.1:" + port;
		}

		public void Dispose()
		{
			_tracker.Kill();
			Server.BugTrackingURL = null;
		}

		private SosClient Login()
		{
			SosClient client = new SosClient(_server.Port);
			client.Read();
			Reply login = client.Request(100, "Database", _server.NewDatabase(), "Username", "admin", "Password", "admin", "Protocol-Version", "2.0");
			Assert.Equal(300, login.Number);
			// The header is expected to be "yes" while a URL is set and absent (null) once it is
			// cleared, as in the second half of GetBugsRefusals.
			Assert.Equal(Server.BugTrackingURL == null ? null : "yes", login["Support-Bug-Tracking"]);
			return client;
		}

		private static Reply GetBugs(SosClient client, string password)
		{
			return client.Request(131, "Bug-Tracking-Username", "admin", "Bug-Tracking-Password", password);
		}

		[Fact]
		public void GetBugsListsTheUsersOpenItems()
		{
			using (SosClient client = Login())
			{
				Reply reply = GetBugs(client, "admin");
				Assert.Equal(209, reply.Number);
				string[] lines = reply.Lines;
				Assert.Equal(31, lines.Length);
				Assert.Equal(new string[] { "1", "Login refuses a password with a colon", "A password such as a:b is refused though it is right.",
					"Login", "Bug", "4.2", "Server", "High", "4.2.1", "Windows", "admin", "bob", "11/02/2026 09:30", "11/03/2026 14:05", "1 day" },
					lines.Take(15));
				// The first item fills 15 lines starting with its id, so the second item's id sits
				// at index 15.
				Assert.Equal("2", lines[15]);
			}
		}

		[Fact]
		public void GetBugsRefusals()
		{
			using (SosClient client = Login())
				Assert.Equal(423, GetBugs(client, "wrong").Number);
			// With the URL cleared before the second login, the same request gets 424 instead of
			// the 423 given for a wrong tracker password.
			Server.BugTrackingURL = null;
			using (SosClient client = Login())
				Assert.Equal(424, GetBugs(client, "admin").Number);
		}

		[Fact]
		public void UpdateBugsCommentsAndResolvesTheItems()
		{
			using (SosClient client = Login())
			{
				// The body holds path and version line pairs, two of them to match Num-Files 2.
				// Once item 1 is resolved it drops out of the open list, so GetBugs then starts
				// with item 2.
				Reply reply = client.Upload(132, "$/p/a.txt\r\n3\r\n$/p/b.txt\r\n1\r\n", "Bug-IDs", "1", "Resolve-Bugs", "yes", "Log", "Allow colons",
					"Num-Files", "2", "Bug-Tracking-Username", "admin", "Bug-Tracking-Password", "admin");
				Assert.Equal(300, reply.Number);
				Assert.Equal("2", GetBugs(client, "admin").Lines[0]);
			}

			BugData data;
			using (FileStream s = File.OpenRead(_data))
				data = (BugData)new XmlSerializer(typeof(BugData)).Deserialize(s);
			Assert.Equal("Resolved", data.Items[0].Status);
			Assert.Equal("Allow colons", data.Items[0].Comments[0].Content);
			Assert.Equal("$/p/a.txt", data.Items[0].Comments[0].VaultChangeSet.VaultChangeSetItems[0].FullPath);
			Assert.Equal(1, data.Items[0].Comments[0].VaultChangeSet.VaultChangeSetItems[1].Version);
			// Only Bug-IDs 1 was sent, so the second item gets no comment.
			Assert.Null(data.Items[1].Comments);
		}

		[Fact]
		public void UpdateBugsWithoutNumFilesIsMissingAHeader()
		{
			using (SosClient client = Login())
				Assert.Equal(404, client.Request(132, "Bug-IDs", "1", "Content-Length", "0").Number);
		}
	}
}
