/*
 * Holds the server's process-wide settings in static fields and brings the server up. Startup
 * finds the install directory from the entry assembly or the service's registry ImagePath, places
 * the temp folder beneath it and calls ReadProperties. It then starts a secure and/or unsecure
 * Listener and gives up unless at least one is listening. Static helpers apply single settings,
 * check serial numbers against an md5-derived checksum, and admit users up to a license count,
 * writing new ones back to the properties file. _validUsers has no initializer, so it must be
 * assigned before ValidUser is called.
 */
using System;
using System.Resources;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Diagnostics;
using System.IO;
using System.Configuration.Install;
using SourceSafeTypeLib;
using System.Reflection;
using System.Collections;
using System.Web.Services.Protocols;
using Microsoft.Win32;
using System.Management;
using System.ServiceProcess;
using ICSharpCode.SharpZipLib.Tar;
using ICSharpCode.SharpZipLib.Zip;
using System.Web.Services;


namespace ClassicService
{
      public partial class Server 
      {
        public const int CURRENT_VERSION_NUMBER = 4;

        /// <summary>
        /// Registry key under HKEY_LOCAL_MACHINE whose ImagePath value Startup reads to locate the
        /// executable's directory.
        /// </summary>
        const string _RegistryKey = @"SYSTEM\CurrentControlSet\Services\SosSvrSvc.net";
        const string _PathKey = "ImagePath";
        /// <summary>
        /// Combined with _Path in ValidUser to load and save the properties file that stores
        /// admitted users.
        /// </summary>
        const string _PropertiesFile = "sossvr.prp";
    
        // File size constants
        private const long _kilobyte = 1024;
        /// <summary>
        /// Binary multiples (1024² and 1024³) used as thresholds by GetPrettySize, even though the
        /// labels printed are MB and GB.
        /// </summary>
        private const long _megabyte = 1048576;
        private const long _gigabyte = 1073741824;

        /// <summary>
        /// After Startup this ends with a backslash, for example "C:\Svc\", so it names a
        /// directory.
        /// </summary>
        static string _Path = null;
        static string _TempPath = null;
        static string _serverName = null;
        static string _ipAddress = null;
        static string _BugURL = null;
        /// <summary>
        /// -1 means the port is disabled: Startup creates a listener only for a port &gt;= 0.
        /// </summary>
        static int _UnsecurePort = -1;
        static int _SecurePort = -1;
        
        /// <summary>
        /// Key length handed to the secure listener; the unsecure listener gets 0.
        /// </summary>
        private int _nDefaultKeyLen = 16;
        static System.Collections.ArrayList _validUsers;
        /// <summary>
        /// Databases and aliases start as empty lists, so their getters return empty read-only
        /// views; _WebProjects starts null, so WebProjects returns null until it is assigned.
        /// </summary>
        static System.Collections.ArrayList _Databases = new System.Collections.ArrayList();
        static System.Collections.ArrayList _Aliases = new System.Collections.ArrayList();
        static System.Collections.ArrayList _WebProjects = null;        
        static bool _bProjectRightsEnabled = false;
        /// <summary>
        /// ValidUser refuses new names once the user list holds this many entries, so with the
        /// default 0 no new user is admitted.
        /// </summary>
        static int _nLicenses = 0;
        static DateTime _ExpirationDate = DateTime.MinValue;

        /// <summary>
        /// Listeners created by Startup, in creation order: the secure listener, if any, comes
        /// first.
        /// </summary>
        System.Collections.ArrayList _listeners = new System.Collections.ArrayList(); 
    
        public Server() 
        {
        }

        /// <summary>
        /// Returns false when ReadProperties fails or no listener ends up listening, and true
        /// otherwise; the install path must be resolved first because _TempPath and the properties
        /// file are derived from it.
        /// </summary>
        public bool Startup(string[] args) 
        {
            // calculate this servers path. From the executing assembly when arg[0] is "1"
            if (args != null && args.Length > 0 && args[0] == "1")
            {
                Assembly entry = Assembly.GetExecutingAssembly();
                string s = entry.Location;
                // Example: a location of "C:\Svc\server.exe" gives index 6 and _Path "C:\Svc\";
                // with no backslash the index is -1 and _Path becomes "".
                int index = s.LastIndexOf('\\');
                _Path = s.Substring(0,index+1);

            } 
            // else from registry
            else 
            {
                // A missing key makes OpenSubKey return null, and a missing value leaves _Path
                // null; either way the next access throws, and the catch falls back to the
                // assembly location.
                try 
                {
                    RegistryKey key = Registry.LocalMachine.OpenSubKey(_RegistryKey);
                    _Path = (string)key.GetValue(_PathKey);
                    // ImagePath may be quoted: "\"C:\Svc\server.exe\"" loses its quotes here and
                    // then becomes "C:\Svc\" on the next line.
                    if (_Path.StartsWith("\"") && _Path.EndsWith("\""))
                    {
                        _Path = _Path.Substring(1,_Path.Length - 2);
                    }
                    _Path = _Path.Substring(0,_Path.LastIndexOf('\\')+1);
                    key.Close();
                }
                catch (Exception e) 
                {
                    Log.Message(System.Diagnostics.TraceLevel.Error,"Error trying to find application path from registry. {0}\r\n\tTrying another method. ", e.Message);
                    Assembly entry = Assembly.GetExecutingAssembly();
                    string s = entry.Location;
                    int index = s.LastIndexOf('\\');
                    _Path = s.Substring(0,index+1);
                }
            }
			
			// set the temporary directory
			_TempPath = Path.Combine(_Path, "temp");
			
			// The default temp path is set before properties are read, so a later SetTempFolder
			// call that fails keeps this default as its fallback.
			if (!ReadProperties()) 
			{
				return false;
			}

			// With no configured name, the DNS host name is used in the listening messages below.
			if (_serverName == null) 
			{
				_serverName = Dns.GetHostName();
			}

			IPAddress ipAddress = null;
			// A null address binds to all local interfaces. A malformed configured address makes
			// IPAddress.Parse throw, and that exception is not caught here.
			if (_ipAddress == null) 
			{
				ipAddress = IPAddress.Any;
			} 
			else 
			{
				ipAddress = IPAddress.Parse(_ipAddress);
				Log.Message("Server will bind to user configured local address: {0}",_ipAddress);
				Trace.WriteLine("");
			}
    
			// The secure listener is skipped in standard builds and when no secure port is
			// configured.
			if (!BuildSettings.BuildStandard && _SecurePort >= 0) 
			{
				Listener sl = new Listener(ipAddress, _SecurePort, true, _nDefaultKeyLen);
				_listeners.Add(sl);
				sl.Start();
				Log.Message("{0} is attempting to listen for connections on secure port {1}", _serverName, _SecurePort);
			}
			
			if (_UnsecurePort >= 0) 
			{
				Listener ul = new Listener(ipAddress, _UnsecurePort, false, 0);
				_listeners.Add(ul);
				ul.Start();
				Log.Message("{0} is attempting to listen for connections on unsecure port {1}", _serverName, _UnsecurePort);
			}

			// alert if no listener created
			Trace.WriteLine("");
			// Start may not have succeeded, so each listener is asked whether it is listening; one
			// working listener is enough to continue.
			bool bListening = false;
			foreach (Listener l in _listeners) 
			{
				if (l.Listening()) 
				{
					bListening = true;
				}
			}			
			if (!bListening) 
			{
				Log.Message("The server is unable to listen on any ports. Shutting down the server.");
				return false;
			}

			// remove any unused temporary directories
			RemoveTempFolders();
    
			return true;
		}

        /// <summary>
        /// Returns the live list rather than a copy, so callers see and share the same collection.
        /// </summary>
        public System.Collections.ArrayList Listeners 
        {
            get 
            {
                return _listeners;
            }
        }
    
        // for demo key generation
        private string CreateDemoKey() 
        {
            // Builds a key that ends 30 days from now: the seconds since 1970-01-01 (local time)
            // are written as 8 lowercase hex digits and framed by fixed fields, giving 24
            // characters. Four 2-character slices of an md5 digest are then appended, making 32
            // characters in all.
            System.DateTime now = System.DateTime.Now;
            now = now.AddDays(30.0);
            System.DateTime then = new System.DateTime(1970,1,1,0,0,0,0);
            System.TimeSpan span = now - then;
            long t = span.Ticks;
            // 10,000 ticks per millisecond and 1,000 milliseconds per second turn the span into
            // whole seconds.
            long ms = t/10000;
            long n = ms/1000;
            String s = string.Format("{0:x}",n);
            
            // make sure its 8 characters long. 
            int l = s.Length;
            // More than 8 hex digits (2^32 seconds or more) cannot fit the fixed field, so an
            // empty key is returned; shorter values are left-padded with '0'.
            if (l > 8) {
                return "";
            }
            while (l < 8) 
            {
                s = "0" + s;
                l++;
            }
            string s2 = "00000001" + "000a" + s + "0004";
            // The digest input is s2 followed by all 22 characters of chars, in order.
            md5 m = new md5(s2 + chars[0] + chars[1] + chars[2] + chars[3] + chars[4] + chars[5] + chars[6] +
                chars[7] + chars[8] + chars[9] + chars[10] + chars[11] + chars[12] + chars[13] + chars[14] +
                chars[15] + chars[16] + chars[17] + chars[18] + chars[19] + chars[20] + chars[21]);
            m.calc();
            string s3 = m.ToString();        
            // The slices come from offsets 30, 16, 2 and 24, in that order, which is the same
            // order CheckSerialNumber reads them back.
            string h1 = s3.Substring(30,2);
            string h2 = s3.Substring(16,2);
            string h3 = s3.Substring(2,2);
            string h4 = s3.Substring(24,2);
            return s2 + h1 + h2 + h3 + h4;
        }
    
        /// <summary>
        /// Fixed suffix appended to the hashed input in CreateDemoKey; changing any character
        /// changes every generated key.
        /// </summary>
        static char[] chars = {'P','L', 'A', 'C', 'E', 'H', 'O', 'L', 'D', 'E', 'R', 'S', 'A', 'L',
                                 'T', 'V', 'A', 'L', 'U', 'E', '0', '0'};

        /// <summary>
        /// Accepts the folder only if it exists or can be created, and a probe file can be created
        /// in it; on any failure it logs and keeps the current _TempPath.
        /// </summary>
        static void SetTempFolder(string tmpFolder) 
        {
            if (!Directory.Exists(tmpFolder)) 
            {
                Log.Message("Specified temporary folder does not exist. Trying to create.");
                try 
                {
                    Directory.CreateDirectory(tmpFolder);
                } 
                catch (Exception e) 
                {
                    Log.Message("Unable to create temporary folder path: {0}", e.Message);
                    Log.Message("\tUsing default temporary folder: {0}", _TempPath);
                    return;
                }
            }

            // see if we can create a file in this folder
            try 
            {
                // File.Create overwrites an existing testfile.txt, which is then deleted.
                string tmpFile = Path.Combine(tmpFolder, "testfile.txt");
                FileStream f = File.Create(tmpFile);
                f.Close();
                if (File.Exists(tmpFile)) 
                {
                    File.Delete(tmpFile);
                }
            } 
            catch (Exception e) 
            {
                Log.Message("Unable to create temporary file in specified temp folder: {0}", e.Message);
                Log.Message("\tUsing default temporary folder: {0}", _TempPath);
                return;
            }
    
            _TempPath = tmpFolder;
            Log.Message("\r\nSet temp folder to: {0}", _TempPath);
        }
    
        static void SetBugTrackingURL(string bugURL) 
        {
            _BugURL = bugURL;
            Log.Message("\r\nBug tracking URL: {0}",_BugURL);
        }
    
        /// <summary>
        /// Serial numbers accepted so far in this process, shared by every caller of
        /// CheckForDuplicates.
        /// </summary>
        private static ArrayList _GoodSerialNumbers = new ArrayList();

        /// <summary>
        /// Reads the hex pairs at offsets 30, 16, 2 and 24 of regs and compares them with the first
        /// four hex pairs of hash. For example, regs[30..31] "AB" and hash starting "ab" both give
        /// 171. regs needs at least 32 characters and hash at least 8, or Substring throws; non-hex
        /// text makes Convert throw.
        /// </summary>
        static bool CheckSerialNumber(string regs, string hash) 
        {
            int h1s;
            int h2s;
            int h3s;
            int h4s;
    
            string h1 = regs.Substring(30,2);
            string h2 = regs.Substring(16,2);
            string h3 = regs.Substring(2,2);
            string h4 = regs.Substring(24,2);
    
            h1s = Convert.ToInt32(h1,16);
            h2s = Convert.ToInt32(h2,16);
            h3s = Convert.ToInt32(h3,16);
            h4s = Convert.ToInt32(h4,16);

            int hs1;
            int hs2;
            int hs3;
            int hs4;

            hs1 = Convert.ToInt32(hash.Substring(0,2),16);
            hs2 = Convert.ToInt32(hash.Substring(2,2),16);
            hs3 = Convert.ToInt32(hash.Substring(4,2),16);
            hs4 = Convert.ToInt32(hash.Substring(6,2),16);
    
            return ((hs1 == h1s) && (hs2 == h2s) && (hs3 == h3s) && (hs4 == h4s));
        }
    
        /// <summary>
        /// Returns true and records the number on first sight, and false if an equal number,
        /// ignoring case, is already recorded.
        /// </summary>
        static bool CheckForDuplicates(string serialNumber) 
        {
            for (int i = 0; i < _GoodSerialNumbers.Count; i++) 
            {
                string s = (string)_GoodSerialNumbers[i];
                if (string.Compare(s,serialNumber,true) == 0) 
                {
                    return false;
                }
            }
            _GoodSerialNumbers.Add(serialNumber);
            return true;
        }
    
        /// <summary>
        /// Splits on commas and trims each piece: "a, b,,c " gives ["a","b","","c"]. Null gives
        /// null, and "" gives a one-item list holding "".
        /// </summary>
        static ArrayList ParseProperty(string strProperty) 
        {
            if (strProperty == null) 
            {
                return null;
            }
            ArrayList list = new ArrayList();
            int i = strProperty.IndexOf(',');
            while (i != -1) 
            {
                string s = strProperty.Substring(0, i);
                list.Add(s.Trim());
                strProperty = strProperty.Substring(i + 1);
                i = strProperty.IndexOf(',');
            }
            
            list.Add(strProperty.Trim());
            return list;
        }
        
        /// <summary>
        /// Holding the lock across the lookup, the count check and the add keeps concurrent logins
        /// from exceeding _nLicenses. A known name, compared ignoring case, returns true. A new one
        /// is stored as "server.user" + (i+1); for example, 3 listed users give "server.user4". The
        /// name is added to the list before the file is written, so it stays in memory even when
        /// saving throws and false is returned.
        /// </summary>
        public static bool ValidUser(string strUsername) 
        {
            lock(_validUsers.SyncRoot) 
            {
                int i = 0;
                for (; i < _validUsers.Count; i++) 
                {
                    string s = (string) _validUsers[i];
                    if (s == null) 
                    {
                        break;
                    }
                    if (string.Compare(strUsername,s,true) == 0) 
                    {
                        return true;
                    }
                }
                if (_validUsers.Count >= _nLicenses) 
                {
                    return false;
                }
                try 
                {
                    _validUsers.Add(strUsername);
                    Properties p = new Properties();
                    p.Load(Path.Combine(_Path,_PropertiesFile));
                    p.Put("server.user" + (i+1), strUsername);
                    p.Save();
                    return true;
                } 
                catch (Exception e) 
                {
                    Log.Message("ValidUser exception: {0}", e.Message);
                    return false;
                }
            }
        }
        
        /// <summary>
        /// ArrayList.ReadOnly returns a wrapper, not a copy: callers cannot modify the list but do
        /// see later changes to it.
        /// </summary>
        public static System.Collections.ArrayList WebProjects 
        {
            get {
                if (_WebProjects == null) 
                {
                    return null;
                }
                return ArrayList.ReadOnly(_WebProjects);
            }
        }
        
        public static System.Collections.ArrayList VSSDatabases 
        {
            get {
                if (_Databases == null) 
                {
                    return null;
                }
                return ArrayList.ReadOnly(_Databases);
            }
        }
    
        public static System.Collections.ArrayList Aliases 
        {
            get 
            {
                if (_Aliases == null) 
                {
                    return null;
                }
                return ArrayList.ReadOnly(_Aliases);
            }
        }
    
        public static bool RightsEnabled 
        {
            get 
            {
                return _bProjectRightsEnabled;
            }
            set 
            {
                _bProjectRightsEnabled = value;
            }
        }

		public static string ExePath 
		{
			get {
				return _Path;
			}
			set {
				_Path = value;
			}
		}

		public static string TempPath 
		{
			get {
				return _TempPath;
			}
			set {
				_TempPath = value;
			}
		}

		public static string BugTrackingURL 
		{
			get {
				return _BugURL;
			}
			set {
				_BugURL = value;
			}
		}
    
		public static DateTime ExpirationDate 
		{
			get {
				return _ExpirationDate;
			}
		}

		/// <summary>
		/// Simple util method for converting bytes to K/M/G/B etc.
		/// </summary>
		public static string GetPrettySize(long size) 
		{
			// we want GB, MB, KB and B, not GiB, MiB, KiB and B.
			if (size > _gigabyte) 
			{
				// Thresholds are strict, so exactly 1024 prints "1024 bytes". 1536 gives 1.5,
				// which the "# KB" format rounds to "2 KB"; 1.5 × 1024³ prints "1.5 GB".
				double i = size / (double)_gigabyte;
				return i.ToString("#.## GB");
			}
			if (size > _megabyte) 
			{
				double i = size / (double)_megabyte;
				return i.ToString("#.## MB");
			}
			if (size > _kilobyte) 
			{
				return (size / (double)_kilobyte).ToString("# KB");
			}
			if (size == 1) 
			{
				return "1 byte";
			}
			// Needed because the "#" format prints nothing for zero.
			if (size == 0) 
			{
				return "0 bytes";
			}
			return size.ToString("# bytes");
		}

		/// <summary>
		/// Stays null, and ExcludedExtensions returns null, until this field is assigned.
		/// </summary>
		static ArrayList _excludedExtensions = null;
		public static System.Collections.ArrayList ExcludedExtensions 
		{
			get 
			{
				if (_excludedExtensions == null) 
				{
					return null;
				}
				return ArrayList.ReadOnly(_excludedExtensions);
			}
		}

		/// <summary>
		/// Server Information
		/// </summary> 
		private string[] GetInformation() 
		{
			// Each WMI query against the local root\cimv2 namespace has its own try, so a failing
			// section adds a placeholder line instead of ending the report.
			string tab = "    "; 
			System.Collections.ArrayList list = new System.Collections.ArrayList();

			string computer = "localhost";
			ConnectionOptions options = new ConnectionOptions();
			ManagementScope scope = new ManagementScope( "\\\\" + computer + "\\root\\cimv2", options );
			
			// OS
			list.Add("Server Information");

			try 
			{
				ObjectQuery oq = new ObjectQuery("SELECT Caption, Version, ServicePackMajorVersion, ServicePackMinorVersion, Locale, OSLanguage FROM Win32_OperatingSystem");
				ManagementObjectSearcher query = new ManagementObjectSearcher(scope,oq);
				ManagementObjectCollection queryCollection = query.Get();
  				foreach ( ManagementObject mo in queryCollection )
				{
					list.Add(tab + "Operating System: " + mo["Caption"]);
					list.Add(tab + "Service Pack: " + mo["ServicePackMajorVersion"]+"."+mo["ServicePackMinorVersion"]);
					list.Add(tab + "OS Version: " + mo["Version"]);
					list.Add(tab + "Locale: Ox" + mo["Locale"]);
					list.Add(tab + "OSLanguage: " + mo["OSLanguage"]);
				}
			}
			catch 
			{
				list.Add(tab + "No Operating System information is avaiable");
			}

			// memory  
			try 
			{
				ObjectQuery oq = new ObjectQuery("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem");
				ManagementObjectSearcher query = new ManagementObjectSearcher(scope,oq);
				ManagementObjectCollection queryCollection = query.Get();
  				foreach ( ManagementObject mo in queryCollection )
				{
					// The value is converted to text, parsed as a long and formatted by
					// GetPrettySize.
					list.Add(tab + "Total Physical Memory: " + GetPrettySize(Int64.Parse(mo["TotalPhysicalMemory"].ToString())));
				}
			}
			catch 
			{
				list.Add(tab + "No Computer System information is available");
			}

			// timezone
			try 
			{
				ObjectQuery oq = new ObjectQuery("SELECT Caption FROM Win32_timezone");
				ManagementObjectSearcher query = new ManagementObjectSearcher(scope,oq);
				ManagementObjectCollection queryCollection = query.Get();
  				foreach ( ManagementObject mo in queryCollection )
				{
					list.Add(tab + "Time Zone: " + mo["Caption"]);
				}
			}
			catch 
			{
				list.Add(tab + "Timezone:  Unknown");
			}

			// vendor stuff goes here
			{
				// SSAPI.dll 
				try 
				{
					// Reports the file location and full name of the assembly that defines
					// IVSSDatabase.
					Assembly assemb = Assembly.GetAssembly(typeof(IVSSDatabase));
					list.Add("");
					list.Add("SSAPI.dll Information:");
					list.Add(tab + "Location: " + assemb.CodeBase);
					list.Add(tab + "DisplayName: " + assemb.ToString());
				}
				catch 
				{
					list.Add(tab + "SSAPI.dll Information: unknown");
				}
			}
			list.Add(tab);
			return ConvertToStringArray(list);
		}

		/// <summary>
		/// Copies the entries in order; an entry that is not a string throws InvalidCastException.
		/// </summary>
		private string[] ConvertToStringArray(System.Collections.ArrayList list)
		{
			string[] ret = new string[list.Count];
			int i = 0;
			foreach (string s in list) 
			{
				ret[i] = s;
				i++;
			}
			return ret;
		}

		/// <summary>
		/// This method attempts to remove temporary directories created by the SOS server
		/// </summary> 
		public void RemoveTempFolders() 
		{
			// Deletes only the subdirectories of TempPath, each in its own try so one failure does
			// not stop the rest; files directly in TempPath are kept.
			if (Directory.Exists(TempPath)) 
			{
				string[] tempPaths = Directory.GetDirectories(TempPath);
				foreach (string path in tempPaths) 
				{
					try 
					{
						// go through each file and clear the readonly flag
						string[] files = Directory.GetFileSystemEntries(path);
						foreach (string f in files) 
						{
							// Setting only Archive clears ReadOnly, which would otherwise make the
							// recursive delete fail. Only the directory's direct entries are
							// reset.
							File.SetAttributes(f, FileAttributes.Archive);
						}

						// delete the directory and all contents recursively
						Directory.Delete(path, true);
						Log.Message(TraceLevel.Info, "Removing user temp directory: {0}", path);
					}
					catch (Exception e) 
					{
						Log.Message(TraceLevel.Error, "Unable to remove unused temporary folder {0}", path);
						Log.Message(TraceLevel.Error, "\tException: {0}", e.Message);
					}
				}
			}
			Trace.WriteLine("");
		}
		
		/// <summary>
		/// Waits 2 seconds, then polls up to five more times at 2-second intervals while the
		/// service is start-pending, about 12 seconds at most, before calling Stop. Any exception
		/// is logged, and the controller is always closed.
		/// </summary>
		public void StopService() 
		{
			System.Threading.Thread.Sleep(new TimeSpan(0, 0, 0, 2));
			ServiceController sc = new ServiceController(ClassicService.MyDisplayName);
			if (sc != null) 
			{
				try 
				{
					Log.Message("Stopping the service {0}. Failed to start successfully.", ClassicService.MyDisplayName);
            
					int loopCounter = 0;
					while (sc.Status == ServiceControllerStatus.StartPending  && loopCounter++ < 5) 
					{
						System.Threading.Thread.Sleep(new TimeSpan(0, 0, 0, 2));
					}
					
					sc.Stop();
				} 
				catch 
				{
					Log.Message("Error stopping service.");
				} 
				finally 
				{
					sc.Close();
				}
			}
		}		
	}
}
