/*
 * Copies one of two prepared SosService.exe.config variants over the live config in the folder
 * named by the first argument, choosing by whether the framework 2.0.50727 setup registry key
 * exists. Progress and errors go to DotNetVersion.log in the working directory.
 */
using System;
using Microsoft.Win32;
using System.IO;

namespace DotNetVersion
{
	class DotNetVersion
	{
		[STAThread]
		static void Main(string[] args)
		{
			RegistryKey key=null;
			// CreateText replaces any earlier log, so only the latest run is kept.
			StreamWriter sw=File.CreateText("DotNetVersion.log");
			
			try 
			{
				sw.WriteLine("");
				sw.WriteLine(DateTime.Now.ToString());
				sw.WriteLine("---------------------------");
				if (args.Length==0)
				{	
					sw.WriteLine("Invalid argument... cannot proceed");
					// Jumps to the catch below, which logs this exception's default message.
					throw new Exception();
				}

				sw.WriteLine("args[0] = " + args[0]);

				string path=args[0] + "\\";

				sw.WriteLine("Current path : " + path);

				string file=path + "SosService.exe.config";
				string file1=path + "SosService.exe.config.2";
				string file2=path + "SosService.exe.config.1";
						
				// OpenSubKey returns null when the key is missing, which sends control to the ".1"
				// branch.
				key=Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\NET Framework Setup\\NDP\\v2.0.50727");
				if (key != null) 
				{
					sw.WriteLine("Framework 2.0 detected");
					if (File.Exists(file1))
					{					
						// Overwrite is allowed, and the source file is kept even though the log
						// says renaming.
						File.Copy(file1, file, true);
						sw.WriteLine("Renaming " + file1 + " to " +  file);
					}
					else
					{
						sw.WriteLine("Couldn't locate : " + file1);
					}
				}
				else 
				{
					sw.WriteLine("Framework 1.1 assumed");
					if (File.Exists(file2))
					{
						File.Copy(file2, file, true);
						sw.WriteLine("Renaming " + file2 + " to " +  file);
					}
					else
					{
						sw.WriteLine("Couldn't locate : " + file2);
					}
				}
			}
			catch (Exception e)
			{
				sw.WriteLine(e.Message);
			}
			finally
			{
				if (key!=null)
				{
					key.Close();
				}
				// Closing flushes the log, even after an exception.
				sw.Close();
			}
		}
	}
}
