// Stand-in for the source-control database behind SourceSafeTypeLib: the collections, history
// entries, checkouts and users that the in-memory database (see VSSDatabaseClass.cs) hands out.
using System;
using System.Collections;
using System.Collections.Generic;

namespace SourceSafeTypeLib
{
	/// <summary>
	/// A snapshot, indexed from 1. Its enumerator's Current is null before the first and after the
	/// last element, which the callers' history loops stop on.
	/// </summary>
	internal class VSSCollection : IVSSItems, IVSSVersions, IVSSCheckouts
	{
		private List<object> _list;

		internal VSSCollection(List<object> list)
		{
			_list = list;
		}

		public int Count
		{
			get { return _list.Count; }
		}

		VSSItem IVSSItems.this[int sItem]
		{
			get { return (VSSItem)_list[sItem - 1]; }
		}

		IVSSCheckout IVSSCheckouts.this[int sItem]
		{
			get { return (IVSSCheckout)_list[sItem - 1]; }
		}

		public IEnumerator GetEnumerator()
		{
			return new Enumerator(_list);
		}

		private class Enumerator : IEnumerator
		{
			private List<object> _list;
			private int _index = -1;

			internal Enumerator(List<object> list)
			{
				_list = list;
			}

			public object Current
			{
				get { return _index >= 0 && _index < _list.Count ? _list[_index] : null; }
			}

			public bool MoveNext()
			{
				if (_index < _list.Count)
					_index++;
				return _index < _list.Count;
			}

			public void Reset()
			{
				_index = -1;
			}
		}
	}

	internal class VSSVersionClass : IVSSVersion
	{
		private VSSItem _item;
		internal Entry Entry;

		internal VSSVersionClass(VSSItem item, Entry entry)
		{
			_item = item;
			Entry = entry;
		}

		public int VersionNumber { get { return Entry.Number; } }
		public VSSItem VSSItem { get { return _item; } }
		public string Username { get { return Entry.User; } }
		public DateTime Date { get { return Entry.Date; } }
		public string Comment { get { return Entry.Comment; } }
		public string Label { get { return Entry.Label; } }
		public string LabelComment { get { return Entry.LabelComment; } }
		public string Action { get { return Entry.Action; } }
	}

	internal class VSSCheckoutClass : IVSSCheckout
	{
		private CheckoutData _data;

		internal VSSCheckoutClass(CheckoutData data)
		{
			_data = data;
		}

		public string Username { get { return _data.User; } }
		public string Project { get { return _data.Project; } }
		public int VersionNumber { get { return _data.Version; } }
		public DateTime Date { get { return _data.Date; } }
		public string Comment { get { return _data.Comment; } }
	}

	/// <summary>
	/// Rights are not enforced, so every user holds them all.
	/// </summary>
	internal class VSSUserClass : IVSSUser
	{
		private Store _store;
		private string _name;

		internal VSSUserClass(Store store, string name)
		{
			_store = store;
			_name = name;
		}

		public string Password
		{
			set { lock (_store) _store.Users[_name] = value ?? ""; }
		}

		public int get_ProjectRights(string Project)
		{
			return (int)VSSRights.VSSRIGHTS_ALL;
		}
	}
}
