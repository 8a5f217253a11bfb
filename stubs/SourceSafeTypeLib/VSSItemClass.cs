// Stand-in for the source-control database behind SourceSafeTypeLib: a file or project of the
// in-memory database (see VSSDatabaseClass.cs), as the latest version, a given version (from
// get_Version) or, for version 0, the mark that Share reads as an unpin.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace SourceSafeTypeLib
{
	internal class VSSItemClass : VSSItem
	{
		private VSSDatabaseClass _db;
		private Node _node;
		private int _version;
		// For a project got at a version, and its sub-projects: the point of history (an
		// Entry.Seq) that get_Items lists the children at; 0 lists them as they are now.
		private long _at;

		internal VSSItemClass(VSSDatabaseClass db, Node node, int version)
		{
			_db = db;
			_node = node;
			_version = version;
		}

		private Store Store
		{
			get { return _db.Store; }
		}

		private static bool Has(int flags, VSSFlags flag)
		{
			return (flags & (int)flag) != 0;
		}

		private void RequireFile()
		{
			if (_node.IsProject)
				throw VSSDatabaseClass.Error(VSSDatabaseClass.NotFound, _node.Spec + " is not a file");
		}

		private void RequireProject()
		{
			if (!_node.IsProject)
				throw VSSDatabaseClass.Error(VSSDatabaseClass.NotFound, _node.Spec + " is not a project");
		}

		private Entry AddHistory(Node project, string comment, string action)
		{
			Entry e = Store.NewEntry(project.History.Count + 1, _db.Username, comment, action);
			project.History.Add(e);
			return e;
		}

		private void RequireFreeName(Node project, string name)
		{
			if (project.Child(name, false) != null)
				throw VSSDatabaseClass.Error(VSSDatabaseClass.AlreadyExists, name + " already exists in " + project.Spec);
		}

		private Entry Current
		{
			get { return _node.File.Versions[VersionNumber - 1]; }
		}

		private CheckoutData MyCheckout
		{
			get
			{
				foreach (CheckoutData co in _node.File.Checkouts)
				{
					if (String.Compare(co.User, _db.Username, true) == 0)
						return co;
				}
				return null;
			}
		}

		/// <summary>
		/// Every line end of data made into eol; bytes map to chars one to one.
		/// </summary>
		private static byte[] Eol(byte[] data, string eol)
		{
			StringBuilder sb = new StringBuilder(data.Length);
			foreach (byte b in data)
				sb.Append((char)b);
			string s = Regex.Replace(sb.ToString(), "\r\n|\r|\n", eol);
			byte[] result = new byte[s.Length];
			for (int i = 0; i < s.Length; i++)
				result[i] = (byte)s[i];
			return result;
		}

		/// <summary>
		/// A text file sent with Unix or Mac line ends is kept with CR LF.
		/// </summary>
		private byte[] ToStore(byte[] data, int flags, bool binary)
		{
			if (!binary && (Has(flags, VSSFlags.VSSFLAG_EOLLF) || Has(flags, VSSFlags.VSSFLAG_EOLCR)))
				return Eol(data, "\r\n");
			return data;
		}

		private Entry NewVersion(byte[] content, string comment, string action, string local, int flags)
		{
			Entry e = Store.NewEntry(_node.File.Versions.Count + 1, _db.Username, comment, action);
			e.Content = content;
			if (local != null && Has(flags, VSSFlags.VSSFLAG_TIMEMOD))
				e.Modified = File.GetLastWriteTime(local);
			_node.File.Versions.Add(e);
			return e;
		}

		private void AddCheckout(string comment)
		{
			CheckoutData co = new CheckoutData();
			co.User = _db.Username;
			co.Project = _node.Parent.Spec;
			co.Version = VersionNumber;
			co.Date = DateTime.Now;
			co.Comment = comment ?? "";
			_node.File.Checkouts.Add(co);
		}

		private static void WriteFile(string local, Entry version, bool binary, int flags)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(local)));
			if (File.Exists(local))
				File.SetAttributes(local, FileAttributes.Normal);
			byte[] content = version.Content;
			if (!binary && Has(flags, VSSFlags.VSSFLAG_EOLLF))
				content = Eol(content, "\n");
			else if (!binary && Has(flags, VSSFlags.VSSFLAG_EOLCR))
				content = Eol(content, "\r");
			File.WriteAllBytes(local, content);
			if (Has(flags, VSSFlags.VSSFLAG_TIMEMOD))
				File.SetLastWriteTime(local, version.Modified);
			if (Has(flags, VSSFlags.VSSFLAG_USERROYES))
				File.SetAttributes(local, FileAttributes.ReadOnly);
		}

		public string Name
		{
			get { return _node.Name; }
			set
			{
				lock (Store)
				{
					if (_node.Parent == null)
						throw VSSDatabaseClass.Error(VSSDatabaseClass.AlreadyExists, "The root can't be renamed");
					RequireFreeName(_node.Parent, value);
					AddHistory(_node.Parent, "", "Renamed " + _node.Name + " to " + value);
					_node.Name = value;
				}
			}
		}

		public string Spec
		{
			get { lock (Store) return _node.Spec; }
		}

		public int Type
		{
			get { return (int)(_node.IsProject ? VSSItemType.VSSITEM_PROJECT : VSSItemType.VSSITEM_FILE); }
		}

		public bool Deleted
		{
			get { return _node.Deleted; }
			set
			{
				lock (Store)
				{
					if (_node.Parent == null || _node.Deleted == value)
						return;
					if (!value)
						RequireFreeName(_node.Parent, _node.Name);
					_node.Deleted = value;
					AddHistory(_node.Parent, "", (value ? "Deleted " : "Recovered ") + _node.Name);
				}
			}
		}

		public bool Binary
		{
			get { return !_node.IsProject && _node.File.Binary; }
		}

		public int VersionNumber
		{
			get
			{
				lock (Store)
				{
					if (_version > 0)
						return _version;
					if (_node.IsProject)
						return _node.History.Count;
					return _node.Pin > 0 ? _node.Pin : _node.File.Versions.Count;
				}
			}
		}

		public int IsCheckedOut
		{
			get
			{
				lock (Store)
				{
					if (_node.IsProject || _node.File.Checkouts.Count == 0)
						return (int)VSSFileStatus.VSSFILE_NOTCHECKEDOUT;
					return (int)(MyCheckout != null ? VSSFileStatus.VSSFILE_CHECKEDOUT_ME : VSSFileStatus.VSSFILE_CHECKEDOUT);
				}
			}
		}

		public string LocalSpec
		{
			get { return _node.LocalSpec; }
			set { _node.LocalSpec = value ?? ""; }
		}

		public VSSItem Parent
		{
			get { return _node.Parent == null ? null : new VSSItemClass(_db, _node.Parent, -1); }
		}

		public IVSSCheckouts Checkouts
		{
			get
			{
				lock (Store)
				{
					List<object> list = new List<object>();
					if (!_node.IsProject)
					{
						foreach (CheckoutData co in _node.File.Checkouts)
							list.Add(new VSSCheckoutClass(co));
					}
					return new VSSCollection(list);
				}
			}
		}

		public IVSSItems Links
		{
			get
			{
				lock (Store)
				{
					List<object> list = new List<object>();
					if (!_node.IsProject)
					{
						foreach (Node link in _node.File.Links)
							list.Add(new VSSItemClass(_db, link, -1));
					}
					return new VSSCollection(list);
				}
			}
		}

		public IVSSItems get_Items(bool IncludeDeleted)
		{
			lock (Store)
			{
				RequireProject();
				List<object> list = new List<object>();
				foreach (Node child in _node.Children)
				{
					if ((IncludeDeleted || !child.Deleted) && (_at == 0 || child.Added <= _at))
						list.Add(_at > 0 ? ItemAt(child) : new VSSItemClass(_db, child, -1));
				}
				return new VSSCollection(list);
			}
		}

		/// <summary>
		/// A child as it was at _at: a file at its last version by then, a project at that point.
		/// </summary>
		private VSSItemClass ItemAt(Node child)
		{
			int number = 0;
			foreach (Entry e in child.IsProject ? child.History : child.File.Versions)
			{
				if (e.Seq <= _at)
					number = e.Number;
			}
			VSSItemClass item = new VSSItemClass(_db, child, number);
			item._at = _at;
			return item;
		}

		/// <summary>
		/// Newest first. A project lists its own actions and its files' versions, and its
		/// subprojects' with VSSFLAG_RECURSYES.
		/// </summary>
		public IVSSVersions get_Versions(int iFlags)
		{
			lock (Store)
			{
				List<VSSVersionClass> list = new List<VSSVersionClass>();
				CollectVersions(_node, iFlags, list);
				list.Sort(delegate(VSSVersionClass a, VSSVersionClass b) { return b.Entry.Seq.CompareTo(a.Entry.Seq); });
				return new VSSCollection(new List<object>(list.ToArray()));
			}
		}

		private void CollectVersions(Node node, int flags, List<VSSVersionClass> list)
		{
			List<Entry> entries = node.IsProject ? node.History : node.File.Versions;
			foreach (Entry e in entries)
				list.Add(new VSSVersionClass(new VSSItemClass(_db, node, node.IsProject ? -1 : e.Number), e));
			if (!node.IsProject || (node != _node && !Has(flags, VSSFlags.VSSFLAG_RECURSYES)))
				return;
			foreach (Node child in node.Children)
			{
				if (child.IsProject ? Has(flags, VSSFlags.VSSFLAG_RECURSYES) : !Has(flags, VSSFlags.VSSFLAG_HISTIGNOREFILES))
					CollectVersions(child, flags, list);
			}
		}

		/// <summary>
		/// A version number, a number as text, or a label.
		/// </summary>
		public VSSItem get_Version(object Version)
		{
			lock (Store)
			{
				List<Entry> entries = _node.IsProject ? _node.History : _node.File.Versions;
				int number;
				// A date, which SourceSafe also accepts as a Version, is not looked up in this
				// stub. Only a number or a label is; any other string matches no label and throws
				// BadVersion.
				if (Version is int)
					number = (int)Version;
				else if (!Int32.TryParse(Convert.ToString(Version), out number))
				{
					number = -1;
					foreach (Entry e in entries)
					{
						if (e.Label == Convert.ToString(Version))
							number = e.Number;
					}
				}
				if (number < 0 || number > entries.Count || (number == 0 && _node.IsProject))
					throw VSSDatabaseClass.Error(VSSDatabaseClass.BadVersion, "No version " + Version + " of " + _node.Spec);
				VSSItemClass item = new VSSItemClass(_db, _node, number);
				if (_node.IsProject)
					item._at = entries[number - 1].Seq;
				return item;
			}
		}

		/// <summary>
		/// Compares Local with this version; for a text file line ends don't count.
		/// </summary>
		public bool get_IsDifferent(string Local)
		{
			lock (Store)
			{
				RequireFile();
				byte[] local = File.ReadAllBytes(Local);
				byte[] stored = Current.Content;
				if (!Binary)
				{
					local = Eol(local, "\n");
					stored = Eol(stored, "\n");
				}
				return Convert.ToBase64String(local) != Convert.ToBase64String(stored);
			}
		}

		/// <summary>
		/// Writes a file to Local, or every file of a project into the folder Local.
		/// </summary>
		public void Get(ref string Local, int iFlags)
		{
			lock (Store)
			{
				if (String.IsNullOrEmpty(Local) || Has(iFlags, VSSFlags.VSSFLAG_GETNO))
					return;
				if (!_node.IsProject)
				{
					WriteFile(Local, Current, Binary, iFlags);
					return;
				}
				Directory.CreateDirectory(Local);
				// This stub writes only the project's own live files into Local and skips
				// subprojects whatever the flags. SourceSafe, given VSSFLAG_RECURSYES, also gets
				// the files of every subproject.
				foreach (Node child in _node.Children)
				{
					if (!child.IsProject && !child.Deleted)
						WriteFile(Path.Combine(Local, child.Name), child.File.Versions[(child.Pin > 0 ? child.Pin : child.File.Versions.Count) - 1], child.File.Binary, iFlags);
				}
			}
		}

		public void Checkout(string Comment, string Local, int iFlags)
		{
			lock (Store)
			{
				RequireFile();
				if (_node.Pin > 0)
					throw VSSDatabaseClass.Error(VSSDatabaseClass.Pinned, _node.Spec + " is pinned");
				if (_node.File.Checkouts.Count > 0)
					throw VSSDatabaseClass.Error(MyCheckout != null ? VSSDatabaseClass.CheckedOutByYou : VSSDatabaseClass.AlreadyCheckedOut, _node.Spec + " is checked out");
				AddCheckout(Comment);
				if (!String.IsNullOrEmpty(Local) && !Has(iFlags, VSSFlags.VSSFLAG_GETNO))
					WriteFile(Local, Current, Binary, iFlags);
			}
		}

		public void UndoCheckout(string Local, int iFlags)
		{
			lock (Store)
			{
				RequireFile();
				CheckoutData co = MyCheckout;
				if (co == null)
					throw VSSDatabaseClass.Error(VSSDatabaseClass.NotCheckedOut, _node.Spec + " is not checked out to you");
				_node.File.Checkouts.Remove(co);
				if (String.IsNullOrEmpty(Local))
					return;
				if (Has(iFlags, VSSFlags.VSSFLAG_DELYES))
				{
					if (File.Exists(Local))
					{
						File.SetAttributes(Local, FileAttributes.Normal);
						File.Delete(Local);
					}
				}
				else if (!Has(iFlags, VSSFlags.VSSFLAG_GETNO))
					WriteFile(Local, Current, Binary, iFlags);
			}
		}

		public void Checkin(string Comment, string Local, int iFlags)
		{
			lock (Store)
			{
				RequireFile();
				if (_node.Pin > 0)
					throw VSSDatabaseClass.Error(VSSDatabaseClass.Pinned, _node.Spec + " is pinned");
				CheckoutData co = MyCheckout;
				if (co == null)
					throw VSSDatabaseClass.Error(VSSDatabaseClass.NotCheckedOut, _node.Spec + " is not checked out to you");
				// A missing or unreadable Local fails here with the IOException from
				// File.ReadAllBytes. SourceSafe would report the failure as a COMException.
				NewVersion(ToStore(File.ReadAllBytes(Local), iFlags, Binary), Comment, "Checked in " + _node.Parent.Spec, Local, iFlags);
				if (Has(iFlags, VSSFlags.VSSFLAG_KEEPYES))
					co.Version = VersionNumber;
				else
					_node.File.Checkouts.Remove(co);
			}
		}

		public VSSItem Add(string Local, string Comment, int iFlags)
		{
			lock (Store)
			{
				RequireProject();
				string name = Path.GetFileName(Local);
				RequireFreeName(_node, name);
				byte[] data = File.ReadAllBytes(Local);
				Node node = new Node();
				node.Name = name;
				node.Parent = _node;
				node.File = new FileData();
				node.File.Binary = Array.IndexOf(data, (byte)0) >= 0;
				node.File.Links.Add(node);
				VSSItemClass added = new VSSItemClass(_db, node, -1);
				added.NewVersion(added.ToStore(data, iFlags, node.File.Binary), Comment, "Created", Local, iFlags);
				_node.Children.Add(node);
				node.Added = AddHistory(_node, Comment, "Added " + name).Seq;
				if (Has(iFlags, VSSFlags.VSSFLAG_KEEPYES))
					added.AddCheckout(Comment);
				return added;
			}
		}

		public VSSItem NewSubproject(string Name, string Comment)
		{
			lock (Store)
			{
				RequireProject();
				RequireFreeName(_node, Name);
				Node node = Node.NewProject(Name, _node);
				_node.Children.Add(node);
				AddHistory(node, Comment, "Created");
				node.Added = AddHistory(_node, Comment, "Added " + Name).Seq;
				return new VSSItemClass(_db, node, -1);
			}
		}

		/// <summary>
		/// A file's label goes on its version; a project's is a new entry of its history.
		/// </summary>
		public void Label(string Label, string Comment)
		{
			lock (Store)
			{
				if (String.IsNullOrEmpty(Label))
					throw VSSDatabaseClass.Error(VSSDatabaseClass.BadVersion, "No label given");
				Entry e;
				if (_node.IsProject)
				{
					AddHistory(_node, "", "Labeled " + Label);
					e = _node.History[_node.History.Count - 1];
				}
				else
					e = Current;
				e.Label = Label;
				e.LabelComment = Comment ?? "";
			}
		}

		/// <summary>
		/// Links a file into this project. Sharing a given version of a file into its own project
		/// pins it there, and version 0 unpins it.
		/// </summary>
		public void Share(VSSItem pIItem, string Comment, int iFlags)
		{
			lock (Store)
			{
				RequireProject();
				VSSItemClass source = (VSSItemClass)pIItem;
				source.RequireFile();
				Node file = source._node;
				if (file.Parent == _node && source._version >= 0)
				{
					file.Pin = source._version;
					if (source._version > 0)
						AddHistory(_node, Comment, "Pinned " + file.Name + " to version " + source._version);
					else
						AddHistory(_node, Comment, "Unpinned " + file.Spec);
					return;
				}
				RequireFreeName(_node, file.Name);
				Node link = new Node();
				link.Name = file.Name;
				link.Parent = _node;
				link.File = file.File;
				file.File.Links.Add(link);
				_node.Children.Add(link);
				link.Added = AddHistory(_node, Comment, "Shared " + file.Spec).Seq;
			}
		}

		/// <summary>
		/// Gives this link a file of its own, with the history up to the version it shows, and
		/// adds a version for the branch.
		/// </summary>
		public void Branch(string Comment, int iFlags)
		{
			lock (Store)
			{
				RequireFile();
				int at = VersionNumber;
				FileData branch = new FileData();
				branch.Binary = _node.File.Binary;
				branch.Versions.AddRange(_node.File.Versions.GetRange(0, at));
				_node.File.Links.Remove(_node);
				_node.File = branch;
				_node.Pin = 0;
				branch.Links.Add(_node);
				NewVersion(branch.Versions[at - 1].Content, Comment, "Branched at version " + at, null, iFlags);
			}
		}

		public void Move(VSSItem pINewParent)
		{
			lock (Store)
			{
				Node target = ((VSSItemClass)pINewParent)._node;
				// This stub moves a file as readily as a project. SourceSafe's Move takes only a
				// project.
				for (Node n = target; n != null; n = n.Parent)
				{
					if (n == _node)
						throw VSSDatabaseClass.Error(VSSDatabaseClass.AlreadyExists, "Can't move " + _node.Spec + " into itself");
				}
				RequireFreeName(target, _node.Name);
				string from = _node.Spec;
				_node.Parent.Children.Remove(_node);
				AddHistory(_node.Parent, "", "Moved " + _node.Name + " to " + target.Spec);
				_node.Parent = target;
				target.Children.Add(_node);
				_node.Added = AddHistory(target, "", "Moved " + from + " here").Seq;
			}
		}

		public void Destroy()
		{
			lock (Store)
			{
				if (_node.Parent == null)
					throw VSSDatabaseClass.Error(VSSDatabaseClass.NotFound, "The root can't be destroyed");
				_node.Parent.Children.Remove(_node);
				if (!_node.IsProject)
					_node.File.Links.Remove(_node);
				AddHistory(_node.Parent, "", "Destroyed " + _node.Name);
			}
		}
	}
}
