/*
 * Builds login credentials by hashing passwords with MD5 over UTF-16 text, and moves passwords
 * between two sides with a hybrid RSA plus Rijndael scheme. HashPassword ties the password to the
 * lowercased login, CreateLoginHash mixes in a token, and JoinUserPwd packs the login and that
 * hash into Base64 that SplitUserPwd unpacks. EncryptPassword encrypts with a fresh Rijndael key
 * and IV that are themselves RSA-encrypted under a supplied public key. DecryptPassword reverses
 * this with the RSA key from MantisRSACryptoFactory, so both ends must agree on the UTF-16
 * encoding and the "key:iv" format.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ClassicService
{
	public class MantisCrypt
	{
		/// <summary>
		/// Fixed culture ID for lowercasing, so the hashes do not change with the current thread
		/// culture.
		/// </summary>
		public static int EN_US = 0x0409;
	
		public MantisCrypt()
		{
		}

		public static string HashString( string strPwd )
		{
			MD5 md5 = new MD5CryptoServiceProvider();
			byte[] clearBytes = Encoding.Unicode.GetBytes( strPwd );
			byte[] hashedBytes = md5.ComputeHash( clearBytes );
			return( Convert.ToBase64String( hashedBytes ).ToLower( new System.Globalization.CultureInfo( EN_US ) ) );
		}

		/// <summary>
		/// The login is lowercased before forming "login-pwd", so "Bob" and "bob" give the same
		/// hash while the password stays case-sensitive.
		/// </summary>
		public static string HashPassword( string strLogin, string strPwd )
		{
			return( HashString( string.Format( "{0}-{1}", strLogin.ToLower( new System.Globalization.CultureInfo( EN_US ) ) , strPwd ) ) );
		}

		/// <summary>
		/// Takes an already hashed password, so a caller holding only the stored HashPassword value
		/// gets the same result as the three-argument overload.
		/// </summary>
		public static string CreateLoginHash( string strToken, string strHashPwd )
		{
			return(HashString( string.Format( "{0}-{1}", strToken, strHashPwd ) ) );

		}

		public static string CreateLoginHash( string strToken, string strLogin, string strPwd )
		{
			return( HashString( string.Format( "{0}-{1}", strToken, HashPassword( strLogin, strPwd ) ) ) );
		}

		public static string JoinUserPwd( string strToken, string strLogin, string strPwd  )
		{
			string strLoginHash;
			byte[]	data;
			string	strData;
			
			strLoginHash = CreateLoginHash( strToken, strLogin, strPwd );
			
			// Login and hash are joined by a BEL character; a login containing BEL would split
			// into more than two parts and fail in SplitUserPwd.
			data = Encoding.Unicode.GetBytes( string.Format( "{0}\u0007{1}", strLogin, strLoginHash ) );
			strData = Convert.ToBase64String( data );
			
			return( strData );
		}


		public static bool SplitUserPwd( string strLoginHash, ref string strLogin, ref string strHash )
		{
			byte[] data;
			string strData;
			string[] dataArray;
			bool returnValue = false;

			if ( strLoginHash != null ) 
			{
				data = Convert.FromBase64String( strLoginHash );
				strData = Encoding.Unicode.GetString( data );

				// Only exactly two parts succeed; otherwise the ref arguments are left unchanged.
				// Input that is not Base64 throws from FromBase64String above.
				dataArray = strData.Split( new char[] { '\u0007' } );
				if ( dataArray.Length == 2 )
				{
					returnValue = true;
					strLogin = dataArray[ 0 ];
					strHash  = dataArray[ 1 ];
				}

			}

			return( returnValue );
		}

		public static string DecryptPassword( string strEncryptedPassword, string strRMKey )
		{
			RSACryptoServiceProvider rsa = null;
			string strDecryptedPassword = null;

			try
			{
				rsa = MantisRSACryptoFactory.CreateRSACryptoServiceProvider( true, -1 );
			}
			catch ( CryptographicException )	
			{ 
				return(null); 
			}

			if ( rsa != null )
			{
				// Expects "key:iv" as built by EncryptPassword; false selects PKCS#1 v1.5 padding
				// rather than OAEP, matching the encrypt side.
				string[] rmKeyArray = strRMKey.Split( new char[] { ':' } );

				RijndaelManaged rm = new RijndaelManaged( );
				rm.Key = rsa.Decrypt( Convert.FromBase64String( rmKeyArray[ 0 ] ), false );
				rm.IV  = rsa.Decrypt( Convert.FromBase64String( rmKeyArray[ 1 ] ), false );

				byte[] encrypted = Convert.FromBase64String( strEncryptedPassword );

         			MemoryStream ms = new MemoryStream( encrypted );
				CryptoStream csDecrypt = new CryptoStream( ms,
						rm.CreateDecryptor(),
						CryptoStreamMode.Read
				) ;

				// The buffer is sized to the ciphertext, which is at least the plaintext length;
				// e.g. "pw" is 4 UTF-16 bytes padded to one 16-byte block, so 12 zero bytes remain
				// and are trimmed below.
				byte[] fromEncrypt = new byte[ encrypted.Length ];

				csDecrypt.Read( fromEncrypt, 0, fromEncrypt.Length );

				if ( fromEncrypt == null )
				{
					return( null );
				}

				strDecryptedPassword = Encoding.Unicode.GetString( fromEncrypt );
				strDecryptedPassword = strDecryptedPassword.TrimEnd( new char[] {'\0'} );

				return( strDecryptedPassword );
			}
			
			return( null );
		}

		/// <summary>
		/// Each call generates a new Rijndael key and IV; publicKey is the RSA modulus and both
		/// results are returned through the ref arguments.
		/// </summary>
		public static void EncryptPassword( string strUnencryptedPassword, byte[] publicKey, byte[] exponent, ref string strEncryptedPassword, ref string strRMKey )
		{

			RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();

			RSAParameters rsaKeyInfo = new RSAParameters();
			rsaKeyInfo.Modulus  = publicKey;
			rsaKeyInfo.Exponent = exponent;
			rsa.ImportParameters( rsaKeyInfo );

			RijndaelManaged rm = new RijndaelManaged();
			rm.GenerateKey();
			rm.GenerateIV();

			strRMKey = string.Format( "{0}:{1}", Convert.ToBase64String( rsa.Encrypt( rm.Key, false ) ), Convert.ToBase64String( rsa.Encrypt( rm.IV, false ) ) );

			MemoryStream ms = new MemoryStream();
			CryptoStream csEncrypt = new CryptoStream( ms,
					rm.CreateEncryptor(),
					CryptoStreamMode.Write
			);

			byte[] unencrypted = Encoding.Unicode.GetBytes( strUnencryptedPassword );
			csEncrypt.Write( unencrypted, 0, unencrypted.Length );
			// Writes the final padded block; without it ms would lack the last block of
			// ciphertext.
			csEncrypt.FlushFinalBlock();
			
			strEncryptedPassword = Convert.ToBase64String( ms.ToArray() );

		}

    }// public class MantisCrypt
} // namespace ClassicService
