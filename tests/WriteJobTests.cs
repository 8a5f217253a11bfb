/*
 * Checks that requests which change a database take effect by following each one with a request
 * that reads the result back. Each test logs in to a fresh database from NewDatabase on the one
 * shared server, so tests never see each other's projects. It then builds the projects and files
 * it needs through the SosClient helpers. FileNames and Tree turn list replies into arrays to
 * compare, and the two error tests send requests that must be refused and expect the listed error
 * numbers.
 */
using System;
using System.IO;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The jobs that change the database, each checked by a read that follows it.
	/// </summary>
	[Collection("server")]
	public class WriteJobTests
	{
		private readonly ServerFixture _server;

		public WriteJobTests(ServerFixture server)
		{
			_server = server;
		}

		private static string[] FileNames(SosClient client, string project)
		{
			Reply reply = client.Request(102, "Project", project, "Ignore-Remote-Dates", "yes");
			Assert.Equal(202, reply.Number);
			string[] lines = reply.Lines;
			// Each file takes five lines, the first being its name. With one file, five lines plus
			// a trailing empty one give 6 / 5 = 1 name, and integer division drops the extra
			// element. An empty body splits into one empty string, which gives 1 / 5 = 0 names.
			string[] names = new string[lines.Length / 5];
			for (int i = 0; i < names.Length; i++)
				names[i] = lines[i * 5];
			return names;
		}

		private static string[] Tree(SosClient client)
		{
			return client.Request(101, "Project", "$/").Lines;
		}

		[Fact]
		public void CreateProjectShowsInTheTree()
		{
			using (SosClient client = _server.Login(_server.NewDatabase()))
			{
				Assert.Equal(300, client.Request(103, "Project", "$/p", "Log", "new").Number);
				// The empty strings belong to the reply's line layout and are compared element by
				// element, so any change in that layout breaks the match.
				Assert.Equal(new string[] { "$/", "p", "", "", "" }, Tree(client));
			}
		}

		[Fact]
		public void AddFileStoresItsBytesAndRefusesExcludedExtensions()
		{
			using (SosClient client = _server.Login(_server.NewDatabase()))
			{
				client.CreateProject("$/p");
				Reply added = client.Upload(104, "content", "Project", "$/p", "File", "a.txt", "Log", "first");
				Assert.Equal(303, added.Number);
				Assert.Equal("a.txt", added["File"]);
				Assert.Equal("content", client.GetFile("$/p", "a.txt"));
				// exe is listed in server.excludedextensions, so this upload gets 400, and the
				// listing after it shows that only a.txt was added.
				Assert.Equal(400, client.Upload(104, "MZ", "Project", "$/p", "File", "tool.exe").Number);
				Assert.Equal(new string[] { "a.txt" }, FileNames(client, "$/p"));
			}
		}

		[Fact]
		public void CheckOutLocksTheFileAgainstAnotherUser()
		{
			// Both logins open the same database, so the lock admin takes is visible to bob.
			string db = _server.NewDatabase();
			using (SosClient admin = _server.Login(db))
			using (SosClient bob = _server.Login(db, "bob"))
			{
				admin.CreateProject("$/p");
				admin.AddFile("$/p", "a.txt", "A");
				// admin's lock is answered with 304 and Version 1, the file's only version. bob's
				// lock on the same file then gets 410, and bob's read reports admin in Locked-By.
				Reply locked = admin.Request(106, "Project", "$/p", "File", "a.txt");
				Assert.Equal(304, locked.Number);
				Assert.Equal("1", locked["Version"]);
				Assert.Equal(410, bob.Request(106, "Project", "$/p", "File", "a.txt").Number);
				Assert.Equal("admin", bob.Request(105, "Project", "$/p", "File", "a.txt")["Locked-By"]);
			}
		}

		[Fact]
		public void UndoCheckOutFreesTheFile()
		{
			using (SosClient client = _server.Login(_server.NewDatabase()))
			{
				client.CreateProject("$/p");
				client.AddFile("$/p", "a.txt", "A");
				Assert.Equal(304, client.Request(106, "Project", "$/p", "File", "a.txt").Number);
				// Once the lock is undone, the read carries no Locked-By header, and a second undo
				// with nothing locked gets 402.
				Assert.Equal(302, client.Request(107, "Project", "$/p", "File", "a.txt").Number);
				Assert.Null(client.Request(105, "Project", "$/p", "File", "a.txt")["Locked-By"]);
				Assert.Equal(402, client.Request(107, "Project", "$/p", "File", "a.txt").Number);
			}
		}

		[Fact]
		public void CheckinAddsAVersionAndCanKeepTheFileCheckedOut()
		{
			using (SosClient client = _server.Login(_server.NewDatabase()))
			{
				client.CreateProject("$/p");
				client.AddFile("$/p", "a.txt", "one");
				Assert.Equal(304, client.Request(106, "Project", "$/p", "File", "a.txt").Number);
				// Keep-Checked-Out leaves the lock in place, so the next upload needs no new lock.
				// Version goes from 1 to 2 to 3, and after the plain check-in releases the lock, a
				// further upload gets 402.
				Reply kept = client.Upload(110, "two", "Project", "$/p", "File", "a.txt", "Keep-Checked-Out", "yes");
				Assert.Equal(301, kept.Number);
				Assert.Equal("2", kept["Version"]);
				Assert.Equal("admin", kept["Locked-By"]);
				Reply done = client.Upload(110, "three", "Project", "$/p", "File", "a.txt");
				Assert.Equal("3", done["Version"]);
				Assert.Null(done["Locked-By"]);
				Assert.Equal("three", client.GetFile("$/p", "a.txt"));
				Assert.Equal(402, client.Upload(110, "four", "Project", "$/p", "File", "a.txt").Number);
			}
		}

		[Fact]
		public void CheckOutProjectSendsAndLocksEachFile()
		{
			using (SosClient client = _server.Login(_server.NewDatabase()))
			{
				client.CreateProject("$/p");
				client.AddFile("$/p", "a.txt", "A");
				// Send and separate Reads are used because this one request yields several
				// messages: for the single file, its body and then a 304 naming it, and finally
				// 300 to end the job.
				client.Send(115, null, "Project", "$/p");
				Assert.Equal("A", client.Read().Text);
				Reply locked = client.Read();
				Assert.Equal(304, locked.Number);
				Assert.Equal("a.txt", locked["File"]);
				Assert.Equal(300, client.Read().Number);
				Assert.Equal(410, client.Request(106, "Project", "$/p", "File", "a.txt").Number);
			}
		}

		[Fact]
		public void LabelsOnAFileVersionAndOnAProjectShowInHistory()
		{
			using (SosClient client = _server.Login(_server.NewDatabase()))
			{
				client.CreateProject("$/p");
				client.AddFile("$/p", "a.txt", "one");
				client.Checkin("$/p", "a.txt", "two");
				Assert.Equal(300, client.Request(109, "Project", "$/p", "File", "a.txt", "Version", "1", "Label", "first", "Log", "why").Number);
				Assert.Equal(300, client.Request(109, "Project", "$/p", "Label", "release").Number);

				string[] file = client.Request(108, "Project", "$/p", "File", "a.txt", "Send Label Comment", "yes").Lines;
				// These are fixed indexes into the history lines. The newest version, 2, comes
				// first, and version 1 appears further down with the label and log given above.
				Assert.Equal(new string[] { "2", "", "1", "first", "why" }, new string[] { file[0], file[4], file[6], file[10], file[11] });
				string[] project = client.Request(117, "Project", "$/p", "Send-Action", "yes").Lines;
				Assert.Equal(new string[] { "", "release", "Labeled release" }, new string[] { project[0], project[4], project[5] });
			}
		}

		[Fact]
		public void DeleteRecoverAndPurgeAFile()
		{
			using (SosClient client = _server.Login(_server.NewDatabase()))
			{
				client.CreateProject("$/p");
				client.AddFile("$/p", "a.txt", "A");
				// After 113 the file drops out of the listing, and 127 brings it back with its
				// content. After deleting it again and sending 128, 127 gets 401 and
				// Num-Deleted-Files reads 0.
				Assert.Equal(300, client.Request(113, "Project", "$/p", "File", "a.txt").Number);
				Assert.Empty(FileNames(client, "$/p"));
				Assert.Equal(300, client.Request(127, "Project", "$/p", "File", "a.txt").Number);
				Assert.Equal("A", client.GetFile("$/p", "a.txt"));
				Assert.Equal(300, client.Request(113, "Project", "$/p", "File", "a.txt").Number);
				Assert.Equal(300, client.Request(128, "Project", "$/p", "File", "a.txt").Number);
				Assert.Equal(401, client.Request(127, "Project", "$/p", "File", "a.txt").Number);
				Assert.Equal("0", client.Request(126, "Project", "$/p")["Num-Deleted-Files"]);
			}
		}

		[Fact]
		public void DeleteRecoverAndPurgeAProject()
		{
			using (SosClient client = _server.Login(_server.NewDatabase()))
			{
				client.CreateProject("$/p");
				// Each project adds entries to the tree: with p it has five elements, without p it
				// has three.
				Assert.Equal(300, client.Request(113, "Project", "$/p").Number);
				Assert.Equal(new string[] { "$/", "", "" }, Tree(client));
				Assert.Equal(300, client.Request(127, "Project", "$/p").Number);
				Assert.Equal(new string[] { "$/", "p", "", "", "" }, Tree(client));
				// With Permanent set to Yes, or with 128 after a plain delete, 127 can no longer
				// restore the project and gets 401.
				Assert.Equal(300, client.Request(113, "Project", "$/p", "Permanent", "Yes").Number);
				Assert.Equal(401, client.Request(127, "Project", "$/p").Number);
				client.CreateProject("$/q");
				Assert.Equal(300, client.Request(113, "Project", "$/q").Number);
				Assert.Equal(300, client.Request(128, "Project", "$/q").Number);
				Assert.Equal(401, client.Request(127, "Project", "$/q").Number);
			}
		}

		[Fact]
		public void RenameAFileAndAProject()
		{
			using (SosClient client = _server.Login(_server.NewDatabase()))
			{
				client.CreateProject("$/p");
				client.AddFile("$/p", "a.txt", "A");
				// The file is renamed while its project is still $/p. After the project rename it
				// is read as $/q/b.txt, and the old path gets 401.
				Assert.Equal(300, client.Request(114, "Project", "$/p", "File", "a.txt", "Name", "b.txt").Number);
				Assert.Equal(300, client.Request(114, "Project", "$/p", "Name", "q").Number);
				Assert.Equal("A", client.GetFile("$/q", "b.txt"));
				Assert.Equal(401, client.Request(105, "Project", "$/p", "File", "a.txt").Number);
			}
		}

		[Fact]
		public void ShareAFileThenBranchIt()
		{
			using (SosClient client = _server.Login(_server.NewDatabase()))
			{
				client.CreateProject("$/a");
				client.CreateProject("$/b");
				client.AddFile("$/a", "f.txt", "one");
				// Sharing answers 203 with the file's content. The shared copy then follows
				// check-ins made in $/a and reports Num-Links 2. After 121 it reports Version 3
				// and keeps the text two while $/a moves on to three.
				Reply shared = client.Request(116, "Project", "$/a", "File", "f.txt", "Share-Project", "$/b");
				Assert.Equal(203, shared.Number);
				Assert.Equal("one", shared.Text);
				client.Checkin("$/a", "f.txt", "two");
				Assert.Equal("two", client.GetFile("$/b", "f.txt"));
				Assert.Equal("2", client.Request(126, "Project", "$/b", "File", "f.txt")["Num-Links"]);

				Reply branched = client.Request(121, "Project", "$/b", "File", "f.txt");
				Assert.Equal(300, branched.Number);
				Assert.Equal("3", branched["Version"]);
				client.Checkin("$/a", "f.txt", "three");
				Assert.Equal("two", client.GetFile("$/b", "f.txt"));
			}
		}

		[Fact]
		public void ShareAProject()
		{
			using (SosClient client = _server.Login(_server.NewDatabase()))
			{
				client.CreateProject("$/a");
				client.CreateProject("$/dest");
				client.AddFile("$/a", "f.txt", "one");
				// Sharing a project streams one reply per file, naming the new $/dest/a path, and
				// then 300 to close the job, so with one file there are exactly two Reads.
				client.Send(125, null, "Project", "$/a", "Share-Project", "$/dest");
				Reply file = client.Read();
				Assert.Equal(new string[] { "$/dest/a", "one" }, new string[] { file["Project"], file.Text });
				Assert.Equal(300, client.Read().Number);
				client.Checkin("$/a", "f.txt", "two");
				Assert.Equal("two", client.GetFile("$/dest/a", "f.txt"));
			}
		}

		[Fact]
		public void PinAFileToAVersionAndUnpinIt()
		{
			using (SosClient client = _server.Login(_server.NewDatabase()))
			{
				client.CreateProject("$/p");
				client.AddFile("$/p", "a.txt", "one");
				client.Checkin("$/p", "a.txt", "two");
				// While the file is pinned to version 1, reads return version one's text, a lock
				// request gets 422, and the pin-status listing shows 1, 1 after the name. After
				// unpinning it shows 2, -1.
				Assert.Equal(300, client.Request(118, "Project", "$/p", "File", "a.txt", "Version", "1").Number);
				string[] pinned = client.Request(102, "Project", "$/p", "Send-Pin-Status", "yes").Lines;
				Assert.Equal(new string[] { "a.txt", "1", "1" }, new string[] { pinned[0], pinned[1], pinned[2] });
				Assert.Equal("one", client.GetFile("$/p", "a.txt"));
				Assert.Equal(422, client.Request(106, "Project", "$/p", "File", "a.txt").Number);

				Assert.Equal(300, client.Request(119, "Project", "$/p", "File", "a.txt").Number);
				string[] unpinned = client.Request(102, "Project", "$/p", "Send-Pin-Status", "yes").Lines;
				Assert.Equal(new string[] { "a.txt", "2", "-1" }, new string[] { unpinned[0], unpinned[1], unpinned[2] });
			}
		}

		[Fact]
		public void MoveAFileAndAProject()
		{
			using (SosClient client = _server.Login(_server.NewDatabase()))
			{
				client.CreateProject("$/a");
				client.CreateProject("$/b");
				client.CreateProject("$/a/sub");
				client.AddFile("$/a", "f.txt", "F");
				// Moving the file empties the source listing. Moving $/a/sub under $/b shows sub
				// nested under b in the tree, and moving $/b/sub into $/b, where it already sits,
				// gets 409.
				Assert.Equal(300, client.Request(130, "Project", "$/a", "File", "f.txt", "MoveTo-Project", "$/b").Number);
				Assert.Equal(new string[] { "f.txt" }, FileNames(client, "$/b"));
				Assert.Empty(FileNames(client, "$/a"));

				Assert.Equal(300, client.Request(129, "Project", "$/a/sub", "MoveTo-Project", "$/b").Number);
				Assert.Equal(new string[] { "$/", "a", "", "b", "sub", "", "", "", "" }, Tree(client));
				Assert.Equal(409, client.Request(129, "Project", "$/b/sub", "MoveTo-Project", "$/b").Number);
			}
		}

		[Fact]
		public void DeployAWebProjectAndAFileIntoTheDeployFolder()
		{
			using (SosClient client = _server.Login(_server.NewDatabase()))
			{
				client.CreateProject("$/web");
				client.CreateProject("$/web/img");
				client.AddFile("$/web", "index.html", "<html/>");
				client.AddFile("$/web/img", "logo.txt", "logo");
				// server.webprojects maps $/web to DeployDir, so this request writes the project's
				// files and subfolders there, and they are not read-only. The later request for
				// one file with Read-only yes writes that file read-only.
				Assert.Equal(300, client.Request(120, "Project", "$/web").Number);
				Assert.Equal("<html/>", File.ReadAllText(Path.Combine(_server.DeployDir, "index.html")));
				Assert.Equal("logo", File.ReadAllText(Path.Combine(_server.DeployDir, "img", "logo.txt")));
				Assert.False(new FileInfo(Path.Combine(_server.DeployDir, "index.html")).IsReadOnly);

				client.Checkin("$/web/img", "logo.txt", "new logo");
				Assert.Equal(300, client.Request(120, "Project", "$/web/img", "File", "logo.txt", "Read-only", "yes").Number);
				FileInfo logo = new FileInfo(Path.Combine(_server.DeployDir, "img", "logo.txt"));
				Assert.Equal("new logo", File.ReadAllText(logo.FullName));
				Assert.True(logo.IsReadOnly);
			}
		}

		/// <summary>
		/// Each row sends one request against $/p, which holds a.txt and b.txt, and expects the
		/// given error number. For example, 103 on the existing $/p gets 409, and renaming a.txt to
		/// the existing b.txt also gets 409.
		/// </summary>
		[Theory]
		[InlineData(103, 409, new string[] { "Project", "$/p" })]
		[InlineData(106, 404, new string[] { "Project", "$/p" })]
		[InlineData(106, 401, new string[] { "Project", "$/p", "File", "none.txt" })]
		[InlineData(107, 402, new string[] { "Project", "$/p", "File", "a.txt" })]
		[InlineData(109, 404, new string[] { "Project", "$/p" })]
		[InlineData(113, 401, new string[] { "Project", "$/none" })]
		[InlineData(114, 409, new string[] { "Project", "$/p", "File", "a.txt", "Name", "b.txt" })]
		[InlineData(116, 409, new string[] { "Project", "$/p", "File", "a.txt", "Share-Project", "$/p" })]
		[InlineData(118, 404, new string[] { "Project", "$/p", "File", "a.txt" })]
		[InlineData(127, 401, new string[] { "Project", "$/p", "File", "a.txt" })]
		[InlineData(130, 409, new string[] { "Project", "$/p", "File", "a.txt", "MoveTo-Project", "$/p" })]
		public void ChangeErrors(int message, int expected, string[] headers)
		{
			using (SosClient client = _server.Login(_server.NewDatabase()))
			{
				client.CreateProject("$/p");
				client.AddFile("$/p", "a.txt", "A");
				client.AddFile("$/p", "b.txt", "B");
				Assert.Equal(expected, client.Request(message, headers).Number);
				// A 300 answer to 123 after the refusal shows the connection still answers
				// requests.
				Assert.Equal(300, client.Request(123).Number);
			}
		}

		[Fact]
		public void CheckinErrors()
		{
			using (SosClient client = _server.Login(_server.NewDatabase()))
			{
				client.CreateProject("$/p");
				client.AddFile("$/p", "a.txt", "A");
				// Without a lock, a check-in gets 404. A check-in for a missing file gets 401, and
				// adding a name that already exists gets 409.
				Assert.Equal(404, client.Request(110, "Project", "$/p", "File", "a.txt").Number);
				Assert.Equal(401, client.Upload(110, "x", "Project", "$/p", "File", "none.txt").Number);
				Assert.Equal(409, client.Upload(104, "x", "Project", "$/p", "File", "a.txt").Number);

				// A refused check-in leaves its longer body in the temp folder; the next one replaces it.
				Assert.Equal(402, client.Upload(110, "a longer body", "Project", "$/p", "File", "a.txt").Number);
				// GetFile returning exactly short shows that no bytes of the longer refused body
				// remain in the stored version.
				client.Checkin("$/p", "a.txt", "short");
				Assert.Equal("short", client.GetFile("$/p", "a.txt"));
			}
		}
	}
}
