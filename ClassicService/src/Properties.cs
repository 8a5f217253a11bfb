/*
 * Keeps name=value settings in a table that Load fills from a text file, GetProperty reads, Put
 * changes and Save rewrites to the file name Load last received, so Load must run before Save.
 * Comment lines are dropped unless they start with "#server".
 */
using System;
using System.IO;
using System.Collections;

namespace ClassicService
{
	/// <summary>
	/// Reads and writes a simple name=value properties file.
	/// </summary>
	public class Properties
	{
		private Hashtable	_props = new Hashtable();
		private ArrayList	_comments = new ArrayList();
		private string		_filename = null;

		public Properties()
		{
		}
		public bool Load(string file)
		{
			StreamReader sr = null;
			try
			{
				_filename = file;
				sr = new StreamReader(file);
				string line;
				while ((line = sr.ReadLine())!=null)
				{
					if (line != null && line.Length > 0)
					{
						if (line[0] != '#' && line.IndexOf('=') >= 0)
						{
							// Splits at the first '=', so "a=b=c" gives name "a" and value "b=c";
							// when a name repeats, the last value wins.
							int eq = line.IndexOf('=');
							string propName	= line.Substring(0,eq);
							string propVal	= line.Substring(eq+1,line.Length-(eq+1));
							_props[propName] = propVal;
						}
						else if (line.StartsWith("#server"))
						{
							_comments.Add(line);
						}
					}
				}
				sr.Close();
				return true;
			}
			catch (System.Exception ie)
			{
				Log.Message("Properties.Load error: {0}", ie.Message);
				if (sr != null)
					sr.Close();
				return false;
			}
		}
		public string GetProperty(string property)
		{
			// Returns null when the name is absent.
			string ret = (string)_props[property];
			return ret;
		}
		public void Save()
		{
			try
			{
				if (File.Exists(_filename+".old"))
					File.Delete(_filename+".old");
				// Keeps the previous file as a backup; if this fails, the failure is logged and
				// the write still goes ahead.
				File.Move(_filename,_filename+".old");
			}
			catch (System.Exception)
			{
				Log.Message("Unable to backup {0}", _filename);
			}
			StreamWriter sw = null;
			try
			{
				sw = File.CreateText(_filename);
				sw.WriteLine("#{0}", BuildSettings.PropertiesHeader);
				sw.WriteLine("#{0} - {1}", System.DateTime.Now.ToLongDateString(), System.DateTime.Now.ToLongTimeString());

				// Settings come out in hashtable order, not file order, and the kept comments
				// follow them.
				foreach (string key in _props.Keys)
					sw.WriteLine("{0}={1}", key, _props[key]);
				foreach (string comment in _comments)
					sw.WriteLine(comment);
			}
			finally
			{
				if (sw != null)
				{
					sw.Flush();
					sw.Close();
				}
			}
		}
		public void Put(string property, string prop_value)
		{
			_props[property] = prop_value;
		}
	}
}
