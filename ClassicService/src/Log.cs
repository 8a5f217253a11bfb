/*
 * Routes all logging through System.Diagnostics.Trace. SetType with type 2 opens log.txt under
 * Server.ExePath for appending, deleting it first if asked, and adds a trace listener on it; any
 * other type clears every trace listener, so later messages reach none. The Message overloads
 * filter by one of two trace switches, then add a timestamp, write and flush under a lock. Stop
 * flushes and closes the file writer that SetType opened.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.IO;
using ICSharpCode.SharpZipLib.GZip;
using System.Security.Cryptography;

namespace ClassicService
{
	public class Log
	{
		#region Class Variables
			/// <summary>
			/// Both switch levels are read by switch name from the application's configuration.
			/// </summary>
			static private TraceSwitch _generalSwitch = new TraceSwitch( "General", "Entire Application");
			static private BooleanSwitch _methodSwitch = new BooleanSwitch( "Method", "Log enter and exit methods.");

			static private int		_LogType = 1;
			static private string    _LogFileName = "log.txt";
			static private StreamWriter _FileWriter = null;
		#endregion

		#region Constructor
			public Log()
			{
			}
		#endregion

		#region Methods
			public static bool SetType( bool bOverWrite, int type ) 
			{
				try{
                    _LogType = type;
                    // Only type 2 writes to a file.
                    if (_LogType == 2)
					{
                        FileInfo FileInfo = new FileInfo(Path.Combine(Server.ExePath, _LogFileName));
						if (bOverWrite && File.Exists(FileInfo.FullName) )
						{
							if ((FileInfo.Attributes | FileAttributes.Directory) == 0)
							{
								return false;
							}
							FileInfo.Delete();
							foreach(System.Diagnostics.TraceListener theListener in System.Diagnostics.Trace.Listeners)
							{
								if(theListener.Name=="SOSLog")
								{
									System.Diagnostics.TextWriterTraceListener l =  (System.Diagnostics.TextWriterTraceListener)theListener;
									break;//since there should only be one of these, let's go ahead and break out after we've found it.
								}
							}
						}
						FileInfo.Directory.Create();
						// AppendText creates the file if it is missing and otherwise writes at its
						// end, so earlier entries stay unless bOverWrite deleted the file above.
						_FileWriter = FileInfo.AppendText();
						System.Diagnostics.TextWriterTraceListener myListener = new System.Diagnostics.TextWriterTraceListener(_FileWriter);
						Trace.Listeners.Add(myListener);
					}
					else
					{
						// Removes every listener, including the default one, so Trace output is
						// dropped.
						Trace.Listeners.Clear();
					}
					return true;
				}
				catch(IOException ex)
				{
					Trace.WriteLine("Error in Log.SetType(): " + ex.Message);
					return false;
				}
			}

			
			public static string LoggingStatusString()
			{
				StringBuilder status = new StringBuilder();
				status.Append(String.Format("General logging level is {0}.\t", _generalSwitch.Level));
				status.Append(String.Format("Method logging is {0}.", _methodSwitch.Enabled ? "Enabled" : "Disabled"));
				return status.ToString();
			}

			public static void MethodMessage(string strMethodMsg, params object[] args)
			{
				if(_methodSwitch.Enabled)
				{
					Message(strMethodMsg, args);
				}
			}

			public static void Message(TraceLevel level, string format, params Object[] args)
			{
				// TraceLevel values run from Off (0) to Verbose (4), so a lower value means a more
				// severe message. With the switch at Warning, Error and Warning messages pass and
				// Info does not.
				if(level <= _generalSwitch.Level)
				{
					Message(format, args);
				}
			}

			public static void Message(string format, params Object[] args)
			{
				string strMessage;
				// The lock keeps formatting, write and flush together, so lines from different
				// threads do not interleave.
				lock(_LogFileName)
				{
					strMessage = String.Format("{0} - {1}", DateTime.Now, String.Format(format, args));
					Trace.WriteLine(strMessage);
					Trace.Flush();
				}
			}

			/// <summary>
			/// Any failure while flushing or closing is swallowed.
			/// </summary>
			public static void Stop()
			{
				try
				{
					Trace.Flush();
					if(_FileWriter != null)
					{
						_FileWriter.Close();
					}
				}
                //"In case no one is listening"
				catch
				{}
			
			
			}


		#endregion
	}

}
