// Stand-in for the source-control database behind SourceSafeTypeLib. It keeps one database in
// memory per srcsafe.ini path for the life of the process, shared by every client that opens it:
// a project tree rooted at $/, files with every version's content, checkouts, labels, deleted
// flags, shares, pins and history. The users and their passwords come from the ini's [Users]
// section, one "name = password" a line. Errors are COMExceptions whose code ends in the hex that
// the server maps.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace SourceSafeTypeLib
{
	public class VSSDatabaseClass : IVSSDatabase
	{
		internal const int NotFound = 0xd68f;
		internal const int NotCheckedOut = 0xd73c;
		internal const int AlreadyExists = 0xd694;
		internal const int BadVersion = 0xd689;
		internal const int AlreadyCheckedOut = 0xd75a;
		internal const int CheckedOutByYou = 0xd75b;
		internal const int Pinned = 0xd757;
		internal const int BadIni = 0xd822;
		internal const int WrongPassword = 0xd6c9;
		internal const int UnknownUser = 0xd6c2;

		private static Dictionary<string, Store> _stores = new Dictionary<string, Store>();

		internal Store Store;
		private string _username;

		internal static COMException Error(int code, string message)
		{
			return new COMException(message, unchecked((int)0x80040000) | code);
		}

		public void Open(string SrcSafeIni, string Username, string Password)
		{
			string path = Path.GetFullPath(SrcSafeIni);
			if (!File.Exists(path))
				throw Error(BadIni, "No srcsafe.ini at " + SrcSafeIni);
			Store store;
			lock (_stores)
			{
				if (!_stores.TryGetValue(path, out store))
				{
					store = new Store(path);
					_stores[path] = store;
				}
			}
			lock (store)
			{
				string password;
				if (!store.Users.TryGetValue(Username, out password))
					throw Error(UnknownUser, "User \"" + Username + "\" not found");
				if (password != Password)
					throw Error(WrongPassword, "Invalid password");
			}
			Store = store;
			_username = Username;
		}

		public VSSItem get_VSSItem(string Spec, bool Deleted)
		{
			lock (Store)
			{
				Node node = Store.Find(Spec, Deleted);
				if (node == null)
					throw Error(NotFound, Spec + " was not found");
				return new VSSItemClass(this, node, -1);
			}
		}

		public IVSSUser get_User(string Name)
		{
			lock (Store)
			{
				if (!Store.Users.ContainsKey(Name))
					throw Error(UnknownUser, "User \"" + Name + "\" not found");
				return new VSSUserClass(Store, Name);
			}
		}

		public bool ProjectRightsEnabled
		{
			get { return false; }
		}

		public string Username
		{
			get { return _username; }
		}
	}

	/// <summary>
	/// One database: its users and its tree. Callers lock it around every read and change.
	/// </summary>
	internal class Store
	{
		internal Dictionary<string, string> Users = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		internal Node Root = Node.NewProject("", null);
		private long _seq;

		internal Store(string iniPath)
		{
			bool inUsers = false;
			foreach (string raw in File.ReadAllLines(iniPath))
			{
				string line = raw.Trim();
				if (line.Length == 0 || line.StartsWith(";"))
					continue;
				if (line.StartsWith("["))
				{
					inUsers = String.Compare(line, "[Users]", true) == 0;
					continue;
				}
				int eq = line.IndexOf('=');
				if (inUsers && eq > 0)
					Users[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
			}
			Root.History.Add(NewEntry(1, "", "", "Created"));
		}

		internal Entry NewEntry(int number, string user, string comment, string action)
		{
			Entry e = new Entry();
			e.Number = number;
			e.User = user;
			e.Date = DateTime.Now;
			e.Modified = e.Date;
			e.Comment = comment ?? "";
			e.Action = action;
			e.Seq = ++_seq;
			return e;
		}

		/// <summary>
		/// Finds "$/a/b". With deleted the last part must be a deleted item, without it a live one.
		/// </summary>
		internal Node Find(string spec, bool deleted)
		{
			if (spec == null || !spec.StartsWith("$"))
				return null;
			string[] parts = spec.Substring(1).Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
			Node node = Root;
			for (int i = 0; i < parts.Length && node != null; i++)
			{
				bool last = i == parts.Length - 1;
				node = node.Child(parts[i], last ? deleted : false) ?? (last || !deleted ? null : node.Child(parts[i], true));
			}
			return node;
		}
	}

	internal class Node
	{
		internal string Name;
		internal Node Parent;
		internal bool Deleted;
		internal string LocalSpec = "";
		internal List<Node> Children;
		internal List<Entry> History;
		internal FileData File;
		internal int Pin;
		// The Seq of the parent's history entry that added, shared or moved this item there.
		internal long Added;

		internal static Node NewProject(string name, Node parent)
		{
			Node n = new Node();
			n.Name = name;
			n.Parent = parent;
			n.Children = new List<Node>();
			n.History = new List<Entry>();
			return n;
		}

		internal bool IsProject
		{
			get { return Children != null; }
		}

		internal string Spec
		{
			get
			{
				if (Parent == null)
					return "$/";
				return (Parent.Parent == null ? "$/" : Parent.Spec + "/") + Name;
			}
		}

		internal Node Child(string name, bool deleted)
		{
			if (Children != null)
			{
				foreach (Node c in Children)
				{
					if (c.Deleted == deleted && String.Compare(c.Name, name, true) == 0)
						return c;
				}
			}
			return null;
		}
	}

	/// <summary>
	/// A file's own data, shared by every project it is linked into.
	/// </summary>
	internal class FileData
	{
		internal List<Entry> Versions = new List<Entry>();
		internal List<CheckoutData> Checkouts = new List<CheckoutData>();
		internal List<Node> Links = new List<Node>();
		internal bool Binary;
	}

	internal class Entry
	{
		internal int Number;
		internal string User;
		internal DateTime Date;
		internal DateTime Modified;
		internal string Comment;
		internal string Action;
		internal string Label = "";
		internal string LabelComment = "";
		internal byte[] Content;
		internal long Seq;
	}

	internal class CheckoutData
	{
		internal string User;
		internal string Project;
		internal int Version;
		internal DateTime Date;
		internal string Comment;
	}
}
