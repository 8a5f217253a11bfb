using System;
using System.Collections;
using System.Text;
using System.IO;
using SourceSafeTypeLib;
namespace ClassicService
{
	/// <summary>
	/// Helpers for walking the source-control database, date conversion, and compressing or
	/// decompressing buffers and files for transfer.
	/// </summary>
	public class ServerUtil
	{
		public static string BytesToString(byte[] data)
		{
			System.Text.StringBuilder sText = new StringBuilder();
			for (int i=0; i<data.Length; i++)
			{
				sText.Append(data[i].ToString() + " ");
			}
			return sText.ToString();
		}
		public static string BlocksToString(byte[] dataIn)
		{
			StringBuilder sb = new StringBuilder(dataIn.Length);
			for (int i=0; i<dataIn.Length; i++)
			{
				// Each byte maps straight to the char with that code, so only values 0-255 survive
				// a round trip through StringToBlocks.
				sb.Append((char)dataIn[i]);
			}
			return sb.ToString();
		}

		public static string BlocksToString(byte[] dataIn, int index, int nCount)
		{
			StringBuilder sb = new StringBuilder(dataIn.Length);
			// Stops at the end of the array even if nCount asks for more, so a short buffer yields
			// a shorter string rather than throwing.
			for (int i=0; i<nCount && i+index<dataIn.Length; i++)
			{
				sb.Append((char)dataIn[i+index]);
			}
			return sb.ToString();
		}

		public static byte[] StringToBlocks(string sText)
		{
			byte[] dataOut = new byte[sText.Length];
			for (int i=0; i<sText.Length; i++)
			{
				char cur = sText[i];
				// Keeps only the low 8 bits of each char; any char above 255 is truncated.
				dataOut[i] = (byte)cur;
			}
			return dataOut;
		}

		/// <summary>
		/// Writes the project name, then each subproject depth-first, each followed by a newline,
		/// and a blank line closing every level.
		/// </summary>
		public static void RecurseProject(IVSSItem project, StringBuilder
			sbProjectTree)
		{
			if (project == null || sbProjectTree == null)
				return;

			string sProj = project.Name;
			if(sProj.Length==0)
			{
				//either a dummy project or the root $ project
				sbProjectTree.Append("$/");
			}
			else
			{
				sbProjectTree.Append(sProj);
			}
			sbProjectTree.Append(Environment.NewLine);
			IVSSItems children = project.get_Items(false);
			foreach(IVSSItem child in children)
			{
				// Files are skipped so only the project tree is listed.
				if(child.Type==(int)VSSItemType.VSSITEM_PROJECT)
				{
					RecurseProject(child, sbProjectTree);
				}
			}
			sbProjectTree.Append(Environment.NewLine);
		}

		public static IVSSVersion GetVersionInfo(IVSSItem item)
		{
			if (item == null)
				return null;

			Log.MethodMessage("Enter GerVersionInfo()");

			int nVersion = item.VersionNumber;
			bool bFound = false;
			IVSSVersion mostCurrent = null;

			// Counts down from the item's current version number and returns the first version
			// entry whose number matches, so the newest existing version wins.
			for (; !bFound && nVersion>=1; nVersion--)
			{
				// The whole version list is fetched again on every pass of the countdown.
				IVSSVersions vers = item.get_Versions(0);
				if(vers == null)
				{
					return null;
				}

				foreach(IVSSVersion v in vers)
				{
					int ver = v.VersionNumber;
					if (!bFound && ver == nVersion)
					{
						bFound = true;
						mostCurrent = v;
					}
				}
				vers = null;
				if (bFound)
					break;
			}

			Log.MethodMessage("Exit GerVersionInfo()");
			if (bFound)
				return mostCurrent;
			else
				return null;
		}

		public static IVSSItem LoadFileFromProject(IVSSDatabase db, string
			strProject, string strFile)
		{
			IVSSItem file = db.get_VSSItem(strProject + "/" + strFile,
				false);
			return file;
		}

		/// <summary>
		/// Finds the version of the file based on an integer version number.
		/// </summary>
		public static IVSSItem LoadVersion(IVSSItem item, string version)
		{
			if (version == null)
				return null;
			// Throws FormatException when version is not an integer string.
			int nVersion = int.Parse(version);
			IVSSItem item_ver = item.get_Version(nVersion);

			return item_ver;
		}

		/// <summary>
		/// Returns the file itself, or null if the file is deleted.
		/// </summary>
		public static IVSSItem LoadVersionByProjectLabel(IVSSItem file, string label, bool bIsDeleted)
		{
			// The label and bIsDeleted arguments are not used; the result depends only on the
			// Deleted flag.
			if (file.Deleted)
				return null;

			return file;
		}

		public static string MakeTempDir(string rootDir, string dirNameRoot, string fileSep)
		{
			//create temp dir root if it doesn't exist (shouldn't happen on production)
			if (!Directory.Exists(rootDir))
			{
				try
				{
					Directory.CreateDirectory(rootDir);
				}
				catch(Exception e)
				{
					Log.Message("MakeTempDir error: {0} - {1}", e.Message, rootDir);
					return null;
				}
			}
			string sProjDir = "";
			//create push dir if it doesn't exist yet
			try
			{
				// The tick count gives each call a distinct folder name, e.g. "push" plus
				// 638400000000000000.
				string dirNameTime = DateTime.Now.Ticks.ToString().Trim();
				string dirName = dirNameRoot + dirNameTime;
				sProjDir = rootDir + fileSep + dirName;
			}
			catch(Exception e)
			{
				Log.Message("Error making temp path from: {0}, {1} - {2}",
					rootDir, dirNameRoot, e.Message);
				return null;
			}

			// If the tick-named folder already exists it is reused rather than failing.
			if (!Directory.Exists(sProjDir))
			{
				try
				{
					Directory.CreateDirectory(sProjDir);
				}
				catch(Exception e)
				{
					Log.Message("MakeTempDir error: {0} - {1}", e.Message, sProjDir);
					return null;
				}
			}

			return sProjDir;
		}

		/// <summary>
		/// A poor man's formatting routine. Takes an integer and pads it with zeros
		/// to a specified length.
		/// </summary>
		public static string FormatInt(int number, int padToLength, char padChar)
		{
			string strNumber = number.ToString();
			try
			{
				int length = strNumber.Length;
				if (length < padToLength)
				{
					StringBuilder sb = new StringBuilder();
					for (int j=0; j<(padToLength-length); j++)
					{
						// Always pads with '0' whatever padChar is; a negative number gets zeros
						// before its minus sign.
						sb.Append('0');
					}
					sb.Append(strNumber);
					strNumber = sb.ToString();
				}
			}
			catch(Exception e)
			{
				Log.Message("Exception in FormatInt({0}): {1}", number, e.Message);
			}
			return strNumber;
		}

		public static DateTime DateTimeFromDateString(string strDate, bool bFullDate)
		{
			try
			{
				//expect format "mm/dd/yyyy hh:mm"
				if (strDate[2] != '/' || strDate[5] != '/')
					return DateTime.MinValue;
				int m = int.Parse(strDate.Substring(0, 2));
				int d = int.Parse(strDate.Substring(3, 2));
				int y = int.Parse(strDate.Substring(6, 4));
				DateTime dt;
				if (bFullDate)
				{
					int h = int.Parse(strDate.Substring(11, 2));
					// Takes everything after the colon as minutes, so trailing text makes the
					// parse fail.
					int ms = int.Parse(strDate.Substring(14));
					dt = new DateTime(y, m, d, h, ms, 0);
				}
				else
				{
					dt = new DateTime(y, m, d);
				}
				return dt;
			}
			catch(Exception e)
			{
				Log.Message("Exception in CalendarFromDateString(): {0}",
					e.Message);
				return DateTime.MinValue;
			}
		}

		public static string ConvertDate(DateTime date)
		{
			string sDateTime = date.ToString("MM/dd/yyyy HH:mm");
			return sDateTime;

		}
		/// <summary>
		/// Converts a day count from 1900 with fractional time of day to calendar date MM/dd/yyyy hh:mm.
		/// </summary>
		public static string ConvertDate(double date)
		{
			// The integer part counts days and the fraction is the time of day, e.g. 2.75 is
			// 1900-01-02 at 18:00.
			int nHoursDays = (int)date;
			double dHoursRemain = date-nHoursDays;
			nHoursDays--; //since JD1 = 1900/001
			int nYear = 1900;
			while(nHoursDays >= 365)
			{
				// Stops at exactly 365 days left in a leap year, so its last day is not carried
				// into the next year.
				if (nHoursDays == 365 && (nYear % 4) == 0 && ((nYear % 100) != 0 || (nYear % 400) == 0))
					break;
				if ((nYear % 4) == 0) //leap year
				{
					// Gregorian rule: a year divisible by 4 is leap unless divisible by 100 but
					// not by 400, so 1900 is not leap and 2000 is.
					if ((nYear % 100) !=0 || (nYear % 400)==0)
						nHoursDays--;
				}
				nHoursDays-=365;
				nYear++;
			}
			nHoursDays++; //the months count the day of the year from 1
			//deal with leap year
			int nLengthOfFeb = 28;
			if ((nYear % 4) == 0) //leap year
			{
				if ((nYear % 100) !=0 || (nYear % 400)==0)
					nLengthOfFeb = 29;
			}

			int nMon = 1;
			while(nMon < 12)
			{
				if (nMon == 2) //Feb
				{
					// At this point nHoursDays holds the day of the year, 1-based, and is reduced
					// month by month until it fits.
					if (nHoursDays <= nLengthOfFeb)
						break;
					nHoursDays-= nLengthOfFeb;
					nMon++;
					continue;
				}
				int nMonthLength;
				switch(nMon)
				{
					case 4:
					case 6:
					case 9:
					case 11:
						nMonthLength = 30;
						break;
					default:
						nMonthLength = 31;
						break;
				}
				if (nHoursDays<=nMonthLength)
					break;
				nHoursDays-=nMonthLength;
				nMon++;
			}

			
			int hour = (int)(dHoursRemain*24.0);
			// Truncates to whole minutes since midnight before subtracting the hour's minutes,
			// e.g. 0.51 days gives 734 minutes, which is 12:14.
			double dMinRemain = (int)(dHoursRemain*24*60.0);
			int minute = (int)(dMinRemain-(hour*60));

			StringBuilder sb = new StringBuilder();
			sb.Append(FormatInt(nMon, 2, '0') + "/");
			sb.Append(FormatInt(nHoursDays, 2, '0') + "/");
			sb.Append(nYear + " ");
			sb.Append(FormatInt(hour, 2, '0') + ":");
			sb.Append(FormatInt(minute, 2, '0'));

			return sb.ToString();
		}

		/// <summary>
		/// Takes a string to arbitrary size blocks of 8, padded with zeros as necessary.
		/// </summary>
		public static byte[] StringToByte(Crypto crypto, bool bCompress, string str,
			ProtocolMessage messageOut)
		{
			int nInitialBytes = str.Length;
			if (crypto != null) //have to compress and convert to byte blocks
			{
				if (!bCompress)
				{
					//pad to byte blocks and we're done
					int nPadLen = nInitialBytes;
					// Encrypted payloads have to fill whole 8-byte blocks, e.g. 13 chars become 16
					// bytes with 3 zero bytes on the end.
					if ((nInitialBytes%8)!=0)
					{
						nInitialBytes += (8-(nInitialBytes%8));
					}
					byte[] data = StringToBlocks(str);
					//create return stream and pad end with zeros
					byte[] padData = new byte[nInitialBytes];
					for (int i=0; i<nPadLen; i++)
					{
						padData[i] = data[i];
					}
					data = null;
					// Records the length before padding so the receiver can strip the zeros.
					messageOut.AddHeader(new ProtocolHeader("Original-Size", nPadLen.ToString()));
					return padData;
				}
				//end if padding only
				messageOut.AddHeader(new ProtocolHeader("Original-Size",
					str.Length.ToString()));
				byte[] dataC = StringToBlocks(str);
				byte[] destC = CompressBytes(crypto, dataC);
				dataC = null;
				return destC;
			}
			else //don't worry about blocks since no encryption
			{
				if (bCompress)
				{
					messageOut.AddHeader(new ProtocolHeader("Original-Size",
						str.Length.ToString()));
					byte[] dataC = StringToBlocks(str);
					byte[] destC = CompressBytes(crypto, dataC);
					dataC = null;
					return destC;
				}
			}
			//do nothing and return
			return StringToBlocks(str);
		}

		/// <summary>
		/// Deflates the bytes; pads the result to a multiple of 8 only when
		/// encryption is used.
		/// </summary>
		private static byte[] CompressBytes(Crypto crypto, byte[] b)
		{
			// The buffer is 10% larger plus 12 bytes so that data that will not compress still
			// fits in a single Deflate call.
			int nCompressor = (int)(1.1 * b.Length) + 12;
			byte[] arrayByte = new byte[nCompressor];

			// Compress the bytes
			ICSharpCode.SharpZipLib.Zip.Compression.Deflater deflater =
				new ICSharpCode.SharpZipLib.Zip.Compression.Deflater(9, false);
			deflater.SetInput(b, 0, b.Length);
			deflater.Finish();
			// Deflate runs only once, so any output beyond nCompressor would be lost.
			int compSize = deflater.Deflate(arrayByte, 0, nCompressor);
			deflater = null;

			int nBytes = compSize;
			if (crypto != null && compSize%8 != 0)
			{
				// Zero padding added after the deflate stream; the inflater stops at the end of
				// the stream.
				compSize = compSize + (8 - (compSize%8));
			}
			byte[] dest = new byte[compSize];
			for (int i = 0; i<nBytes; i++)
			{
				dest[i] = arrayByte[i];
			}
			arrayByte = null;
			return dest;
		}

		public static ArrayList PinStatus(IVSSItem project)
		{
			Log.MethodMessage("Enter PinStatus()");
			IVSSVersions pins = project.get_Versions(FLAGS_PIN_VERSIONS);
			if (pins == null)
			{
				throw new ServerException(ProtocolMessage.OPERATION_FAILED);
			}
			ArrayList unpins = new ArrayList();
			ArrayList maybePinned = new ArrayList();
			bool bErrorOccurred = false;

			try
			{
				// Each pin is matched against an unpin already seen, so the order of the version
				// history decides which pins count as cancelled.
				foreach(IVSSVersion pinaction in pins)
				{
					string pin = pinaction.Action;
					if (pin.StartsWith("Unpinned"))
					{
						//expect action in form "Unpinned /path to/filename"
						unpins.Add(pin.Substring(pin.LastIndexOf('/')+1));
					}
					else if (pin.StartsWith("Pinned"))
					{
						//expect action string in form "Pinned abc.txt to version 3"
						string f = pin.Substring(7);
						// If " to version" is missing, endIndex is -1 and Substring throws, which
						// the catch turns into ServerException(ProtocolMessage.OPERATION_FAILED).
						int endIndex = f.IndexOf(" to version");
						//process unpins as we encounter pins to remove from
						//list if we find a match
						f = f.Substring(0, endIndex);
						bool bFoundPair = false;
						for	(int i=0; i<unpins.Count; i++)
						{
							string unpinned = (string)unpins[i];
							// Case-insensitive match; each unpin cancels at most one pin.
							if (string.Compare(unpinned, f, true) == 0)
							{
								//match!
								unpins.RemoveAt(i);
								bFoundPair = true;
								break;
							}
						}
						if (!bFoundPair)
						{
							//found a pin action that has no matching unpin lying around.
							//could indicate an error?
							Log.Message(System.Diagnostics.TraceLevel.Verbose, "File {0} *might* be pinned.", f);
							maybePinned.Add(f);
							continue;
						}
					}
				}
			}
			catch(Exception e)
			{
				Log.Message(System.Diagnostics.TraceLevel.Error, "Exception during PinStatus: {0}", e.Message);
				bErrorOccurred = true;
			}

			Log.MethodMessage("Exit PinStatus()");
			if (bErrorOccurred)
			{
				throw new ServerException(ProtocolMessage.OPERATION_FAILED);
			}
			else
			{
				// Returns null, not an empty list, when nothing may be pinned.
				if (maybePinned.Count > 0)
					return maybePinned; //indicates there may be some pinned files
				else
					return null; //empty list, no pins
			}
		}

		/// <summary>
		/// Returns a compressed version of the filestream.
		/// </summary>
		public static FileStream CompressFile(FileStream file)
		{
			string fname = file.Name + ".z";
			BufferedStream compressedStream = null;
			ICSharpCode.SharpZipLib.Zip.Compression.Streams.DeflaterOutputStream deflateStream = null;
			FileStream encFile = null;
			try
			{
				byte[] buf = new byte[2048];
				// The loop relies on Read returning data until Length bytes are read; a file that
				// shrinks while being read would make the loop spin.
				int len = (int)file.Length;
				compressedStream = new BufferedStream(new FileStream(fname,
					FileMode.Create, FileAccess.Write));
				deflateStream = new ICSharpCode.SharpZipLib.Zip.Compression.Streams.DeflaterOutputStream(compressedStream);
				int read = 0;
				file.Seek(0, System.IO.SeekOrigin.Begin);
				while (read < len)
				{
					int got = file.Read(buf, 0, buf.Length);
					deflateStream.Write(buf, 0, got);
					read += got;
				}
				deflateStream.Flush();
				// Closing the deflater stream also closes the buffered stream and the file under
				// it, so the .z file can be reopened.
				deflateStream.Close();

				deflateStream = null;
				compressedStream = null;
				buf = null;
				encFile = new FileStream(fname, FileMode.Open,
					FileAccess.ReadWrite);
			}
			catch(Exception e)
			{
				Log.Message(System.Diagnostics.TraceLevel.Error, string.Format("CompressFile: Error compressing {0} - {1}",
					file.Name, e.Message));
				if (deflateStream != null)
					deflateStream.Close();
				if (compressedStream != null)
					compressedStream.Close();
				// If encFile is null the output is incomplete and is deleted, and the caller gets
				// the original stream back.
				if (encFile == null) //error completing compression - restore original
					File.Delete(fname);
				//restore file pointer
				file.Seek(0, System.IO.SeekOrigin.Begin);
				return file; //return original, our best hope...
			}

			try
			{
				file.Close();
				// On success the original file is deleted; the caller has to use the returned
				// stream from now on.
				File.Delete(file.Name);
			}
			catch(Exception e)
			{
				Log.Message(System.Diagnostics.TraceLevel.Warning, string.Format("CompressFile: closing/deleting {0} - {1}",
					file.Name, e.Message));
			}

			return encFile;
		}

		public static FileStream UncompressFile(string newFileName,
			string oldFileName, long origLen)
		{
			FileStream compressedStream = null;
			ICSharpCode.SharpZipLib.Zip.Compression.Streams.InflaterInputStream decompStream = null;
			FileStream clearFile = null;
			byte[] byteTemp = null;
			long nTotalRead = 0;
			bool bError = false;
			try
			{
				// The whole uncompressed file is held in memory, so origLen has to fit an
				// int-sized array.
				byteTemp = new byte[origLen];
				compressedStream = File.OpenRead(oldFileName);
				decompStream = new ICSharpCode.SharpZipLib.Zip.Compression.Streams.InflaterInputStream(compressedStream);

				if (origLen > 0)
				{
					int toRead = (int)(origLen-nTotalRead);
					int read = decompStream.Read(byteTemp, (int)nTotalRead, toRead);
					while(read > 0)
					{
						nTotalRead += read;
						toRead = (int)(origLen-nTotalRead);
						if (toRead == 0)
							break;
						read = decompStream.Read(byteTemp, (int)nTotalRead,
							toRead);
					}
					// A stream that ends early is an error; extra data beyond origLen is ignored.
					if (nTotalRead < origLen)
					{
						throw new ServerException(ProtocolMessage.OPERATION_FAILED,
							"Length of uncompressed file wrong.");
					}
				}
				clearFile = File.Create(newFileName);
				if (nTotalRead > 0)
					clearFile.Write(byteTemp, 0, (int)nTotalRead);

				clearFile.Close();
				// The stream is returned already closed; callers can only use its Name.
				return clearFile;
			}
			catch(Exception e)
			{
				Log.Message(System.Diagnostics.TraceLevel.Error, "UncompressFile exception: " + e.Message);
				bError = true;
				return null;
			}
			finally
			{
				if (decompStream != null)
					decompStream.Close();
				if (compressedStream != null)
					compressedStream.Close();
				if (clearFile != null)
					clearFile.Close();
				// The output file is deleted on any failure, even one that happens after it was
				// created.
				if (bError) //throwing exception anyway just don't need the file
					File.Delete(newFileName);
			}
		}

		public static bool PinStatusConfirm(IVSSItem file)
		{
			bool bIsPinned = false;
			Log.MethodMessage("Enter PinStatusConfirm()");
			if (file.Type != (int)VSSItemType.VSSITEM_FILE)
			{
				Log.MethodMessage("Exit PinStatusConfirm() -- not a file");
				return false; //no pins for a project
			}
			//can't just clear pins because might be in danger of clearing
			//pins user has created while doing another heat operation (or manually)
			//we just need to know if the file is pinned (have to know to undo heat)
			try
			{
				// A trial checkout followed by an undo tests for a pin without changing any pins.
				file.Checkout("", "", FLAGS_CHECKOUT);
				file.UndoCheckout("", FLAGS_UNDO_CHECKOUT);
				Log.Message(System.Diagnostics.TraceLevel.Verbose, "File {0} is NOT currently pinned...it can be checked out.", file.Spec);
			}
			catch(System.Runtime.InteropServices.COMException e)
			{
				//expect checkout to fail if file is pinned!
				string error = string.Format("{0:x}", e.ErrorCode);
				// Matches the end of the hex HRESULT text; any other COM error counts as not
				// pinned.
				if (error.EndsWith(HRESULT_PINNED_TO_VERSION))
				{
					Log.Message(System.Diagnostics.TraceLevel.Verbose, "File {0} is currently pinned.", file.Spec);
					bIsPinned = true;
				}
				else
				{
					Log.Message(System.Diagnostics.TraceLevel.Verbose, "File {0} is NOT currently pinned.", file.Spec);
				}
			}
			Log.MethodMessage("Exit PinStatusConfirm()");
			
			return bIsPinned;
		}

		private const string HRESULT_PINNED_TO_VERSION = "d757";
		private const int FLAGS_PIN_VERSIONS = 0x40001000;
		private const int FLAGS_CHECKOUT = 0x08000000;
		private const int FLAGS_UNDO_CHECKOUT = 0x000C0000;

		/// <summary>
		/// Returns a compressed gzip version of the filestream.
		/// </summary>
		public static FileStream CompressBigFile(FileStream file)
		{
			string fname = file.Name + ".z";
			FileStream compressedStream = null;
			ICSharpCode.SharpZipLib.Zip.Compression.Streams.DeflaterOutputStream gzip = null;
			FileStream encFile = null;
			try
			{
				byte[] buf = new byte[8192];
				compressedStream = new FileStream(fname, FileMode.Create, FileAccess.Write);
				// Writes gzip framing, which UncompressBigFile detects through the magic number.
				gzip = new ICSharpCode.SharpZipLib.GZip.GZipOutputStream(
					compressedStream);

				// Rewinds first so the entire file is compressed whatever the caller's position.
				file.Seek(0, System.IO.SeekOrigin.Begin);
				int read = file.Read(buf, 0, buf.Length);
				while(read > 0)
				{
					gzip.Write(buf, 0, read);
					read = file.Read(buf, 0, buf.Length);
				}
				gzip.Close();
				gzip = null;
				compressedStream.Close();
				compressedStream = null;

				buf = null;
				encFile = new FileStream(fname, FileMode.Open,
					FileAccess.ReadWrite);
			}
			catch(Exception e)
			{
				Log.Message(System.Diagnostics.TraceLevel.Error, string.Format("CompressBigFile: Error compressing {0} - {1}",
					file.Name, e.Message));
				if (gzip != null)
					gzip.Close();
				if (compressedStream != null)
					compressedStream.Close();
				if (encFile == null) //error completing compression - restore original
					File.Delete(fname);
				//restore file pointer
				file.Seek(0, System.IO.SeekOrigin.Begin);
				return file; //return original, our best hope...
			}

			try
			{
				file.Close();
				File.Delete(file.Name);
			}
			catch(Exception e)
			{
				Log.Message(System.Diagnostics.TraceLevel.Warning, string.Format("CompressBigFile: closing/deleting {0} - {1}",
					file.Name, e.Message));
			}

			return encFile;
		}

		private static bool _is_gzipped(FileStream fs)
		{
			bool ret = false;
			try
			{
				// try reading 2-byte magic number from the file to see if it's gzipped.
				int b0 = fs.ReadByte();
				int b1 = fs.ReadByte();
				// Big-endian combination of the first two bytes; at end of file ReadByte returns
				// -1, and the masking turns that into 0xff.
				int magic = (((b0 & 0xff) << 8) | (b1 & 0xff));
				ret = (magic == ICSharpCode.SharpZipLib.GZip.GZipConstants.GZIP_MAGIC);
			}
			catch {}
			finally
			{
				// Rewinds in every case so the decompressor starts at byte 0.
				fs.Seek(0, System.IO.SeekOrigin.Begin);
			}
			return ret;
		}

		public static FileStream UncompressBigFile(string newFileName,
			string oldFileName, long origLen)
		{
			FileStream compressedStream = null;
			ICSharpCode.SharpZipLib.Zip.Compression.Streams.InflaterInputStream decompStream = null;
			FileStream clearFile = null;
			byte[] byteTemp = null;
			long nTotalRead = 0;
			bool bError = false;
			bool bGzipped = false;
			try
			{
				byteTemp = new byte[8192];

				compressedStream = File.OpenRead(oldFileName);
				bGzipped = _is_gzipped(compressedStream);
				if (bGzipped)
				{
					decompStream = new ICSharpCode.SharpZipLib.GZip.GZipInputStream(
						compressedStream);
				}
				else
				{
					decompStream = new ICSharpCode.SharpZipLib.Zip.Compression.Streams.InflaterInputStream(
						compressedStream);
				}

				clearFile = File.Create(newFileName);

				// Reads in chunks of up to 8192 bytes and never past origLen, so trailing data is
				// ignored.
				int toRead = (int)Math.Min(origLen-nTotalRead, 8192L);
				int read = decompStream.Read(byteTemp, 0, toRead);
				while(read > 0)
				{
					nTotalRead += read;

					clearFile.Write(byteTemp, 0, read);

					toRead = (int)Math.Min(origLen-nTotalRead, 8192L);
					if (toRead == 0)
						break;
					read = decompStream.Read(byteTemp, 0, toRead);
				}
				if (nTotalRead < origLen)
				{
					throw new ServerException(ProtocolMessage.OPERATION_FAILED,
						"Length of uncompressed file wrong.");
				}
				// The stream is closed in finally before the caller gets it.
				return clearFile;
			}
			catch(Exception e)
			{
				Log.Message(System.Diagnostics.TraceLevel.Error, "UncompressBigFile exception: " + e.Message);
				bError = true;
				return null;
			}
			finally
			{
				if (decompStream != null)
					decompStream.Close();
				if (compressedStream != null)
					compressedStream.Close();
				if (clearFile != null)
					clearFile.Close();
				if (bError) //throwing exception anyway just don't need the file
					File.Delete(newFileName);
			}
		}
	}
}
