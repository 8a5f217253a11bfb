/*
 * Drives the server's read-only messages over a real socket. Each test logs in to a fresh database
 * from the shared ServerFixture, builds projects and files through the client helpers, and checks
 * reply numbers, headers and body lines. Body fields are checked by index in Reply.Lines, so the
 * expected arrays record the field order of each listing. Message 111 is sent with Send and read
 * back with repeated Read calls, because it answers with one 203 reply per file and then a closing
 * 300. ReadErrors follows each refusal with a 123 to show the session still answers.
 */
using System;
using System.IO;
using System.Text;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The jobs that read the database, each through a logged-in client on a real socket.
	/// </summary>
	[Collection("server")]
	public class ReadJobTests
	{
		/// <summary>
		/// Matched by shape only: two digits, two digits, a four-digit year, then hours and
		/// minutes, since the actual value depends on when the test runs.
		/// </summary>
		private const string DatePattern = @"^\d\d/\d\d/\d{4} \d\d:\d\d$";
		private readonly ServerFixture _server;

		public ReadJobTests(ServerFixture server)
		{
			_server = server;
		}

		[Fact]
		public void KeepAliveUnknownMessageAndExit()
		{
			using (SosClient client = _server.Login(_server.NewDatabase()))
			{
				Assert.Equal(300, client.Request(123).Number);
				Assert.Equal(407, client.Request(150).Number);
				// 199 gets no reply at all, which Request is expected to report as null.
				Assert.Null(client.Request(199));
			}
		}

		[Fact]
		public void ChangedPasswordWorksAtTheNextLogin()
		{
			string db = _server.NewDatabase();
			using (SosClient client = _server.Login(db))
				Assert.Equal(300, client.Request(124, "Password", "changed").Number);
			using (SosClient client = new SosClient(_server.Port))
			{
				// Read takes the server's greeting before the login is sent.
				client.Read();
				Assert.Equal(403, client.Request(100, "Database", db, "Username", "admin", "Password", "admin", "Protocol-Version", "2.0").Number);
			}
			using (SosClient client = new SosClient(_server.Port))
			{
				client.Read();
				Assert.Equal(300, client.Request(100, "Database", db, "Username", "admin", "Password", "changed", "Protocol-Version", "2.0").Number);
			}
		}

		[Fact]
		public void ProjectTreeListsEveryProject()
		{
			using (SosClient client = _server.Login(_server.NewDatabase()))
			{
				client.CreateProject("$/a");
				client.CreateProject("$/a/b");
				client.CreateProject("$/c");
				client.AddFile("$/a", "f.txt", "not a project");
				Reply reply = client.Request(101, "Project", "$/");
				Assert.Equal(201, reply.Number);
				// Only projects are listed, each followed by its subprojects and empty lines; the
				// file added under $/a does not appear.
				Assert.Equal(new string[] { "$/", "a", "b", "", "", "c", "", "", "" }, reply.Lines);
			}
		}

		[Fact]
		public void FileListGivesVersionPinDateAndChecksum()
		{
			using (SosClient client = _server.Login(_server.NewDatabase()))
			{
				client.CreateProject("$/p");
				client.AddFile("$/p", "a.txt", "first");
				client.Checkin("$/p", "a.txt", "hello");
				Reply reply = client.Request(102, "Project", "$/p", "Send-Pin-Status", "yes", "Send-Checksum", "yes");
				Assert.Equal(202, reply.Number);
				Assert.Equal("yes", reply["Send-Checksum"]);
				string[] lines = reply.Lines;
				// Per file the lines are the name, the version (2 after the add and one checkin)
				// and the pin status -1, then the date and the checksum field.
				Assert.Equal(new string[] { "a.txt", "2", "-1" }, new string[] { lines[0], lines[1], lines[2] });
				Assert.Matches(DatePattern, lines[3]);
				// The checksum sits between two empty lines and equals the one
				// FileInfoWithChecksum gets for the same content "hello".
				Assert.Equal(new string[] { "", "907060870", "" }, new string[] { lines[4], lines[5], lines[6] });
			}
		}

		[Fact]
		public void GetFileLatestAndGivenVersion()
		{
			using (SosClient client = _server.Login(_server.NewDatabase()))
			{
				client.CreateProject("$/p");
				client.AddFile("$/p", "a.txt", "one");
				client.Checkin("$/p", "a.txt", "two");
				// Without a Version header the latest content is sent, and the reply's Version
				// header gives 2.
				Reply latest = client.Request(105, "Project", "$/p", "File", "a.txt");
				Assert.Equal("two", latest.Text);
				Assert.Equal("2", latest["Version"]);
				Reply first = client.Request(105, "Project", "$/p", "File", "a.txt", "Version", "1");
				Assert.Equal(203, first.Number);
				Assert.Equal("one", first.Text);

				// A name longer than the temp folder's file system takes: the get fails, and says so.
				string longName = new string('n', 300);
				// The rename to the 300-character name is accepted; the failure shows only when
				// 105 fetches the file under that name.
				Assert.Equal(300, client.Request(114, "Project", "$/p", "File", "a.txt", "Name", longName).Number);
				Assert.Equal(400, client.Request(105, "Project", "$/p", "File", longName).Number);
			}
		}

		[Fact]
		public void GetFileCompressedAndWithUnixLineEnds()
		{
			using (SosClient client = _server.Login(_server.NewDatabase()))
			{
				client.CreateProject("$/p");
				client.AddFile("$/p", "a.txt", "one\r\ntwo\r\n");

				Reply packed = client.Request(105, "Project", "$/p", "File", "a.txt", "Use-Compression", "yes");
				// Original-Size is the unpacked length: "one\r\ntwo\r\n" is 10 bytes, and
				// InflaterInputStream turns the body back into exactly those bytes.
				Assert.Equal("10", packed["Original-Size"]);
				byte[] unpacked = new byte[10];
				using (InflaterInputStream inflater = new InflaterInputStream(new MemoryStream(packed.Body)))
					Assert.Equal(10, inflater.Read(unpacked, 0, 10));
				Assert.Equal("one\r\ntwo\r\n", Encoding.ASCII.GetString(unpacked));

				Reply unix = client.Request(105, "Project", "$/p", "File", "a.txt", "Unix-EOL-Marker", "yes");
				// Each CRLF becomes LF, so the 10 bytes shrink to 8.
				Assert.Equal("one\ntwo\n", unix.Text);
			}
		}

		[Fact]
		public void FileInfoWithChecksum()
		{
			using (SosClient client = _server.Login(_server.NewDatabase()))
			{
				client.CreateProject("$/p");
				client.AddFile("$/p", "a.txt", "hello");
				Reply reply = client.Request(112, "Project", "$/p", "File", "a.txt", "Send-Checksum", "yes");
				Assert.Equal(205, reply.Number);
				Assert.Equal("1", reply["Version"]);
				// With Send-Checksum the checksum comes back in that same header.
				Assert.Equal("907060870", reply["Send-Checksum"]);
				Assert.Matches(DatePattern, reply["Date"]);
			}
		}

		[Fact]
		public void GetProjectSendsEachFileThenSuccess()
		{
			using (SosClient client = _server.Login(_server.NewDatabase()))
			{
				client.CreateProject("$/p");
				client.CreateProject("$/p/s");
				client.AddFile("$/p", "a.txt", "A");
				client.AddFile("$/p/s", "b.txt", "B");

				// Without Recursive only a.txt in $/p itself is sent, and b.txt in the subproject
				// is skipped.
				client.Send(111, null, "Project", "$/p");
				Reply a = client.Read();
				Assert.Equal(new string[] { "203", "$/p", "a.txt", "A" }, new string[] { a.Number.ToString(), a["Project"], a["File"], a.Text });
				Assert.Equal(300, client.Read().Number);

				client.Send(111, null, "Project", "$/p", "Recursive", "yes");
				Reply b = client.Read();
				// With Recursive the subproject's files come before the project's own.
				Assert.Equal(new string[] { "$/p/s", "b.txt", "B" }, new string[] { b["Project"], b["File"], b.Text });
				Assert.Equal("A", client.Read().Text);
				Assert.Equal(300, client.Read().Number);
			}
		}

		[Fact]
		public void GetProjectAtALabelSendsTheLabelledVersions()
		{
			using (SosClient client = _server.Login(_server.NewDatabase()))
			{
				client.CreateProject("$/lab");
				client.CreateProject("$/lab/sub");
				client.AddFile("$/lab/sub", "run.bat", "r1");
				client.AddFile("$/lab", "cfg.ini", "level=1");
				// The label is set while both files are at version 1; the later checkins and
				// new.txt must not show up in the get at L1.
				Assert.Equal(300, client.Request(109, "Project", "$/lab", "Label", "L1").Number);
				client.Checkin("$/lab/sub", "run.bat", "r2");
				client.Checkin("$/lab", "cfg.ini", "level=2");
				client.AddFile("$/lab", "new.txt", "added after L1");

				client.Send(111, null, "Project", "$/lab", "Label", "L1", "Recursive", "yes");
				// The order is the same subproject-first order as a plain recursive get, the
				// contents are the labelled ones, and new.txt gets no reply.
				Reply run = client.Read();
				Assert.Equal(new string[] { "$/lab/sub", "run.bat", "r1" }, new string[] { run["Project"], run["File"], run.Text });
				Reply cfg = client.Read();
				Assert.Equal(new string[] { "$/lab", "cfg.ini", "level=1" }, new string[] { cfg["Project"], cfg["File"], cfg.Text });
				Assert.Equal(300, client.Read().Number);
			}
		}

		[Fact]
		public void FileHistoryListsVersionsUsersCommentsAndLabels()
		{
			using (SosClient client = _server.Login(_server.NewDatabase()))
			{
				client.CreateProject("$/p");
				client.AddFile("$/p", "a.txt", "one");
				// 304 answers the checkout, and the 110 upload then checks it in with 301, making
				// version 2 with comment "second".
				Assert.Equal(304, client.Request(106, "Project", "$/p", "File", "a.txt").Number);
				Assert.Equal(301, client.Upload(110, "two", "Project", "$/p", "File", "a.txt", "Log", "second").Number);
				Assert.Equal(300, client.Request(109, "Project", "$/p", "File", "a.txt", "Label", "L1").Number);

				Reply reply = client.Request(108, "Project", "$/p", "File", "a.txt", "Send-Action", "yes");
				Assert.Equal(204, reply.Number);
				string[] lines = reply.Lines;
				// Newest version first: number, user, date, comment, label and action. Version 1
				// starts at index 6, with its date at 8, no comment or label, and the action
				// Created.
				Assert.Equal(new string[] { "2", "admin", "second", "L1", "Checked in $/p" }, new string[] { lines[0], lines[1], lines[3], lines[4], lines[5] });
				Assert.Equal(new string[] { "1", "admin", "", "", "Created", "" }, new string[] { lines[6], lines[7], lines[9], lines[10], lines[11], lines[12] });
				Assert.Matches(DatePattern, lines[8]);
			}
		}

		[Fact]
		public void ProjectHistoryListsItsActionsAndItsFiles()
		{
			using (SosClient client = _server.Login(_server.NewDatabase()))
			{
				client.CreateProject("$/p");
				client.AddFile("$/p", "a.txt", "one");
				client.Checkin("$/p", "a.txt", "two");
				Reply reply = client.Request(117, "Project", "$/p", "Send-Action", "yes");
				Assert.Equal(206, reply.Number);
				string[] lines = reply.Lines;
				// Four entries of six lines each, newest first, plus one final line. Each entry
				// starts with the file name (empty for the project itself) and ends with its
				// action, at indexes 5, 11, 17 and 23.
				Assert.Equal(25, lines.Length);
				Assert.Equal(new string[] { "a.txt", "Checked in $/p", "", "Added a.txt", "a.txt", "Created", "", "Created" },
					new string[] { lines[0], lines[5], lines[6], lines[11], lines[12], lines[17], lines[18], lines[23] });
			}
		}

		[Fact]
		public void SearchFindsCheckedOutFiles()
		{
			string db = _server.NewDatabase();
			using (SosClient admin = _server.Login(db))
			using (SosClient bob = _server.Login(db, "bob"))
			{
				admin.CreateProject("$/p");
				admin.CreateProject("$/p/s");
				admin.AddFile("$/p", "a.txt", "A");
				admin.AddFile("$/p/s", "b.txt", "B");
				Assert.Equal(304, admin.Request(106, "Project", "$/p", "File", "a.txt").Number);
				Assert.Equal(304, bob.Request(106, "Project", "$/p/s", "File", "b.txt").Number);

				// The search string matches the user holding a checkout. Recursive is needed to
				// reach $/p/s; without it (next request) only admin's checkout in $/p itself is
				// found, one user-path-empty triple per hit.
				Reply bobs = admin.Request(122, "Project", "$/p", "Search string", "bob", "Recursive", "yes");
				Assert.Equal(207, bobs.Number);
				Assert.Equal(new string[] { "bob", "$/p/s/b.txt", "" }, bobs.Lines);
				Reply top = admin.Request(122, "Project", "$/p");
				Assert.Equal(new string[] { "admin", "$/p/a.txt", "" }, top.Lines);
			}
		}

		[Fact]
		public void PropertiesOfAFileAndOfAProject()
		{
			using (SosClient client = _server.Login(_server.NewDatabase()))
			{
				client.CreateProject("$/p");
				client.CreateProject("$/p/s");
				client.AddFile("$/p", "a.txt", "hello");
				client.AddFile("$/p", "gone.txt", "x");
				// After 113, gone.txt counts under Num-Deleted-Files and is the first body line of
				// the project's properties.
				Assert.Equal(300, client.Request(113, "Project", "$/p", "File", "gone.txt").Number);
				Assert.Equal(304, client.Request(106, "Project", "$/p", "File", "a.txt", "Log", "editing").Number);

				Reply file = client.Request(126, "Project", "$/p", "File", "a.txt");
				Assert.Equal(208, file.Number);
				// Size 5 is the byte count of "hello", and the one checkout is the one made just
				// above.
				Assert.Equal(new string[] { "1", "Text", "5", "1", "1" }, new string[] { file["Version"], file["Type"], file["Size"], file["Num-Checkouts"], file["Num-Links"] });
				string[] lines = file.Lines;
				// The lines around the checkout give admin and the comment "editing"; index 2 is
				// not checked, and index 6 names $/p again.
				Assert.Equal(new string[] { "admin", "1", "$/p", "editing", "", "$/p" }, new string[] { lines[0], lines[1], lines[3], lines[4], lines[5], lines[6] });

				Reply project = client.Request(126, "Project", "$/p");
				Assert.Equal(208, project.Number);
				Assert.Equal(new string[] { "1", "1", "1", "0" }, new string[] { project["Num-Files"], project["Num-Deleted-Files"], project["Num-Projects"], project["Num-Deleted-Projects"] });
				Assert.Equal("gone.txt", project.Lines[0]);
			}
		}

		[Theory]
		[InlineData(101, 404, new string[0])]
		[InlineData(102, 401, new string[] { "Project", "$/none" })]
		[InlineData(105, 404, new string[] { "Project", "$/p" })]
		[InlineData(105, 401, new string[] { "Project", "$/p", "File", "none.txt" })]
		[InlineData(105, 406, new string[] { "Project", "$/p", "File", "a.txt", "Version", "9" })]
		[InlineData(108, 404, new string[] { "Project", "$/p" })]
		[InlineData(112, 401, new string[] { "Project", "$/p", "File", "none.txt" })]
		[InlineData(117, 401, new string[] { "Project", "$/none" })]
		[InlineData(122, 404, new string[0])]
		[InlineData(126, 401, new string[] { "Project", "$/p", "File", "none.txt" })]
		public void ReadErrors(int message, int expected, string[] headers)
		{
			using (SosClient client = _server.Login(_server.NewDatabase()))
			{
				client.CreateProject("$/p");
				client.AddFile("$/p", "a.txt", "one");
				// The cases show the pattern: 404 for a missing required header, 401 for a project
				// or file that does not exist, and 406 for version 9 of a one-version file.
				Assert.Equal(expected, client.Request(message, headers).Number);
				// The 300 answer to 123 shows the refusal left the session open.
				Assert.Equal(300, client.Request(123).Number);
			}
		}
	}
}
