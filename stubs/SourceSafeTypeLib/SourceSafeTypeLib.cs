// Stand-in for SourceSafeTypeLib, the automation interface of the source-control database that
// the server fronts. That database is a host program that can't be had here; these types are the
// ones the server calls, with only the members it calls, and VSSDatabaseClass does the work in
// memory (see VSSDatabaseClass.cs). The flag values are this stand-in's own.
using System;
using System.Collections;

namespace SourceSafeTypeLib
{
	public enum VSSItemType
	{
		VSSITEM_PROJECT = 0,
		VSSITEM_FILE = 1
	}

	public enum VSSFileStatus
	{
		VSSFILE_NOTCHECKEDOUT = 0,
		VSSFILE_CHECKEDOUT = 1,
		VSSFILE_CHECKEDOUT_ME = 2
	}

	[Flags]
	public enum VSSRights
	{
		VSSRIGHTS_READ = 0x1,
		VSSRIGHTS_CHKUPD = 0x2,
		VSSRIGHTS_ADDRENREM = 0x4,
		VSSRIGHTS_DESTROY = 0x8,
		VSSRIGHTS_ALL = 0xF
	}

	[Flags]
	public enum VSSFlags
	{
		VSSFLAG_USERRONO = 0x1,
		VSSFLAG_USERROYES = 0x2,
		VSSFLAG_TIMEMOD = 0x4,
		VSSFLAG_EOLCR = 0x8,
		VSSFLAG_EOLLF = 0x10,
		VSSFLAG_KEEPNO = 0x20,
		VSSFLAG_KEEPYES = 0x40,
		VSSFLAG_GETNO = 0x80,
		VSSFLAG_DELYES = 0x100,
		VSSFLAG_REPREPLACE = 0x200,
		VSSFLAG_REPMERGE = 0x400,
		VSSFLAG_RECURSNO = 0x800,
		VSSFLAG_RECURSYES = 0x2000,
		VSSFLAG_HISTIGNOREFILES = 0x4000
	}

	public interface IVSSDatabase
	{
		void Open(string SrcSafeIni, string Username, string Password);
		VSSItem get_VSSItem(string Spec, bool Deleted);
		IVSSUser get_User(string Name);
		bool ProjectRightsEnabled { get; }
		string Username { get; }
	}

	public interface IVSSItem
	{
		string Name { get; set; }
		string Spec { get; }
		int Type { get; }
		bool Deleted { get; set; }
		bool Binary { get; }
		int VersionNumber { get; }
		int IsCheckedOut { get; }
		string LocalSpec { get; set; }
		VSSItem Parent { get; }
		IVSSCheckouts Checkouts { get; }
		IVSSItems Links { get; }
		IVSSItems get_Items(bool IncludeDeleted);
		IVSSVersions get_Versions(int iFlags);
		VSSItem get_Version(object Version);
		bool get_IsDifferent(string Local);
		void Get(ref string Local, int iFlags);
		void Checkout(string Comment, string Local, int iFlags);
		void UndoCheckout(string Local, int iFlags);
		void Checkin(string Comment, string Local, int iFlags);
		VSSItem Add(string Local, string Comment, int iFlags);
		VSSItem NewSubproject(string Name, string Comment);
		void Label(string Label, string Comment);
		void Share(VSSItem pIItem, string Comment, int iFlags);
		void Branch(string Comment, int iFlags);
		void Move(VSSItem pINewParent);
		void Destroy();
	}

	public interface VSSItem : IVSSItem
	{
	}

	public interface IVSSItems : IEnumerable
	{
		int Count { get; }
		VSSItem this[int sItem] { get; }
	}

	public interface IVSSVersions : IEnumerable
	{
	}

	public interface IVSSVersion
	{
		int VersionNumber { get; }
		VSSItem VSSItem { get; }
		string Username { get; }
		DateTime Date { get; }
		string Comment { get; }
		string Label { get; }
		string LabelComment { get; }
		string Action { get; }
	}

	public interface IVSSCheckouts : IEnumerable
	{
		int Count { get; }
		IVSSCheckout this[int sItem] { get; }
	}

	public interface IVSSCheckout
	{
		string Username { get; }
		string Project { get; }
		int VersionNumber { get; }
		DateTime Date { get; }
		string Comment { get; }
	}

	public interface IVSSUser
	{
		string Password { set; }
		int get_ProjectRights(string Project);
	}
}
