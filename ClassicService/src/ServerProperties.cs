using System;
using System.Collections;
using System.IO;

namespace ClassicService
{
	public partial class Server
	{
		/// <summary>
		/// Loads sossvr.prp from ExePath and sets the server's settings from its server.* keys.
		/// Returns false if the file can't be read or a value can't be parsed. Each serial number
		/// listed adds its user count to the licences; a refused one is logged and adds nothing.
		/// </summary>
		static bool ReadProperties()
		{
			Properties p = new Properties();
			if (!p.Load(Path.Combine(_Path, _PropertiesFile)))
			{
				return false;
			}

			try
			{
				string s = p.GetProperty("server.logtype");
				if (s != null)
				{
					Log.SetType(false, Int32.Parse(s));
				}

				_serverName = p.GetProperty("server.name");
				_ipAddress = p.GetProperty("server.ipaddress");
				s = p.GetProperty("server.unsecureport");
				if (s != null)
				{
					_UnsecurePort = Int32.Parse(s);
				}
				s = p.GetProperty("server.secureport");
				if (s != null)
				{
					_SecurePort = Int32.Parse(s);
				}

				_Databases = ParseProperty(p.GetProperty("server.databases")) ?? new ArrayList();
				_Aliases = ParseProperty(p.GetProperty("server.aliases")) ?? new ArrayList();

				// Each web project is "project=deploy folder".
				_WebProjects = new ArrayList();
				ArrayList webProjects = ParseProperty(p.GetProperty("server.webprojects"));
				if (webProjects != null)
				{
					foreach (string entry in webProjects)
					{
						int eq = entry.IndexOf('=');
						if (eq > 0)
						{
							WebProject wp = new WebProject();
							wp.Project = entry.Substring(0, eq).Trim();
							wp.DeployDir = entry.Substring(eq + 1).Trim();
							_WebProjects.Add(wp);
						}
					}
				}

				_excludedExtensions = ParseProperty(p.GetProperty("server.excludedextensions"));

				s = p.GetProperty("server.tempfolder");
				if (s != null)
				{
					SetTempFolder(s);
				}
				s = p.GetProperty("server.bugtrackingurl");
				if (s != null)
				{
					SetBugTrackingURL(s);
				}
				s = p.GetProperty("server.idletimeout");
				if (s != null)
				{
					BuildSettings.IdleMillis = Int32.Parse(s);
				}

				// A serial number is laid out as CreateDemoKey makes it: the user count at 8 to 11
				// and the expiry at 12 to 19, in hex, then the check digits at 24 to 31.
				ArrayList serials = ParseProperty(p.GetProperty("server.serialnumbers"));
				if (serials != null)
				{
					foreach (string serial in serials)
					{
						if (!AddLicenses(serial))
						{
							Log.Message("Refused serial number: {0}", serial);
						}
					}
				}

				// Registered users, in slot order from server.user1, only in the slots the licences
				// above pay for; any others go through ValidUser's licence check again.
				_validUsers = new ArrayList();
				for (int i = 1; i <= _nLicenses && (s = p.GetProperty("server.user" + i)) != null; i++)
				{
					_validUsers.Add(s);
				}
			}
			catch (Exception e)
			{
				Log.Message("Error reading {0}: {1}", _PropertiesFile, e.Message);
				return false;
			}
			return true;
		}

		static bool AddLicenses(string serial)
		{
			try
			{
				if (serial.Length != 32)
				{
					return false;
				}
				md5 m = new md5(serial.Substring(0, 24) + new string(chars));
				m.calc();
				if (!CheckSerialNumber(m.ToString(), serial.Substring(24)) || !CheckForDuplicates(serial))
				{
					return false;
				}
				_nLicenses += Convert.ToInt32(serial.Substring(8, 4), 16);
				long expires = Convert.ToInt64(serial.Substring(12, 8), 16);
				if (expires != 0)
				{
					_ExpirationDate = new DateTime(1970, 1, 1).AddSeconds(expires);
				}
				return true;
			}
			catch (FormatException)
			{
				return false;
			}
		}
	}
}
