/*
 * Builds, parses and sends text messages made of a numeric code line, "Name:Value" header lines
 * and a closing blank line, each ended by CR LF. ParseStream reads one message from a socket in
 * one of two ways. Without a Crypto object it reads plain bytes one at a time. With one, it reads
 * a clear challenge, an encrypted length block and an encrypted body, and decrypts them with that
 * challenge. Send reverses this: ToString produces the text, which is written raw or, with a
 * Crypto, after a fresh random challenge and a space-padded encrypted length. Messages built by
 * ParseStream carry the Crypto it was given. AddHeader, GetHeaderValue, RemoveAllHeaders and
 * ToString all work on one ordered header list.
 */
namespace ClassicService
{
    using System;
    using System.Collections;
    using System.Diagnostics;
    using System.IO;
    using System.Net.Sockets;
    using System.Text;
    using System.Web;

    /// <summary>
    /// An instance holds a code in Number and an ordered header list; a Number of 0 means no
    /// message is set, and ToString then returns null.
    /// </summary>
    public class ProtocolMessage
    {
        /// <summary>
        /// Only the starting capacity of the MemoryStream in Send's encrypted path; the stream
        /// grows past it for longer messages.
        /// </summary>
        private const int MEMORY_STREAM_SIZE        = 1024;
        /// <summary>
        /// Upper bound in bytes for one header name and, separately, one header value during
        /// parsing; a longer one makes EnsureIndex throw UNRECOGNIZED_MESSAGE instead of
        /// overrunning the buffer.
        /// </summary>
        private const int HEADER_BUFFER_SIZE        = 2048;
        /// <summary>
        /// Message codes written as the first line of a message; ParseStream accepts any integer
        /// that parses and ToString writes the number as is, so neither checks a code against this
        /// list.
        /// </summary>
        public const int LOGIN                      = 100;
        public const int GET_PROJECT_TREE           = 101;
        public const int GET_FILE_LIST              = 102;
        public const int CREATE_PROJECT             = 103;
        public const int ADD_FILE                   = 104;
        public const int GET_FILE                   = 105;
        public const int LOCK_FILE                  = 106;
        public const int UNLOCK_FILE                = 107;
        public const int GET_FILE_HISTORY           = 108;
        public const int ADD_LABEL                  = 109;
        public const int CHECKIN                    = 110;
        public const int GET_PROJECT                = 111;
        public const int GET_FILE_INFO              = 112;
        public const int DELETE                     = 113;
        public const int RENAME                     = 114;
        public const int CHECKOUT_PROJECT           = 115;
        public const int SHARE_FILE                 = 116;
        public const int GET_PROJECT_HISTORY        = 117;
        public const int PIN_FILE                   = 118;
        public const int UNPIN_FILE                 = 119;
        public const int DEPLOY                     = 120;
        public const int BRANCH                     = 121;    
        public const int SEARCH                     = 122;  
        public const int NOOP                       = 123;
        public const int CHANGE_PASSWORD            = 124;
        public const int SHARE_PROJECT              = 125;
        public const int GET_PROPERTIES             = 126;
        public const int RECOVER                    = 127;
        public const int PURGE                      = 128;
        public const int MOVE_PROJECT               = 129;
        public const int MOVE_FILE                  = 130;
        public const int GET_BUGS                   = 131;
        public const int UPDATE_BUGS                = 132;
        public const int EXIT                       = 199;
        public const int CHALLENGE                  = 200;
        public const int PROJECT_TREE               = 201;
        public const int FILE_LIST                  = 202;
        public const int FILE                       = 203;
        public const int FILE_HISTORY               = 204;
        public const int FILE_INFO                  = 205;
        public const int PROJECT_HISTORY            = 206;
        public const int SEARCH_RESULTS             = 207;
        public const int PROPERTIES                 = 208;
        public const int BUGS                       = 209;
        public const int SECURE_CHALLENGE           = 250;   
        public const int SUCCESS                    = 300;   
        public const int CHECKIN_COMPLETE           = 301;
        public const int FILE_UNLOCKED              = 302;
        public const int FILE_ADDED                 = 303;  
        public const int FILE_LOCKED                = 304;  
        public const int OPERATION_FAILED           = 400;
        public const int NO_SUCH_FILE_OR_PROJECT    = 401; 
        public const int NOT_LOCKED                 = 402;
        public const int AUTHENTICATION_FAILED      = 403;
        public const int MISSING_HEADER             = 404;
        public const int INVALID_LABEL              = 405;
        public const int INVALID_VERSION            = 406;  
        public const int UNRECOGNIZED_MESSAGE       = 407;  
        public const int INVALID_PROTOCOL_VERSION   = 408;  
        public const int ALREADY_EXISTS             = 409;
        public const int ALREADY_LOCKED             = 410;    
        public const int UNAUTHORIZED_USER          = 411; 
        public const int SERVER_EXPIRED             = 412; 
        public const int KEY_NOT_FOUND              = 413; 
        public const int KEY_EXPIRED                = 414; 
        public const int INVALID_KEY                = 415; 
        public const int BAD_SRCSAFE_INI            = 416; 
        public const int MISSING_SRCSAFE_AUTO       = 417; 
        public const int MISSING_CRYPTO             = 418; 
        public const int CHECKIN_MERGE_FAILED       = 419;
        public const int FAILED_DATABASE_OPEN       = 420; 
        public const int BAD_PERMISSIONS            = 421;
        public const int PINNED_TO_VERSION          = 422;
        public const int INVALID_BUG_TRACKING_LOGIN = 423;
        public const int INVALID_BUG_TRACKING_URL   = 424;
        public const int EXCEPTION_IN_BUG_TRACKING  = 425;


        private int                 _number             = 0;
        /// <summary>
        /// Ordered list of ProtocolHeader; duplicates are allowed, GetHeaderValue returns the first
        /// match, and ToString writes them in insertion order.
        /// </summary>
        private ArrayList           _headers;
        /// <summary>
        /// Not read or written anywhere in this class except through the UserData property.
        /// </summary>
        private object              _userData;
        /// <summary>
        /// Read only by Send, which appends a Use-Compression header when it is set.
        /// </summary>
        private bool                _bCompress;
        /// <summary>
        /// Null selects the plaintext path in Send; otherwise it supplies Encrypt for the outgoing
        /// length block and body.
        /// </summary>
        private Crypto              _crypto;

        //===========================================
        public ProtocolMessage(Crypto crypto)
        {
            // set Crypto object
            _crypto     = crypto;
            _number     = 0;
            _headers    = new ArrayList();
            _userData   = null;
            _bCompress  = false;
        }


        //===========================================
        public int Number
        {
            get
            {
                return _number;
            }
            set
            {
                _number = value;
            }
        }

        //===========================================
        public bool Compress
        {
            get
            {
                return _bCompress;
            }
            set
            {
                _bCompress = value;
            }
        }

        //===========================================
        public object UserData
        {
            get
            {
                return _userData;
            }
            set
            {
                _userData = value;
            }
        }

        //===============================================================
        // Static method used to create a ProtocolMessage object based on
        // input stream received from the connected socket.  This method
        // assumes that the calling thread will block until the entire 
        // message is read from the socket.
        // Since cryptography is enabled, the messages are encrypted and received 
        // in batches, we have to do the processing differently. 
        //===============================================================
        public static ProtocolMessage ParseStream(Socket socket, Crypto crypto)
        {
            byte[]  buffer;
            int     bytesRead;
            int     length;

            // A null socket gives an Info log entry and a null result rather than an exception.
            if (socket == null)
            {
                Log.Message(TraceLevel.Info, "ParseStream()... no socket to read from.");

                return null;
            }

            // Encrypted layout: Crypto.HEADER_SIZE bytes holding a clear challenge of
            // HEADER_IV_SIZE bytes followed by HEADER_LEN_SIZE bytes of encrypted length text,
            // then the encrypted body; Send writes exactly this order.
            if (crypto != null)
            {
                // receive the 8 byte challenge and the 16 byte encrypted length
                bytesRead = 0;
                byte[] cryptoBuffer = new byte[Crypto.HEADER_SIZE];

                // Receive may return fewer bytes than asked, so the loop keeps reading at the
                // running offset until the whole header is in; a count of zero or less shuts down
                // and closes the socket before throwing.
                while (bytesRead < Crypto.HEADER_SIZE)
                {
                    length = socket.Receive(cryptoBuffer, bytesRead, Crypto.HEADER_SIZE - bytesRead, 0);
                    if (length <= 0)
                    {
                        socket.Shutdown(SocketShutdown.Both);
                        socket.Close();
                        throw new ServerException(ServerException.CONNECTION_CLOSED, "Socket error - ParseStream(). Received : " + length);
                    }
                    bytesRead += length;
                }

                // Partition up the buffered data.
                byte[] challenge = new byte[Crypto.HEADER_IV_SIZE];
                Array.Copy(cryptoBuffer, challenge, Crypto.HEADER_IV_SIZE);
                byte[] cryptoKey = new byte[Crypto.HEADER_LEN_SIZE];
                byte[] cryptoData = new byte[Crypto.HEADER_LEN_SIZE];
                Array.Copy(cryptoBuffer, Crypto.HEADER_IV_SIZE, cryptoKey, 0, Crypto.HEADER_LEN_SIZE);
                // The same challenge decrypts the body below, so it must be kept until then.
                crypto.Decrypt(challenge, cryptoKey, cryptoData);

                // Need to remove any trailing padding.
                string len = ServerUtil.BlocksToString(cryptoData);
                int lenEnd = len.IndexOf(" ");
                if (lenEnd != -1)
                {
                    len = len.Substring(0, lenEnd);
                }

                int intData;
                try
                {
                    intData = Int32.Parse(len);
                }
                catch (Exception e)
                {
                    // Unparseable length text is reported as INVALID_KEY rather than
                    // UNRECOGNIZED_MESSAGE.
                    throw new ServerException(INVALID_KEY, e.Message);
                }
                // The upper limit keeps the round-up below from passing Int32.MaxValue.
                if (intData < 0 || intData > Int32.MaxValue - Crypto.BLOCK_SIZE)
                {
                    throw new ServerException(INVALID_KEY, "Invalid message length: " + intData);
                }

                // round the length up to a multiple of 8
                int n = intData;
                // Lengths below one block, including zero, still read one full block; otherwise
                // the remainder is filled up, e.g. with a block size of 8 a length of 13 gives mod
                // 5 and n = 16, while 16 stays 16.
                if (n < Crypto.BLOCK_SIZE)
                {
                    n = Crypto.BLOCK_SIZE;
                } 
                else 
                {
                    int mod = (n % Crypto.BLOCK_SIZE);
                    if (mod > 0)
                        n = n + (Crypto.BLOCK_SIZE - mod);
                }

                bytesRead = 0;
                // All n bytes are read and decrypted although only intData of them are message
                // text; the parser stops at the blank line, so the padding after it is never
                // examined.
                buffer = new byte[n];
                byte[] decrypted = new byte[n];

                // Same partial-read loop as above, but a closed connection here throws without
                // shutting the socket down.
                while (bytesRead < n)
                {
                    // receive all the blocks for this packet
                    length = socket.Receive(buffer, bytesRead, n - bytesRead, 0);

                    if (length <= 0)
                    {
                        throw new ServerException(ServerException.CONNECTION_CLOSED, "Socket error - ParseStream(). Received : " + length);
                    }
                    bytesRead += length;
                }

                crypto.Decrypt(challenge, buffer, decrypted);

                ProtocolMessage pm = new ProtocolMessage(crypto);

                int i = 0;
                StringBuilder strb = new StringBuilder();
                int pos = 0;
                // Reads the code one byte at a time up to the first CR, taking at most ten bytes;
                // pos and i advance together, so i ends at the CR's index.
                while (i < 10 && pos < decrypted.Length && decrypted[pos] != (byte)13)
                {
                    byte[] buf = new byte[1];
                    buf[0] = decrypted[pos++];
                    string tmpBlock = ServerUtil.BlocksToString(buf);
                    strb.Append(tmpBlock);
                    i++;
                }
                try 
                {
                    // Non-numeric code text surfaces as UNRECOGNIZED_MESSAGE carrying the parse
                    // error's text.
                    pm.Number = Int32.Parse(strb.ToString());
                }
                catch (Exception e)
                {
                    throw new ServerException(UNRECOGNIZED_MESSAGE, e.Message);
                }
                strb = null;

                // Since i is the CR's index here, two increments step over CR and LF to the first
                // header byte.
                i ++;
                i ++; // bypass carriage feed

                // Each pass reads one Name:Value line, and a CR at the start of a line is the
                // blank line ending the headers. Every index into decrypted goes through
                // EnsureIndex, so a message that ends early throws UNRECOGNIZED_MESSAGE rather
                // than IndexOutOfRangeException.
                while (true)
                {
                    EnsureIndex(i, decrypted.Length);
                    if (decrypted[i] == (byte)13)
                    {
                        i++;
                        break;
                    }
                    else
                    {
                        ProtocolHeader header = new ProtocolHeader();

                        byte[] tempname = new byte[HEADER_BUFFER_SIZE];
                        int j = 0;

                        EnsureIndex(i, decrypted.Length);
                        // The name is every byte before the first ':' (58), untrimmed, so a CR
                        // inside it is kept.
                        while (decrypted[i] != (byte)58)
                        {
                            EnsureIndex(j, HEADER_BUFFER_SIZE);
                            tempname[j++] = decrypted[i++];
                            EnsureIndex(i, decrypted.Length);
                        }
                        header.Name = ServerUtil.BlocksToString(tempname, 0, j);

                        j = 0;
                        tempname = new byte[HEADER_BUFFER_SIZE];

                        // skip the ':'
                        i = i + 1;

                        bool isLastChar = true;
                        // Value bytes run until a CR directly followed by LF; nothing is trimmed,
                        // so a space after the colon stays in the value. A CR followed by anything
                        // else is dropped and the byte after it is stored in its place.
                        while (true)
                        {
                            isLastChar = true;
                            EnsureIndex(i, decrypted.Length);
                            if (decrypted[i] == (byte)13)
                            {
                                EnsureIndex(i + 1, decrypted.Length);
                                if (decrypted[i + 1] == (byte)10)
                                {
                                    //success..bye
                                    break;
                                }
                                else
                                {
                                    i++;
                                    EnsureIndex(j, HEADER_BUFFER_SIZE);
                                    tempname[j++] = decrypted[i++];
                                    isLastChar = false;
                                }
                            }
                            if (isLastChar)
                            {
                                EnsureIndex(j, HEADER_BUFFER_SIZE);
                                tempname[j++] = decrypted[i++];
                            }
                        }
                        header.Value = ServerUtil.BlocksToString(tempname, 0, j);
                        pm.AddHeader(header);
                        
                        // The break left i on the CR, so two increments skip CR LF to the start of
                        // the next line.
                        i++;
                        i++;
                    }
                }
                
                return pm;
            } 

            // Plaintext path: bytes come from the socket one at a time; if the socket is not
            // connected the message returns with Number 0 and no headers.
            ProtocolMessage pm2 = new ProtocolMessage(crypto);

            buffer = new byte[10];
            if(socket != null && socket.Connected)
            {
                int     ctr;

                byte[] tempbuf = new byte[1];
                
                // Only this first read checks for a closed connection: zero bytes shuts down and
                // closes the socket and returns null. The later single-byte Receive calls do not
                // check their counts.
                int bytesReceived = socket.Receive(tempbuf, 1, 0);
                if (bytesReceived == 0)
                {
                    socket.Shutdown(SocketShutdown.Both);
                    socket.Close();
                    return null;
                }

                ctr = 1;

                // ctr starts at 1, so at most nine code bytes land in buffer[0..8]; the loop ends
                // on CR, left in tempbuf, or after nine stored bytes.
                while (tempbuf[0] != (byte)13 && ctr < 10)
                {
                    buffer[ctr - 1] = tempbuf[0];
                    socket.Receive(tempbuf, 1, 0);
                    ctr++;
                }

                // The whole ten-byte buffer is converted, including any unfilled bytes after the
                // digits.
                string str = ServerUtil.BlocksToString(buffer);

                try 
                {
                    int number = Int32.Parse(str);
                    pm2.Number = number;
                }
                catch (Exception e)
                {
                    throw new ServerException(UNRECOGNIZED_MESSAGE, str + " - " + e.Message);
                }
                // The first read consumes the LF after the code's CR; the second fetches the first
                // byte of the header section.
                socket.Receive(tempbuf, 1, 0);
                bytesReceived = socket.Receive(tempbuf, 1, 0);
                while (true)
                {
                    // A CR at the start of a line marks the blank line; its LF is read as well, so
                    // the socket is left just past the message.
                    if (tempbuf[0] == (byte)13)
                    {
                        socket.Receive(tempbuf, 1, 0);
                        break;
                    }
                    else
                    {
                        ProtocolHeader header = new ProtocolHeader();

                        ctr = 0;

                        byte[]      tempname = new byte[HEADER_BUFFER_SIZE];
                        // Name bytes are collected up to ':' within HEADER_BUFFER_SIZE; the colon
                        // is not stored, and the read after the name fetches the first value byte.
                        while (tempbuf[0] != (byte)58)
                        {
                            EnsureIndex(ctr, HEADER_BUFFER_SIZE);
                            tempname[ctr++] = tempbuf[0];
                            socket.Receive(tempbuf, 1, 0);
                        }
                        header.Name = ServerUtil.BlocksToString(tempname, 0, ctr);

                        ctr = 0;
                        tempname = new byte[HEADER_BUFFER_SIZE];

                        socket.Receive(tempbuf, 1, 0);

                        bool isLastChar = true;
                        while (true)
                        {
                            isLastChar = true;

                            // On CR the next byte goes into a second buffer. LF ends the value;
                            // anything else keeps the CR in the value and becomes the current byte
                            // for the next pass, so "a\rb" survives unchanged.
                            if (tempbuf[0] == (byte)13)
                            {
                                byte[] tempbuf2 = new byte[1];
                                socket.Receive(tempbuf2, 1, 0);
                                if (tempbuf2[0] == (byte)10)
                                {
                                    //success..bye
                                    break;
                                }
                                else
                                {
                                    EnsureIndex(ctr, HEADER_BUFFER_SIZE);
                                    tempname[ctr++] = tempbuf[0];
                                    tempbuf[0] = tempbuf2[0];
                                    isLastChar = false;
                                }
                            }
                            if (isLastChar)
                            {
                                EnsureIndex(ctr, HEADER_BUFFER_SIZE);
                                tempname[ctr++] = tempbuf[0];
                                socket.Receive(tempbuf, 1, 0);
                            }
                        }
                        header.Value = ServerUtil.BlocksToString(tempname, 0, ctr);
                        pm2.AddHeader(header);

                        // The break came right after the LF, so this read fetches the first byte
                        // of the next header line or of the closing CR.
                        socket.Receive(tempbuf, 1, 0);
                    }
                } // end receiving loop
            } // end connected conditional
        
            return pm2;
        }

        //===========================================
        private static void EnsureIndex(int index, int length)
        {
            // Bounds check for both the decrypted buffer and the header name and value buffers,
            // turning truncated or oversized input into a ServerException with
            // UNRECOGNIZED_MESSAGE.
            if (index < 0 || index >= length)
            {
                throw new ServerException(UNRECOGNIZED_MESSAGE, "Malformed message.");
            }
        }

        //===========================================
        public string GetHeaderValue(string name)
        {
            string  val = null;

            if (name == null || name.Length == 0)
            {
                return null;
            }
            // Matching ignores case (third argument of String.Compare) and the first header with
            // that name wins; an absent header or an empty name gives null.
            foreach (ProtocolHeader header in _headers)
            {
                if (String.Compare(header.Name, name, true) == 0)
                {
                    val = header.Value;
                    break;
                }
            }
            return val;
        }

        //===========================================
        public bool AddHeader(ProtocolHeader header)
        {
            if (header == null)
            {
                return false;
            }
            _headers.Add(header);
            return true;
        }


        //===========================================
        public void RemoveAllHeaders()
        {
            string  msgID;
            string  replyTo;

            // Message-ID and Response-To are saved before Clear and put back, re-added even when
            // absent by passing the null GetHeaderValue returned; afterwards Response-To comes
            // first, then Message-ID.
            msgID   = GetHeaderValue("Message-ID");
            replyTo = GetHeaderValue("Response-To");

            _headers.Clear();

            // add back in bookkeeping headers
            AddHeader(new ProtocolHeader("Response-To", replyTo));
            AddHeader(new ProtocolHeader("Message-ID", msgID));
        }

        //===========================================
        public bool Send(Socket socket)
        {
            try
            {
                if (socket == null || ! socket.Connected)
                {
                    return false;
                }

                // Each Send with Compress set appends another Use-Compression header, so sending
                // one object twice carries it twice.
                if (_bCompress)
                {
                    AddHeader(new ProtocolHeader("Use-Compression", "yes"));
                }

                if (_crypto != null)
                {
                    // The layout matches ParseStream's encrypted path: clear challenge, encrypted
                    // length block, encrypted body, sent in one Send call.
                    MemoryStream stream = new MemoryStream(MEMORY_STREAM_SIZE);

                    byte[] challenge = new byte [Crypto.HEADER_IV_SIZE];

                    // A fresh random challenge for each message is written in the clear and used
                    // for both Encrypt calls below.
                    SharedUtils.GetRandomNumber(challenge, Crypto.HEADER_IV_SIZE);

                    stream.Write(challenge, 0, Crypto.HEADER_IV_SIZE);

                    // With Number 0 ToString returns null and response.Length throws, which the
                    // catch below turns into a false result.
                    string response = ToString();
                    string header = response.Length.ToString();


                    // The character count of the text is padded with spaces to HEADER_LEN_SIZE
                    // characters, e.g. a 57-character message gives "57" plus trailing spaces; a
                    // longer count string gets no padding.
                    int headerLen = header.Length;
                    for (int j = headerLen; j < Crypto.HEADER_LEN_SIZE; j++)
                    {
                        header += " ";
                    }

                    byte[] encryptedHeader = _crypto.Encrypt(challenge, header);

                    stream.Write(encryptedHeader, 0, encryptedHeader.Length);
                    byte[] data = _crypto.Encrypt(challenge, response);
                    stream.Write(data, 0, data.Length);

                    byte[] buffer = stream.ToArray();
                    int     numSent = socket.Send(buffer, 0, buffer.Length, 0);
                    // A short send only raises the assertion; the method still returns true.
                    Trace.Assert(numSent == buffer.Length, "Not all bytes sent.", "ProtocolMessage.Send() didn't send all of its bytes.");

                    stream.Close();
                    stream = null;
                } 
                else 
                {
                    byte[]      buffer;
                    int         numSent;
                    string      outgoing = ToString();

                    buffer  = ServerUtil.StringToBlocks(outgoing);
                    numSent = socket.Send(buffer, 0, buffer.Length, 0);
                    Trace.Assert(numSent == buffer.Length, "Not all bytes sent.", "ProtocolMessage.Send() didn't send all of its bytes.");
                }
            }
            catch (Exception ex)
            {
                // Any exception, socket errors included, is written to Trace and reported as false
                // rather than thrown.
                Trace.WriteLine("Send failed: " + ex.Message);
                return false;
            }

            return true;
        }

        //===========================================
        public override string ToString()
        {
            // 0 is the unset value, so no text is produced for it.
            if (_number == 0)
            {
                return null;
            }

            // Produces the code and CRLF, one Name:Value CRLF per header in list order, then a
            // closing CRLF, e.g. Number 105 with header A=b gives "105\r\nA:b\r\n\r\n", the shape
            // both ParseStream paths read.
            StringBuilder   builder = new StringBuilder(_number.ToString());
            builder.Append("\r\n");
            if (_headers.Count > 0)
            {
                foreach(ProtocolHeader header in _headers)
                {
                    builder.Append(header.Name);
                    builder.Append(":");
                    builder.Append(header.Value);
                    builder.Append("\r\n");
                }
            }
            builder.Append("\r\n");

            return builder.ToString();
        }
    }
}
