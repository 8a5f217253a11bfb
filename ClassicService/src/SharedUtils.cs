using System;
using System.Data;
using System.Net.Sockets;
using System.Text;

namespace ClassicService
{
	/// <summary>
	/// Repository for global utility methods that run on both the server and client.
	/// </summary>
	public class SharedUtils
	{
		public SharedUtils() {}

		/// <summary>
		/// Fills the buffer with random bytes.
		/// </summary>
		/// <param name="randNumber"></param>
		/// <param name="nLength"></param>
		public static void GetRandomNumber(byte[] randNumber, int nLength)
		{
			// Fills the whole array from a cryptographic generator; nLength is not used.
			using (System.Security.Cryptography.RNGCryptoServiceProvider rnd = new System.Security.Cryptography.RNGCryptoServiceProvider())
			{
				rnd.GetBytes(randNumber);
			}
		}

		public static UInt32 GetChecksum(string file)
		{
			try
			{
				CRC32 crc = new CRC32();
				uint nRet = crc.GetCRC(file);
				return nRet;
			}
			catch(Exception e)
			{
				Log.Message("GetChecksum exception: {0}", e.Message);
				// Rethrowing with "throw e" resets the stack trace to this method.
				throw e;
			}
		}
	}
}
