using System;
using System.Net.Sockets;
using System.IO;
using System.Text;
using System.Diagnostics;

namespace ClassicService
{
	/// <summary>
	/// Frames a message body on a socket. Without a Crypto object the body goes out as raw bytes.
	/// With one, the frame is the clear IV (HEADER_IV_SIZE bytes), then the encrypted, space-padded
	/// decimal length (HEADER_LEN_SIZE bytes), then the encrypted body rounded up to BLOCK_SIZE.
	/// </summary>
	public class MessageBody
	{
		private const int NORMAL_BUFFER_SIZE = 256;
		private const int SECURE_BUFFER_SIZE = 256;
		/// creates a dynamically growing stream (1K for now)
		private const int MEMORY_STREAM_SIZE = 1024;

		//////////////////////////////////////////////////
		//						//
		//	BIG constants (for buffered IO)		//
		//						//
		//////////////////////////////////////////////////
		private const int BIG_CRYPTO_BUFFER_SIZE = 256;
		private const int BIG_SOCKET_BUFFER_SIZE = 1024 * 8;
		private const int BIG_DISK_BUFFER_SIZE = 1024 * 32;





		/// <summary>
		/// Sends a regular (non-"BIG") String message to the client.
		/// </summary>
		public static bool Send(Socket socket, Crypto crypto, string strBody)
		{
			// The string is converted by ServerUtil.StringToBlocks and goes through the byte[]
			// overload, so an empty result returns false there.
			return (MessageBody.Send(socket, crypto, ServerUtil.StringToBlocks(strBody)));
		}
		
		
		/// <summary>
		/// Sends a regular (non-"BIG") byte stream to the client.
		/// </summary>
		public static bool Send(Socket socket, Crypto crypto, byte[] bytesBodyPlain)
		{
			// An empty body sends nothing and returns false; receivers treat a zero-byte reply as
			// a closed connection.
			if (bytesBodyPlain.Length < 1) return false;

			if (crypto!=null)
			{
				MemoryStream ms = new MemoryStream(MEMORY_STREAM_SIZE);

				// A fresh random IV is used for every message and written in clear at the head of
				// the frame, so the receiver can decrypt the length and the body with it.
				byte[] iv = new byte[Crypto.HEADER_IV_SIZE];
				SharedUtils.GetRandomNumber(iv, Crypto.HEADER_IV_SIZE);
				ms.Write(iv, 0, Crypto.HEADER_IV_SIZE);

				// encrypt number of bytes
				string sizeString           = bytesBodyPlain.Length.ToString();
				int    sizeStringLength     = sizeString.Length;
				// The decimal length is padded with trailing spaces up to HEADER_LEN_SIZE; the
				// receiver cuts at the first space. For example, 1234 becomes "1234" followed by
				// spaces.
				for (int i = sizeStringLength; i < Crypto.HEADER_LEN_SIZE; ++i)
					sizeString += " ";
				byte[] sizeStringEncrypted = crypto.Encrypt(iv, sizeString);
				ms.Write(sizeStringEncrypted, 0, sizeStringEncrypted.Length);

				// encrypt data
				byte[] bytesBodyCrypto = new byte[bytesBodyPlain.Length];
				crypto.Encrypt(iv, bytesBodyPlain, bytesBodyCrypto);
				ms.Write(bytesBodyCrypto, 0, bytesBodyCrypto.Length);

				// ToArray still returns the contents after Close, so the frame is taken after
				// closing.
				ms.Close();
				byte[] msByteArray = ms.ToArray();
				ms = null;

				// The whole frame goes out in one Send call, so the header and body are not
				// interleaved with other writes from this method.
				int sentBytes = socket.Send(msByteArray, 0, msByteArray.Length, SocketFlags.None);
				Trace.Assert(sentBytes == msByteArray.Length, "Not all bytes sent.", "MessageBody.Send() didn't send all of its bytes.");
			}
			else
			{
				int sentBytes = socket.Send(bytesBodyPlain, 0, bytesBodyPlain.Length, SocketFlags.None);
				Trace.Assert(sentBytes == bytesBodyPlain.Length, "Not all bytes sent.", "MessageBody.Send() didn't send all of its bytes.");
			}
			return true;
		}


		/// <summary>Sends a FileStream of SOS data.</summary>
		public static bool Send(Socket socket, Crypto crypto, FileStream file)
		{
			if (file == null || socket == null) return false;

			long length = file.Length;
			if (length < 1) return false;

			long offset = 0;
			int requestedBytes;
			int receivedBytes;

			BufferedStream bufferedIn = new BufferedStream(file);
			if (crypto != null)
			{
				MemoryStream ms = new MemoryStream(MEMORY_STREAM_SIZE);

				byte[] iv = new byte[Crypto.HEADER_IV_SIZE];
				SharedUtils.GetRandomNumber(iv, Crypto.HEADER_IV_SIZE);
				ms.Write(iv, 0, iv.Length);

				string sizeString               = length.ToString();
				int    sizeStringLength         = sizeString.Length;
				for (int i = sizeStringLength; i < Crypto.HEADER_LEN_SIZE; ++i)
					sizeString += " ";
				byte[] sizeStringEncrypted = crypto.Encrypt(iv, sizeString);
				ms.Write(sizeStringEncrypted, 0, sizeStringEncrypted.Length);

				byte[] bufferIn = new byte[NORMAL_BUFFER_SIZE];
				byte[] bufferOut = new byte[NORMAL_BUFFER_SIZE];

				while (offset < length)
				{
					// Only the last chunk can be shorter than NORMAL_BUFFER_SIZE, and
					// requestedBytes never exceeds the bytes left.
					if (length - offset < NORMAL_BUFFER_SIZE)
						requestedBytes = (int)(length - offset);
					else
						requestedBytes = NORMAL_BUFFER_SIZE;

					receivedBytes = file.Read(bufferIn, 0, requestedBytes);

					// Encrypt entire buffer
					crypto.Encrypt(iv, bufferIn, bufferOut);

					// Adjust for proper block size of 8 bytes.
					// You can't cut it down less than 8 though.
					// You can only round to the closest 8 byte boundary.
					int shortReceivedBytes = receivedBytes;
					// Only a short final chunk is padded. With 8-byte blocks, 3 becomes 8 and 13
					// becomes 16, while a full 256-byte chunk is already block aligned. This must
					// match the rounding in Receive and ReceiveBig.
					if (shortReceivedBytes < NORMAL_BUFFER_SIZE)
					{
						if (shortReceivedBytes < Crypto.BLOCK_SIZE)
						{
							shortReceivedBytes += Crypto.BLOCK_SIZE - shortReceivedBytes;
						}
						else
						{
							int rem = shortReceivedBytes % Crypto.BLOCK_SIZE;
							if (rem > 0)
								shortReceivedBytes += Crypto.BLOCK_SIZE - rem;
						}
					}

					// Send only the appropriate (closest to initial size) portion of the buffer.
					ms.Write(bufferOut, 0, shortReceivedBytes);
					// The offset advances by plaintext bytes, not padded bytes, so the padding
					// never counts toward the file length.
					offset += receivedBytes;
				}

				byte[] msByteArray = ms.ToArray();
				socket.Send(msByteArray, 0, msByteArray.Length, SocketFlags.None);
				ms.Close();
				ms = null;
			}
			else
			{
				byte[] bufferIn = new byte[NORMAL_BUFFER_SIZE];

				while (offset < length)
				{
					if (length - offset < NORMAL_BUFFER_SIZE)
						requestedBytes = (int)(length - offset);
					else
						requestedBytes = NORMAL_BUFFER_SIZE;

					receivedBytes = bufferedIn.Read(bufferIn, 0, requestedBytes);

					socket.Send(bufferIn, receivedBytes, SocketFlags.None);
					offset += receivedBytes;
				}
			}
			return true;
		}


		/// <summary>
		/// Exceptions from the private Receive (closed socket, length mismatch, unparsable header)
		/// propagate to the caller.
		/// </summary>
		public static byte[] Receive(Socket socket, long numBytes, Crypto crypto)
		{
			byte[] bytesRec = null;
			Receive(ref bytesRec, socket, numBytes, crypto);
			return bytesRec;
		}


		public static FileStream Receive(string fileName, Socket socket, long numBytes, Crypto crypto)
		{
			if (fileName == null || socket == null) return null;

			try
			{
				byte[] bytesRec = null;
				Receive(ref bytesRec, socket, numBytes, crypto);
				// The whole body is held in memory before the file is created; File.Create
				// overwrites any existing file of that name.
				FileStream fsOut = File.Create(fileName);
				fsOut.Write(bytesRec, 0, bytesRec.Length);
				fsOut.Flush();
				fsOut.Close();

				if (File.Exists(fileName) == false)
					return null;
				else
					return File.OpenRead(fileName);
			}
			catch (System.Exception e)
			{
				Log.Message(System.Diagnostics.TraceLevel.Error, "Exception in Receive(): {0}", e.Message);
				return null;
			}
		}


		////////////////////////////////////////////////////////////
		//	Receive a message provided we know the message size
		////////////////////////////////////////////////////////////
		private static void Receive(ref byte[] outputBytes, Socket socket, long numBytes, Crypto crypto)
		{
			int recCount;
			if (crypto != null)
			{
				// Receive the CBC initial vector and the total
				// number of bytes as the first 24 bytes.
				// Make sure we create a byte array for this
				// size and receive as total.
				// The format of the 24 bytes are
				// 8bytes - Initial Vector
				// 16bytes - (numBytes encrypted with the given IV)
				recCount = 0;
				byte[] bytesIV = new byte[Crypto.HEADER_SIZE];
				while (recCount < Crypto.HEADER_SIZE)
				{
					// Receive can return fewer bytes than asked, so it is called repeatedly until
					// the full header is in; a return of 0 means the peer closed.
					int iBytes = socket.Receive(bytesIV, recCount, Crypto.HEADER_SIZE - recCount, SocketFlags.None);
					if (iBytes <= 0)
						throw new ServerException(ServerException.CONNECTION_CLOSED, "Socket error. Returned -1");
					recCount += iBytes;
				}

				// Extract the IV.
				byte[] IV = new byte[Crypto.HEADER_IV_SIZE];
				for (int i = 0; i < Crypto.HEADER_IV_SIZE; ++i)
					IV[i] = bytesIV[i];

				// Copy out the encrypted portion.
				byte[] encBytes = new byte[Crypto.HEADER_LEN_SIZE];
				byte[] decBytes = new byte[Crypto.HEADER_LEN_SIZE];
				for (int i= 0; i < Crypto.HEADER_LEN_SIZE; ++i)
					encBytes[i] = bytesIV[i + Crypto.HEADER_IV_SIZE];

				// Decrypt the number of bytes.
				crypto.Decrypt(IV, encBytes, decBytes);

				// Convert it to a string
				string strLength = ServerUtil.BlocksToString(decBytes);
				// This strips the space padding added by the sender before parsing.
				int idx = strLength.IndexOf(" ");
				if (idx != -1)
					strLength = strLength.Substring(0, idx);

				// Convert to int
				int iLength = int.Parse(strLength);

				// Verify
				if (iLength != numBytes)
				{
					throw new ServerException(ProtocolMessage.OPERATION_FAILED, "Bytes received doesn't match the bytes specified.");
				}

				// This is the ciphertext size on the wire. With 8-byte blocks, 5 becomes 8, 13
				// becomes 16, and 256 stays 256.
				int expectedByteSize = iLength;
				if (expectedByteSize < Crypto.BLOCK_SIZE)
				{
					expectedByteSize = Crypto.BLOCK_SIZE;
				}
				else
				{
					int rem = expectedByteSize % Crypto.BLOCK_SIZE;
					if (rem > 0)
						expectedByteSize += Crypto.BLOCK_SIZE - rem;
				}

				// Start loop
				recCount = 0;
				int recBytes = 0;
				byte[] encMessage = new byte[NORMAL_BUFFER_SIZE];
				byte[] decMessage = new byte[NORMAL_BUFFER_SIZE];
				MemoryStream ms = new MemoryStream(MEMORY_STREAM_SIZE);
				while (recCount < expectedByteSize)
				{
					// Chunks are at most 256 bytes, a multiple of 8, so every chunk but the last
					// starts and ends on a block boundary.
					if (expectedByteSize - recCount < NORMAL_BUFFER_SIZE)
						recBytes = expectedByteSize - recCount;
					else
						recBytes = NORMAL_BUFFER_SIZE;

					int j = 0;
					int k = 0;
					// Each chunk is filled completely before decrypting, since a partial block
					// would not decrypt correctly.
					while (j < recBytes)
					{
						k = socket.Receive(encMessage, j, recBytes - j, SocketFlags.None);
						if (k <= 0)
							throw new ServerException(ServerException.CONNECTION_CLOSED, "Socket error. Returned -1");
						j += k;
					}

					crypto.Decrypt(IV, encMessage, decMessage);


					recCount += recBytes;
					// Only on the last chunk are the padding bytes dropped. For example, with
					// iLength 13, 16 bytes are received and 13 are written.
					if (recCount == expectedByteSize)
					{
						recBytes -= (expectedByteSize - iLength);
					}

					ms.Write(decMessage, 0, recBytes);
				}

				outputBytes = ms.ToArray();
				ms.Close();
				ms = null;
				return;
			}

			// 1.	Create memory stream to hold the output.
			MemoryStream msOutput = new MemoryStream(MEMORY_STREAM_SIZE);
			recCount = 0;
			int tempBytes = 0;
			byte[] recMessage = new byte[NORMAL_BUFFER_SIZE];
			StringBuilder sb = new System.Text.StringBuilder();

			// 2.	Loop up till numBytes only if numBytes is given
			while (recCount < numBytes)
			{
				// 3.	Keep receiving at most one buffer worth of blocks
				if (numBytes - recCount < NORMAL_BUFFER_SIZE)
					tempBytes = (int)(numBytes - recCount);
				else
					tempBytes = NORMAL_BUFFER_SIZE;

				int returnBytes = socket.Receive(recMessage, tempBytes, SocketFlags.None);
				if (returnBytes <= 0)
					throw new ServerException(ServerException.CONNECTION_CLOSED, "Socket error. Returned - 1");
					
				// 4.	Write each block into a memory stream
				msOutput.Write(recMessage, 0, returnBytes);

				// 5.	Then add totalBytes count
				recCount+= returnBytes;
			}

			// 6.	Convert memory stream to byte array
			outputBytes =  msOutput.ToArray();
			msOutput.Close();
			msOutput = null;
		}




		//////////////////////////////////////
		//					//
		//	BIG Send/Receive Helpers	//
		//					//
		//////////////////////////////////////

		private static bool _SendBig(Socket socket, FileStream fsSrc)
		{
			// Any I/O or socket exception is logged and turned into a false return.
			try
			{
				// Ensure beginning of stream.
				fsSrc.Seek(0, SeekOrigin.Begin);

				// Make sure IO is buffered.
				BufferedStream src = new BufferedStream(fsSrc, BIG_DISK_BUFFER_SIZE);

				byte[] buffer = new byte[BIG_SOCKET_BUFFER_SIZE];
				int bytesRead = src.Read(buffer, 0, BIG_SOCKET_BUFFER_SIZE);

				while (bytesRead > 0)
				{
					int bytesSent = socket.Send(buffer, bytesRead, SocketFlags.None);
					// Send may accept fewer bytes than given, so the rest of the chunk is resent
					// from where it stopped.
					while (bytesSent < bytesRead)
						bytesSent += socket.Send(buffer, bytesSent, bytesRead - bytesSent, SocketFlags.None);

					bytesRead = src.Read(buffer, 0, BIG_SOCKET_BUFFER_SIZE);
				}
				return true;
			}
			catch (System.Exception e)
			{
				Log.Message(System.Diagnostics.TraceLevel.Error, "Exception in _SendBig(): {0}", e.Message);
				return false;
			}
		}

		/// <summary>
		/// This writes the same frame as Send(FileStream) into "&lt;source name&gt;.enc" and
		/// returns it opened for reading. The caller must close and delete it. On failure the temp
		/// file is deleted and null is returned.
		/// </summary>
		private static FileStream _EncryptBig(Crypto crypto, FileStream fsSrc)
		{
			string strTempFileName = fsSrc.Name + ".enc";
			FileStream fsTarget = null;
			FileStream fsTemp = null;

			try
			{
				// Ensure beginning of stream.
				fsSrc.Seek(0, SeekOrigin.Begin);

				// Create a temporary enc file stream.
				BufferedStream src = new BufferedStream(fsSrc, BIG_DISK_BUFFER_SIZE);
				// FileMode.Create overwrites any leftover temp file from an earlier run.
				fsTemp = new FileStream(strTempFileName, FileMode.Create, FileAccess.ReadWrite);
				BufferedStream tmp = new BufferedStream(fsTemp);

				// 1. Send CBC Initial Vector
				byte[] iv = new byte[Crypto.HEADER_IV_SIZE];
				SharedUtils.GetRandomNumber(iv, Crypto.HEADER_IV_SIZE);
				tmp.Write(iv, 0, iv.Length);

				// 2. Send total number of bytes
				string sizeString = fsSrc.Length.ToString();
				int sizeStringLength = sizeString.Length;
				for (int i = sizeStringLength; i < Crypto.HEADER_LEN_SIZE; ++i)
					sizeString += " ";
				byte[] sizeStringEncrypted = crypto.Encrypt(iv, sizeString);
				tmp.Write(sizeStringEncrypted, 0, sizeStringEncrypted.Length);

				// 3. Send buffered file
				byte[] plainBuffer = new byte[NORMAL_BUFFER_SIZE];
				byte[] encryptedBuffer = new byte[NORMAL_BUFFER_SIZE];
				int bytesRead = src.Read(plainBuffer, 0, NORMAL_BUFFER_SIZE);

				while (bytesRead > 0)
				{
					crypto.Encrypt(iv, plainBuffer, encryptedBuffer);

					// Adjust for proper block size of 8 bytes.
					// You can't cut it down less than 8 though.
					// You can only round to the closest 8 byte boundary.
					int shortReceivedBytes = bytesRead;
					if (shortReceivedBytes < NORMAL_BUFFER_SIZE)
					{
						if (shortReceivedBytes < Crypto.BLOCK_SIZE)
						{
							shortReceivedBytes += Crypto.BLOCK_SIZE - shortReceivedBytes;
						}
						else
						{
							int rem = shortReceivedBytes % Crypto.BLOCK_SIZE;
							if (rem > 0)
								shortReceivedBytes += Crypto.BLOCK_SIZE - rem;
						}
					}

					// Send only the appropriate (closest to initial size) portion of the buffer.
					tmp.Write(encryptedBuffer, 0, shortReceivedBytes);

					bytesRead = src.Read(plainBuffer, 0, NORMAL_BUFFER_SIZE);
				}

				// close everything to flush it out
				tmp.Close();
				fsTemp.Close();

				// grab a readable filestream for local BIG file
				fsTarget = new FileStream(strTempFileName, FileMode.Open, FileAccess.Read);
			}
			catch (System.Exception e)
			{
				Log.Message(System.Diagnostics.TraceLevel.Error, "Exception in _EncryptBig(): {0}", e.Message);
				if (fsTemp != null)
					fsTemp.Close();
				File.Delete(strTempFileName);
				fsTarget = null;
			}

			return fsTarget;
		}

		/// <summary>
		/// Sends a large FileStream of SOS data to the client.
		/// This version of "Send()" uses buffered IO to accomodate large files while using
		/// reasonable memory amounts.
		/// WARNING: Behavior is undefined if socket is non-blocking
		/// </summary>
		public static bool SendBig(Socket socket, Crypto crypto, FileStream fsSrc)
		{
			if (fsSrc == null || socket == null)
				return false;
			if (fsSrc.CanRead == false)
				return false;

			long length = fsSrc.Length;
			if (length < 1)
				return false;

			// Without crypto the source file is streamed as is, with no header.
			if (crypto == null)
			{
				return _SendBig(socket, fsSrc);
			}
			else
			{
				FileStream fsTarget = _EncryptBig(crypto, fsSrc);
				if (fsTarget == null)
					return false;

				bool ret = _SendBig(socket, fsTarget);
				// The temp file is closed before it is deleted, because an open handle can block
				// deletion.
				fsTarget.Close();
				File.Delete(fsTarget.Name);

				return ret
					;
			}
		}

		/// <summary>
		/// Receives a given number of raw bytes from the client into a file.
		/// </summary>
		private static FileStream _ReceiveBig(Socket socket, string strFileDst, long nBytesWanted)
		{
			FileStream fsDest = null;
			bool bError = false;

			try
			{
				byte[] rawBytesRec = new byte[BIG_SOCKET_BUFFER_SIZE];

				// Create the destination file.
				fsDest = new FileStream(strFileDst, FileMode.Create, FileAccess.ReadWrite);

				int bytesReadFromPipe = 0;


				//
				// Read first block from pipe
				//
				int bytesToReadNow = (int) Math.Min(BIG_SOCKET_BUFFER_SIZE, nBytesWanted);
				// Each read is capped at the bytes still wanted, so bytes belonging to the next
				// message are never consumed.
				bytesReadFromPipe = socket.Receive(rawBytesRec, bytesToReadNow, SocketFlags.None);

				// A return of 0 means the peer closed; the loop ends with bytes still wanted, and
				// the file is discarded.
				while (bytesReadFromPipe > 0)
				{
					//
					// Write first block from pipe
					//
					fsDest.Write(rawBytesRec, 0, bytesReadFromPipe);
					nBytesWanted -= bytesReadFromPipe;

					//
					// Check to see if we have finally received everything we wanted before hanging indefinitely on .Receive()
					//
					if (nBytesWanted == 0)
					{
						break;
					}

					//
					// Read remaining blocks from pipe
					//
					bytesToReadNow = (int) Math.Min(BIG_SOCKET_BUFFER_SIZE, nBytesWanted);
					bytesReadFromPipe = socket.Receive(rawBytesRec, bytesToReadNow, SocketFlags.None);
				}

			}
			catch (System.Exception e)
			{
				Log.Message(System.Diagnostics.TraceLevel.Error, "Exception in _ReceiveBig(): {0}", e.Message);

				bError = true;
			}

			// The file is closed before it is reopened for reading or deleted.
			if (fsDest != null)
				fsDest.Close();

			if (nBytesWanted == 0 && fsDest != null)
			{
				return new FileStream(strFileDst, FileMode.Open, FileAccess.Read);
			}

			// Assert that nBytesWanted is 0
			if (nBytesWanted > 0 && !bError)
				Log.Message(System.Diagnostics.TraceLevel.Error, "Exception in _ReceiveBig(): {0}", "Bytes received doesn't match the bytes specified.");

			File.Delete(strFileDst);
			return null;
		}

		private static FileStream _DecryptBig(Crypto crypto, FileStream fsSrc, string fileName, long lenDstFileExpected)
		{
			if (fsSrc == null || fsSrc.CanRead == false)
				return null;

			// A file shorter than the IV plus the length header cannot be a valid frame.
			if (fsSrc.Length < Crypto.HEADER_SIZE)
				return null;

			FileStream fsTarget = null;
			try
			{
				// Ensure beginning of stream.
				fsSrc.Seek(0, SeekOrigin.Begin);

				BufferedStream src = new BufferedStream(fsSrc, BIG_DISK_BUFFER_SIZE);
				fsTarget = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite);
				BufferedStream tgt = new BufferedStream(fsTarget, BIG_DISK_BUFFER_SIZE);

				byte[] bytesIV = new byte[Crypto.HEADER_IV_SIZE];
				byte[] encBytes = new byte[Crypto.HEADER_LEN_SIZE];
				byte[] decBytes = new byte[Crypto.HEADER_LEN_SIZE];

				// The header layout is read in order: the IV first, then the encrypted length.
				src.Read(bytesIV, 0, Crypto.HEADER_IV_SIZE);
				src.Read(encBytes, 0, Crypto.HEADER_LEN_SIZE);

				crypto.Decrypt(bytesIV, encBytes, decBytes);

				string strLength = ServerUtil.BlocksToString(decBytes);
				int idx = strLength.IndexOf(" ");
				if (idx != -1)
					strLength = strLength.Substring(0, idx);
				long iLength = long.Parse(strLength);

				// Verify
				if (iLength != lenDstFileExpected)
				{
					throw new ServerException(ProtocolMessage.OPERATION_FAILED, "Bytes received doesn't match the bytes specified.");
				}

				byte[] plainBlocks = new byte[NORMAL_BUFFER_SIZE];
				byte[] encrBlocks = new byte[NORMAL_BUFFER_SIZE];
				long bytesToReceive = iLength;

				int nBytesRead = src.Read(plainBlocks, 0, NORMAL_BUFFER_SIZE);
				while (nBytesRead > 0)
				{
					crypto.Decrypt(bytesIV, plainBlocks, encrBlocks);

					// This trims the block padding after the last real byte. For a length of 300,
					// the wire carries 304 bytes: a 256-byte chunk, then 48 bytes of which 44 are
					// kept.
					long min = Math.Min(bytesToReceive, nBytesRead);
					tgt.Write(encrBlocks, 0, (int)min);
					bytesToReceive -= min;

					// Check to see if we have finally received everything we wanted before hanging indefinitely on .Receive()
					//
					if (bytesToReceive == 0)
					{
						break;
					}

					nBytesRead = src.Read(plainBlocks, 0, NORMAL_BUFFER_SIZE);
				}

				tgt.Close();
				fsTarget.Close();

				// If the file ended early, the exception below is caught, the target is deleted,
				// and null is returned.
				if (bytesToReceive == 0)
					return new FileStream(fileName, FileMode.Open, FileAccess.Read);
				else
					throw new ServerException(ProtocolMessage.OPERATION_FAILED, "Bytes received doesn't match the bytes specified.");
			}
			catch (System.Exception e)
			{
				Log.Message(System.Diagnostics.TraceLevel.Error, "Exception in _DecryptBig(): {0}", e.Message);
				if (fsTarget != null)
					fsTarget.Close();
				File.Delete(fileName);
				return null;
			}
		}

		/// <summary>
		/// Receives a large FileStream of SOS data.
		/// This version of "Receive()" uses buffered IO to accomodate large files while using
		/// reasonable memory amounts.
		/// WARNING: Behavior is undefined if socket is non-blocking
		/// </summary>
		public static FileStream ReceiveBig(string fileName, Socket socket, long numBytesBody, Crypto crypto)
		{
			if (fileName == null || socket == null)
				return null;

			if (crypto == null)
			{
				// Write out plain stream
				return _ReceiveBig(socket, fileName, numBytesBody);
			}
			else
			{
				// Does not take into account first 24 bytes -- receive CBC Initial Vector
				//  and "total number of bytes to read" 
				// Also adjust for padding of 8 byte block algorithm. There can also be some padding
				// at the end to make the numbers work.
				long lenEncDstFile = numBytesBody;
				// This computes the encrypted size on the wire. For example, a 300-byte body
				// becomes 304, plus HEADER_SIZE, so _ReceiveBig reads exactly one frame.
				if (lenEncDstFile < Crypto.BLOCK_SIZE)
				{
					lenEncDstFile = Crypto.BLOCK_SIZE;
				}
				else
				{
					long rem = lenEncDstFile % Crypto.BLOCK_SIZE;
					if (rem > 0)
						lenEncDstFile += Crypto.BLOCK_SIZE - rem;
				}
				lenEncDstFile += Crypto.HEADER_SIZE;

				// Receive an encrypted file onto the local disk
				string strTempEncFileName = fileName + ".dec";
				FileStream fsTempReceived = _ReceiveBig(socket, strTempEncFileName, lenEncDstFile);

				if (fsTempReceived == null)
					return null;

				// Do the work of decryption
				FileStream fsDecrypt = _DecryptBig(crypto, fsTempReceived, fileName, numBytesBody);
				// The received temp file is always removed, whether or not decryption succeeded.
				fsTempReceived.Close();
				File.Delete(fsTempReceived.Name);

				return fsDecrypt;
			}
		}
	}
}
