using System;
using System.Runtime.InteropServices;  // needed for DllImport

namespace ClassicService
{
	/// <summary>
	/// Wrapper over native Blowfish calls in BFDll. Encrypt and Decrypt return null or false until
	/// SetKey or LoadUserKey has installed a key. When BuildSettings.BuildStandard is set, every
	/// method returns early without touching the native library.
	/// </summary>
	public class Crypto
	{
		private static string m_KeyFile = "sossvr.kys";

		[StructLayout(LayoutKind.Sequential, Pack=8)]
 		internal class BF_KEY
		{
			private  Crypto enclosingInstance;
			
			[MarshalAs(UnmanagedType.ByValArray, SizeConst=18, ArraySubType=UnmanagedType.AsAny)]
			internal long[] P;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst=1024, ArraySubType=UnmanagedType.AsAny)]
			internal long[] S;

			public BF_KEY(Crypto enclosingInstance)
			{
				InitBlock(enclosingInstance);
			}

			private void InitBlock(Crypto enclosingInstance)
			{
				this.enclosingInstance = enclosingInstance;
			}

			public Crypto Enclosing_Instance
			{
				get
				{
					return enclosingInstance;
				}
			}
		}// public class BF_KEY

		public const int BLOCK_SIZE = 8;
		public const int HEADER_IV_SIZE = 8;
		public const int HEADER_LEN_SIZE = 16;
		public const int HEADER_SIZE = HEADER_IV_SIZE+HEADER_LEN_SIZE;
		public const String STR_PAD_CHAR = " ";
		private long[] m_key;
		private int m_nKeyLen;
		// DLL imports

		[DllImport("BFDll", EntryPoint="BlowFish_SetKey")]
		private static extern void BlowFish_SetKey(long[] key, int len, byte[] data);

		[DllImport("BFDll", EntryPoint="BlowFish_Encrypt" )]
		private static extern void BlowFish_Encrypt( long[] key, byte[] iv, byte[] in_Renamed, byte[] out_Renamed, long length );

		[DllImport("BFDll", EntryPoint="BlowFish_Decrypt" )]
		private static extern void BlowFish_Decrypt( long[] key, byte[] iv, byte[] in_Renamed, byte[] out_Renamed, long length );

		/// <summary>
		/// This property can only be set. It fixes how many key bytes LoadUserKey parses.
		/// </summary>
		public virtual int KeyLength
		{
			set
			{
				m_nKeyLen = value;
			}
		}

		public Crypto(int nKeyLen)
		{
			m_key = null;
			m_nKeyLen = nKeyLen;
		}

		/// <summary>
		/// The key file holds "Username:" lines compared case-insensitively. The first "Key:" and
		/// "Expires:" lines after a match are used, in either order. Returns 0 on success, 413 if
		/// the file cannot be opened, the user is absent or parsing throws, 415 if either line is
		/// missing, 414 if expired, and 418 for a standard build or a missing DLL.
		/// </summary>
		public virtual int LoadUserKey(String strUsername)
		{
			if (BuildSettings.BuildStandard)
				return 418;
			
			System.IO.StreamReader sr = null;
			try
			{
				System.String fullFileName = System.IO.Path.Combine(Server.ExePath, Crypto.m_KeyFile);
				try
				{
					sr = new System.IO.StreamReader(fullFileName);
				}
				catch (System.Exception exception)
				{
					Log.Message("Exception in LoadUserKey: {0}", exception.Message);
					return 413;
				}

				System.String line = null;
				line = sr.ReadLine();
				while (line != null)
				{
					if (line.StartsWith("Username:"))
					{
						System.String name = line.Substring(9);
						if (name.ToUpper().Equals(strUsername.ToUpper()))
						{
							System.String keyData = null, expires = null;
							line = sr.ReadLine();
							while (line != null)
							{
								if (line.StartsWith("Key:"))
								{
									keyData = line;
								}
								if (line.StartsWith("Expires:"))
								{
									expires = line;
								}
								if (expires != null && keyData != null)
								{
									break;
								}
								line = sr.ReadLine();
							}
							
							if (keyData == null || expires == null)
							{
								sr.Close();
								return 415;
							}

							// Skips six characters, then reads m_nKeyLen pairs of hex digits. A
							// string that is too short throws and is reported as 413.
							System.String key = keyData.Substring(6);
							byte[] userKey = new byte[m_nKeyLen];
							for (int i = 0;i < m_nKeyLen;i++)
							{
								System.String hex_byte = key.Substring(0, 2);
								userKey[i] = (Byte.Parse(hex_byte,System.Globalization.NumberStyles.HexNumber));
								key = key.Substring(2);
							}
							// set the user key
							SetKey(userKey, m_nKeyLen);
							
							// Eight characters is exactly the length of "Expires:".
							expires = expires.Substring(8);
							if (expires.ToUpper().Equals("Never Expires".ToUpper()))
							{
								sr.Close();
								return 0;
							}
							
							// parse date
							int indx = expires.IndexOf('/');
							int month = System.Int32.Parse(expires.Substring(0, indx));
							expires = expires.Substring(indx + 1);
							indx = expires.IndexOf('/');
							int day = System.Int32.Parse(expires.Substring(0, indx));
							int year = System.Int32.Parse(expires.Substring(indx + 1));
							System.DateTime exp = new System.DateTime(year, month, day);
							System.DateTime today = System.DateTime.Now;
							if (exp < today)
							{
								sr.Close();
								return 414;
							}
							sr.Close();
							return 0;
						}
					}
					line = sr.ReadLine();
				}
				sr.Close();
				return 413;
			}
			catch (DllNotFoundException dllException)
			{
				Log.Message("Exception in LoadUserKey: {0}", dllException.Message);
				sr.Close();
				return 418;
			}
			catch (Exception e)
			{
				Log.Message("Exception in LoadUserKey: {0}", e.Message);
				sr.Close();
				return 413;
			}			
		}

		public virtual bool SetKey(byte[] key, int len)
		{
			if (BuildSettings.BuildStandard)
				return false;
			
			// 1042 = 18 + 1024, the same sizes as the P and S arrays in BF_KEY.
			m_key = new long[1042];   
			BlowFish_SetKey( m_key, len, key );
			return true;
		}

		public virtual byte[] Encrypt(byte[] iv, String strData)
		{
			if (BuildSettings.BuildStandard)
				return null;
			
			if (m_key == null)
				return null;

			int nLen = strData.Length;
			int nPad = 0;

			// Pads with spaces to a multiple of BLOCK_SIZE. For example, 13 characters get 3
			// spaces and become 16, and an empty string becomes 8 spaces. The output buffer is
			// sized from the padded character count.
			if (nLen < BLOCK_SIZE)
			{
				nPad = BLOCK_SIZE-nLen;
			}
			else
			{
				int nRem = (nLen % BLOCK_SIZE);
				if (nRem > 0)
					nPad = BLOCK_SIZE-nRem;
			}
			if (nPad != 0)
			{
				for(int i=0; i<nPad; i++)
					strData += (STR_PAD_CHAR);
				nLen = strData.Length;
			}

			byte[] dataIn = ServerUtil.StringToBlocks(strData);
			
			byte[] dataOut = new byte[nLen];
			BlowFish_Encrypt(m_key, iv, dataIn, dataOut, nLen);

			return dataOut;
		
		} // Encrypt()

		/// <summary>
		/// Encrypt - encrypt a block of data using specified Initialization Vector
		///
		/// IMPORTANT: Because data length does not appear anywhere
		/// with this function, your block of data must be modulo 64 bits
		/// or the correct size (number of bytes in block) divisible 
		/// by 8.  Failure to do this will cause this function
		/// to do nothing.
		/// </summary>
		public virtual bool Encrypt(byte[] iv, byte[] dataIn, byte[] dataOut)
		{
			if (BuildSettings.BuildStandard)
				return false;
			
			if (m_key == null)
				return false;
			
			// A length in bits is divisible by 64 exactly when the byte count is divisible by 8.
			// For example, 12 bytes is 96 bits and is rejected, while an empty array passes.
			int length = dataIn.Length*8;  // number of bits
			
			// Make sure length of data is not required padded length
			
			if ((length % 64) != 0) 
				return false;
		    
			// encrypt the data
			BlowFish_Encrypt(m_key, iv, dataIn, dataOut, length/8);
			
			return true;
		} 
		
		
		
		/// <summary>
		/// Decrypt - decrypt a block of data using specified Initialization Vector
		///
		/// IMPORTANT: Because data length does not appear anywhere
		/// with this function, your block of data must be modulo 64 bits
		/// or the correct size (number of bytes in block) divisible 
		/// by 8. Failure to do this will cause this function
		/// to do nothing.
		/// </summary>
		public virtual bool Decrypt(byte[] iv, byte[] dataIn, byte[] dataOut)
		{
			if (BuildSettings.BuildStandard)
				return false;
			
			if (m_key == null)
				return false;
			
			int length = dataIn.Length*8;  // number of bits
			
			// Make sure length of data is not required padded length
			
			if ((length % 64) != 0) 
				return false;
			
			// decrypt the data
			BlowFish_Decrypt(m_key, iv, dataIn, dataOut, length/8);
			
			return true;
		} 

	}// public class Crypto
}
