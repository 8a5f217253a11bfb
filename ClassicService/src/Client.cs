/*
 * Runs one client connection of a socket server in front of a SourceSafe database. Start puts Run
 * on a background thread. Run calls Authorized once and then GetMessage in a loop until it returns
 * false, after which KillConnection tears the session down. Authorized sends a challenge with the
 * database list, optionally checks an encrypted reply and installs a session key, then hands off
 * to Login, which opens the database as the user and creates a per-user temp directory. GetMessage
 * parses each request, seeds a reply with Message-ID, Response-To and Client-Cookie, and
 * ProcessMessage dispatches by number to handlers that send their own replies and bodies on the
 * shared socket. Thrown ServerException and COM errors are turned into error replies in
 * GetMessage, and _tmpFile lets failures and teardown delete what SendFile left staged.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.ServiceProcess;
using System.Management;
using System.Text;
using System.Runtime.InteropServices;
using ClassicService.DragnetService;

namespace ClassicService
{
	/// <summary>
	/// Handles the session of one connected client.
	/// </summary>
	public class Client
	{
		/// <summary>
		/// The HRESULT constants are compared with EndsWith against the lowercase hexadecimal text
		/// ("{0:x}") of a COMException's ErrorCode in Login and GetMessage, so only the trailing
		/// hex digits decide a match and any leading digits are ignored.
		/// </summary>
		private const string HRESULT_NOT_FOUND = "d68f";
		private const string HRESULT_NOT_LOCKED = "d73c";
		private const string HRESULT_ALREADY_EXISTS = "d694";
		private const string HRESULT_INVALID_VERSION = "d689";
		private const string HRESULT_ALREADY_LOCKED = "d75a";
		private const string HRESULT_LOCKED_BY_USER = "d75b";
		private const string HRESULT_BAD_SRCSAFE_INI = "d822";
		private const string HRESULT_INVALID_PASSWORD = "d6c9";
		private const string HRESULT_USER_NOT_FOUND = "d6c2";
		private const string HRESULT_INVALID_ACCESS_CODE = "000a";
		private const string HRESULT_PINNED_TO_VERSION = "d757";

		/// <summary>
		/// Default comment to use for AddFile messages.
		/// </summary>
		private const string _DefaultAddComment = "";
		/// <summary>
		/// Default comment to use for share messages.
		/// </summary>
		private const string _DefaultShareComment = "";
		/// <summary>
		/// Default comment to use for Checkin messages.
		/// </summary>
		private const string _DefaultCheckinComment = "";
		/// <summary>
		/// Default comment to use for checkout messages.
		/// </summary>
		private const string _DefaultCheckoutComment = "";
		/// <summary>
		/// Default comment to use for applying a label.
		/// </summary>
		private const string _DefaultLabelComment = "";
		/// <summary>
		/// The name of the mantis server program.
		/// </summary>
		private const string _mantisServiceFile = "DragnetWebService.asmx";

		/// <summary>
		/// Threshold between big file sizes and small file sizes.
		/// </summary>
		/// <remarks>
		/// 20meg = 20 * 1024 * 1024 bytes = 20 * 1024 kilobytes
		/// big files are > 20 meg.
		/// </remarks>
		public const long BIG_FILE_SIZE = 20 * 1024 * 1024;
		/// <summary>
		/// Size of buffer to send "big files"
		/// </summary>
		public const int BIG_BUFFER_SIZE = 8192;


		// synchronization for getting project rights
		static Object _syncGetProjRights = new Object();
		// synchronization for getting project tree
		static Object _syncGetProjTree = new Object();
		/// <summary>
		/// Next session number handed out by SetId; it is static, so every Client instance draws
		/// from the same counter.
		/// </summary>
		static int _clientID = 1;

        /// <summary>
        /// Length in bytes of the random challenge sent in the secure handshake. It is set from the
        /// constructor argument and never changed, so Login compares exactly this many leading body
        /// bytes.
        /// </summary>
        private int _nChallengeBytes;
        /// <summary>
        /// Session key length. It starts equal to the challenge length, but Authorized overwrites
        /// it with the client's Key Length header (only 16 or 7 are accepted), so the two lengths
        /// can differ once the handshake has run.
        /// </summary>
        private int _nDefaultKeyLen;
		private Socket      _socket        = null;
		private Thread      _clientThread  = null;
		private int         _sessionID     = 0;
		/// <summary>
		/// Ticks of DateTime.Now taken after each GetMessage call in Run and exposed through
		/// LastMessageTicks; it stays 0 until the first message after login.
		/// </summary>
		private long        _lastMessageTicks = 0;
		/// <summary>
		/// Opened in Login and used by every handler; KillConnection sets it back to null.
		/// </summary>
		private SourceSafeTypeLib.IVSSDatabase _database = null;
		private string      _strDatabase   = null;
		private string      _username      = null;
		private string      _password      = null;
		/// <summary>
		/// Null means the plain protocol. When set it encrypts and decrypts message bodies, first
		/// with the user key loaded in Authorized and then, after Login, with the session key the
		/// client sent.
		/// </summary>
		private Crypto      _crypto        = null;
		/// <summary>
		/// Per-user directory made in Login under Server.TempPath. Uploads, checksum copies and
		/// files being sent are staged here, and KillConnection deletes it recursively.
		/// </summary>
		private string      _userTempDir   = null;
		private string      _clientAddress = null;
		private string      _clientName    = null;
		/// <summary>
		/// Per-session counter for outgoing Message-ID headers. Each reply object takes the current
		/// value and increments it, so multi-file replies use one id per FILE or lock message they
		/// send.
		/// </summary>
		private int         _messageId     = 0;
		/// <summary>
		/// Path of the file SendFile is streaming. It is set before the get and cleared after the
		/// send, so a non-null value after an exception tells GetMessage and KillConnection which
		/// leftover file to delete.
		/// </summary>
		private string		_tmpFile	   = null;
		/// <summary>
		/// True from construction until KillConnection starts; exposed as InUse.
		/// </summary>
		private bool		_inUse		   = false;
		
		/// <summary>
		/// web service proxy to talk to mantis
		/// </summary>
		protected DragnetWebService _mantisService = null;
		/// <summary>
		/// Credentials of the last successful bug-tracking login, reused by the connection step
		/// when a later request supplies none.
		/// </summary>
		private string _mantisUsername = null;
		private string _mantisPassword = null;

		/// <summary>
		/// Both key lengths start at nDefaultKeyLen. The session id is assigned even when socket is
		/// null, and in that case the constructor returns before storing the socket or creating the
		/// crypto object, leaving both null.
		/// </summary>
		public Client(Socket socket, bool secure, int nDefaultKeyLen)
		{
            _nDefaultKeyLen = nDefaultKeyLen;
			this._nChallengeBytes = nDefaultKeyLen;
			this._inUse = true;
			this._sessionID = SetId();
			if( socket==null )
				return;
			_socket = socket;
			if( secure )
			{
				this._crypto = new Crypto(this._nDefaultKeyLen);
			}
			else
			{
				this._crypto = null;
			}
		}
		
		/// <summary>
		/// Hands out session numbers 1, 2, 3 and so on, with wrap-around: when the counter holds
		/// Int32.MaxValue it is reset to 1 first, so MaxValue is never returned and the
		/// post-increment cannot overflow. For example, a counter at MaxValue returns 1 and leaves
		/// 2.
		/// </summary>
		static int SetId()
		{
			if( _clientID == Int32.MaxValue )
				_clientID = 1;
			return _clientID++;
		}

		public int SessionId
		{
			get { return this._sessionID; }
		}

		/// <summary>
		/// Run executes on a new background thread, so an open session does not keep the process
		/// alive at shutdown; Stop acts on this same thread object.
		/// </summary>
		public void Start()
		{
			this._clientThread = new Thread( new ThreadStart(this.Run) );
			this._clientThread.IsBackground = true;
			this._clientThread.Start();
		}

		/// <summary>
		/// The handshake and login run once. Messages are read only if they succeed, one request
		/// per GetMessage call, until a call returns false (EXIT, a closed or disposed socket, a
		/// null parse, or a failed send). An escaping exception is logged and also ends the loop.
		/// In both cases the connection is torn down and Listener.PruneClients is called.
		/// </summary>
		public void Run()
		{
			try
			{
				if( Authorized() )
				{
					bool sockConnected = true;
					while( sockConnected )
					{
						sockConnected = GetMessage();
                        // The timestamp is also updated for the final call that returned false, so
                        // it marks when the last message attempt finished.
                        this._lastMessageTicks = DateTime.Now.Ticks;
                    }
				}
			}
			catch (Exception ex)
			{
				Log.Message( TraceLevel.Error, "{0}: Exception processing messages: {1}", this._sessionID, ex.Message );
			}
			this.KillConnection();
			Listener.PruneClients();
		}

		/// <summary>
		/// Releases everything the session holds: it clears InUse, shuts down and closes the
		/// socket, deletes any pending SendFile temp file and the user temp directory, and drops
		/// the database reference. With a null socket it returns right after clearing _inUse,
		/// skipping the file cleanup.
		/// </summary>
		public void KillConnection()
		{
			Log.MethodMessage( "{0}: Enter KillConnection()", this._sessionID );
				// _inUse drops to false before anything else, so InUse reports the client as
				// finished even on the early return below.
				this._inUse = false;
			if( this._socket == null )
				return;
			
			if(	this._socket != null )
			{
				try
				{
					if( this._socket.Connected )
					{
						// Linger is turned off with a zero timeout before Shutdown, so Close does
						// not block on unsent data. Errors from shutting down an already broken
						// connection fall into the empty catch, so Close and the cleanup below
						// still run.
						LingerOption linger = new LingerOption( false, 0 );
						this._socket.SetSocketOption( SocketOptionLevel.Socket, SocketOptionName.Linger, linger );
						this._socket.Shutdown( SocketShutdown.Both );
					}
				}
				catch {}
				this._socket.Close();
				this._socket = null;
			}

			Log.Message( TraceLevel.Info, "{0}: User {1} disconnected from {2}.", this._sessionID, this._username, this._clientName );

			// The pending SendFile file goes first, then the whole user directory. Each step has
			// its own catch, so a failure in one is only logged and the other still runs.
			try
			{
				if( this._tmpFile!=null && File.Exists(this._tmpFile) )
				{
						File.Delete(this._tmpFile);
					this._tmpFile = null;
				}
			}
			catch( Exception e )
			{
				Log.Message( TraceLevel.Error, "{0}: Error removing temp file '{1}':{2}", this._sessionID, this._tmpFile, e.Message );
			}

			// Get rid of user temp directory.
			try
			{
				if( this._userTempDir != null && Directory.Exists( this._userTempDir ) )
				{
					// Read-only entries make a recursive Directory.Delete throw, so attributes are
					// reset to Normal first. Only the top-level entries of the directory are reset
					// this way.
					string[] strFiles = Directory.GetFileSystemEntries( _userTempDir );
					foreach( string filename in strFiles )
					{
						File.SetAttributes( filename, System.IO.FileAttributes.Normal );
					}
					Directory.Delete( this._userTempDir, true );
				}
			}
			catch( Exception e )
			{
				Log.Message( TraceLevel.Error, "{0}: Error removing user temp folder '{1}'.", this._sessionID, this._userTempDir );
				Log.Message( TraceLevel.Error, "\t{0}", e.Message );
			}

			// Dropping this reference is the only release of the database object done here.
			this._database = null;
			Log.MethodMessage( "{0} - Exit KillConnection()", this._sessionID );
		}
		
		public string Name
		{
			get { return this._clientName; }
		}

		public string Ip
		{
			get { return this._clientAddress; }
		}
		
		public bool InUse
		{
			get { return this._inUse; }
		}
		
		public long LastMessageTicks
		{
			get { return this._lastMessageTicks; }
		}

        /// <summary>
        /// Converts a time_t value to a  .NET DateTime
        /// </summary>
        /// <param name="time_t">A time_t value, as used in Unix.</param>
        /// <returns>a Datetime.</returns>
        static public DateTime Time_T2DateTime(uint time_t)
        {
            // The int-by-uint multiplication is evaluated in long by C# numeric promotion, so it
            // cannot overflow 32 bits. Each second becomes 10,000,000 ticks of 100 ns, and the
            // fixed offset is added so that FromFileTimeUtc, which reads a Windows file-time
            // count, returns a UTC DateTime. For time_t 60 the value passed is the offset plus
            // 600,000,000.
            long ticks = 10000000 * time_t + 116444736000000000;
            return DateTime.FromFileTimeUtc(ticks);
        }
        
		/// <summary>
		/// Performs the handshake. It sends a challenge carrying the database list and aliases,
		/// reads the client's LOGIN, honours Key Length, Message-ID and Client-Cookie, and calls
		/// Login. In secure mode it first loads the named user's key, reads a second, encrypted
		/// LOGIN and passes the challenge bytes on for checking. Every refusal sends one reply and
		/// returns false, so Run closes the session.
		/// </summary>
		private bool Authorized()
		{
			Log.MethodMessage( "{0}: Enter Authorized()", this._sessionID );
			ProtocolMessage messageOut = new ProtocolMessage( null );
            // A MinValue expiration date disables the check. A past date sends message 412 and
            // refuses the session before the challenge is sent.
            if (Server.ExpirationDate != DateTime.MinValue)
            {
                DateTime today = DateTime.Now;

                if (Server.ExpirationDate < today)
                {
                    messageOut.Number = 412;
                    messageOut.Send(this._socket);
                    return false;
                }
                else
                {
                    TimeSpan span = Server.ExpirationDate - today;
                    // Only whole days count: an expiry 2 days and 20 hours away gives span.Days 2
                    // and a Days-Left header of "2"; 3 or more days adds nothing. The header
                    // travels on the challenge message built below.
                    if (span.Days < 3)
                    {
                        messageOut.AddHeader(new ProtocolHeader("Days-Left", span.Days.ToString()));
                    }
                }
            }

			// The numeric address is kept and becomes the display name when reverse lookup throws
			// or returns an empty host name.
			this._clientAddress = ((IPEndPoint)this._socket.RemoteEndPoint).Address.ToString();
			try
			{
				// Reverse lookup failures are logged and not fatal; the session goes on using the
				// address.
				IPHostEntry HostEntry = Dns.GetHostByAddress( ((IPEndPoint)this._socket.RemoteEndPoint).Address );
				this._clientName = HostEntry.HostName;
			}
			catch( Exception ex )
			{
				Log.Message( TraceLevel.Error, "{0}: Unable to get hostname from address: {1}", this._sessionID, this._clientAddress );
				Log.Message( TraceLevel.Verbose, "{0}", ex.Message );
				this._clientName = null;
			}
			
			if( this._clientName == null || this._clientName.Length == 0 )
			{
				this._clientName = this._clientAddress;
			}

			Log.Message( TraceLevel.Info, "{0}: Connection from: {1} ({2})", this._sessionID, this._clientName, this._clientAddress );

			Log.Message( TraceLevel.Verbose, "{0}: Preparing to send the list of databases...",this._sessionID );
			//  build a string out of the list of databases
			string strDbList = "";
			string strAliasList = "";
			// Each database name is followed by Environment.NewLine, and one more newline ends the
			// list. For databases A and B the text is "A", newline, "B", newline, newline, so an
			// empty line marks the end.
			foreach( string strDb in Server.VSSDatabases )
			{
				strDbList = String.Concat( strDbList, strDb, Environment.NewLine );
			}
			strDbList = String.Concat( strDbList, Environment.NewLine );
			// Aliases are joined with commas and sent in a header only when at least one exists.
			foreach( string strAlias in Server.Aliases )
			{
				if( strAliasList.Length == 0 )
				{
					strAliasList = strAlias;
				}
				else
				{
					strAliasList = String.Concat( strAliasList, ",", strAlias );
				}
			}

			// The message number tells the client whether the secure handshake and encrypted
			// second LOGIN will follow.
			if( this._crypto == null )
				messageOut.Number = ProtocolMessage.CHALLENGE;
			else
				messageOut.Number = ProtocolMessage.SECURE_CHALLENGE;
			messageOut.AddHeader( new ProtocolHeader( "Protocol-Version", BuildSettings.ProtocolVersion ) );
			messageOut.AddHeader( new ProtocolHeader( "Message-ID", ServerUtil.FormatInt(this._messageId++, 8, '0') ) );
			if( strAliasList.Length > 0 )
				messageOut.AddHeader( new ProtocolHeader( "Database Aliases", strAliasList ) );
			// In secure mode the challenge bytes precede the list in the body, so Content-Length
			// counts both: with a key length of 16 and a 5-character list it is 21.
			int dbLen = strDbList.Length;
			if( this._crypto != null )
				dbLen += this._nDefaultKeyLen;
			messageOut.AddHeader( new ProtocolHeader( "Content-Length", dbLen.ToString() ) );
			
			// Only in secure mode is the challenge size advertised; the client's Key Length reply
			// below may pick a different session key length.
			if( this._crypto != null )
				messageOut.AddHeader( new ProtocolHeader( "Key Length", this._nChallengeBytes.ToString() ) );

			Log.Message( TraceLevel.Verbose, "{0}: Sending the challenge to the client.", this._sessionID );
			
			messageOut.Send( this._socket );
			Log.Message( TraceLevel.Verbose, "{0}: Sending the challenge message body to the client.", this._sessionID );

			byte[] challengeBytes = null;
			if( this._crypto == null )
				MessageBody.Send( this._socket, this._crypto, strDbList );
			else
			{
				// Body layout: bytes 0 to _nChallengeBytes-1 are random, and each list character
				// follows as a byte holding only its low 8 bits. The list starts at offset
				// _nDefaultKeyLen, which still equals _nChallengeBytes here. The body is sent with
				// a null crypto object, so it goes out unencrypted.
				challengeBytes = new byte[ this._nChallengeBytes ];
				SharedUtils.GetRandomNumber( challengeBytes, this._nChallengeBytes );
				byte[] outbuf = new byte[dbLen];
				for( int x = 0; x < this._nChallengeBytes; x++ )
					outbuf[x] = challengeBytes[x];
				for( int x = 0; x < strDbList.Length; x++ )
					outbuf[x+_nDefaultKeyLen] = (byte)strDbList[x];
				MessageBody.Send( this._socket, null, outbuf );
			}

			Log.Message( TraceLevel.Verbose, "{0}: Waiting for the client's response...",this._sessionID);
			// The reply is parsed without decryption even in secure mode; only the second LOGIN
			// below is read through the crypto object.
			ProtocolMessage messageIn = ProtocolMessage.ParseStream( this._socket, null );

			Log.Message( TraceLevel.Verbose, "{0}: Reviewing the client's response...",this._sessionID);
			// A fresh reply object replaces the challenge message, so headers such as Days-Left
			// are not repeated on the answer.
			messageOut = new ProtocolMessage( null );
			messageOut.AddHeader( new ProtocolHeader( "Message-ID", ServerUtil.FormatInt(this._messageId++, 8, '0') ) );

			// A missing reply, or any message other than LOGIN, is answered with
			// AUTHENTICATION_FAILED.
			if( messageIn == null )
			{
				messageOut.Number = ProtocolMessage.AUTHENTICATION_FAILED;
				messageOut.Send( this._socket );
				return false;
			}
			
			if( messageIn.Number != ProtocolMessage.LOGIN )
			{
				messageOut.Number = ProtocolMessage.AUTHENTICATION_FAILED;
				messageOut.Send( this._socket );
				return false;
			}
			
			// check for a "Key Length" header... this indicates the maximum
			// key length the client can support, which is what we should use 
			string strId = messageIn.GetHeaderValue( "Message-ID" );
			// Only key lengths 16 and 7 are accepted. Any other value throws MISSING_HEADER, and a
			// non-numeric one throws from Int32.Parse. Both happen before the try block below, so
			// the exception leaves Authorized and is handled by Run's catch, which logs it and
			// closes the connection.
			string strKeyLength = messageIn.GetHeaderValue( "Key Length" );
			if( strKeyLength != null )
			{
				this._nDefaultKeyLen = Int32.Parse(strKeyLength);
                if (this._nDefaultKeyLen != 16 && this._nDefaultKeyLen != 7)
                    throw new ServerException(ProtocolMessage.MISSING_HEADER);
				this._crypto.KeyLength = this._nDefaultKeyLen;
			}
			if( strId != null )
				messageOut.AddHeader( new ProtocolHeader( "Response-To", strId ) );

			// Client-Cookie is echoed unchanged so the client can pair this reply with its
			// request.
			String strClientCookie = messageIn.GetHeaderValue( "Client-Cookie" );
			if( strClientCookie != null )
			{
				messageOut.AddHeader( new ProtocolHeader( "Client-Cookie", strClientCookie ) );
			}

			// if we're not doing crypto, we just send the login process off.
			if( this._crypto == null )
			{
				// In plain mode the first LOGIN already carries Database, Username and Password,
				// and there is no challenge to verify.
				Log.Message( TraceLevel.Verbose, "{0}: Process the client's non-crypto login request.", this._sessionID );
				return this.Login( messageIn, messageOut, null );
			}
			
			try
			{
				// otherwise, we load the user key, decrypt the next
				// message, and get on with the show.
				
				Log.Message( TraceLevel.Verbose, "{0}: Process the client's crypto login request.", this._sessionID );
				// In secure mode the plain LOGIN only names the user whose stored key LoadUserKey
				// loads; a nonzero status is thrown and becomes the reply number.
				string strUsername = messageIn.GetHeaderValue( "Username" );
				if( strUsername == null)
					throw new ServerException(ProtocolMessage.MISSING_HEADER);

				int nStatus = this._crypto.LoadUserKey( strUsername );
				if( nStatus != 0 )
					throw new ServerException( nStatus );

				// The second LOGIN is decrypted with that user key. It does not carry Username, so
				// the name from the plain message is added before Login reads it.
				ProtocolMessage messageCrypto = ProtocolMessage.ParseStream( this._socket, this._crypto );
				if( ( messageCrypto == null ) || ( messageCrypto.Number != ProtocolMessage.LOGIN ) )
				{
					messageOut.Number = ProtocolMessage.AUTHENTICATION_FAILED;
					messageOut.Send( this._socket );
					return false;
				}
				
				messageCrypto.AddHeader( new ProtocolHeader( "Username", strUsername ) );
				return this.Login( messageCrypto, messageOut, challengeBytes );
			}
			catch ( Exception e )
			{
				// A ServerException sends its own id as the reply number; any other error sends
				// OPERATION_FAILED.
				if (e is ServerException)
				{
					Log.Message(TraceLevel.Error, "{0}: Server Error - {1} ", this._sessionID, ((ServerException)e).Id);
					messageOut.Number = ((ServerException)e).Id;
				}
				else
				{
					if( e.Message != null )
					{
						Log.Message( TraceLevel.Error, "{0}: Server Error - {1}", this._sessionID, e.Message );
					}
					else
					{
						Log.Message( TraceLevel.Error, "{0}: Error authorizing client.",this._sessionID);
					}
					messageOut.Number = ProtocolMessage.OPERATION_FAILED;
				}
				messageOut.Send( this._socket );
				return false;
			}
		}

		/// <summary>
		/// Validates the login headers and protocol version. In secure mode it also checks the
		/// echoed challenge and installs the session key. It then opens the database as the user
		/// and creates the user temp directory. Success sends SUCCESS with capability headers and
		/// returns true; every failure is mapped to a reply number in the catch, sent, and reported
		/// by returning false.
		/// </summary>
		private bool Login( ProtocolMessage messageIn, ProtocolMessage messageOut, byte[] challengeBytes )
		{
			Log.MethodMessage( "{0}: Enter Login()", this._sessionID );
			// Read up front because the catch needs it to encode the error body for the
			// unknown-user case.
			bool useCompression = messageIn.GetHeaderValue( "Use-Compression" ) != null;
            
			try
			{
				this._strDatabase = messageIn.GetHeaderValue( "Database" );
				this._username    = messageIn.GetHeaderValue( "Username" );
				this._password    = messageIn.GetHeaderValue( "Password" );
				Log.Message( TraceLevel.Info, "{0}: User '{1}' requesting to login to database '{2}'", this._sessionID, this._username, this._strDatabase );
				// All three headers are required; a missing one throws MISSING_HEADER, which
				// becomes the reply number.
				if( this._strDatabase == null || this._username == null || this._password == null )
					throw new ServerException( ProtocolMessage.MISSING_HEADER );

				string strProtocolVersion = messageIn.GetHeaderValue( "Protocol-Version" );
				Log.Message( TraceLevel.Info, "{0}: Client is speaking protocol version {1}\r\n", this._sessionID, strProtocolVersion );
				if( strProtocolVersion == null )
					throw new ServerException( ProtocolMessage.INVALID_PROTOCOL_VERSION );
				// Only the first character of each version string is compared, so "3.10" reads as
				// 3. A client newer than the server is refused, and a server at 3 or above also
				// refuses clients below 3: client "2.5" against server "3.0" fails. A non-digit
				// first character throws FormatException, which the catch maps to
				// INVALID_PROTOCOL_VERSION. An empty string throws from Substring instead and is
				// reported as FAILED_DATABASE_OPEN.
				int clientMajorVersion = Int32.Parse( strProtocolVersion.Substring( 0, 1 ) );
				int serverMajorVersion = Int32.Parse( BuildSettings.ProtocolVersion.Substring( 0, 1 ) );
				if( clientMajorVersion > serverMajorVersion )
					throw new ServerException( ProtocolMessage.INVALID_PROTOCOL_VERSION );
				if( serverMajorVersion >= 3 && clientMajorVersion < 3 )
					throw new ServerException( ProtocolMessage.INVALID_PROTOCOL_VERSION );

				if( this._crypto != null )
				{
                    Log.Message(TraceLevel.Verbose, "{0}: Attempting to login WITH crypto.", this._sessionID);

					// We're doing crypto, so receive the actual message body,
					//   verify the challenge, get the encrypted requested
					//   session key, and save it for future communications
					long contentLength=0;
					byte[] bodyBlock = null;
					int bodyLength = 0;
					string contentLengthStr = null;
					byte[] skeyBuf = null;

					try
					{
						contentLengthStr = messageIn.GetHeaderValue( "Content-Length" );
						if( contentLengthStr == null )
							throw new ServerException(ProtocolMessage.MISSING_HEADER);
						contentLength = long.Parse( contentLengthStr );

						// The body is received through the crypto object, which at this point
						// still holds the user key loaded in Authorized.
						bodyBlock = MessageBody.Receive( this._socket, contentLength, this._crypto );
						Log.Message(TraceLevel.Verbose, "{0}: Verify the challenge string.", this._sessionID);

						// The first _nChallengeBytes bytes must equal the challenge that was sent;
						// any mismatched byte throws INVALID_KEY.
						for( bodyLength = 0; bodyLength < this._nChallengeBytes; bodyLength++ )
						{
							if( challengeBytes[bodyLength] != bodyBlock[bodyLength] )
							{
								throw new ServerException( ProtocolMessage.INVALID_KEY );
							}
						}

						Log.Message(TraceLevel.Verbose, "{0}: Get the session key.", this._sessionID);

						// The next _nDefaultKeyLen bytes are the session key. With a 16-byte
						// challenge and a client key length of 7, bytes 16 to 22 are taken. SetKey
						// then replaces the user key for all later traffic.
						skeyBuf = new byte[ this._nDefaultKeyLen ];

						for( bodyLength = 0; bodyLength < this._nDefaultKeyLen; bodyLength++ )
							skeyBuf[bodyLength] = bodyBlock[bodyLength + this._nChallengeBytes];

						this._crypto.SetKey( skeyBuf, this._nDefaultKeyLen );
					}
					catch ( Exception e )
					{
						// Logged here and rethrown, so the outer catch still chooses the reply
						// number.
						Log.Message( TraceLevel.Error, "{0}: Exception during Login(): {1}", this._sessionID, e.Message );
						throw;
					}
				}

				this._database = new SourceSafeTypeLib.VSSDatabaseClass();
				if( this._database == null )
					throw new ServerException( ProtocolMessage.MISSING_SRCSAFE_AUTO );
				
				Log.Message(TraceLevel.Verbose, "{0}: Open the database.", this._sessionID);
				// Open checks the name and password against the database; COM errors it raises are
				// classified in the catch by the trailing digits of their HRESULT.
				this._database.Open( this._strDatabase, this._username, this._password );
				Log.Message( TraceLevel.Info, "{0}: '{1}' connected to database {2}", this._sessionID, this._username, this._strDatabase );

				try
				{
					// Server.RightsEnabled is shared server state that each login overwrites. If
					// reading it fails, only a log line is written and the previous value stays.
					Server.RightsEnabled = this._database.ProjectRightsEnabled;
				}
				catch( Exception e )
				{
					Log.Message( TraceLevel.Error, "{0}: Exception during Login while checking ProjectRightsEnabled: {1}", this._sessionID, e.Message );
				}

				//  Use the server's temp directory and create a user subdirectory in it
				this._userTempDir = ServerUtil.MakeTempDir( Server.TempPath, this._username, "\\" );
				if( this._userTempDir == null )
					throw new ServerException( ProtocolMessage.OPERATION_FAILED );

				// Capability headers tell the client which optional features it may use;
				// Support-Bug-Tracking appears only when a bug-tracking URL is configured.
				messageOut.Number = ProtocolMessage.SUCCESS;
				messageOut.AddHeader( new ProtocolHeader( "VSS6 Build", "yes" ) );
				messageOut.AddHeader( new ProtocolHeader( "Support-Pin-Status", "yes" ) );
				if( Server.BugTrackingURL != null && Server.BugTrackingURL.Length > 0 )
					messageOut.AddHeader( new ProtocolHeader( "Support-Bug-Tracking", "yes" ) );
				messageOut.Send( this._socket );
				Log.MethodMessage( "{0}: Exit Login()", this._sessionID );

				// The user list check runs after SUCCESS has already been sent. A rejected user
				// throws 411, the catch sends a second message with that number, and Login returns
				// false.
				if ( !Server.ValidUser(this._username) )
				{
					throw new ServerException(411);
				}

				return true;
			}
			catch ( Exception e )
			{
				Log.Message( TraceLevel.Error, "{0}: Exception during Login: {1}", this._sessionID, e.Message );
				byte[] body = null;
                // Exceptions are mapped to reply numbers. FormatException from any number parsed
                // above becomes INVALID_PROTOCOL_VERSION, a ServerException sends its id, COM
                // errors are matched by HRESULT suffix, and anything else becomes
                // FAILED_DATABASE_OPEN.
                if (e is System.FormatException)
                {
                    Log.Message(TraceLevel.Error, "{0}: Invalid client protocol version", this._sessionID);
                    messageOut.Number = ProtocolMessage.INVALID_PROTOCOL_VERSION;
                }
                else if (e is ServerException)
				{
					Log.Message( TraceLevel.Error, "{0}: Login Server Error - {1}", this._sessionID, ((ServerException)e).Id );
					messageOut.Number = ((ServerException)e).Id;
				}
				else if( e is System.Runtime.InteropServices.COMException )
				{
					if( e.Message != null )
					{
						Log.Message( TraceLevel.Error, "{0}: {1}", this._sessionID, e.Message );
					}
					else
					{
						Log.Message( TraceLevel.Error, "{0}: Unknown COM Exception.", this._sessionID);
					}
					// The order of the checks matters only if suffixes overlap. Both the
					// invalid-password and invalid-access-code suffixes give
					// AUTHENTICATION_FAILED, and unmatched codes give FAILED_DATABASE_OPEN.
					string strErrorCode = String.Format( "{0:x}", ((System.Runtime.InteropServices.COMException)e).ErrorCode );
					if( strErrorCode.EndsWith(Client.HRESULT_BAD_SRCSAFE_INI ) )
					{
						messageOut.Number = ProtocolMessage.BAD_SRCSAFE_INI;
					}
					else if( strErrorCode.EndsWith( Client.HRESULT_INVALID_PASSWORD ) || strErrorCode.EndsWith( Client.HRESULT_INVALID_ACCESS_CODE ) )
					{
						messageOut.Number = ProtocolMessage.AUTHENTICATION_FAILED;
					}
					else if( strErrorCode.EndsWith( Client.HRESULT_USER_NOT_FOUND ) )
					{
						messageOut.Number = ProtocolMessage.OPERATION_FAILED;
						// For an unknown user the COM message text is sent as a body right after
						// the header message, with Content-Length set from the encoded bytes.
						messageOut.AddHeader( new ProtocolHeader( "Error-ID", ProtocolHeader.ERROR_ID_USER_NOT_FOUND ) );
						body = ServerUtil.StringToByte( null, useCompression, e.Message, messageOut );
						messageOut.AddHeader( new ProtocolHeader( "Content-Length", body.Length.ToString() ) );
					}
					else
					{
						messageOut.Number = ProtocolMessage.FAILED_DATABASE_OPEN;
					}
				}
				else
				{
					messageOut.Number = ProtocolMessage.FAILED_DATABASE_OPEN;
				}
				messageOut.Send( this._socket );
				if( body != null )
					MessageBody.Send( this._socket, null, body );
				Log.MethodMessage( "{0}: Exit Login()", this._sessionID );
				return false;
			}
		}

		/// <summary>
		/// Handles one request. It parses it (decrypting when secure), prepares the reply with a
		/// fresh Message-ID, Response-To and Client-Cookie, and lets ProcessMessage produce the
		/// answer. Returning false ends the session in Run; true keeps reading.
		/// </summary>
		private bool GetMessage()
		{
			bool retVal = true;
			string messageCookie = null;
			string messageId = null;
			// The reply object is built before the read, so an exception from parsing or handling
			// can still be answered and keeps the id just assigned.
			ProtocolMessage messageOut = new ProtocolMessage( this._crypto );
			messageOut.AddHeader( new ProtocolHeader( "Message-ID", ServerUtil.FormatInt(this._messageId++, 8, '0') ) );

			try
			{
				// A socket already closed by KillConnection ends the loop without reading.
				if(this._socket == null)
				{
					return false;
				}
	
				ProtocolMessage messageIn = ProtocolMessage.ParseStream( this._socket, this._crypto );
				if( messageIn == null)
				{
					Log.Message( TraceLevel.Warning, "{0}: ParseStream created a null message!", this._sessionID);
					return false;
				}
	
				// Compression is decided per request from this header and applies to the reply
				// body.
				if( messageIn.GetHeaderValue( "Use-Compression" ) != null )
				{
					messageOut.Compress = true;
				}
	
				messageId = messageIn.GetHeaderValue( "Message-ID" );
				if( messageId != null )
					messageOut.AddHeader( new ProtocolHeader( "Response-To", messageId ) );
				messageCookie = messageIn.GetHeaderValue( "Client-Cookie" );
				if( messageCookie != null )
				{
					messageOut.AddHeader( new ProtocolHeader( "Client-Cookie", messageCookie ) );
				}
				retVal = this.ProcessMessage( messageIn, messageOut );
			}
			catch (Exception e)
			{
				// CONNECTION_CLOSED and ObjectDisposedException end the session without a reply.
				// Every other error is answered on the same messageOut, so headers a handler added
				// before failing are still on it.
				if (e is ServerException)
				{
					ServerException se = (ServerException)e;
					if (se.Id == ServerException.CONNECTION_CLOSED)
					{
						Log.Message(TraceLevel.Error, "{0}: Connection Closed: {1}", this._sessionID, se.Message);
						return false;
					}
					else
					{
						Log.Message(TraceLevel.Error, "{0}: Server Error: {1}", this._sessionID, se.Id);
						messageOut.Number = se.Id;
					}
				}
				else if( e is System.Runtime.InteropServices.COMException )
				{
					// For example, an ErrorCode whose hex text ends in the HRESULT_NOT_FOUND
					// digits becomes NO_SUCH_FILE_OR_PROJECT. Both lock constants map to
					// ALREADY_LOCKED, and unmatched codes become OPERATION_FAILED.
					string strErrorCode = String.Format( "{0:x}", ((System.Runtime.InteropServices.COMException)e).ErrorCode );
					Log.Message(TraceLevel.Error, "{0}: {1} ({2})", this._sessionID, e.Message, strErrorCode );
					if( strErrorCode.EndsWith( Client.HRESULT_NOT_FOUND ) )
					{
						messageOut.Number = ProtocolMessage.NO_SUCH_FILE_OR_PROJECT;
					}
					else if( strErrorCode.EndsWith( Client.HRESULT_NOT_LOCKED ) )
					{
						messageOut.Number = ProtocolMessage.NOT_LOCKED;
					}
					else if( strErrorCode.EndsWith( Client.HRESULT_ALREADY_EXISTS ) )
					{
						messageOut.Number = ProtocolMessage.ALREADY_EXISTS;
					}
					else if( strErrorCode.EndsWith( Client.HRESULT_INVALID_VERSION ) )
					{
						messageOut.Number = ProtocolMessage.INVALID_VERSION;
					}
					else if( strErrorCode.EndsWith( Client.HRESULT_ALREADY_LOCKED ) || strErrorCode.EndsWith( Client.HRESULT_LOCKED_BY_USER ) )
					{
						messageOut.Number = ProtocolMessage.ALREADY_LOCKED;
					}
					else if( strErrorCode.EndsWith( Client.HRESULT_PINNED_TO_VERSION ) )
					{
						messageOut.Number = ProtocolMessage.PINNED_TO_VERSION;
					}
					else
					{
						messageOut.Number = ProtocolMessage.OPERATION_FAILED;
					}
				}
				else if (e is System.ObjectDisposedException)
				{
					Log.Message(TraceLevel.Error, "{0}: {1}", this._sessionID, e.Message);
					return false;
				}
				else
				{
					Log.Message( TraceLevel.Error, "{0}: Exception: {1}", this._sessionID, e.Message );
					Log.Message(TraceLevel.Verbose, "{0}: Error processing client request: {1}", this._sessionID, e.StackTrace);
					// A request that carried no Message-ID is answered as unrecognized; one that
					// did is answered as a failed operation.
					if( messageId == null )
						messageOut.Number = ProtocolMessage.UNRECOGNIZED_MESSAGE;
					else
						messageOut.Number = ProtocolMessage.OPERATION_FAILED;
				}
				// The session continues only if the error reply could be sent.
				retVal = messageOut.Send( this._socket );
				// An exception inside SendFile leaves _tmpFile set; the file is removed here so it
				// does not linger until the session ends.
				if(this._tmpFile != null && File.Exists(this._tmpFile))
				{
					File.Delete(this._tmpFile);
					this._tmpFile = null;
				}
			}

			return retVal;
		}

		/// <summary>
		/// Dispatches by message number; each handler sends its own reply and any body on the
		/// socket. The result is false only for EXIT, which sends nothing, or when the
		/// unrecognized-message reply fails to send. Handler exceptions go up to GetMessage.
		/// </summary>
		private bool ProcessMessage( ProtocolMessage messageIn, ProtocolMessage messageOut )
		{
			bool retVal = true;
			Log.Message( TraceLevel.Verbose, "{0}: Received message number {1}.", this._sessionID, messageIn.Number );
			switch( messageIn.Number )
			{
				case ProtocolMessage.CHANGE_PASSWORD:	// change user password.
					ChangePassword( messageIn, messageOut );
					break;
				case ProtocolMessage.NOOP:	// keep-alive
					// Keep-alive requests are answered with an empty SUCCESS.
					messageOut.Number = ProtocolMessage.SUCCESS;
					messageOut.Send( this._socket );
					break;
				case ProtocolMessage.GET_PROJECT_TREE:	// project tree
					GetProjectTree( messageIn, messageOut );
					break;
				case ProtocolMessage.GET_FILE_LIST:	// list all files in the project
					GetFileList( messageIn, messageOut );
					break;
				case ProtocolMessage.CREATE_PROJECT:	// create new project
					CreateProject( messageIn, messageOut );
					break;
				case ProtocolMessage.ADD_FILE:	// add a new file
					AddFile( messageIn, messageOut );
					break;
				case ProtocolMessage.SHARE_FILE:	// share file
					Share( messageIn, messageOut );
					break;
				case ProtocolMessage.SHARE_PROJECT:	// share project
					ShareProject( messageIn, messageOut );
					break;
				case ProtocolMessage.BRANCH:	// branch file
					Branch( messageIn, messageOut );
					break;
				case ProtocolMessage.SEARCH:	// search for stuff
					Search( messageIn, messageOut );
					break;
				case ProtocolMessage.GET_FILE:	// get file
					GetFile( messageIn, messageOut );
					break;
				case ProtocolMessage.GET_FILE_INFO:	// get file info to match
					GetFileInfo( messageIn, messageOut );
					break;
				case ProtocolMessage.GET_PROJECT:	// get new and updated files in the project
					GetProject( messageIn, messageOut, false );
					break;
				case ProtocolMessage.CHECKOUT_PROJECT:	// get new and updated files in the project and bind
					GetProject( messageIn, messageOut, true );
					break;
				case ProtocolMessage.LOCK_FILE:	// lock the file
					LockFile( messageIn, messageOut );
					break;
				case ProtocolMessage.UNLOCK_FILE:	// unlock the file
					UnlockFile( messageIn, messageOut );
					break;
				case ProtocolMessage.GET_FILE_HISTORY:	// get the file's history
					GetFileHistory( messageIn, messageOut );
					break;
				case ProtocolMessage.GET_PROJECT_HISTORY:	// get the project's history
					GetProjectHistory( messageIn, messageOut );
					break;
				case ProtocolMessage.ADD_LABEL:	// apply a label
					AddLabel( messageIn, messageOut );
					break;
				case ProtocolMessage.CHECKIN:	// check-in the file
					Checkin( messageIn, messageOut );
					break;
				case ProtocolMessage.DELETE:	// delete the file.
					Delete( messageIn, messageOut );
					break;
				case ProtocolMessage.PURGE:	// purge a project or file.
					Purge( messageIn, messageOut );
					break;
				case ProtocolMessage.RECOVER:	// recover a project or file.
					Recover( messageIn, messageOut );
					break;
				case ProtocolMessage.RENAME:	// Rename an item.
					Rename( messageIn, messageOut );
					break;
				case ProtocolMessage.DEPLOY:	// Deploy (for Web Projects)
					Deploy( messageIn, messageOut );
					break;
				case ProtocolMessage.GET_PROPERTIES:	// Get project or file properties
					GetProperties( messageIn, messageOut );
					break;
				// EXIT sends no reply; returning false makes Run close the connection.
				case ProtocolMessage.EXIT:
					retVal = false;
					break;
				case ProtocolMessage.PIN_FILE:	// pin the file
					PinFile( messageIn, messageOut );
					break;
				case ProtocolMessage.UNPIN_FILE:	// unpin the file
					UnpinFile( messageIn, messageOut );
					break;
				case ProtocolMessage.MOVE_FILE:	// Move a file
					MoveFile( messageIn, messageOut );
					break;
				case ProtocolMessage.MOVE_PROJECT:   // Move a project
					MoveProject( messageIn, messageOut );
					break;
				case ProtocolMessage.GET_BUGS:	// Get the user's mantis issues
					GetBugs( messageIn, messageOut );
					break;
				case ProtocolMessage.UPDATE_BUGS:	// Update a mantis issue
					UpdateBugs( messageIn, messageOut );
					break;
				// Unknown numbers get UNRECOGNIZED_MESSAGE, and the session survives only if that
				// reply is sent.
				default:
					messageOut.Number = ProtocolMessage.UNRECOGNIZED_MESSAGE;
					retVal = messageOut.Send( this._socket );
					break;
			}
			return retVal;
		}

		/// <summary>
		/// Aborts the session thread only while it is still running.
		/// </summary>
		public void Stop()
		{
			if( this._clientThread.IsAlive )
				this._clientThread.Abort();
		}

		/// <summary>
		/// Enumerate through all records in an enumerator 
		/// </summary>
		/// <remarks>
		/// This is a fix to retain backward-compatibilty
		/// with the SS 6.3 SDK. In more recient versions, simply calling Reset than Next
		/// (MoveNext/Next)  would clean up the COM object, but not with
		/// the older builds of SourceSafe 5.
		/// </remarks>
		/// <param name="ienum"></param>
		public static void FinishEnumerator( System.Collections.IEnumerator ienum )
		{
			// Drains the enumerator by calling MoveNext until it returns false; the history walks
			// call it whenever they stop before the end or hit an error.
			int x = 0;
			while( ienum.MoveNext() )
			{
				x++;
			}
		}
		
		/// <summary>
		/// Requires a Project header and replies PROJECT_TREE with the subtree text built by
		/// ServerUtil.RecurseProject, compressed when the client asked.
		/// </summary>
		private void GetProjectTree
		(
			ProtocolMessage messageIn,
			ProtocolMessage messageOut
		)
		{
			Log.MethodMessage( "{0}: Enter GetProjectTree()", this._sessionID );
			if( messageIn == null || messageOut == null )
				return;

			string strProject = messageIn.GetHeaderValue( "Project" );
			if( strProject == null )
				throw new ServerException(ProtocolMessage.MISSING_HEADER);
			Log.Message( TraceLevel.Verbose, "{0}: GetProjectTree project: {1}", this._sessionID, strProject );

			SourceSafeTypeLib.IVSSItem project = null;
			project = this._database.get_VSSItem( strProject, false );
			if( project == null )
				throw new ServerException( ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, strProject );
			
			string strTreeData = "";
			StringBuilder sbTree = new StringBuilder();
			// The static lock lets only one session at a time walk a project tree.
			lock( _syncGetProjTree )
			{
				ServerUtil.RecurseProject(project, sbTree);
				strTreeData = sbTree.ToString();
			}

			bool useCompression = messageIn.GetHeaderValue( "Use-Compression" ) != null;
			messageOut.Number = ProtocolMessage.PROJECT_TREE;
			// Content-Length is the length of the encoded bytes, which can differ from the text
			// length once compression or encryption is applied.
			byte[] body = ServerUtil.StringToByte( this._crypto, useCompression, strTreeData, messageOut );
			messageOut.AddHeader( new ProtocolHeader( "Content-Length", body.Length.ToString() ) );
			messageOut.Send( this._socket );
			MessageBody.Send( this._socket, this._crypto, body );
			Log.MethodMessage( "{0}: Exit GetProjectTree(): {1}", this._sessionID, strProject );
		}

		/// <summary>
		/// Returns one text record per file (subprojects are skipped) in a FILE_LIST body, after a
		/// read-rights check. Each record line ends in Environment.NewLine: name; version; pinned
		/// version or -1; date, or an empty line with Ignore-Remote-Dates; checkout user, or empty;
		/// checkout project if Send-Checkout-Project; checksum if Send-Checksum; share count if
		/// Send Share Info. A Deploy-Directory header lists deploy paths of matching web projects.
		/// </summary>
		private void GetFileList
		(
			ProtocolMessage messageIn,
			ProtocolMessage messageOut
		)
		{
			DateTime funcStart = DateTime.Now;
			Log.MethodMessage( "{0}: Enter GetFileList()", this._sessionID );
			if( messageIn == null || messageOut == null )
				return;

			// Ignore-Remote-Dates turns off the per-file version lookup, which changes where the
			// version number comes from and leaves the date line empty.
			bool ignoreRemoteDates = messageIn.GetHeaderValue( "Ignore-Remote-Dates" ) != null;
			Log.Message( TraceLevel.Verbose, "{0}: Ignore remote dates = {1}", this._sessionID, ignoreRemoteDates );

			string strProject = messageIn.GetHeaderValue( "Project" );
			if( strProject == null )
				throw new ServerException(ProtocolMessage.MISSING_HEADER);
			// Rights are checked only when the database has project rights enabled; missing read
			// rights fail with BAD_PERMISSIONS.
			if( Server.RightsEnabled && ( this.GetProjectRights( strProject ) & (int)SourceSafeTypeLib.VSSRights.VSSRIGHTS_READ ) == 0 )
				throw new ServerException( ProtocolMessage.BAD_PERMISSIONS, strProject );
			Log.Message( TraceLevel.Verbose, "{0}: GetFileList project: {1}", this._sessionID, strProject );
			bool bSendChecksum = messageIn.GetHeaderValue( "Send-Checksum" ) != null;

			SourceSafeTypeLib.IVSSItem project = null;
			project = this._database.get_VSSItem( strProject, false );
			if( project == null )
				throw new ServerException( ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, strProject );

			ArrayList pinned = null;
			// With Send-Pin-Status the pinned entries come from PinStatus; matched entries are
			// removed from this list as the files are walked.
			string pinnedFilesStatus = messageIn.GetHeaderValue( "Send-Pin-Status" );
			if( pinnedFilesStatus != null )
			{
				pinned = ServerUtil.PinStatus( project );
			}

			StringBuilder	builder	       = new StringBuilder();
			SourceSafeTypeLib.IVSSItems items = null;
			items = project.get_Items( false );
			// Set when a file has no version info. The loop stops at that file and
			// OPERATION_FAILED is thrown after it, so no partial list is sent.
			bool old_file_version = false;
			for( int iItem = 1; iItem <= items.Count; iItem++ )
			{
				
				SourceSafeTypeLib.IVSSItem item = items[iItem];

				// worry about it we're a file..
				//
				if( item.Type == (int)SourceSafeTypeLib.VSSItemType.VSSITEM_FILE )
				{
					SourceSafeTypeLib.IVSSVersion version = null;

					// With remote dates in use, the version from GetVersionInfo supplies both the
					// number and the date; otherwise item.VersionNumber is reported.
					if (ignoreRemoteDates == false)
					{
						//Try to check the date of the file
						
						version = ServerUtil.GetVersionInfo(item);
						if (version == null)
						{
							old_file_version = true;
							break;
						}
					}

					// add the file name and version number to the list
					builder.Append( item.Name );
					builder.Append( Environment.NewLine );
					int version_number = 0;
					if (version != null)
						version_number = version.VersionNumber;
					else
						version_number = item.VersionNumber;
					
					builder.Append( version_number );
					builder.Append( Environment.NewLine );
					
					
					if( pinned != null )
					{
						bool found = false;
						// The pinned list is scanned from the end, so RemoveAt does not shift
						// entries not yet visited. A case-insensitive match on either the full
						// spec or the bare name removes that entry, so each pin is used once. If
						// PinStatusConfirm rejects the item, the break leaves found false and "-1"
						// is written.
						for( int i = pinned.Count - 1; i >= 0; i-- )
						{
							string pin = (string)pinned[i];
							if( String.Compare( pin, item.Spec, true ) == 0 )
							{
								pinned.RemoveAt( i );
								if( !ServerUtil.PinStatusConfirm( item ) )
									break;
								String strVersionNumber = item.VersionNumber.ToString();
								builder.Append( strVersionNumber );
								found = true;
								break;
							}
							else if( String.Compare( pin, item.Name, true ) == 0 )
							{
								pinned.RemoveAt( i );
								if( !ServerUtil.PinStatusConfirm( item ) )
									break;
								String strVersionNumber = item.VersionNumber.ToString();
								builder.Append( strVersionNumber );
								found = true;
								break;
							}
						}
						if( !found )
							builder.Append( "-1" );
					}
					else
					{
						builder.Append( "-1" );
					}

					builder.Append( Environment.NewLine );

					
					// When a date is written, version is never null (a null version broke out of
					// the loop above), so the written date is always the version date.
					DateTime chosenDate = DateTime.Now;

					if (version != null)
						chosenDate = version.Date;

					if (ignoreRemoteDates == false)
						builder.Append( ServerUtil.ConvertDate( chosenDate ) );

					builder.Append( Environment.NewLine );
					
					// With Send-Checkout-Project present, each checkout branch below writes
					// exactly one extra line, so every record keeps the same number of lines.
					bool bSendCheckoutProject = false;
					string strSendCheckoutProject = messageIn.GetHeaderValue( "Send-Checkout-Project" );
					if( strSendCheckoutProject != null )
						bSendCheckoutProject = true;
					
					int isCheckedOut = item.IsCheckedOut;
					// A file that is not checked out gets an empty user line, plus an empty
					// project line when one was requested.
					if( isCheckedOut == (int)SourceSafeTypeLib.VSSFileStatus.VSSFILE_NOTCHECKEDOUT )
					{
						builder.Append( Environment.NewLine );
						if( bSendCheckoutProject )
							builder.Append( Environment.NewLine );
					}
					else if( isCheckedOut == (int)SourceSafeTypeLib.VSSFileStatus.VSSFILE_CHECKEDOUT_ME )
					{
						builder.Append( this._username );
						builder.Append( Environment.NewLine );
						if( bSendCheckoutProject )
						{
							
							// Among the user's own checkouts, the one in the requested project
							// wins; otherwise the last of the user's checkouts seen is used.
							// Checkouts in $/A and $/B give $/B when $/B is requested, and also
							// $/B, as the last seen, when $/C is requested.
							SourceSafeTypeLib.IVSSCheckouts checkedOutBy = item.Checkouts;
							int numCheckouts = checkedOutBy.Count;
							string checkoutProj = null;
							for( int i = 1; i <= numCheckouts; i++ )
							{
								SourceSafeTypeLib.IVSSCheckout checkout = checkedOutBy[i];
								string user = checkout.Username;
								if( String.Compare( this._username, user, true ) == 0 )
								{
									checkoutProj = checkout.Project;
									if( String.Compare( checkoutProj, strProject, true ) == 0 )
										break;
								}
							}
							if( checkoutProj != null )
								builder.Append( checkoutProj );
							builder.Append( Environment.NewLine );
						}
						
					}
					else	// other user, so we gotta ask....
					{
						// For a file checked out by someone else, only the first checkout's user
						// and project are reported.
						SourceSafeTypeLib.IVSSCheckouts checkedOutBy = item.Checkouts;
						SourceSafeTypeLib.IVSSCheckout checkout = checkedOutBy[1];
						builder.Append( checkout.Username );
						builder.Append( Environment.NewLine );
						if( bSendCheckoutProject )
						{
							builder.Append( checkout.Project );
							builder.Append( Environment.NewLine );
						}
					}
					
					if( bSendChecksum )
					{
						// The checksum is taken over the file as the client would get it, with the
						// same end-of-line flags; the copy is written to the user temp dir and
						// deleted right after.
						SourceSafeTypeLib.IVSSItem local = ServerUtil.LoadFileFromProject( this._database, strProject, item.Name );
						string strName = local.Name;
						string strTemp = this._userTempDir + "\\" + strName;
						int getFlags = (int)( SourceSafeTypeLib.VSSFlags.VSSFLAG_REPREPLACE | SourceSafeTypeLib.VSSFlags.VSSFLAG_USERRONO );
						if( messageIn.GetHeaderValue( "Unix-EOL-Marker" ) != null )
							getFlags |= (int)SourceSafeTypeLib.VSSFlags.VSSFLAG_EOLLF;
						else if( messageIn.GetHeaderValue( "Mac-EOL-Marker" ) != null )
							getFlags |= (int)SourceSafeTypeLib.VSSFlags.VSSFLAG_EOLCR;
						local.Get( ref strTemp, getFlags );
						
						uint uCheckSum = SharedUtils.GetChecksum( strTemp );
						builder.Append( uCheckSum );
						builder.Append( Environment.NewLine );
						File.Delete( strTemp );
					}

                    // Send Share Info appends the number of items in the file's Links collection.
                    if (messageIn.GetHeaderValue("Send Share Info") != null)
                    {
                        // A null Links collection is written as "0" followed by a literal CR LF
                        // rather than Environment.NewLine.
                        SourceSafeTypeLib.IVSSItems links = item.Links;
                        if (links != null)
                        {
                            builder.Append(links.Count);
                            builder.Append(Environment.NewLine);
                        }
                        else
                        {
                            builder.Append("0\r\n");
						}
					}
				}
			}

			if (old_file_version == true)
			{
				throw new ServerException(ProtocolMessage.OPERATION_FAILED);
			}

			string responseValue = builder.ToString();

			bool useCompression = messageIn.GetHeaderValue( "Use-Compression" ) != null;
			byte[] body = ServerUtil.StringToByte( this._crypto, useCompression, responseValue, messageOut );
			messageOut.Number = ProtocolMessage.FILE_LIST;
			messageOut.AddHeader( new ProtocolHeader( "Content-Length", body.Length.ToString() ) );
			if( bSendChecksum )
				messageOut.AddHeader( new ProtocolHeader( "Send-Checksum", "yes" ) );
			// Pin-Status is always sent, with an empty value.
			messageOut.AddHeader( new ProtocolHeader( "Pin-Status", "" ) );

			// Check to see if we need to send any Web Project deployment paths.
			if( Server.WebProjects != null )
			{
				string strProjects = "";
				int iListCount = 0;
				foreach( WebProject wp in Server.WebProjects )
				{
					string strWebProject = wp.Project;
					string strCurrentProject = strProject;
					strWebProject = strWebProject.ToLower();
					strCurrentProject = strCurrentProject.ToLower();
					int webProjLen       = strWebProject.Length;
					int projLen          = strCurrentProject.Length;
					
					// Dropping a trailing '/' makes "$/Web/" and "$/Web" match the same requests.
					if( strWebProject[webProjLen-1] == '/' )
					{
						webProjLen--;
						strWebProject = strWebProject.Substring( 0, webProjLen );
					}

					if( strCurrentProject.StartsWith( strWebProject ) )
					{
						if( webProjLen == projLen || strCurrentProject[webProjLen] == '/' )
						{
							if( iListCount > 0 )
							{
								strProjects += ";";
							}
							strProjects += wp.DeployDir;
							if( strCurrentProject.Length != strWebProject.Length )
							{
								// The suffix is taken from the request in its own case. The
								// Replace then runs over the whole accumulated value, including
								// earlier entries.
								strProjects += strProject.Substring( strWebProject.Length );
								strProjects  = strProjects.Replace('/', '\\');
							}
							iListCount++;
						}
					}
				}
				if( iListCount > 0 )
					messageOut.AddHeader( new ProtocolHeader( "Deploy-Directory", strProjects ) );
			}
			
			messageOut.Send( this._socket );
			MessageBody.Send( this._socket, this._crypto, body );
			Log.MethodMessage( "{0}: Exit GetFileList(): {1}", this._sessionID, strProject );

		    // The elapsed time covers lookups, checksums and sending, and is logged at verbose
		    // level only.
		    DateTime funcEnd = DateTime.Now;
		    TimeSpan ts = funcEnd - funcStart;
            Log.Message(TraceLevel.Verbose, "{0}: Time to execute: {1} minutes, {2} seconds, {3} milliseconds.",
		        this._sessionID, ts.Minutes, ts.Seconds, ts.Milliseconds);
		}

		/// <summary>
		/// Receives an uploaded file, possibly gzip-compressed, into the user temp dir. It then
		/// checks excluded extensions and add rights, adds the file to the parent project, and
		/// replies FILE_ADDED or ALREADY_EXISTS. If the add changed the staged file's checksum, the
		/// changed file goes back as the reply body. The staged file is deleted at the end.
		/// </summary>
		private void AddFile
		(
			ProtocolMessage messageIn,
			ProtocolMessage messageOut
		)
		{
			Log.MethodMessage("{0}: Enter AddFile()", this._sessionID);
			if( messageIn == null || messageOut == null )
				return;

			string contentLengthValue = messageIn.GetHeaderValue("Content-Length");
			bool ignoreRemoteDates = messageIn.GetHeaderValue( "Ignore-Remote-Dates" ) != null;

			if(contentLengthValue == null)
				throw new ServerException(ProtocolMessage.MISSING_HEADER);

			// A non-numeric value throws FormatException, which GetMessage answers through its
			// generic error branch.
			long contentLength = long.Parse(contentLengthValue);
			bool bIsTempFile = false;

			//  Check N-byte headers for Project and TempFile
			string strFile = messageIn.GetHeaderValue( "File" );
			// Without a File header the body is still received, into "TmpFile", so the next
			// message is parsed from the right place; the request is then rejected with
			// MISSING_HEADER further down.
			if( strFile == null )
			{
				bIsTempFile = true;
				strFile = "TmpFile";
			}
			// CombineInDir throws OPERATION_FAILED if the name would resolve outside the user temp
			// dir.
			string fileName = CombineInDir( _userTempDir, strFile );
			string tmpFileName = fileName;

			// if we're using compression, there will be an
			//    Original-Size header, which is used to load the file
			//    and then to deal with the uncompression.
			bool useCompression = messageIn.GetHeaderValue( "Use-Compression") != null;
			long originalSize = contentLength;
			// A compressed body is stored under the name plus ".gz" and expanded into the plain
			// name afterwards; Original-Size is the expanded size and is required.
			if( useCompression )
			{
				string strOrigSize = messageIn.GetHeaderValue("Original-Size");
				if( strOrigSize == null )
				{
					Log.Message(TraceLevel.Verbose, "{0}: Original Size is null.", this._sessionID);
					throw new ServerException(ProtocolMessage.MISSING_HEADER);
				}

				originalSize	  = long.Parse(strOrigSize);
				tmpFileName	 += ".gz";
			}

			FileStream fStream = null;

			// The big-file path is chosen by the expanded size. A 30 MB file sent as 5 MB of
			// compressed data still goes through ReceiveBig, because 30 MB exceeds BIG_FILE_SIZE
			// (20 MB).
			if( originalSize > BIG_FILE_SIZE )
				fStream = MessageBody.ReceiveBig( tmpFileName, this._socket, contentLength, this._crypto );
			else
				fStream = MessageBody.Receive( tmpFileName, this._socket, contentLength, this._crypto );

			if(fStream == null)
				throw new ServerException(ProtocolMessage.OPERATION_FAILED);

			if(Server.ExcludedExtensions != null)
			{
				// The extension is the text after the last '.'. With no dot LastIndexOf returns -1
				// and the whole name is compared, so "Makefile" is checked as extension
				// "Makefile". The comparison ignores case.
				int dotpos = strFile.LastIndexOf('.');
				string extension = strFile.Substring(dotpos+1);
				int extensionLen = Server.ExcludedExtensions.Count;
				for( int i = 0; i < extensionLen; i++ )
				{
					string excluded = (string)Server.ExcludedExtensions[i];
					if( String.Compare( excluded, extension, true ) == 0 )
					{
						fStream.Close();
						throw new ServerException(ProtocolMessage.OPERATION_FAILED);
					}
				}
			}


			// The received stream is flushed and closed here; later steps reopen the file by name
			// when they need to read it.
			fStream.Flush();
			fStream.Close();

			// handle the decompression if necessary
			//
			if(useCompression)
			{
				// After expansion the .gz copy is deleted and fStream refers to the expanded file.
				if( originalSize > BIG_FILE_SIZE )
					fStream = ServerUtil.UncompressBigFile( fileName, tmpFileName, originalSize );
				else
					fStream = ServerUtil.UncompressFile( fileName, tmpFileName, originalSize );
				File.Delete( tmpFileName );
			}
			
			if(fStream == null)
				throw new ServerException(ProtocolMessage.OPERATION_FAILED);

			string strParentProject     = messageIn.GetHeaderValue("Project");
			
			// The project and temp-name checks come only after the body has been read and
			// expanded.
			if( strParentProject == null || bIsTempFile )
				throw new ServerException(ProtocolMessage.MISSING_HEADER);
			if( Server.RightsEnabled && ( this.GetProjectRights( strParentProject ) & (int)SourceSafeTypeLib.VSSRights.VSSRIGHTS_ADDRENREM ) == 0 )
				throw new ServerException( ProtocolMessage.BAD_PERMISSIONS, strParentProject );

			SourceSafeTypeLib.IVSSItem parent   = null;
			parent = this._database.get_VSSItem(strParentProject, false);
			if(parent == null)
				throw new ServerException(ProtocolMessage.NO_SUCH_FILE_OR_PROJECT,strParentProject);

			string strFileDescription   = messageIn.GetHeaderValue("Log");

			if(strFileDescription == null)
				strFileDescription   = Client._DefaultAddComment;
			
			// Checksum of the staged file before the add; comparing it with a checksum taken
			// afterwards shows whether adding altered the local file.
			uint checksumLocal = SharedUtils.GetChecksum(fStream.Name);

			// add the file
			int iAddFlags = (int)( SourceSafeTypeLib.VSSFlags.VSSFLAG_USERRONO | SourceSafeTypeLib.VSSFlags.VSSFLAG_REPMERGE );
			// True when the add changed the staged file; the changed file is then returned as the
			// reply body.
			bool bError = false;
			string strKeepCheckedOut = messageIn.GetHeaderValue( "Keep-Checked-Out" );
			// Keep-Checked-Out "yes" (any case) sets KEEPYES, any other value sets KEEPNO, and no
			// header sets neither.
			if( strKeepCheckedOut != null )
			{
				if( String.Compare( strKeepCheckedOut, "yes", true ) == 0 )
					iAddFlags |= (int)SourceSafeTypeLib.VSSFlags.VSSFLAG_KEEPYES;
				else
					iAddFlags |= (int)SourceSafeTypeLib.VSSFlags.VSSFLAG_KEEPNO;
			}
			// Unix end-of-line wins when both EOL headers are present.
			if( messageIn.GetHeaderValue( "Unix-EOL-Marker" ) != null )
				iAddFlags |= (int)SourceSafeTypeLib.VSSFlags.VSSFLAG_EOLLF;
			else if( messageIn.GetHeaderValue( "Mac-EOL-Marker" ) != null )
				iAddFlags |= (int)SourceSafeTypeLib.VSSFlags.VSSFLAG_EOLCR;
			// With Mod Time the staged file's write time is set from the header and TIMEMOD is
			// passed, so the add can take the time from the file.
			string strModTime = messageIn.GetHeaderValue("Mod Time");
			if (strModTime != null)
			{
				iAddFlags |= (int)SourceSafeTypeLib.VSSFlags.VSSFLAG_TIMEMOD;
				File.SetLastWriteTimeUtc(fileName, ServerUtil.DateTimeFromDateString(strModTime, true));
			}
			
			// Add reads the file from fileName, which is always the plain, uncompressed path at
			// this point.
			SourceSafeTypeLib.IVSSItem added = parent.Add( fileName, strFileDescription, iAddFlags );
								
				
			uint uCheckSum = SharedUtils.GetChecksum( fileName );
			if(uCheckSum != checksumLocal)
				bError = true;

			long responseFileSize		= 0;
			long responseContentLength	= 0;

			// A null result from Add is reported as ALREADY_EXISTS.
			if(added == null)
			{
				messageOut.Number = ProtocolMessage.ALREADY_EXISTS;
			}
			else
			{
				messageOut.Number = ProtocolMessage.FILE_ADDED;
				messageOut.AddHeader( new ProtocolHeader( "Project", strParentProject ) );
				messageOut.AddHeader( new ProtocolHeader( "File", strFile ) );
				AddCheckoutHeaders(messageIn, messageOut, added);
	
				if (ignoreRemoteDates == false)
				{
					//Get File Version
					SourceSafeTypeLib.IVSSVersion version = ServerUtil.GetVersionInfo(added);
					// Missing version info turns the whole reply into a bare OPERATION_FAILED
					// (every header removed) and cancels the body.
					if (version == null)
					{
						messageOut.RemoveAllHeaders();
						messageOut.Number = ProtocolMessage.OPERATION_FAILED;
						bError = false;
					}
					else
					{
						messageOut.AddHeader( new ProtocolHeader( "Date", ServerUtil.ConvertDate( version.Date ) ) );
					}
				}

				

				// The file is reopened by name if closed, its uncompressed length kept, and
				// compressed when the client uses compression. Content-Length is the length
				// actually sent, while responseFileSize later picks SendBig or Send.
				if(bError)
				{
					if( !fStream.CanRead )
					{
						fStream = File.OpenRead( fStream.Name );
					}
					responseFileSize = fStream.Length;
					if( useCompression )
					{
						messageOut.AddHeader(new ProtocolHeader("Original-Size", responseFileSize.ToString()));
						if( responseFileSize > BIG_FILE_SIZE )
							fStream = ServerUtil.CompressBigFile(fStream);
						else
							fStream = ServerUtil.CompressFile(fStream);
					}
					responseContentLength = fStream.Length;
					messageOut.AddHeader( new ProtocolHeader( "Content-Length", responseContentLength.ToString() ) );
				}
			}
				
			messageOut.Send( this._socket );

			if(bError)
			{
				if( !fStream.CanRead )
				{
					fStream = File.OpenRead(fStream.Name);
				}

				if( responseFileSize > BIG_FILE_SIZE )
					MessageBody.SendBig( this._socket, this._crypto, fStream );
				else
					MessageBody.Send( this._socket, this._crypto, fStream );
			}
			
			// Whichever file fStream ends on (the compressed copy when compression was used) is
			// closed and deleted.
			fStream.Close();
			File.Delete(fStream.Name);
			fStream = null;

			Log.MethodMessage( "{0}: Exit AddFile()", this._sessionID );
		}
		
		/// <summary>
		/// Shares File from Project into Share-Project, optionally branches the new copy when
		/// Branch After Share is present, and replies through GetFile. GetFile reads Share-Project
		/// before Project, so the reply describes the file in the destination project.
		/// </summary>
		private void Share
		(
			ProtocolMessage messageIn,
			ProtocolMessage messageOut
		)
		{
			Log.MethodMessage( "{0}: Enter Share()", this._sessionID );
			if( messageIn == null || messageOut == null )
				return;

			// Get the project and filename
			string strFile          = messageIn.GetHeaderValue( "File" );
			string strParentProject = messageIn.GetHeaderValue( "Project" );
			string strShareProject  = messageIn.GetHeaderValue( "Share-Project" );
			if( strParentProject == null || strFile == null || strShareProject == null )
				throw new ServerException(ProtocolMessage.MISSING_HEADER);

			// Get the VSS file
			SourceSafeTypeLib.IVSSItem proj = null;
			proj = this._database.get_VSSItem( strShareProject, false );
			if( proj == null )
				throw new ServerException(ProtocolMessage.NO_SUCH_FILE_OR_PROJECT,strShareProject);
			SourceSafeTypeLib.IVSSItem share = null;
			// The source file is loaded from Project; a null result is reported with the combined
			// path.
			share = ServerUtil.LoadFileFromProject( this._database, strParentProject, strFile );
			if( share == null )
				throw new ServerException(ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, Path.Combine(strParentProject, strFile));

            // Get the comment
            string strComment = messageIn.GetHeaderValue("Log");
            if (strComment == null)
            {
                strComment = "";
            }

			// Share the file with the other project
			int iShareFlags = (int)SourceSafeTypeLib.VSSFlags.VSSFLAG_GETNO;
			proj.Share( (SourceSafeTypeLib.VSSItem)share, strComment, iShareFlags );

			// Branch the file if a "Branch After Share" message was received.
			bool bBranchAfterShare = messageIn.GetHeaderValue( "Branch After Share" ) != null;
			// Branching is applied to the copy in the destination project, reloaded by name, not
			// to the source item.
			if( bBranchAfterShare )
			{
				SourceSafeTypeLib.IVSSItem branch = null;
				branch = ServerUtil.LoadFileFromProject( this._database, strShareProject, strFile );
				if( branch == null )
					throw new ServerException(ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, Path.Combine(strShareProject, strFile));
				branch.Branch( strComment, (int)SourceSafeTypeLib.VSSFlags.VSSFLAG_GETNO );
			}

			// Send the same info back to the client
			this.GetFile( messageIn, messageOut );
			Log.MethodMessage( "{0}: Exit Share()", this._sessionID );
		}
		
		/// <summary>
		/// Delegates to the recursive overload and then sends SUCCESS. The overload sends a
		/// separate FILE message for each shared file, so the client receives those before this
		/// final reply.
		/// </summary>
		private void ShareProject( ProtocolMessage messageIn, ProtocolMessage messageOut )
		{
			Log.MethodMessage( "{0}: Enter ShareProject(1)", this._sessionID );
			if( messageIn == null || messageOut == null )
				return;

			// Get the project and filename
			string strProject       = messageIn.GetHeaderValue( "Project" );
			string strShareProject  = messageIn.GetHeaderValue( "Share-Project" );
			string strRecursive     = messageIn.GetHeaderValue( "Recursive" );
			string strComment		= messageIn.GetHeaderValue( "Log" );

			bool bRecursive = strRecursive != null;

			// The null checks on Project and Share-Project happen inside the overload.
			this.ShareProject( strProject, strShareProject, strComment, bRecursive, messageIn );

			string strResponseTo = messageIn.GetHeaderValue( "Message-ID" );
			messageOut.Number = ProtocolMessage.SUCCESS;
			messageOut.AddHeader( new ProtocolHeader( "Response-To", strResponseTo ) );
			messageOut.AddHeader( new ProtocolHeader( "Message-ID", ServerUtil.FormatInt(this._messageId++, 8, '0') ) );
			messageOut.Send( this._socket );
			Log.MethodMessage( "{0}: Exit ShareProject(1)", this._sessionID );
		}

		/// <summary>
		/// Shares a project, and optionally its subprojects, into another project.
		/// </summary>
		/// <param name="strProject">The project to be shared.</param>
		/// <param name="strShareProjectParent">The parent VSS project to share to.</param>
		/// <param name="strComment">A comment for the share.</param>
		/// <param name="bRecursive">Whether subprojects are shared too.</param>
		/// <param name="messageIn">The client's request.</param>
		private void ShareProject
		(
			string strProject, 
			string strShareProjectParent,
			string strComment,
			bool bRecursive,
			ProtocolMessage messageIn
		)
		{
			// Every file shared here causes one FILE message via GetFile(2), each answering the
			// request's Message-ID with its own id.
			Log.MethodMessage( "{0}: Enter ShareProject(2)", this._sessionID );

			// No project to share
			if( strProject == null || strShareProjectParent == null )
				throw new ServerException(ProtocolMessage.MISSING_HEADER);
			
			//  Get the parent VSS project to share to.
			SourceSafeTypeLib.IVSSItem parentShared = null;
			parentShared = this._database.get_VSSItem( strShareProjectParent, false );
			if( parentShared == null )
				throw new ServerException( ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, strShareProjectParent );
			
			// The new subproject is named by New Project Name when present and non-empty,
			// otherwise by the text after the last '/': "$/A/B" gives "B". A path without '/'
			// fails with NO_SUCH_FILE_OR_PROJECT.
			int iTmp = strProject.LastIndexOf('/');
			if(iTmp == -1)
				throw new ServerException(ProtocolMessage.NO_SUCH_FILE_OR_PROJECT);
			string strShareProject  = messageIn.GetHeaderValue( "New Project Name" );
			if( strShareProject == null || strShareProject.Length == 0 )
				strShareProject = strProject.Substring(iTmp+1);
			// The new subproject's Spec becomes the parent passed down for nested subprojects and
			// the project each file is shared into.
			SourceSafeTypeLib.IVSSItem ssShared = parentShared.NewSubproject(strShareProject, strComment);
			string strShared = ssShared.Spec;
			if(ssShared == null)
				throw new ServerException(ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, ssShared.Spec);
			
			//  Get the parent VSS project to be shared.
			SourceSafeTypeLib.IVSSItem toBeShared = null;
			toBeShared = this._database.get_VSSItem( strProject, false );
			if( toBeShared == null )
				throw new ServerException(ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, strProject);

			// Children are handled in the order the source lists them. Subprojects recurse only
			// when bRecursive is true, and other item types are skipped.
			SourceSafeTypeLib.IVSSItems items = toBeShared.get_Items( false );
			for( int i = 1; i <= items.Count; i++)
			{
				SourceSafeTypeLib.IVSSItem item = items[i];
				if( item.Type == (int)SourceSafeTypeLib.VSSItemType.VSSITEM_PROJECT && bRecursive != false )
				{
					string s = strProject + "/" + item.Name;
					this.ShareProject( s, strShared, strComment, bRecursive, messageIn );
				}
				else if ( item.Type == (int)SourceSafeTypeLib.VSSItemType.VSSITEM_FILE )
				{
					int iShareFlags = (int)SourceSafeTypeLib.VSSFlags.VSSFLAG_GETNO;
					// Each file is shared, branched in the new project when Branch After Share is
					// present, and reported with its own FILE message.
					ssShared.Share((SourceSafeTypeLib.VSSItem)item, strComment, iShareFlags);

					// Branch the file if a "Branch After Share" message was received.
					String strName = item.Name;
					bool bBranchAfterShare = messageIn.GetHeaderValue( "Branch After Share" ) != null;
					if( bBranchAfterShare )
					{
						SourceSafeTypeLib.IVSSItem branch = null;
						branch = ServerUtil.LoadFileFromProject( this._database, strShared, strName );
						if( branch == null )
							throw new ServerException(ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, Path.Combine(strShared, strName));
						branch.Branch( strComment, (int)SourceSafeTypeLib.VSSFlags.VSSFLAG_GETNO );
					}

					// Send the same info back to the client
					this.GetFile( strShared, item.Name, messageIn );
				}
			}

			Log.MethodMessage( "{0}: Exit ShareProject(2)", this._sessionID );
		}

		/// <summary>
		/// Branches a file in place, reloads it to read the version number the branch produced, and
		/// replies SUCCESS with Project, File and Version.
		/// </summary>
		private void Branch
		(
			ProtocolMessage messageIn,
			ProtocolMessage messageOut
		)
		{
			Log.MethodMessage( "{0}: Enter Branch()", this._sessionID );
			string strProject = messageIn.GetHeaderValue("Project");
			string strFile    = messageIn.GetHeaderValue("File");
			string strLog     = messageIn.GetHeaderValue("Log");
			if(strProject == null)
				throw new ServerException(ProtocolMessage.MISSING_HEADER);

			SourceSafeTypeLib.IVSSItem item = null;
			item = ServerUtil.LoadFileFromProject( this._database, strProject, strFile );
			if(item == null)
				throw new ServerException(ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, Path.Combine(strProject, strFile));
			// Only Project is checked here; File goes to LoadFileFromProject as it is.
			item.Branch( strLog, (int)SourceSafeTypeLib.VSSFlags.VSSFLAG_GETNO );

			// retrieve the newly added version of the file.
			item = null;

			// The item is loaded again rather than read from the branched object before the
			// version number is taken.
			item = ServerUtil.LoadFileFromProject( this._database, strProject, strFile );
			string strNewVerNum   = item.VersionNumber.ToString();

			// Send back project, file, and version number.
			messageOut.Number = ProtocolMessage.SUCCESS;
			messageOut.AddHeader( new ProtocolHeader("Project", strProject) );
			messageOut.AddHeader( new ProtocolHeader("File", strFile) );
			messageOut.AddHeader( new ProtocolHeader("Version", strNewVerNum) );
			messageOut.Send( this._socket );

			Log.MethodMessage( "{0}: Exit Branch()", this._sessionID );
		}

		/// <summary>
		/// Lists checkouts under a project, optionally recursively, limited to one user when a
		/// Search string is given. The SEARCH_RESULTS body holds pairs of lines: the user name,
		/// then "project/file".
		/// </summary>
		private void Search
		(
			ProtocolMessage messageIn,
			ProtocolMessage messageOut
		)
		{
			Log.MethodMessage( "{0}: Enter Search()", this._sessionID );
			string strProject = messageIn.GetHeaderValue( "Project" );
			string strSearch  = messageIn.GetHeaderValue( "Search string" );
			string strRecurse = messageIn.GetHeaderValue( "Recursive" );
			bool bRecurse     = strRecurse != null ? true : false;

			if( strProject == null )
				throw new ServerException( ProtocolMessage.MISSING_HEADER );

			// The up-front read check applies only to non-recursive searches; recursive ones are
			// checked project by project in BuildSearchResults.
			if( Server.RightsEnabled && !bRecurse && ( this.GetProjectRights( strProject ) & (int)SourceSafeTypeLib.VSSRights.VSSRIGHTS_READ ) == 0 )
				throw new ServerException( ProtocolMessage.BAD_PERMISSIONS, strProject );
			
			SourceSafeTypeLib.IVSSItem project = null;
			project = this._database.get_VSSItem( strProject, false );
			if( project == null )
				throw new ServerException( ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, strProject );

			StringBuilder sbSearchResults = new StringBuilder();

			//  walk the project, looking for files that match.
			this.BuildSearchResults( strProject, project, sbSearchResults, strSearch, bRecurse );

			//  Ship those suckers off.
			string strResults = sbSearchResults.ToString();
			sbSearchResults = null;

			messageOut.Number = ProtocolMessage.SEARCH_RESULTS;
			bool useCompression = messageIn.GetHeaderValue( "Use-Compression" ) != null;
			byte[] body = ServerUtil.StringToByte( this._crypto, useCompression, strResults, messageOut );
			messageOut.AddHeader( new ProtocolHeader( "Content-Length", body.Length.ToString() ) );
			messageOut.Send( this._socket );
			MessageBody.Send( this._socket, this._crypto, body );
			Log.MethodMessage( "{0}: Exit Search()", this._sessionID );
		}

		/// <summary>
		/// Recursively search through the specified VSS Project for
		/// checked out files that match the specified username.
		/// </summary>
		/// <param name="strProject">Specification of the project.</param>
		/// <param name="project">COM object to the project.</param>
		/// <param name="sbSearchResults">Search results.</param>
		/// <param name="strSearchstring">Username we're listing.</param>
		/// <param name="bRecurse">Recursive search or not.</param>
		void BuildSearchResults( string strProject, SourceSafeTypeLib.IVSSItem project, StringBuilder sbSearchResults, string strSearchstring, bool bRecurse )
		{
			Log.MethodMessage( "{0}: Enter BuildSearchResults()", this._sessionID );

			if( project == null || sbSearchResults == null )
				return;

			// Without read rights a project's own files are not listed, but the recursion below
			// still visits its subprojects, each with its own check.
			bool bCanRead = true;
			if( Server.RightsEnabled && ( this.GetProjectRights( strProject ) & (int)SourceSafeTypeLib.VSSRights.VSSRIGHTS_READ ) == 0 )
				bCanRead = false;

			//  get the list
			SourceSafeTypeLib.IVSSItems Contents = project.get_Items( false );
			int iItems = Contents.Count;
			for( int i = 1; i <= iItems; i++ )
			{
				if( !bCanRead )
					break;
				SourceSafeTypeLib.IVSSItem vssItem = Contents[i];
				if( vssItem.Type == (int)SourceSafeTypeLib.VSSItemType.VSSITEM_FILE )
				{
					int iStatus = vssItem.IsCheckedOut;
					if( iStatus != (int)SourceSafeTypeLib.VSSFileStatus.VSSFILE_NOTCHECKEDOUT )
					{
						SourceSafeTypeLib.IVSSCheckouts Checkouts = vssItem.Checkouts;
						for(int j = 1; j <= Checkouts.Count; j++)
						{
							SourceSafeTypeLib.IVSSCheckout Checkout = Checkouts[j];
							string strUsername = Checkout.Username;
							// A null search string matches every checkout; otherwise the user name
							// must match ignoring case. Each matching checkout adds its own pair,
							// so a file checked out by two users can appear twice.
							if( strSearchstring == null || String.Compare( strSearchstring, strUsername, true ) == 0 )
							{
								sbSearchResults.Append(strUsername);
								sbSearchResults.Append( Environment.NewLine );
								sbSearchResults.Append(strProject);
								sbSearchResults.Append( "/" );
								sbSearchResults.Append( vssItem.Name );
								sbSearchResults.Append( Environment.NewLine );
							}
						}
					}
				}
			}

			//  unless it's not recursive...
			if( !bRecurse )
				return;

			//  but if it is, recurse down into all subprojects...
			for( int i = 1; i <= iItems; i++ )
			{
				// Subprojects are visited after all files of this project, so a project's entries
				// come before those of its descendants. The early return above also skips the exit
				// log line.
				SourceSafeTypeLib.IVSSItem vssProject = Contents[i];
				if( vssProject.Type == (int)SourceSafeTypeLib.VSSItemType.VSSITEM_PROJECT )
				{
					string strTmpName = strProject + "/" + vssProject.Name;
					BuildSearchResults( strTmpName, vssProject, sbSearchResults, strSearchstring, bRecurse );
				}
			}

			Log.MethodMessage( "{0}: Exit BuildSearchResults()", this._sessionID );
		}

		/// <summary>
		/// Entry point for GET_FILE and for Share's reply: the project is taken from Share-Project
		/// when present, otherwise from Project, and must be readable when rights are enabled.
		/// </summary>
		private void GetFile
		(
			ProtocolMessage messageIn,
			ProtocolMessage messageOut
		)
		{
			Log.MethodMessage( "{0}: Enter GetFile(1)", this._sessionID );
			if( messageIn == null || messageOut == null )
				return;

			// Share relies on Share-Project winning here, so its reply describes the file in the
			// destination project.
			string strProject      = messageIn.GetHeaderValue("Share-Project");
			if( strProject == null )
				strProject = messageIn.GetHeaderValue("Project");
			string strFile         = messageIn.GetHeaderValue("File");
			if( Server.RightsEnabled && ( this.GetProjectRights( strProject ) & (int)SourceSafeTypeLib.VSSRights.VSSRIGHTS_READ ) == 0 )
				throw new ServerException( ProtocolMessage.BAD_PERMISSIONS, strProject );
			this.GetFile( strProject, strFile, messageIn, messageOut );
			Log.MethodMessage( "{0}: Exit GetFile(1)", this._sessionID );
		}

		/// <summary>
		/// Used while sharing projects, where no reply object exists: it builds one answering the
		/// request's Message-ID with a new id of its own, then sends the file like the
		/// four-argument overload.
		/// </summary>
		private void GetFile
		(
			string strProject,
			string strFile,
			ProtocolMessage messageIn
		)
		{
			Log.MethodMessage( "{0}: Enter GetFile(2)", this._sessionID );

			ProtocolMessage messageOut = new ProtocolMessage( this._crypto );
			messageOut.AddHeader( new ProtocolHeader( "Response-To", messageIn.GetHeaderValue( "Message-ID" ) ) );
			messageOut.AddHeader( new ProtocolHeader( "Message-ID", ServerUtil.FormatInt(this._messageId++, 8, '0') ) );

			this.GetFile( strProject, strFile, messageIn, messageOut );

			Log.MethodMessage( "{0}: Exit GetFile(2)", this._sessionID );
		}

		/// <summary>
		/// Loads the file, switches to an older version when Version is given, and streams it
		/// through SendFile with the deleted flag false.
		/// </summary>
		private void GetFile
		(
			string strProject,
			string strFile,
			ProtocolMessage messageIn,
			ProtocolMessage messageOut
		)
		{
			Log.MethodMessage( "{0}: Enter GetFile(3)", this._sessionID );
			if( strProject == null || strFile == null )
				throw new ServerException(ProtocolMessage.MISSING_HEADER);

			Log.Message( TraceLevel.Verbose, "{0}: GetFile() file={1}", this._sessionID, strFile );
			SourceSafeTypeLib.IVSSItem vssFile = ServerUtil.LoadFileFromProject( this._database, strProject, strFile );
			if( vssFile == null )
				throw new ServerException( ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, Path.Combine(strProject, strFile) );

			// A null from LoadVersion is reported as INVALID_VERSION carrying the requested value.
			string strVersion = messageIn.GetHeaderValue( "Version" );
			if( strVersion != null )
			{
				vssFile = ServerUtil.LoadVersion( vssFile, strVersion );
				if( vssFile == null )
					throw new ServerException( ProtocolMessage.INVALID_VERSION, strVersion );
			}

			bool useCompression = messageIn.GetHeaderValue( "Use-Compression" ) != null;
			bool bUnixEOL		= messageIn.GetHeaderValue( "Unix-EOL-Marker" ) != null;
			bool bMacEOL        = messageIn.GetHeaderValue( "Mac-EOL-Marker" ) != null;
			this.SendFile( messageIn, messageOut, vssFile, strProject, useCompression, bUnixEOL, bMacEOL, false );
			Log.MethodMessage( "{0}: Exit GetFile(3): {1}", this._sessionID, strFile );
		}

		/// <summary>
		/// Replies with a header-only FILE_INFO for one file.
		/// </summary>
		private void GetFileInfo
		(
			ProtocolMessage messageIn,
			ProtocolMessage messageOut
		)
		{
			Log.MethodMessage( "{0}: Enter GetFileInfo()", this._sessionID );
			if( messageIn == null || messageOut == null )
				return;

			string strProject          = messageIn.GetHeaderValue("Project");
			string strFile             = messageIn.GetHeaderValue("File");
			
			if( strProject == null || strFile == null )
				throw new ServerException(ProtocolMessage.MISSING_HEADER);

			SourceSafeTypeLib.IVSSItem vssFile = ServerUtil.LoadFileFromProject( this._database, strProject, strFile );
			if( vssFile == null )
				throw new ServerException( ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, Path.Combine(strProject, strFile) );

			string strChecksum = "";
			// With Send-Checksum the file is fetched into the user temp dir with the requested EOL
			// flags, checksummed and deleted. The empty default string makes SendFileInfo omit the
			// header.
			if( messageIn.GetHeaderValue( "Send-Checksum" ) != null )
			{
				string strTemp = CombineInDir( this._userTempDir, strFile );
				int getFlags = (int)( SourceSafeTypeLib.VSSFlags.VSSFLAG_REPREPLACE | SourceSafeTypeLib.VSSFlags.VSSFLAG_USERRONO );
				if( messageIn.GetHeaderValue( "Unix-EOL-Marker" ) != null )
					getFlags |= (int)SourceSafeTypeLib.VSSFlags.VSSFLAG_EOLLF;
				else if( messageIn.GetHeaderValue( "Mac-EOL-Marker" ) != null )
					getFlags |= (int)SourceSafeTypeLib.VSSFlags.VSSFLAG_EOLCR;
				vssFile.Get( ref strTemp, getFlags );
				uint tmpChecksum = SharedUtils.GetChecksum( strTemp );
				strChecksum = tmpChecksum.ToString();
				File.Delete( strTemp );
			}

			this.SendFileInfo( messageIn, messageOut, vssFile, strProject, strChecksum );
			Log.MethodMessage( "{0}: Exit GetFileInfo: {1}", this._sessionID, strFile );
		}

		/// <summary>
		/// Sends every file of a project, and of its subprojects when recursive, as separate FILE
		/// messages. For CHECKOUT_PROJECT each file is also locked. It finishes with SUCCESS.
		/// </summary>
		private void GetProject
		(
			ProtocolMessage messageIn,
			ProtocolMessage messageOut,
			bool bLockFiles
		)
		{
			Log.MethodMessage( "{0}: Enter GetProject()", this._sessionID );
			if( messageIn == null || messageOut == null )
				return;

			bool	bRecursive		= false;

			//  Check headers for project name.
			string strProject = messageIn.GetHeaderValue("Project");
			if( strProject == null )
				throw new ServerException(ProtocolMessage.MISSING_HEADER);

			// Any value other than "No" (case ignored), including "yes" or an empty value, turns
			// recursion on; a missing header leaves it off.
			string strRcrs     = messageIn.GetHeaderValue("Recursive");
			if( strRcrs != null && String.Compare("No", strRcrs, true) != 0 )
				bRecursive       = true;

			//  send all files of the project
			string strResponseTo = messageOut.GetHeaderValue("Response-To");
			// The Response-To set by GetMessage is read back from messageOut, so every FILE
			// message answers the same request id.
			bool bUnixEOL		 = false;
			bool bMacEOL		 = false;
			if( messageIn.GetHeaderValue( "Unix-EOL-Marker" ) != null )
				bUnixEOL = true;
			else if( messageIn.GetHeaderValue( "Mac-EOL-Marker" ) != null )
				bMacEOL = true;
			// The compression flag comes from messageOut, where GetMessage set it from
			// Use-Compression.
			this.SendFiles( messageIn, strProject, strResponseTo, bRecursive, messageOut.Compress, bLockFiles, bUnixEOL, bMacEOL, false );

			messageOut.Number = ProtocolMessage.SUCCESS;
			messageOut.Send( this._socket );
			Log.MethodMessage( "{0}: Exit GetProject()", this._sessionID );
		}

		/// <summary>
		/// Resolves the project by path; deleted items are included only when bIsDeleted is set.
		/// With a Label header the walk goes through SendLabelFiles instead.
		/// </summary>
		private void SendFiles
		(
			ProtocolMessage messageIn,
			string			strProject,
			string			strResponseTo,
			bool			bRecursive,
			bool			bCompress,
			bool			bLockFiles,
			bool			bUnixEOL,
			bool			bMacEOL,
			bool			bIsDeleted
		)
		{
			Log.MethodMessage( "{0}: Enter SendFiles()", this._sessionID );
			if(strProject == null)
			    return;
			
			SourceSafeTypeLib.IVSSItem project = null;
            // Any lookup exception is written to the console and turned into
            // NO_SUCH_FILE_OR_PROJECT.
            try
            {
                project = this._database.get_VSSItem(strProject, bIsDeleted);
            }
            catch(Exception e)
            {
                System.Console.WriteLine("Exception getting project: {0} : {1}", strProject, e.Message);
                project = null;
            }
            if( project == null )
				throw new ServerException(ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, strProject);
			
			// With a Label, the project object is replaced by its version at that label before its
			// children are walked.
			string strLabel = messageIn.GetHeaderValue( "Label" );
			if( strLabel != null )
			{
				project = project.get_Version( strLabel );
				this.SendLabelFiles( messageIn, project, strResponseTo, strLabel, bRecursive, bCompress, bLockFiles, bUnixEOL, bMacEOL, bIsDeleted );
				Log.MethodMessage( "{0}: Exit SendFiles()", this._sessionID );
				return;
			}
			
			this.SendFiles( messageIn, project, strResponseTo, bRecursive, bCompress, bLockFiles, bUnixEOL, bMacEOL, bIsDeleted );
			Log.MethodMessage( "{0}: Exit SendFiles()", this._sessionID );
		}

		/// <summary>
		/// Walks the direct children of a project. Files go through SendFile with the project's
		/// Spec as parent, and subprojects recurse when bRecursive is set.
		/// </summary>
		private void SendFiles
		(
			ProtocolMessage				messageIn,
			SourceSafeTypeLib.IVSSItem	project,
			string						strResponseTo,
			bool						bRecursive,
			bool						bCompress,
			bool						bLockFiles,
			bool						bUnixEOL,
			bool						bMacEOL,
			bool						bIsDeleted
		)
		{
			Log.MethodMessage( "{0}: Enter SendFiles(2)", this._sessionID );
			if( project == null )
				throw new ServerException(ProtocolMessage.NO_SUCH_FILE_OR_PROJECT);
			SourceSafeTypeLib.IVSSItems items = null;
			items = project.get_Items( false );
			foreach( SourceSafeTypeLib.IVSSItem item in items )
			{
				switch( item.Type )
				{
					case (int)SourceSafeTypeLib.VSSItemType.VSSITEM_PROJECT:
					{
						if( bRecursive )
						{
							// The deleted flag is OR-ed with each subproject's Deleted, so
							// everything below a deleted project is sent as deleted, which means
							// without Version and Date headers.
							bool bTempDelted = item.Deleted;
							this.SendFiles( messageIn,
								            item,
								            strResponseTo,
								            bRecursive,
								            bCompress,
								            bLockFiles,
								            bUnixEOL,
								            bMacEOL,
							                bTempDelted || bIsDeleted );
						}
						break;
					}
					case (int)SourceSafeTypeLib.VSSItemType.VSSITEM_FILE:
					{
						// project.Spec is the parent name in each FILE message, so it names the
						// subproject the file sits in, not the top project requested.
						this.SendFile( messageIn,
							           item,
							           project.Spec,
							           strResponseTo,
						               bCompress,
						               bLockFiles,
						               bUnixEOL,
						               bMacEOL,
						               bIsDeleted );
						break;
					}
				}
			}
			Log.MethodMessage( "{0}: Exit SendFiles(2)", this._sessionID );
		}

		/// <summary>
		/// Works like SendFiles but over a labeled project: each file is replaced by its version at
		/// the label before sending.
		/// </summary>
		private void SendLabelFiles
		(
			ProtocolMessage messageIn,
			SourceSafeTypeLib.IVSSItem project,
			string strResponseTo,
			string strLabel,
			bool bRecursive,
			bool bCompress,
			bool bLockFiles,
			bool bUnixEOL,
			bool bMacEOL,
			bool bIsDeleted
		)
		{
			Log.MethodMessage( "{0}: Enter SendLabelFiles()", this._sessionID );
			if( project == null )
				throw new ServerException(ProtocolMessage.NO_SUCH_FILE_OR_PROJECT);
			SourceSafeTypeLib.IVSSItems items = null;
			// get_Items(true) includes deleted items, unlike the plain SendFiles walk.
			items = project.get_Items( true );
			foreach( SourceSafeTypeLib.IVSSItem item in items )
			{
				switch( item.Type )
				{
					case (int)SourceSafeTypeLib.VSSItemType.VSSITEM_FILE:
					{
						SourceSafeTypeLib.IVSSItem tmpItem = null;
						// Files with no version at the label come back null and are skipped.
						tmpItem = ServerUtil.LoadVersionByProjectLabel( item, strLabel, bIsDeleted );
						if( tmpItem != null )
						{
							this.SendFile( messageIn,
								           tmpItem,
								           project.Spec,
								           strResponseTo,
								           bCompress,
								           bLockFiles,
								           bUnixEOL,
								           bMacEOL,
								           bIsDeleted );
						}

						break;
					}
					case (int)SourceSafeTypeLib.VSSItemType.VSSITEM_PROJECT:
					{
						if( bRecursive )
						{
							bool tempDeleted = item.Deleted;
							this.SendLabelFiles( messageIn,
								item,
								strResponseTo,
								strLabel,
								bRecursive,
								bCompress,
								bLockFiles,
								bUnixEOL,
								bMacEOL,
								tempDeleted || bIsDeleted );
						}
						break;
					}
				}
			}
			Log.MethodMessage( "{0}: Exit SendLabelFiles()", this._sessionID );
		}

		/// <summary>
		/// Checks check-in/update rights, reads the EOL, date and Log headers (Log defaulting to
		/// the empty checkout comment), and hands over to the overload.
		/// </summary>
		private void LockFile
		(
			ProtocolMessage messageIn,
			ProtocolMessage messageOut
		)
		{
			Log.MethodMessage( "{0}: Enter LockFile(1)", this._sessionID );
			if( messageIn == null || messageOut == null )
				return;

			string strProject       = messageIn.GetHeaderValue("Project");
			string strFile          = messageIn.GetHeaderValue("File");
			// Check-in/update rights are required even just to lock a file.
			if( Server.RightsEnabled && ( this.GetProjectRights( strProject ) & (int)SourceSafeTypeLib.VSSRights.VSSRIGHTS_CHKUPD ) == 0 )
				throw new ServerException( ProtocolMessage.BAD_PERMISSIONS, strProject );
			bool bUnixEOL           = messageIn.GetHeaderValue("Unix-EOL-Marker") != null;
			bool bMacEOL			= messageIn.GetHeaderValue("Mac-EOL-Marker") != null;
			bool bIgnoreRemoteDates = messageIn.GetHeaderValue( "Ignore-Remote-Dates" ) != null;
			string strComment		= messageIn.GetHeaderValue("Log");
			if(strComment == null)
				strComment		= Client._DefaultCheckoutComment;

			this.LockFile( messageOut, strProject, strFile, bUnixEOL, bMacEOL, bIgnoreRemoteDates, strComment );
			Log.MethodMessage( "{0}: Exit LockFile(1)", this._sessionID );
		}

		/// <summary>
		/// Checks a file out for the session user and answers FILE_LOCKED with Project, File,
		/// Version and optionally Date. It answers ALREADY_LOCKED when this user already has the
		/// file out in the same project, and OPERATION_FAILED when the checkout did not leave the
		/// file checked out to the user. SendFile also calls it to lock files for CHECKOUT_PROJECT.
		/// </summary>
		private void LockFile
		(
			ProtocolMessage messageOut,
			string strProject,
			string strFile,
			bool bUnixEOL,
			bool bMacEOL,
			bool bIgnoreRemoteDates,
			string strComment
		)
		{
			Log.MethodMessage( "{0}: Enter LockFile(2)", this._sessionID );

			if( strProject == null || strFile == null )
				throw new ServerException(ProtocolMessage.MISSING_HEADER);

			string strFullpath       = strProject + "/" + strFile;
			string strTemp           = CombineInDir( _userTempDir, strFile );
			SourceSafeTypeLib.IVSSItem item = ServerUtil.LoadFileFromProject( this._database, strProject, strFile );
			if( item == null )
				throw new ServerException( ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, strFullpath );
			// The checkout flags are GETNO and USERRONO plus one EOL flag, Unix taking precedence
			// over Mac.
			int iCheckoutFlags = (int)( SourceSafeTypeLib.VSSFlags.VSSFLAG_GETNO | SourceSafeTypeLib.VSSFlags.VSSFLAG_USERRONO );
			if( bUnixEOL )
				iCheckoutFlags |= (int)SourceSafeTypeLib.VSSFlags.VSSFLAG_EOLLF;
			else if( bMacEOL )
				iCheckoutFlags |= (int)SourceSafeTypeLib.VSSFlags.VSSFLAG_EOLCR;
			int coStatus       = (int)SourceSafeTypeLib.VSSFileStatus.VSSFILE_NOTCHECKEDOUT;
			bool bIsCheckedOutByUser = false;
			// A checkout by the same user in a different project does not count, so another
			// checkout is attempted in that case. Both comparisons ignore case.
			if( item.IsCheckedOut == (int)SourceSafeTypeLib.VSSFileStatus.VSSFILE_CHECKEDOUT_ME )
			{
				//  Check to see if this user had previously checked out the file
				SourceSafeTypeLib.IVSSCheckouts checkouts = item.Checkouts;
				int nCheckouts      = checkouts.Count;
				for( int i = 1; i <= nCheckouts; i++ )
				{
					SourceSafeTypeLib.IVSSCheckout checkout = checkouts[i];
					string userChecked  = checkout.Username;
					string projChecked  = checkout.Project;
					if( String.Compare( this._username, userChecked, true ) == 0 && String.Compare( strProject, projChecked, true ) == 0 )
					{
						bIsCheckedOutByUser = true;
						break;
					}
				}
			}

			// The checkout runs only when no matching checkout exists; IsCheckedOut is read again
			// afterwards to confirm it took effect.
			if( !bIsCheckedOutByUser )
			{
				item.Checkout( strComment, strTemp, iCheckoutFlags );
				coStatus = item.IsCheckedOut;
			}

			// Outcomes are tested in order: existing checkout in this project, then checkout not
			// in place, then success.
			if( bIsCheckedOutByUser )
			{
				messageOut.Number = ProtocolMessage.ALREADY_LOCKED;
			}
			else if(coStatus != (int)SourceSafeTypeLib.VSSFileStatus.VSSFILE_CHECKEDOUT_ME)
			{
				messageOut.Number = ProtocolMessage.OPERATION_FAILED;
			}
			else
			{
				messageOut.Number = ProtocolMessage.FILE_LOCKED;
				messageOut.AddHeader( new ProtocolHeader( "Project", strProject ) );
				messageOut.AddHeader( new ProtocolHeader( "File", strFile ) );
				messageOut.AddHeader( new ProtocolHeader( "Version", item.VersionNumber.ToString() ) );
				//  add on a date for the file...
				if (bIgnoreRemoteDates == false)
				{
					// If version info is missing, the reply becomes a bare OPERATION_FAILED with
					// every header removed, while the checkout already made stays in place.
					SourceSafeTypeLib.IVSSVersion version = ServerUtil.GetVersionInfo(item);
					Log.Message(TraceLevel.Verbose, "{0}: Version information obtained for {1}", this._sessionID, strFullpath);
					if (version == null)
					{
						messageOut.RemoveAllHeaders();
						messageOut.Number = ProtocolMessage.OPERATION_FAILED;
					}
					else
					{
						messageOut.AddHeader( new ProtocolHeader( "Date", ServerUtil.ConvertDate( version.Date ) ) );
					}
				}
			}
			
			messageOut.Send( this._socket );
			Log.MethodMessage( "{0}: Exit LockFile(2)", this._sessionID );
		}
		
		/// <summary>
		/// Undoes the session user's checkout of a file and replies FILE_UNLOCKED.
		/// </summary>
		private void UnlockFile
		(
			ProtocolMessage messageIn,
			ProtocolMessage messageOut
		)
		{
			Log.MethodMessage( "{0}: Enter UnlockFile()", this._sessionID );
			if( messageIn == null || messageOut == null )
				return;

			string strProject       = messageIn.GetHeaderValue("Project");
			string strFile          = messageIn.GetHeaderValue("File");
			if( strProject == null )
				throw new ServerException(ProtocolMessage.MISSING_HEADER);

			SourceSafeTypeLib.IVSSItem item = ServerUtil.LoadFileFromProject( this._database, strProject, strFile );
			if(item == null)
				throw new ServerException( ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, Path.Combine(strProject, strFile) );

			// Only a checkout held by the session user can be undone; any other status, including
			// checkouts held by others, gives NOT_LOCKED.
			if( item.IsCheckedOut != (int)SourceSafeTypeLib.VSSFileStatus.VSSFILE_CHECKEDOUT_ME )
				throw new ServerException(ProtocolMessage.NOT_LOCKED);

			string strTemp = CombineInDir( _userTempDir, strFile );
			int iUndoCheckoutFlags = (int)( SourceSafeTypeLib.VSSFlags.VSSFLAG_GETNO | SourceSafeTypeLib.VSSFlags.VSSFLAG_DELYES | SourceSafeTypeLib.VSSFlags.VSSFLAG_USERRONO );
			item.UndoCheckout( strTemp, iUndoCheckoutFlags );
			
			messageOut.Number = ProtocolMessage.FILE_UNLOCKED;
			messageOut.AddHeader( new ProtocolHeader( "Project", strProject ) );
			messageOut.AddHeader( new ProtocolHeader( "File", strFile ) );
			// Checkout headers are computed after the undo, so they show any checkouts still left
			// on the file.
			AddCheckoutHeaders(messageIn, messageOut, item);
			messageOut.Send( this._socket );
			Log.MethodMessage( "{0}: Exit UnlockFile()", this._sessionID );
		}
		
		/// <summary>
		/// Sends a FILE_HISTORY body with one record per version of a file: version number, user,
		/// date, comment and label, plus optional label-comment and action lines. Any error during
		/// the walk fails the whole request with OPERATION_FAILED.
		/// </summary>
		private void GetFileHistory
		(
			ProtocolMessage messageIn,
			ProtocolMessage messageOut
		)
		{
			Log.MethodMessage( "{0}: Enter GetFileHistory()", this._sessionID );
			if( messageIn == null || messageOut == null )
				return;

			string strProject = messageIn.GetHeaderValue( "Project" );
			string strFile    = messageIn.GetHeaderValue( "File" );
			if( strProject == null || strFile == null )
				throw new ServerException(ProtocolMessage.MISSING_HEADER);

			if( Server.RightsEnabled && ( this.GetProjectRights( strProject ) & (int)SourceSafeTypeLib.VSSRights.VSSRIGHTS_READ ) == 0 )
				throw new ServerException( ProtocolMessage.BAD_PERMISSIONS, strProject );

			// Send-Action adds one line per record holding the version's action text.
			bool bSendAction = false;
			string strSendAction = messageIn.GetHeaderValue( "Send-Action" );
			if( strSendAction != null )
				bSendAction = true;

			SourceSafeTypeLib.IVSSItem itemVersion = null;
			itemVersion = this._database.get_VSSItem( strProject + "/" + strFile, false );
			if( itemVersion == null )
				throw new ServerException( ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, Path.Combine(strProject, strFile) );
			SourceSafeTypeLib.IVSSVersions versionList = null;
			// Versions are requested with no flags.
			versionList = itemVersion.get_Versions( 0 );
			if( versionList == null )
				throw new ServerException( ProtocolMessage.OPERATION_FAILED );
			StringBuilder sbReturnVal = new StringBuilder();

			System.Collections.IEnumerator ienum = versionList.GetEnumerator();
			if(ienum == null)
				throw new ServerException(ProtocolMessage.OPERATION_FAILED);
			// Reset and MoveNext position the enumerator on the first version. The loop then runs
			// until Current yields null and does not consult MoveNext's return value.
			ienum.Reset();
			ienum.MoveNext();
			SourceSafeTypeLib.IVSSVersion version = (SourceSafeTypeLib.IVSSVersion)ienum.Current;
			bool bError = false;
			try
			{
				while( version != null )
				{
					SourceSafeTypeLib.IVSSItem versionItem = version.VSSItem;
					String s              = versionItem.Name;
					// Entries whose item name differs from the current file name get an empty
					// version line; only entries under the current name carry a number.
					long   versionNum     = version.VersionNumber;

					//  ok, here's the funny part... VSS retrieves _ALL_ versions
					//    that ever existed for a given file name.  So if you do
					//    it this way, you end up getting a bunch of foo.txt's
					//    but they're all named versions.Item(1).

					if(s.CompareTo( itemVersion.Name ) == 0)
					{
						sbReturnVal.Append( versionNum );
					}
					sbReturnVal.Append( Environment.NewLine );

					sbReturnVal.Append( version.Username );
					sbReturnVal.Append( Environment.NewLine );

					sbReturnVal.Append( ServerUtil.ConvertDate( version.Date ) );
					sbReturnVal.Append( Environment.NewLine );

					// CR LF in a comment is folded to a lone CR, so a multi-line comment stays on
					// one record line: "a\r\nb" becomes "a\rb".
					string strComment = version.Comment.Replace( "\r\n", "\r" );
					sbReturnVal.Append( strComment );
					sbReturnVal.Append( Environment.NewLine );

					sbReturnVal.Append( version.Label );
					sbReturnVal.Append( Environment.NewLine );
					// Send Label Comment adds the label comment as one more line, folded the same
					// way; the header is read again for each version.
					if( messageIn.GetHeaderValue( "Send Label Comment" ) != null )
					{
						string strLabComment = version.LabelComment.Replace( "\r\n", "\r" );
						sbReturnVal.Append( strLabComment );
						sbReturnVal.Append( Environment.NewLine );
					}

					if( bSendAction )
					{
						sbReturnVal.Append( version.Action );
						sbReturnVal.Append( Environment.NewLine );
					}

					ienum.MoveNext();
					version = (SourceSafeTypeLib.IVSSVersion)ienum.Current;
				}
			}
			catch( Exception e )
			{
				// The enumerator is drained and the request then fails with OPERATION_FAILED, so
				// no partial history is sent.
				if( ienum != null )
					FinishEnumerator( ienum );
				Log.Message(TraceLevel.Error, "{0}: GetFileHistoryException: {1}", this._sessionID, e.Message);
				bError = true;
			}
			ienum = null;
			versionList = null;
			if( bError )
				throw new ServerException(ProtocolMessage.OPERATION_FAILED);

			string responseValue = sbReturnVal.ToString();
			messageOut.Number = ProtocolMessage.FILE_HISTORY;
			messageOut.AddHeader( new ProtocolHeader( "File", strFile ) );
			bool useCompression = messageIn.GetHeaderValue( "Use-Compression" ) != null;
			byte[] body = ServerUtil.StringToByte( this._crypto, useCompression, responseValue, messageOut );
			messageOut.AddHeader( new ProtocolHeader( "Content-Length", body.Length.ToString() ) );
			messageOut.Send( this._socket );
			MessageBody.Send( this._socket, this._crypto, body );
			Log.MethodMessage( "{0}: Exit GetFileHistory()", this._sessionID );
		}

		/// <summary>
		/// Walks a project's version history and sends one record per version as a PROJECT_HISTORY
		/// body. Each record holds the item path relative to the project, the user, date, comment
		/// and label, with optional label-comment and action lines. From-Date and To-Date bound the
		/// walk, repeated entries are dropped, and an error part-way still sends the records
		/// gathered so far.
		/// </summary>
		private void GetProjectHistory
		(
			ProtocolMessage messageIn,
			ProtocolMessage messageOut
		)
		{
			Log.MethodMessage( "{0}: Enter GetProjectHistory()", this._sessionID );
			if( messageIn == null || messageOut == null )
				return;

			string strProject = messageIn.GetHeaderValue( "Project" );
			if( strProject == null )
				throw new ServerException( ProtocolMessage.MISSING_HEADER );

			if( Server.RightsEnabled && ( this.GetProjectRights( strProject ) & (int)SourceSafeTypeLib.VSSRights.VSSRIGHTS_READ ) == 0 )
				throw new ServerException( ProtocolMessage.BAD_PERMISSIONS, strProject );

			bool bSendAction = false;
			string strSendAction = messageIn.GetHeaderValue( "Send-Action" );
			if( strSendAction != null )
				bSendAction = true;

			SourceSafeTypeLib.IVSSItem itemVersion = null;
			itemVersion = this._database.get_VSSItem( strProject, false );
			if( itemVersion == null )
				throw new ServerException( ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, strProject );
			
			// DateTime.MinValue means no lower or upper bound.
			DateTime fromDate = DateTime.MinValue;
			string strFromDateVal = messageIn.GetHeaderValue( "From-Date" );
			if( strFromDateVal != null )
			{
				fromDate = ServerUtil.DateTimeFromDateString( strFromDateVal, false );
			}
			DateTime toDate = DateTime.MinValue;
			string strToDateVal = messageIn.GetHeaderValue( "To-Date" );
			if( strToDateVal != null )
			{
				toDate = ServerUtil.DateTimeFromDateString( strToDateVal, false );
			}

			int versionFlags;
			string strRecursive = messageIn.GetHeaderValue( "Recursive" );
			// Recursion happens only for the value "yes" (any case), unlike GetProject's
			// Recursive, where any value but "No" enables it.
			if( strRecursive != null && String.Compare( "yes", strRecursive, true ) == 0 )
			{
				versionFlags = (int)SourceSafeTypeLib.VSSFlags.VSSFLAG_RECURSYES;
			}
			else
			{
				versionFlags = (int)SourceSafeTypeLib.VSSFlags.VSSFLAG_RECURSNO;
			}
			// Ignore-Files adds VSSFLAG_HISTIGNOREFILES only for "yes", ignoring case.
			string strIgnoreFiles = messageIn.GetHeaderValue( "Ignore-Files" );
			if( strIgnoreFiles != null && String.Compare( "yes", strIgnoreFiles, true ) == 0 )
			{
				versionFlags |= (int)SourceSafeTypeLib.VSSFlags.VSSFLAG_HISTIGNOREFILES;
			}

			SourceSafeTypeLib.IVSSVersions versionList = null;
			versionList = itemVersion.get_Versions( versionFlags );
			if( versionList == null )
				throw new ServerException( ProtocolMessage.OPERATION_FAILED, String.Concat("No versions for ", strProject) );
			StringBuilder sbReturnVal = new StringBuilder();

			System.Collections.IEnumerator ienum;
			
			// reset before we start walking the versions...
			ienum = versionList.GetEnumerator();
			
			if(ienum == null)
				throw new ServerException(ProtocolMessage.OPERATION_FAILED, String.Concat("Unable to enumerate versions of ", strProject) );

			// The walk ends when Current yields null, or earlier through the bound and duplicate
			// checks.
			ienum.Reset();
			ienum.MoveNext();

			SourceSafeTypeLib.IVSSVersion version = (SourceSafeTypeLib.IVSSVersion)ienum.Current;
			
			int lastVersion = 0;
			int duplicates = 0;
			string lastSpec = null;
			
			try
			{
				while( version != null )
				{
					// The date is turned into text and parsed back, so the From and To comparisons
					// use exactly the value that is sent; the text is reused in the record.
					int versionNum      = version.VersionNumber;
					string tmpDate = ServerUtil.ConvertDate( version.Date );
					DateTime tmpDate2   = ServerUtil.DateTimeFromDateString( tmpDate, false );

					// The first version older than From-Date drains the enumerator and stops the
					// walk, so later entries are never examined; this treats the history as
					// ordered newest first.
					if (fromDate != DateTime.MinValue && tmpDate2 < fromDate)
					{
						FinishEnumerator( ienum );
						break;
					}
					// Versions newer than To-Date are skipped, but the walk continues.
					if (toDate != DateTime.MinValue && tmpDate2 > toDate)
					{
						ienum.MoveNext();
						version = (SourceSafeTypeLib.IVSSVersion)ienum.Current;
						continue;
					}

					string strSpec;
					try
					{
						// A version whose item cannot be read is logged and skipped.
						SourceSafeTypeLib.IVSSItem versionItem = version.VSSItem;
						strSpec = versionItem.Spec;
					}
					catch ( Exception ex )
					{
						Log.Message( TraceLevel.Error, "{0}: GetProjectHistory Exception: {1}", this._sessionID, ex.Message );
						ienum.MoveNext();
						version = (SourceSafeTypeLib.IVSSVersion)ienum.Current;
						continue;
					}

					// An entry with the same version number and spec (ignoring case) as the last
					// recorded one is skipped. The 11th such entry in a row stops the walk, and
					// any recorded entry resets the count.
					if (lastVersion == versionNum &&
						String.Compare(lastSpec, strSpec, true) == 0)
					{
						duplicates++;
						Log.Message(TraceLevel.Error,
							"{0}: Duplicate History Item: {1}",
							this._sessionID, strSpec);
						if (duplicates > 10)
						{
							FinishEnumerator(ienum);
							break;
						}
						ienum.MoveNext();
						version = (SourceSafeTypeLib.IVSSVersion)ienum.Current;
						continue;
					}

					lastSpec = strSpec;
					lastVersion = versionNum;
					duplicates = 0;

					// Specs under the project are made relative: with project "$/A", "$/A/b.txt"
					// becomes "b.txt" and "$/A" itself an empty line. The prefix test is
					// case-sensitive, and other specs stay as they are.
					if( strSpec.StartsWith( strProject ) )
					{
						// strip out the project name
						strSpec = strSpec.Substring( strProject.Length );
						if( strSpec.StartsWith( "/" ) )
							strSpec = strSpec.Substring( 1 );
					}

					sbReturnVal.Append( strSpec );
					sbReturnVal.Append( Environment.NewLine );

					sbReturnVal.Append( version.Username );
					sbReturnVal.Append( Environment.NewLine );

					sbReturnVal.Append( tmpDate );
					sbReturnVal.Append( Environment.NewLine );

					string strComment = version.Comment.Replace( "\r\n", "\r" );
					sbReturnVal.Append( strComment );
					sbReturnVal.Append( Environment.NewLine );

					sbReturnVal.Append( version.Label );
					sbReturnVal.Append( Environment.NewLine );
					if( messageIn.GetHeaderValue( "Send Label Comment" ) != null )
					{
						string strLabComment = version.LabelComment.Replace( "\r\n", "\r" );
						sbReturnVal.Append( strLabComment );
						sbReturnVal.Append( Environment.NewLine );
					}

					if( bSendAction )
					{
						sbReturnVal.Append( version.Action );
						sbReturnVal.Append( Environment.NewLine );
					}

					ienum.MoveNext();
					version = (SourceSafeTypeLib.IVSSVersion)ienum.Current;
				}
			}
			catch ( Exception ex )
			{
				// Unlike GetFileHistory, an error here only drains the enumerator; the records
				// collected so far still go out as a normal reply.
				Log.Message( TraceLevel.Error, "{0}: GetProjectHistory Exception: {1}", this._sessionID, ex.Message );
				if( ienum != null )
					FinishEnumerator( ienum );
			}
			ienum = null;
			versionList = null;
			
			// ship it out.
			string responseValue = sbReturnVal.ToString();
			messageOut.Number = ProtocolMessage.PROJECT_HISTORY;
			messageOut.AddHeader( new ProtocolHeader( "Project", strProject ) );
			bool useCompression = messageIn.GetHeaderValue( "Use-Compression" ) != null;
			byte[] body = ServerUtil.StringToByte( this._crypto, useCompression, responseValue, messageOut );
			messageOut.AddHeader( new ProtocolHeader( "Content-Length", body.Length.ToString() ) );
			messageOut.Send( this._socket );
			MessageBody.Send( this._socket, this._crypto, body );
			Log.MethodMessage( "{0}: Exit GetProjectHistory()", this._sessionID );
		}

		/// <summary>
		/// Applies Label, with the Log comment or an empty one, to a project or to a file and
		/// replies with a bare SUCCESS.
		/// </summary>
		private void AddLabel
		(
			ProtocolMessage messageIn,
			ProtocolMessage messageOut
		)
		{
			Log.MethodMessage( "{0}: Enter AddLabel()", this._sessionID );
			if( messageIn == null || messageOut == null )
				return;
			
			string strLabel = messageIn.GetHeaderValue( "Label" );
			if( strLabel == null )
				throw new ServerException(ProtocolMessage.MISSING_HEADER);

			string strComment = messageIn.GetHeaderValue( "Log" );
			if( strComment == null )
				strComment = "";

			string strProject = messageIn.GetHeaderValue( "Project" );
			if( strProject == null )
				throw new ServerException(ProtocolMessage.MISSING_HEADER);

			// Without File the label goes on the project; with File it goes on the file, or on one
			// of its versions when Version is given.
			string strFile = messageIn.GetHeaderValue( "File" );
			if( strFile == null )
			{
				Log.Message( TraceLevel.Verbose, "{0}: Preparing to apply label '{1}' to {2}", this._sessionID, strLabel, strProject );
				SourceSafeTypeLib.IVSSItem project = null;
				project = this._database.get_VSSItem( strProject, false );
				if( project == null )
					throw new ServerException(ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, strProject);
				project.Label( strLabel, strComment );
			}
			else
			{
				SourceSafeTypeLib.IVSSItem item = ServerUtil.LoadFileFromProject( this._database, strProject, strFile );
				if( item == null )
					throw new ServerException(ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, Path.Combine(strProject, strFile));
				Log.Message( TraceLevel.Verbose, "{0}: Preparing to apply label '{1}' to {2}", this._sessionID, strLabel, item.Spec );
	
				string strVersion = messageIn.GetHeaderValue( "Version" );
				if( strVersion != null )
				{
					item = ServerUtil.LoadVersion( item, strVersion );
					if( item == null )
						throw new ServerException( ProtocolMessage.INVALID_VERSION, strVersion );
				}

				item.Label( strLabel, strComment );		
			}
			Log.Message( TraceLevel.Info, "{0}: Successfully applied label '{1}'", this._sessionID, strLabel );
			messageOut.Number = ProtocolMessage.SUCCESS;
			messageOut.Send( this._socket );
			Log.MethodMessage( "{0}: Exit AddLabel()", this._sessionID );
		}
		
		/// <summary>
		/// Receives the client's copy of a file checked out to the session user, checks it in, and
		/// answers in one of three ways. CHECKIN_MERGE_FAILED carries the repository copy when the
		/// item still differs from the upload. CHECKIN_COMPLETE carries the changed file when
		/// check-in altered the staged file. A plain CHECKIN_COMPLETE covers the rest. Missing
		/// version info makes the reply a bare OPERATION_FAILED.
		/// </summary>
		private void Checkin
		(
			ProtocolMessage messageIn,
			ProtocolMessage messageOut
		)
		{
			Log.MethodMessage( "{0}: Enter Checkin()", this._sessionID );
			if( messageIn == null || messageOut == null )
				return;

			bool ignoreRemoteDates = messageIn.GetHeaderValue( "Ignore-Remote-Dates" ) != null;
			Log.Message( TraceLevel.Verbose, "{0}: Ignore remote dates = {1}", this._sessionID, ignoreRemoteDates.ToString() );

			bool checkDifferent = false;
			
			string contentLengthValue = messageIn.GetHeaderValue("Content-Length");
			if(contentLengthValue == null)
				throw new ServerException( ProtocolMessage.MISSING_HEADER );
			
			long contentLength = long.Parse(contentLengthValue);
			bool bIsTempFile = false;
			
			//  Check N-byte headers for Project and File.
			string strFile = messageIn.GetHeaderValue("File");
			if(strFile == null)
			{
				bIsTempFile = true;
				strFile = "TmpFile";
			}
			
			// Staging follows AddFile: "TmpFile" when File is missing, a .gz name for compressed
			// bodies, and the big-file choice by expanded size.
			string fileName = CombineInDir( _userTempDir, strFile );
			string tmpFileName = fileName;
			
			// see if we're doing compression.  If so, there should be an
			// Original-Size header which is used to make sure the file gets
			// read properly.
			bool useCompression = messageIn.GetHeaderValue("Use-Compression") != null;
			long originalSize = contentLength;
			if( useCompression )
			{
				string strOrigSize = messageIn.GetHeaderValue("Original-Size");
				if( strOrigSize == null )
				{
					Log.Message(TraceLevel.Verbose, "{0}: Original Size is null. Checkin will fail.", this._sessionID);
					throw new ServerException(ProtocolMessage.MISSING_HEADER);
				}

				originalSize = long.Parse(strOrigSize);
				tmpFileName += ".gz";
			}
	
			FileStream fStream = null;
			// A 30 MB file sent compressed to 5 MB is still received through ReceiveBig, because
			// the expanded size decides.
			if( originalSize > BIG_FILE_SIZE )
				fStream = MessageBody.ReceiveBig( tmpFileName, this._socket, contentLength, this._crypto );
			else
				fStream = MessageBody.Receive( tmpFileName, this._socket, contentLength, this._crypto );
			if(fStream == null)
				throw new ServerException(ProtocolMessage.OPERATION_FAILED);
			
			fStream.Flush();
			fStream.Close();
			
			// uncompress the file if we're using compression.
			if(useCompression)
			{
				if( originalSize > BIG_FILE_SIZE )
					fStream = ServerUtil.UncompressBigFile(fileName, tmpFileName, originalSize);
				else
					fStream = ServerUtil.UncompressFile(fileName, tmpFileName, originalSize);
			}

			if(fStream == null)
				throw new ServerException(ProtocolMessage.OPERATION_FAILED);

			// Checksum of the staged file before check-in; compared afterwards, it shows whether
			// check-in changed the local file.
			uint checksumLocal = SharedUtils.GetChecksum(fStream.Name);
			string strParentProject     = messageIn.GetHeaderValue("Project");
			
			if( strParentProject == null || bIsTempFile )
				throw new ServerException(ProtocolMessage.MISSING_HEADER);
			if( Server.RightsEnabled && ( this.GetProjectRights( strParentProject ) & (int)SourceSafeTypeLib.VSSRights.VSSRIGHTS_CHKUPD ) == 0 )
				throw new ServerException( ProtocolMessage.BAD_PERMISSIONS, strParentProject );
			
			int status = (int)SourceSafeTypeLib.VSSFileStatus.VSSFILE_NOTCHECKEDOUT;
			SourceSafeTypeLib.IVSSItem item = null;
			item = ServerUtil.LoadFileFromProject( this._database, strParentProject, strFile );
			if(item == null)
			{
				Log.Message( TraceLevel.Verbose, "{0}: Unable to load {1} from {2}", this._sessionID, strFile, strParentProject );
				throw new ServerException(ProtocolMessage.NO_SUCH_FILE_OR_PROJECT);
			}

			// Only a checkout held by the session user can be checked in; anything else is
			// NOT_LOCKED, raised after the upload has been read.
			status = item.IsCheckedOut;
			if( status != (int)SourceSafeTypeLib.VSSFileStatus.VSSFILE_CHECKEDOUT_ME )
				throw new ServerException(ProtocolMessage.NOT_LOCKED);
			
			// A missing Log uses the empty default. Otherwise each two-character sequence of
			// backslash and r becomes a carriage return, so a header value one\rtwo with a literal
			// backslash becomes "one", CR, "two".
			string strLog = messageIn.GetHeaderValue("Log");

			if(strLog == null)
				strLog = Client._DefaultCheckinComment;
			else
				strLog = strLog.Replace("\\r", "\r");
			
			// The check-in flags are USERRONO and REPMERGE, plus TIMEMOD with Mod Time (after the
			// staged file's write time is set from the header), KEEPYES or KEEPNO from
			// Keep-Checked-Out, and one EOL flag.
			int iCheckinFlags = (int)( SourceSafeTypeLib.VSSFlags.VSSFLAG_USERRONO | SourceSafeTypeLib.VSSFlags.VSSFLAG_REPMERGE );
			string strModTime = messageIn.GetHeaderValue("Mod Time");
			if (strModTime != null)
			{
				iCheckinFlags |= (int)SourceSafeTypeLib.VSSFlags.VSSFLAG_TIMEMOD;
				File.SetLastWriteTimeUtc(fileName, ServerUtil.DateTimeFromDateString(strModTime, true));
			}
			string strKeepCheckedOut = messageIn.GetHeaderValue( "Keep-Checked-Out" );
			if( strKeepCheckedOut != null )
			{
				if( String.Compare( strKeepCheckedOut, "yes", true ) == 0 )
					iCheckinFlags |= (int)SourceSafeTypeLib.VSSFlags.VSSFLAG_KEEPYES;
				else
					iCheckinFlags |= (int)SourceSafeTypeLib.VSSFlags.VSSFLAG_KEEPNO;
			}
			if( messageIn.GetHeaderValue( "Unix-EOL-Marker" ) != null )
				iCheckinFlags |= (int)SourceSafeTypeLib.VSSFlags.VSSFLAG_EOLLF;
			else if( messageIn.GetHeaderValue( "Mac-EOL-Marker" ) != null )
				iCheckinFlags |= (int)SourceSafeTypeLib.VSSFlags.VSSFLAG_EOLCR;
			item.Checkin(strLog, fileName, iCheckinFlags);
			// After check-in the staged file is compared with the repository item.
			checkDifferent = item.get_IsDifferent( fileName );
			// For text items a difference is tested again against a copy whose line ends
			// StripFileEOL has rewritten to Environment.NewLine; that second answer is kept and
			// the copy is deleted. If the copy cannot be made, the first answer stands.
			if( checkDifferent && !item.Binary )
			{
				string strTempFile = this.StripFileEOL( fileName );
				if( strTempFile != null )
				{
					checkDifferent = item.get_IsDifferent( strTempFile );
					File.Delete( strTempFile );
				}
			}

			// The item still differs from the upload, so the repository copy is sent back as
			// CHECKIN_MERGE_FAILED with the item's version number.
			if( checkDifferent )
			{
				// File was different than what is in the repository
				string strTmpFile = CombineInDir( _userTempDir, strFile );
				int iGetFlags = (int)( SourceSafeTypeLib.VSSFlags.VSSFLAG_REPREPLACE | SourceSafeTypeLib.VSSFlags.VSSFLAG_USERRONO );
				if( messageIn.GetHeaderValue( "Unix-EOL-Marker" ) != null )
					iGetFlags |= (int)SourceSafeTypeLib.VSSFlags.VSSFLAG_EOLLF;
				else if( messageIn.GetHeaderValue( "Mac-EOL-Marker" ) != null )
					iGetFlags |= (int)SourceSafeTypeLib.VSSFlags.VSSFLAG_EOLCR;
				// strTmpFile is built exactly like fileName, so this get overwrites the uploaded
				// file in the temp dir with the repository copy before it is reopened and sent.
				item.Get( ref strTmpFile, iGetFlags );
				
				// Open the file and send it back to the client
				messageOut.Number = ProtocolMessage.CHECKIN_MERGE_FAILED;

				// The stream was closed after receiving, so it is reopened by name before its
				// length is read and, with compression, before it is compressed. Original-Size
				// carries the uncompressed length and Content-Length the length sent.
				if( !fStream.CanRead )
				{
					fStream = File.OpenRead(fStream.Name);
				}

				long fileLength = fStream.Length;
				if( useCompression )
				{
					// Compress the file...
					messageOut.AddHeader( new ProtocolHeader( "Original-Size", fileLength.ToString() ) );
					if( fileLength > BIG_FILE_SIZE )
						fStream = ServerUtil.CompressBigFile( fStream );
					else
						fStream = ServerUtil.CompressFile( fStream );
				}
				fileLength = fStream.Length;
				messageOut.AddHeader( new ProtocolHeader( "Project", strParentProject ) );
				messageOut.AddHeader( new ProtocolHeader( "File", strFile ) );
				messageOut.AddHeader( new ProtocolHeader( "Version", item.VersionNumber.ToString() ) );
				messageOut.AddHeader( new ProtocolHeader( "Content-Length", fileLength.ToString() ) );
				messageOut.Send( this._socket );

				if( fileLength > BIG_FILE_SIZE )
					MessageBody.SendBig( this._socket, this._crypto, fStream );
				else
					MessageBody.Send( this._socket, this._crypto, fStream );

				fStream.Close();
				File.Delete(fStream.Name);
				fStream = null;
				return;
			}

			
			// A changed checksum means the staged file changed during check-in; the file is then
			// returned to the client with the reply.
			uint checksumNew = SharedUtils.GetChecksum(fStream.Name);
			if(checksumNew != checksumLocal)
			{
				// Check for any bad line ends in the file and correct them
				checkDifferent = true;
				int eolFlags = 0;
				if( messageIn.GetHeaderValue( "Unix-EOL-Marker" ) != null )
					eolFlags = (int)SourceSafeTypeLib.VSSFlags.VSSFLAG_EOLLF;
				else if( messageIn.GetHeaderValue( "Mac-EOL-Marker" ) != null )
					eolFlags = (int)SourceSafeTypeLib.VSSFlags.VSSFLAG_EOLCR;
				// Without an EOL header the changed file is sent as it is. With one, the staged
				// file is deleted and fetched again with REPREPLACE, USERRONO and that EOL flag.
				if( eolFlags != 0 )
				{
					eolFlags |= (int)( SourceSafeTypeLib.VSSFlags.VSSFLAG_REPREPLACE | SourceSafeTypeLib.VSSFlags.VSSFLAG_USERRONO );
					File.Delete(fileName);
					item.Get( ref fileName, eolFlags );
				}
			}


			// The reply reports the new version and the file's remaining checkout state, which
			// Keep-Checked-Out may have kept.
			messageOut.Number         = ProtocolMessage.CHECKIN_COMPLETE;
			messageOut.AddHeader( new ProtocolHeader( "Project", strParentProject ) );
			messageOut.AddHeader( new ProtocolHeader( "File", strFile ) );
			messageOut.AddHeader( new ProtocolHeader( "Version", item.VersionNumber.ToString() ) );
			AddCheckoutHeaders(messageIn, messageOut, item);

			// Missing version info removes every header, sets OPERATION_FAILED and cancels any
			// body.
			if (ignoreRemoteDates == false)
			{
				//Get new version date
				SourceSafeTypeLib.IVSSVersion version = ServerUtil.GetVersionInfo(item);
				if (version == null)
				{
					messageOut.RemoveAllHeaders();
					messageOut.Number = ProtocolMessage.OPERATION_FAILED;
					checkDifferent = false;
				}
				else
				{
					messageOut.AddHeader( new ProtocolHeader( "Date", ServerUtil.ConvertDate( version.Date ) ) );
				}
			}

			long responseFileSize     = 0;
			long responseContentLength = 0;
			// The body is sized like the merge-failed one: Original-Size is the uncompressed
			// length, and Content-Length the length of the possibly compressed stream.
			if(checkDifferent)
			{
				if( !fStream.CanRead )
				{
					fStream = File.OpenRead(fStream.Name);
				}

				responseFileSize = fStream.Length;
				if( useCompression )
				{
					// Compress the file...
					messageOut.AddHeader( new ProtocolHeader( "Original-Size", responseFileSize.ToString() ) );
					if( responseFileSize > BIG_FILE_SIZE )
						fStream = ServerUtil.CompressBigFile( fStream );
					else
						fStream = ServerUtil.CompressFile( fStream );
				}

				responseContentLength = fStream.Length;
				messageOut.AddHeader( new ProtocolHeader( "Content-Length", responseContentLength.ToString() ) );
			}
			Log.Message(TraceLevel.Info, "{0}: Successfully checked-in file '{1}'", this._sessionID, item.Spec);
			messageOut.Send( this._socket );
			
			// The uncompressed size, not the sent length, picks SendBig or Send.
			if(checkDifferent)
			{
				if( !fStream.CanRead )
				{
					fStream = File.OpenRead(fStream.Name);
				}
				if( responseFileSize > BIG_FILE_SIZE )
					MessageBody.SendBig( this._socket, this._crypto, fStream );
				else
					MessageBody.Send( this._socket, this._crypto, fStream );
			}
			
			// Whichever file the final stream is on is closed and deleted.
			fStream.Close();
			File.Delete(fStream.Name);
			Log.MethodMessage( "{0}: Exit Checkin()", this._sessionID );
		}

		/// <summary>
		/// Deletes a file when File is given, otherwise the project itself, either by flagging it
		/// Deleted or, with Permanent set to Yes, by Destroy; it replies SUCCESS.
		/// </summary>
		private void Delete
		(
			ProtocolMessage messageIn,
			ProtocolMessage messageOut
		)
		{
			Log.MethodMessage( "{0}: Enter Delete()", this._sessionID );
			if( messageIn == null || messageOut == null )
				return;

			// Only "Yes" in any case makes the delete permanent; other values are treated as a
			// normal delete.
			string strPermanent = messageIn.GetHeaderValue( "Permanent" );
			bool bPermanent = false;
			if( strPermanent != null && String.Compare( strPermanent, "Yes", true ) == 0 )
				bPermanent = true;

			string strParentProject = messageIn.GetHeaderValue("Project");
			if( strParentProject == null )
				throw new ServerException(ProtocolMessage.MISSING_HEADER);
			// With rights enabled, add/rename/remove rights are always needed, and destroy rights
			// too for a permanent delete.
			if( Server.RightsEnabled )
			{
				int accessRights = this.GetProjectRights( strParentProject );
				if( ( accessRights & (int)SourceSafeTypeLib.VSSRights.VSSRIGHTS_ADDRENREM ) == 0 )
					throw new ServerException( ProtocolMessage.BAD_PERMISSIONS, strParentProject );
				if( bPermanent && ( accessRights & (int)SourceSafeTypeLib.VSSRights.VSSRIGHTS_DESTROY ) == 0 )
					throw new ServerException( ProtocolMessage.BAD_PERMISSIONS, strParentProject );
			}

			string strFile = messageIn.GetHeaderValue( "File" );
			if( strFile == null )
			{
				SourceSafeTypeLib.IVSSItem  project    = null;
				project = this._database.get_VSSItem( strParentProject, false );
				if( project == null )
					throw new ServerException( ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, strParentProject );
				// Destroy removes the item for good; setting Deleted keeps it recoverable through
				// Recover and findable by Purge.
				if( bPermanent )
				{
					project.Destroy();
				}
				else
				{
					project.Deleted = true;
				}
				Log.Message(TraceLevel.Info, "{0}: Successfully deleted project '{1}'", this._sessionID, project.Spec);
			}
			else
			{
				SourceSafeTypeLib.IVSSItem item = null;
				item = this._database.get_VSSItem( strParentProject + "/" + strFile, false );
				if( item == null )
					throw new ServerException( ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, Path.Combine(strParentProject, strFile) );
				if( bPermanent )
				{
					item.Destroy();
				}
				else
				{
					item.Deleted = true;
				}
				Log.Message(TraceLevel.Info, "{0}: Successfully deleted file '{1}'", this._sessionID, item.Spec);
			}
			messageOut.Number = ProtocolMessage.SUCCESS;
			messageOut.Send( this._socket );
			Log.MethodMessage( "{0}: Exit Delete()", this._sessionID );
		}

		/// <summary>
		/// Destroys a file or project that is looked up with deleted items included; with rights
		/// enabled both add/rename/remove and destroy rights are required.
		/// </summary>
		private void Purge
		(
			ProtocolMessage messageIn,
			ProtocolMessage messageOut
		)
		{
			Log.MethodMessage( "{0}: Enter Purge()", this._sessionID );
			if( messageIn == null || messageOut == null )
				return;

			string strProject = messageIn.GetHeaderValue("Project");
			if( strProject == null )
				throw new ServerException(ProtocolMessage.MISSING_HEADER);
			if( Server.RightsEnabled )
			{
				int accessRights = this.GetProjectRights( strProject );
				if( ( accessRights & (int)SourceSafeTypeLib.VSSRights.VSSRIGHTS_ADDRENREM ) == 0 )
					throw new ServerException( ProtocolMessage.BAD_PERMISSIONS, strProject );
				if( ( accessRights & (int)SourceSafeTypeLib.VSSRights.VSSRIGHTS_DESTROY ) == 0 )
					throw new ServerException( ProtocolMessage.BAD_PERMISSIONS, strProject );
			}

			string strFile = messageIn.GetHeaderValue( "File" );
			string strPath = strProject;
			if( strFile != null )
				strPath = strPath + "/" + strFile;
			SourceSafeTypeLib.IVSSItem item = null;
			// Passing true lets the lookup find items already flagged deleted. The path is
			// Project, or Project plus "/" plus File when File is given.
			item = this._database.get_VSSItem( strPath, true  );
			if( item == null )
				throw new ServerException( ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, strPath );
			item.Destroy();

			messageOut.Number = ProtocolMessage.SUCCESS;
			messageOut.Send( this._socket );
			Log.MethodMessage( "{0}: Exit Purge()", this._sessionID );
		}

		/// <summary>
		/// Brings back a deleted file or project by clearing its Deleted flag; only
		/// add/rename/remove rights are checked.
		/// </summary>
		private void Recover
		(
			ProtocolMessage messageIn,
			ProtocolMessage messageOut
		)
		{
			Log.MethodMessage( "{0}: Enter Recover()", this._sessionID );
			if( messageIn == null || messageOut == null )
				return;

			string strProject = messageIn.GetHeaderValue("Project");
			if( strProject == null )
				throw new ServerException(ProtocolMessage.MISSING_HEADER);
			if( Server.RightsEnabled )
			{
				int accessRights = this.GetProjectRights( strProject );
				if( ( accessRights & (int)SourceSafeTypeLib.VSSRights.VSSRIGHTS_ADDRENREM ) == 0 )
					throw new ServerException( ProtocolMessage.BAD_PERMISSIONS, strProject );
			}

			string strFile = messageIn.GetHeaderValue( "File" );
			if( strFile == null )
			{
				SourceSafeTypeLib.IVSSItem project = null;
				// The lookup includes deleted items, so an item flagged by Delete can be found
				// here.
				project=this._database.get_VSSItem( strProject, true );
				if( project == null )
					throw new ServerException( ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, strProject );
				project.Deleted = false;
			}
			else
			{
				SourceSafeTypeLib.IVSSItem item = null;
				item = this._database.get_VSSItem( strProject + "/" + strFile, true );
				if( item == null )
					throw new ServerException( ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, Path.Combine(strProject, strFile) );
				item.Deleted = false;
			}
			messageOut.Number = ProtocolMessage.SUCCESS;
			messageOut.Send( this._socket );
			Log.MethodMessage( "{0}: Exit Recover()", this._sessionID );
		}

		/// <summary>
		/// Renames a project, or a file under it when File is given, to the Name header; rights are
		/// checked on the parent project.
		/// </summary>
		private void Rename
		(
			ProtocolMessage messageIn,
			ProtocolMessage messageOut
		)
		{
			Log.MethodMessage( "{0}: Enter Rename()", this._sessionID );
			if( messageIn == null || messageOut == null )
				return;

			string strName = messageIn.GetHeaderValue( "Name" );
			if( strName == null )
				throw new ServerException(ProtocolMessage.MISSING_HEADER);

			string strParentProject = messageIn.GetHeaderValue("Project");
			if( strParentProject == null )
				throw new ServerException(ProtocolMessage.MISSING_HEADER);
			if( Server.RightsEnabled && ( this.GetProjectRights( strParentProject ) & (int)SourceSafeTypeLib.VSSRights.VSSRIGHTS_ADDRENREM ) == 0 )
				throw new ServerException( ProtocolMessage.BAD_PERMISSIONS, strParentProject );

			string strFile = messageIn.GetHeaderValue( "File" );
			// Without File the project named by Project is renamed; with File, the file inside it.
			if( strFile == null )
			{
				SourceSafeTypeLib.IVSSItem item = null;
				item = this._database.get_VSSItem( strParentProject, false  );
				if( item == null )
					throw new ServerException( ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, strParentProject );
				item.Name = strName;
			}
			else
			{
				SourceSafeTypeLib.IVSSItem item = null;
				item = this._database.get_VSSItem( strParentProject + "/" + strFile, false );
				if( item == null )
					throw new ServerException( ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, Path.Combine(strParentProject, strFile) );
				item.Name = strName;
			}
			messageOut.Number = ProtocolMessage.SUCCESS;
			messageOut.Send( this._socket );
			Log.MethodMessage( "{0}: Exit Rename()", this._sessionID );
		}
/*
  Deploy: gets a project or a file of a mapped web project into the
          project's deployment directory.

Messages: 
   120 (Deploy)
Responses: 
   300 OK,  400 Error

Headers
 Project: the project to deploy
 File: (optional) a single file of the project to deploy
 Read-only: (present only for files which are readonly)
*/

		private void Deploy
		(
			ProtocolMessage messageIn,
			ProtocolMessage messageOut
		)
		{
			// Copies a project, or one of its files, from the database into the deploy directory
			// of every configured web project that contains it, then replies SUCCESS.
			Log.MethodMessage( "{0}: Enter Deploy()", this._sessionID );
			if( messageIn == null || messageOut == null )
				return;

			string strProject    = messageIn.GetHeaderValue("Project");
			if( strProject == null )
				throw new ServerException(ProtocolMessage.MISSING_HEADER);
			string strFile		 = messageIn.GetHeaderValue("File");
			// Destroy rights are required here whether or not project rights are enabled.
			if( ( this.GetProjectRights( strProject ) & (int)SourceSafeTypeLib.VSSRights.VSSRIGHTS_DESTROY ) == 0 )
				throw new ServerException( ProtocolMessage.BAD_PERMISSIONS, strProject );

			// The flag ends up true when the Read-only header is absent and is passed on as the
			// writable flag, so files are fetched writable unless the header is present.
			bool bReadonly       = false;
			string strReadonly   = messageIn.GetHeaderValue("Read-only");
			if( strReadonly == null )
				bReadonly = true;

			//  Check to see if this project is mapped as a web project
			WebProject currentMapping = null;
			// Every mapping whose path is a case-insensitive prefix of the project at a '/'
			// boundary triggers a deploy, so overlapping mappings each get a copy.
			for( int i = 0; i < Server.WebProjects.Count; i++ )
			{
				currentMapping = (WebProject)Server.WebProjects[i];
				String mappedProject = currentMapping.Project.ToLower();
				String compareTo     = strProject.ToLower();
				int mapLen = mappedProject.Length;
				int projectLen = compareTo.Length;
				if( compareTo.StartsWith( mappedProject ) )
				{
					if( mapLen == projectLen || compareTo[mapLen] == '/' )
					{
						// Doubled backslashes in DeployDir are collapsed, and the rest of the
						// project path is appended with '/' turned into the directory separator.
						// Mapping "$/Web" to "D:\site" with project "$/Web/img" gives
						// "D:\site\img".
						string strDirectory = currentMapping.DeployDir;
						int extraPathLen = strProject.Length - currentMapping.Project.Length;
						strDirectory = strDirectory.Replace( @"\\", @"\" );
						if( extraPathLen != 0 )
						{
							strDirectory += strProject.Substring( currentMapping.Project.Length );
							strDirectory  = strDirectory.Replace( '/', Path.DirectorySeparatorChar );
						}

						// Without File the whole project and its subprojects are deployed; with
						// File, only that file.
						if( strFile == null )
							DeployProject( messageIn, strProject, strDirectory, bReadonly );
						else
							DeployFile( messageIn, strProject, strFile, strDirectory, bReadonly );
					}
				}
			}
			// SUCCESS is sent even when no mapping matched and nothing was deployed.
			messageOut.Number = ProtocolMessage.SUCCESS;
			messageOut.Send( this._socket );
			Log.MethodMessage( "{0}: Exit Deploy()", this._sessionID );
		}

		/// <summary>
		/// Fetches one file into a deploy directory with REPREPLACE, either USERRONO or USERROYES,
		/// and the EOL and TIMEMOD flags taken from the request headers.
		/// </summary>
		private void DeployFile
		(
			ProtocolMessage messageIn,
			string strProject,
			string strFile,
			string strDir,
			bool bWriteable
		)
		{
			Log.MethodMessage( "{0}: Enter DeployFile()", this._sessionID );

			SourceSafeTypeLib.IVSSItem item = ServerUtil.LoadFileFromProject( this._database, strProject, strFile );
			if( item == null )
				throw new ServerException( ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, Path.Combine(strProject, strFile) );
			
			// CombineInDir refuses a file name that would resolve outside the deploy directory.
			string destFile		= CombineInDir( strDir, strFile );
			// The writable flag picks USERRONO, otherwise USERROYES.
			int iDeployFlags = (int)SourceSafeTypeLib.VSSFlags.VSSFLAG_REPREPLACE;
			if( bWriteable )
				iDeployFlags |= (int)SourceSafeTypeLib.VSSFlags.VSSFLAG_USERRONO;
			else
				iDeployFlags |= (int)SourceSafeTypeLib.VSSFlags.VSSFLAG_USERROYES;
			if( messageIn.GetHeaderValue( "Unix-EOL-Marker" ) != null )
				iDeployFlags |= (int)SourceSafeTypeLib.VSSFlags.VSSFLAG_EOLLF;
			else if( messageIn.GetHeaderValue( "Mac-EOL-Marker" ) != null )
				iDeployFlags |= (int)SourceSafeTypeLib.VSSFlags.VSSFLAG_EOLCR;
			if( messageIn.GetHeaderValue( "Mod Time" ) != null )
			    iDeployFlags |= (int)SourceSafeTypeLib.VSSFlags.VSSFLAG_TIMEMOD;
			item.Get( ref destFile, iDeployFlags );

			Log.MethodMessage( "{0}: Exit DeployFile()", this._sessionID );
		}

		/// <summary>
		/// Fetches a project into a deploy directory and repeats for each subproject in a
		/// subdirectory named after it. Projects without destroy rights are skipped silently,
		/// together with everything below them.
		/// </summary>
		private void DeployProject
		(
			ProtocolMessage messageIn,
			string strProject, 
			string strDir, 
			bool bWriteable
		)
		{
			Log.MethodMessage( "{0}: Enter DeployProject()", this._sessionID );

			SourceSafeTypeLib.IVSSItem project = null;
			// This check is repeated for every subproject, so rights are judged level by level.
			if( ( this.GetProjectRights( strProject ) & (int)SourceSafeTypeLib.VSSRights.VSSRIGHTS_DESTROY ) == 0 )
				return;
			project = this._database.get_VSSItem( strProject, false );
			if(project == null)
				throw new ServerException( ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, strProject );
			
			string destFile	= strDir;
			int iDeployFlags = (int)SourceSafeTypeLib.VSSFlags.VSSFLAG_REPREPLACE;
			if( bWriteable )
				iDeployFlags |= (int)SourceSafeTypeLib.VSSFlags.VSSFLAG_USERRONO;
			else
				iDeployFlags |= (int)SourceSafeTypeLib.VSSFlags.VSSFLAG_USERROYES;
			if( messageIn.GetHeaderValue( "Unix-EOL-Marker" ) != null )
				iDeployFlags |= (int)SourceSafeTypeLib.VSSFlags.VSSFLAG_EOLLF;
			else if( messageIn.GetHeaderValue( "Mac-EOL-Marker" ) != null )
				iDeployFlags |= (int)SourceSafeTypeLib.VSSFlags.VSSFLAG_EOLCR;
			if( messageIn.GetHeaderValue( "Mod Time" ) != null )
			    iDeployFlags |= (int)SourceSafeTypeLib.VSSFlags.VSSFLAG_TIMEMOD;
			// Errors from the get are only logged, so the subprojects are still processed and
			// Deploy still replies SUCCESS.
			try
			{
				project.Get(ref destFile, iDeployFlags);
			}
			catch ( Exception e ) 
			{
				if( e is System.Runtime.InteropServices.COMException )
				{
					Log.Message( TraceLevel.Error, "{0}: COM Exception processing client message: {1}", this._sessionID, e.Message );
				}
				else
				{
					Log.Message( TraceLevel.Error, "{0}: Exception: {1}", this._sessionID, e.Message );
				}
			}
			
			SourceSafeTypeLib.IVSSItems items = null;
			items = project.get_Items( false );
			// Each subproject goes to strDir plus the separator plus its name, for example
			// "D:\site" and "img" giving "D:\site\img".
			for( int i = 1; i <= items.Count; i++ )
			{
				SourceSafeTypeLib.IVSSItem item = items[i];
				if( item.Type == (int)SourceSafeTypeLib.VSSItemType.VSSITEM_PROJECT )
				{
					String newDir  = strDir + Path.DirectorySeparatorChar;
					newDir		  += item.Name;
					
					this.DeployProject( messageIn, 
						                item.Spec, 
						                newDir, 
						                bWriteable );
				}
			}
			Log.MethodMessage( "{0}: Exit DeployProject()", this._sessionID );
		}

		/// <summary>
		/// Replies PROPERTIES. For a project it sends counts in headers, deleted names in the body,
		/// and a Version and Date taken from its history. For a file it sends version, date, type,
		/// size, checkouts and share locations.
		/// </summary>
		private void GetProperties
		(
			ProtocolMessage messageIn,
			ProtocolMessage messageOut
		)
		{
			Log.MethodMessage( "{0}: Enter GetProperties()", this._sessionID );
			if( messageIn == null || messageOut == null )
				return;

			string strProject = messageIn.GetHeaderValue( "Project" );

			if( strProject == null )
				throw new ServerException(ProtocolMessage.MISSING_HEADER);
			if( Server.RightsEnabled && ( this.GetProjectRights( strProject ) & (int)SourceSafeTypeLib.VSSRights.VSSRIGHTS_READ ) == 0 )
				throw new ServerException( ProtocolMessage.BAD_PERMISSIONS, strProject );
			string strFile    = messageIn.GetHeaderValue( "File" );

			messageOut.Number = ProtocolMessage.PROPERTIES;
			// Project properties are used when File is absent.
			if( strFile == null )
			{
				//  getting project properties
				// list of deleted files
				// latest update date
				// number of regular files
				// number of deleted files
				// number of projects
				// number of deleted projects

				SourceSafeTypeLib.IVSSItem project = null;
				project = this._database.get_VSSItem( strProject, false );
				if( project == null )
					throw new ServerException( ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, strProject );
				SourceSafeTypeLib.IVSSItems items = null;
				// get_Items(true) includes deleted items, so they can be counted.
				items = project.get_Items( true );

				int iNumFiles      = 0;
				int iNumDelFiles   = 0;
				int iNumProj       = 0;
				int iNumDelProj    = 0;
				SourceSafeTypeLib.IVSSItem item	  = null;
				StringBuilder sbFileHistory = new StringBuilder();
				
				// Phase One - walk the project and tally some stuff
				for( int i = 1; i <= items.Count; i++ )
				{
					// Deleted items are listed in the body, projects prefixed with '$'. Live items
					// are only counted.
					item = items[i];
					if( item.Deleted )
					{
						if( item.Type == (int)SourceSafeTypeLib.VSSItemType.VSSITEM_FILE )
							iNumDelFiles++;
						else
							iNumDelProj++;
						string strItem = item.Name;
						if( item.Type == (int)SourceSafeTypeLib.VSSItemType.VSSITEM_PROJECT )
							sbFileHistory.Append( '$' );
						sbFileHistory.Append( strItem );
						sbFileHistory.Append(Environment.NewLine);
					}
					else
					{
						if( item.Type == (int)SourceSafeTypeLib.VSSItemType.VSSITEM_FILE )
							iNumFiles++;
						else
							iNumProj++;
					}
				}

				// yank the file list
				messageOut.AddHeader( new ProtocolHeader( "Num-Files", iNumFiles.ToString() ) );
				messageOut.AddHeader( new ProtocolHeader( "Num-Deleted-Files", iNumDelFiles.ToString() ) );
				messageOut.AddHeader( new ProtocolHeader( "Num-Projects", iNumProj.ToString() ) );
				messageOut.AddHeader( new ProtocolHeader( "Num-Deleted-Projects", iNumDelProj.ToString() ) );
				
				//  Phase Two - do the same as what History does... pull the version.
				SourceSafeTypeLib.IVSSVersions versionList = null;
				// The project's own non-recursive history supplies Version and Date.
				versionList = project.get_Versions( (int)SourceSafeTypeLib.VSSFlags.VSSFLAG_RECURSNO );
				if( versionList == null )
					throw new ServerException( ProtocolMessage.OPERATION_FAILED, String.Concat("Unable to get versions of ", strProject) );
				System.Collections.IEnumerator ienum = versionList.GetEnumerator();
				if(ienum == null)
					throw new ServerException( ProtocolMessage.OPERATION_FAILED, String.Concat("Unable to enumerate version of ", strProject) );
				ienum.Reset();
				ienum.MoveNext();
				SourceSafeTypeLib.IVSSVersion version = (SourceSafeTypeLib.IVSSVersion)ienum.Current;
				int duplicates			   = 0;
				DateTime newDateTime = DateTime.MinValue;
				try
				{
					while( version != null )
					{
						String testname    = null;
						SourceSafeTypeLib.IVSSItem versionItem = version.VSSItem;
						bool bIsFile   = true;
						if( versionItem.Type == (int)SourceSafeTypeLib.VSSItemType.VSSITEM_PROJECT )
							bIsFile    = false;
						testname	   = versionItem.Spec;
						// File entries whose action does not start with "Checked" are counted, and
						// the date of the first one is kept.
						if( bIsFile )
						{
							string strAction = version.Action;
							if( !strAction.StartsWith( "Checked" ) )
							{
                                if (duplicates == 0)
                                    newDateTime = version.Date;
                                duplicates++;
							}
						}
						else
						{
							// At the first entry for the project itself, Version is its number
							// plus that count. With two counted file entries and then a project
							// entry at version 5, Version is 7 and Date is the first counted
							// entry's date; without counted entries, the project entry's own date
							// is used.
							if( String.Compare( strProject, testname, true ) == 0 )
							{
								// Found it!
								int iTmp	 = version.VersionNumber;
								iTmp		+= duplicates; 
								messageOut.AddHeader( new ProtocolHeader("Version", iTmp.ToString()) );
                                if (newDateTime == DateTime.MinValue)
                                    newDateTime = version.Date;
								messageOut.AddHeader( new ProtocolHeader("Date", ServerUtil.ConvertDate(newDateTime) ) );
								FinishEnumerator( ienum );
								break;
							}
						}
						ienum.MoveNext();
						version = (SourceSafeTypeLib.IVSSVersion)ienum.Current;
					} // end while
				}
				catch ( Exception e )
				{
					Log.Message( TraceLevel.Verbose, "{0}: GetProperties Exception: {1}", this._sessionID, e.Message );
					if( ienum != null )
						FinishEnumerator( ienum );
				}
				version = null; 
				ienum = null;
				versionList = null;

				// walk the items using VSS
				if( iNumDelFiles == 0 && iNumDelProj == 0 )
				{
					// Without deleted items only the headers go out and no body is sent.
					messageOut.Send( this._socket );
				}
				else
				{
					string strOutBuff = sbFileHistory.ToString();
					bool useCompression = messageIn.GetHeaderValue( "Use-Compression" ) != null;
					byte[] body = ServerUtil.StringToByte( this._crypto, useCompression, strOutBuff, messageOut );
					messageOut.AddHeader( new ProtocolHeader( "Content-Length", body.Length.ToString() ) );
					messageOut.Send( this._socket );
					MessageBody.Send( this._socket, this._crypto, body );
				}
			}
			else
			{
				// get the specified file's properties
				// revision number
				// date
				// size
				// sharing
				// checkout status
				SourceSafeTypeLib.IVSSItem item = null;
				// File properties are used when File is given; the item is looked up as
				// "Project/File".
				item = this._database.get_VSSItem( strProject + "/" + strFile, false );
				if( item == null )
					throw new ServerException( ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, Path.Combine(strProject, strFile) );
                // A project at that path is refused with OPERATION_FAILED.
                if (item.Type == (int)SourceSafeTypeLib.VSSItemType.VSSITEM_PROJECT)
                {
                    throw new ServerException(ProtocolMessage.OPERATION_FAILED, "Item is not a file.");
                }
				// Any failure here, including a null version, is only logged, and the Version and
				// Date headers are left out.
				try
				{
					SourceSafeTypeLib.IVSSVersion version = ServerUtil.GetVersionInfo(item);
					messageOut.AddHeader( new ProtocolHeader( "Version", version.VersionNumber.ToString() ) );
					messageOut.AddHeader( new ProtocolHeader( "Date", ServerUtil.ConvertDate( version.Date ) ) );
				}
				catch( Exception e )
				{
					Log.Message( TraceLevel.Error, "{0}: GetProperties Exception: {1}", this._sessionID, e.Message );
				}
				// Type reports "Binary" or "Text" from the item's Binary flag.
				if( item.Binary )
					messageOut.AddHeader( new ProtocolHeader( "Type", "Binary" ) );
				else
					messageOut.AddHeader( new ProtocolHeader( "Type", "Text" ) );
				// get the file to find out its size
				string strTemp	 = CombineInDir( _userTempDir, strFile );
				// Size is measured on a copy fetched into the temp dir with no EOL flags, which is
				// then deleted.
				int iGetFlags = (int)( SourceSafeTypeLib.VSSFlags.VSSFLAG_REPREPLACE | SourceSafeTypeLib.VSSFlags.VSSFLAG_USERRONO );
				item.Get( ref strTemp, iGetFlags );
				if( File.Exists( strTemp ) )
				{
					FileInfo fi = new FileInfo( strTemp );
					messageOut.AddHeader( new ProtocolHeader( "Size", fi.Length.ToString() ) );
					File.Delete( strTemp );
				}

				// also pickup the checkin status
				StringBuilder sbFileStatus = new StringBuilder();
				int isCheckedOut = item.IsCheckedOut;
				int numProjects = 0;
				// For each checkout the body gets five lines (user, version, date, project,
				// comment with CR LF folded to CR), and one empty line follows the whole block.
				if( isCheckedOut != (int)SourceSafeTypeLib.VSSFileStatus.VSSFILE_NOTCHECKEDOUT )
				{
					SourceSafeTypeLib.IVSSCheckouts projs = item.Checkouts;
					numProjects = projs.Count;
					for( int i = 1; i <= numProjects; i++ )
					{
						SourceSafeTypeLib.IVSSCheckout proj = projs[i];
						sbFileStatus.Append( proj.Username );
						sbFileStatus.Append( Environment.NewLine );
						sbFileStatus.Append( proj.VersionNumber );
						sbFileStatus.Append( Environment.NewLine );
						sbFileStatus.Append( ServerUtil.ConvertDate( proj.Date ) );
						sbFileStatus.Append( Environment.NewLine );
						sbFileStatus.Append( proj.Project );
						sbFileStatus.Append( Environment.NewLine );
						string strTmp = proj.Comment.Replace( "\r\n", "\r" );
						sbFileStatus.Append( strTmp );
						sbFileStatus.Append( Environment.NewLine );
					}
					sbFileStatus.Append( Environment.NewLine );
				}

				// also grab the shares
				int numShares = 0;
				// Share locations are listed one per line as the parent project of each link,
				// marked " (Deleted)" when that link is deleted.
				StringBuilder sbShares = new StringBuilder();
				
				//  VSS6 stuff...
				SourceSafeTypeLib.IVSSItems links = item.Links;
				numShares = links.Count;
				if( links != null )
				{
					for( int i = 1; i <= numShares; i++)
					{
						SourceSafeTypeLib.IVSSItem link = links[i];
						// Path.GetDirectoryName turns '/' into '\' on Windows, so the separators
						// are turned back: "$/A/b.txt" yields "$\A" and then "$/A".
						String tmpParentName = Path.GetDirectoryName( link.Spec );
						tmpParentName = tmpParentName.Replace( @"\", "/" );
						sbShares.Append( tmpParentName );
						if( link.Deleted )
							sbShares.Append( " (Deleted)" );
						sbShares.Append( Environment.NewLine );
					}
				}

				// check for file status and share
				if( numProjects == 0 && numShares == 0 )
				{
					// With no checkouts and no shares only the count headers are sent, without a
					// body.
					messageOut.AddHeader( new ProtocolHeader( "Num-Checkouts", numProjects.ToString() ) );
					messageOut.AddHeader( new ProtocolHeader( "Num-Links", numShares.ToString() ) );
					messageOut.Send( this._socket );
				}
				else
				{
					// The body holds the checkout block first, then the share lines; Num-Checkouts
					// and Num-Links tell the client how to split it.
					StringBuilder sbFullrun = new StringBuilder();
					if( numProjects > 0 )
						sbFullrun.Append( sbFileStatus.ToString() );
					if( numShares > 0 )
						sbFullrun.Append( sbShares.ToString() );

					string strOutBuff = sbFullrun.ToString();
					bool useCompression = messageIn.GetHeaderValue( "Use-Compression" ) != null;
					byte[] body = ServerUtil.StringToByte( this._crypto, useCompression, strOutBuff, messageOut );
					messageOut.AddHeader( new ProtocolHeader( "Num-Checkouts", numProjects.ToString() ) );
					messageOut.AddHeader( new ProtocolHeader( "Num-Links", numShares.ToString() ) );
					messageOut.AddHeader( new ProtocolHeader( "Content-Length", body.Length.ToString() ) );
					messageOut.Send( this._socket );
					MessageBody.Send( this._socket, this._crypto, body );
				}
			}
			Log.MethodMessage( "{0}: Exit GetProperties()", this._sessionID );
		}

		/// <summary>
		/// Pins a file to a version by sharing that version into the file's own parent project. The
		/// reply, SUCCESS with an optional Date or an error number, is always sent here, because
		/// the catch does not rethrow.
		/// </summary>
		private void PinFile
		(
			ProtocolMessage messageIn,
			ProtocolMessage messageOut
		)
		{
			Log.MethodMessage( "{0}: Enter PinFile()", this._sessionID );
			if( messageIn == null || messageOut == null )
				return;

			try
			{
				//	Pinning is done with the share operation.  We'll 
				//	share the version we want of the file into
				//	the file's own project...
				string strFile = messageIn.GetHeaderValue( "File" );
				string strProj = messageIn.GetHeaderValue( "Project" );
				string strVers = messageIn.GetHeaderValue( "Version" );
				bool bIgnoreRemoteDates = messageIn.GetHeaderValue( "Ignore-Remote-Dates" ) != null;
				// File, Project and Version are all required.
				if( strProj == null || strFile == null || strVers == null )
					throw new ServerException( ProtocolMessage.MISSING_HEADER );
				SourceSafeTypeLib.IVSSItem itemToPin = null;
				itemToPin = ServerUtil.LoadFileFromProject( this._database, strProj, strFile );
				
				SourceSafeTypeLib.VSSItem itemToShare = null;
				
				// get_Version receives the Version header text, and that version is shared into
				// the parent with DELYES and the empty default share comment.
				itemToShare = itemToPin.get_Version( strVers );
				SourceSafeTypeLib.VSSItem itemTarget = null;
				itemTarget = itemToPin.Parent;
				itemTarget.Share(itemToShare, Client._DefaultShareComment, (int)SourceSafeTypeLib.VSSFlags.VSSFLAG_DELYES );
				itemToShare = null;
				itemTarget  = null;
				
				// With remote dates in use, the Date header comes from the item's current version
				// info.
				if (bIgnoreRemoteDates == false)
				{
					SourceSafeTypeLib.IVSSVersion version = ServerUtil.GetVersionInfo(itemToPin);
					messageOut.AddHeader( new ProtocolHeader( "Date", ServerUtil.ConvertDate( version.Date ) ) );
				}
				messageOut.Number = ProtocolMessage.SUCCESS;
			}
			catch ( Exception e ) 
			{
				// A ServerException sends its id; any other failure, a null lookup included, sends
				// OPERATION_FAILED.
				Log.Message( TraceLevel.Error, "{0}: Exception in PinFile(): {1}", this._sessionID, e.Message );
				if( e is ServerException )
				{
					messageOut.Number = ((ServerException)e).Id;
				}
				else
				{
					messageOut.Number = ProtocolMessage.OPERATION_FAILED;
				}
			}
			messageOut.Send( this._socket );
			Log.MethodMessage( "{0}: Exit PinFile()", this._sessionID );
		}

		/// <summary>
		/// Unpins a file by sharing version 0 of it into its own parent, with the same DELYES flag
		/// and the same reply handling as PinFile.
		/// </summary>
		private void UnpinFile
		(
			ProtocolMessage messageIn,
			ProtocolMessage messageOut
		)
		{
			Log.MethodMessage( "{0}: Enter UnpinFile()", this._sessionID );

			if( messageIn == null || messageOut == null )
				return;

			try
			{
				//	This will be just like PinFile, but the "version" we'll 
				//	share is "version 0" of the file...
				string strFile = messageIn.GetHeaderValue( "File" );
				string strProj = messageIn.GetHeaderValue( "Project" );
				bool bIgnoreRemoteDates = messageIn.GetHeaderValue( "Ignore-Remote-Dates" ) != null;
				if( strProj == null || strFile == null )
					throw new ServerException( ProtocolMessage.MISSING_HEADER );
				SourceSafeTypeLib.IVSSItem itemToPin = null;
				itemToPin = ServerUtil.LoadFileFromProject( this._database, strProj, strFile );
				// The Version header reports the item's version number read before the unpin.
				string strCheckVers = itemToPin.VersionNumber.ToString();
				messageOut.AddHeader(new ProtocolHeader("Version", strCheckVers));

				SourceSafeTypeLib.VSSItem itemToShare = null;
				
				// Version 0 is what this method shares to undo a pin.
				itemToShare = itemToPin.get_Version( 0 );
                SourceSafeTypeLib.VSSItem itemTarget = null;
                itemTarget = itemToPin.Parent;
                itemTarget.Share(itemToShare, Client._DefaultShareComment, (int)SourceSafeTypeLib.VSSFlags.VSSFLAG_DELYES);
				itemToShare = null;
				itemTarget = null;
				
				if (bIgnoreRemoteDates == false)
				{
					SourceSafeTypeLib.IVSSVersion version = ServerUtil.GetVersionInfo(itemToPin);
					messageOut.AddHeader( new ProtocolHeader( "Date", ServerUtil.ConvertDate( version.Date ) ) );
				}
				messageOut.Number = ProtocolMessage.SUCCESS;
			}
			catch ( Exception e ) 
			{
				Log.Message( TraceLevel.Error, "{0}: Exception in UnpinFile(): {1}", this._sessionID, e.Message );
				if( e is ServerException )
				{
					messageOut.Number = ((ServerException)e).Id;
				}
				else
				{
					messageOut.Number = ProtocolMessage.OPERATION_FAILED;
				}
			}
			messageOut.Send( this._socket );
			Log.MethodMessage( "{0}: Exit UnpinFile()", this._sessionID );
		}

		/// <summary>
		/// Makes sure the session holds a logged-in bug-tracking web service proxy. An existing
		/// proxy is reused while CheckLoggedIn reports true; otherwise it is created once, the
		/// public key is fetched, the password is encrypted with it and Login is called. On
		/// failure, error receives the reply number and false is returned.
		/// </summary>
		private bool ConnectToMantis( string username, string password, ref int error )
		{
			// Reconnecting is needed when there is no proxy, or when CheckLoggedIn returns false
			// or throws.
			bool bNeedConnect = false;
			
			// check server state
			if( this._mantisService == null )
			{
				bNeedConnect = true;
			}
			else
			{
				try
				{
					if( !this._mantisService.CheckLoggedIn() )
					{
						bNeedConnect = true;
					}
				}
				catch
				{
					bNeedConnect = true;
				}
			}
			
			// no need to reconnect
			if( !bNeedConnect )
			{
				return true;
			}

			// can't connect, no url specified in config file
			if( Server.BugTrackingURL == null || Server.BugTrackingURL.Length == 0 )
			{
				// Without a configured URL the request fails with INVALID_BUG_TRACKING_URL.
				error = ProtocolMessage.INVALID_BUG_TRACKING_URL;
				return false;
			}

			// connect: setup web service
			if( this._mantisService == null )
			{
                // The proxy gets a cookie container and a URL made of the configured base, a '/'
                // and the service file name; it is reused until an exception discards it.
                this._mantisService = new DragnetWebService();
				this._mantisService.CookieContainer = new System.Net.CookieContainer();
				this._mantisService.Url = Server.BugTrackingURL + "/" + _mantisServiceFile;

				// use identity or network creds
				try
				{
					this._mantisService.Credentials = System.Net.CredentialCache.DefaultCredentials;
				}
				catch( Exception )
				{
				}
                
				// time out is required, we could also set it on a per-request basis if we 
				// didn't set a default here
				if( this._mantisService != null )
				{
					// The timeout is 120 × 60 × 1000 = 7,200,000 ms, two hours per call.
					this._mantisService.Timeout = 120 * 60 * 1000;
				}
			}

			// get mantis public keys
			byte[] E = null;
			byte[] Modulus = null;

			try
			{
				// A failed call or a null E or Modulus discards the proxy and reports
				// EXCEPTION_IN_BUG_TRACKING, so the next request rebuilds it.
				this._mantisService.GetPublicKey( ref E, ref Modulus );
			}
			catch( Exception )
			{
				this._mantisService = null;
				error = ProtocolMessage.EXCEPTION_IN_BUG_TRACKING;
                return false;
			}

			if( E == null || Modulus == null )
			{
				this._mantisService = null;
				error = ProtocolMessage.EXCEPTION_IN_BUG_TRACKING;
				return false;
			}

			// encrypt our username and password
			string credUsername = null;
			string credPassword = null;

			// Credentials are chosen in order: those sent with the request, then those of the last
			// successful bug-tracking login, then the database login of this session.
			if( username != null )
			{
				credUsername = username;
				credPassword = password;
			}
			else if( this._mantisUsername != null )
			{
				credUsername = this._mantisUsername;
				credPassword = this._mantisPassword;
			}
			else
			{
				credUsername = this._username;
				credPassword = this._password;
			}

			string encryptedPsw = null;
			string key = null;

			// The chosen password is encrypted with the fetched key values; the encrypted text and
			// key are returned through the ref arguments.
			MantisCrypt.EncryptPassword( credPassword, E, Modulus, ref encryptedPsw, ref key );

			// try to authenticate with mantis
			string authToken;
			int result;

			try
			{
				authToken = String.Empty;
				// A result of 0 means success; the token returned is attached to later calls.
				result = this._mantisService.Login( credUsername, encryptedPsw, key, out authToken );

				if( result == 0 )
				{
					// The token goes into the proxy's auth header object, and the credentials are
					// remembered for later requests that send none.
					this._mantisService.DragnetAuthValue = new DragnetAuth();
					this._mantisService.DragnetAuthValue.Token = authToken;

					this._mantisUsername = credUsername;
					this._mantisPassword = credPassword;
				}
				else
				{
					// A rejected login keeps the proxy and reports INVALID_BUG_TRACKING_LOGIN.
					error = ProtocolMessage.INVALID_BUG_TRACKING_LOGIN;
					return false;
				}
			}
			catch( Exception )
			{
				// An exception during login discards the proxy, so the next attempt starts from
				// scratch.
				this._mantisService = null;
				error = ProtocolMessage.EXCEPTION_IN_BUG_TRACKING;
				return false;
			}

			// everything went ok, we're all set
			return true;
		}

		/// <summary>
		/// Connects to bug tracking using the optional Bug-Tracking headers, lists the user's open
		/// items, and returns them as a BUGS body of 15 lines per item. A failed connection is
		/// answered with the error number instead.
		/// </summary>
		private void GetBugs
		(
			ProtocolMessage messageIn,
			ProtocolMessage messageOut
		)
		{
			Log.MethodMessage( "{0}: Enter GetBugs()", this._sessionID );
			if( messageIn == null || messageOut == null )
			{
				return;
			}

			string mantisUsername = messageIn.GetHeaderValue( "Bug-Tracking-Username" );
			string mantisPassword = messageIn.GetHeaderValue( "Bug-Tracking-Password" );

			int error = 0;
			// On failure only the error number is sent, with no body.
			if( !this.ConnectToMantis( mantisUsername, mantisPassword, ref error ) )
			{
				messageOut.Number = error;
				messageOut.Send( this._socket );
				Log.MethodMessage( "{0}: Exit GetBugs()", this._sessionID );
				return;
			}

			// get issues from mantis
			MantisItemExpanded[] issues;

			// Items come back through the out parameter; each one becomes a fixed block of lines.
			this._mantisService.ListMyOpenItems( 0, true, out issues );
			
			StringBuilder sb = new StringBuilder();

			// The 15 lines per item, in order: ID, Description, Details, Category, Type, Version,
			// Project, Priority, Milestone, Platform, Assignee, Reporter, Created date,
			// LastModified date and TimeEstimate.
			foreach( MantisItemExpanded issue in issues )
			{
				sb.Append( issue.ID );
				sb.Append( Environment.NewLine );
				sb.Append( issue.Description );
				sb.Append( Environment.NewLine );
				sb.Append( issue.Details );
				sb.Append( Environment.NewLine );
				sb.Append( issue.Category );
				sb.Append( Environment.NewLine );
				sb.Append( issue.Type );
				sb.Append( Environment.NewLine );
				sb.Append( issue.Version );
				sb.Append( Environment.NewLine );
				sb.Append( issue.Project );
				sb.Append( Environment.NewLine );
				sb.Append( issue.Priority );
				sb.Append( Environment.NewLine );
				sb.Append( issue.Milestone );
				sb.Append( Environment.NewLine );
				sb.Append( issue.Platform );
				sb.Append( Environment.NewLine );
				sb.Append( issue.Assignee );
				sb.Append( Environment.NewLine );
				sb.Append( issue.Reporter );
				sb.Append( Environment.NewLine );
				sb.Append( ServerUtil.ConvertDate( issue.Created ) );
				sb.Append( Environment.NewLine );
				sb.Append( ServerUtil.ConvertDate( issue.LastModified ) );
				sb.Append( Environment.NewLine );
				sb.Append( issue.TimeEstimate );
				sb.Append( Environment.NewLine );
			}

			// send response
			string issueString = sb.ToString();
			messageOut.Number = ProtocolMessage.BUGS;

			bool useCompression = messageIn.GetHeaderValue( "Use-Compression" ) != null;
			byte[] body = ServerUtil.StringToByte( this._crypto, useCompression, issueString, messageOut );
			messageOut.AddHeader( new ProtocolHeader( "Content-Length", body.Length.ToString() ) );

			messageOut.Send( this._socket );
			MessageBody.Send( this._socket, this._crypto, body );

			Log.MethodMessage( "{0}: Exit GetBugs()", this._sessionID );
		}

		/// <summary>
		/// Reads a body of path and version line pairs, builds a check-in comment from them and the
		/// Log header, parses Bug-IDs, and asks the bug-tracking service to update those items,
		/// resolving them when Resolve-Bugs is present. The body is read before connecting, so a
		/// failed connection still leaves the socket at the next message.
		/// </summary>
		private void UpdateBugs
		(
			ProtocolMessage messageIn,
			ProtocolMessage messageOut
		)
		{
			Log.MethodMessage( "{0}: Enter UpdateBugs()", this._sessionID );
			if( messageIn == null || messageOut == null )
			{
				return;
			}

			// get content length (aka number of bytes)
			byte[] body = null;
			long contentLength = 0;
			string contentLengthStr = null;

			contentLengthStr = messageIn.GetHeaderValue( "Content-Length" );
			if( contentLengthStr == null )
			{
				throw new ServerException( ProtocolMessage.MISSING_HEADER );
			}
			// Content-Length is the number of body bytes to parse.
			contentLength = long.Parse( contentLengthStr );
			
			// get num files (just for sanity)
			long numFiles = 0;
			string numFilesStr = null;

			numFilesStr = messageIn.GetHeaderValue( "Num-Files" );
			if( numFilesStr == null )
			{
				throw new ServerException( ProtocolMessage.MISSING_HEADER );
			}
			// Num-Files sizes the item array and must be at least the number of pairs in the body;
			// an extra pair indexes past the array, and the exception becomes an error reply in
			// GetMessage.
			numFiles = long.Parse( numFilesStr );

			// get body of message (data)
			body = MessageBody.Receive( this._socket, contentLength, this._crypto );

			// parse out the files and version numbers
			MantisItemComment comment = new MantisItemComment();
			// The comment carries a change set whose items are filled below.
			comment.VaultChangeSet = new VaultChangeSet();
			comment.VaultChangeSet.VaultChangeSetItems = new VaultChangeSetItem[ numFiles ];

			int numberOfBytes = 0;
			int writeIndex = 0;
			// Each byte is read as one character. Every line must end in CR LF: a CR closes the
			// field and the index jumps 2 bytes, past the CR and the LF after it.
			while( numberOfBytes < contentLength )
			{
				comment.VaultChangeSet.VaultChangeSetItems[ writeIndex ] = new VaultChangeSetItem();

				// get file
				StringBuilder sbFile = new StringBuilder();
				while( numberOfBytes < contentLength )
				{
					char currentChar = (char) body[numberOfBytes];
					if( currentChar != '\r' )
					{
						sbFile.Append( currentChar );
					}
					else
					{
						// The text before the CR becomes the item's full path.
						comment.VaultChangeSet.VaultChangeSetItems[ writeIndex ].FullPath = sbFile.ToString();

						// skip \r\n terminator on line
						numberOfBytes += 2;
						break;
					}
					
					numberOfBytes++;
				}

				// get version number
				StringBuilder sbVersion = new StringBuilder();
				while( numberOfBytes < contentLength )
				{
					char currentChar = (char) body[numberOfBytes];
					if( currentChar != '\r' )
					{
						sbVersion.Append( currentChar );
					}
					else
					{
						// The second line of a pair is parsed as a long version number. For
						// example "$/a.txt\r\n3\r\n" gives one item with path "$/a.txt" and
						// version 3.
						long tmpVer = long.Parse( sbVersion.ToString() );
						comment.VaultChangeSet.VaultChangeSetItems[ writeIndex ].Version = tmpVer;

						// skip \r\n terminator on line
						numberOfBytes += 2;
						break;
					}
					
					numberOfBytes++;
				}

				// One array slot is used per pair.
				writeIndex++;
			}

			// create mantis comment
			string log = messageIn.GetHeaderValue( "Log" );
			if( log != null )
			{
				comment.Content = log;
			}
			else
			{
				comment.Content = "";
			}
			// The comment subject is a fixed string; the content is Log or empty.
			comment.Subject = "SourceOffSite Check In Comment";

			bool resolve = messageIn.GetHeaderValue( "Resolve-Bugs" ) != null;

			// create array of bug IDs
			string bugIDs = messageIn.GetHeaderValue( "Bug-IDs" );
			// Bug-IDs are split on ',' or ';', trimmed and parsed, so "12, 15;20" becomes 12, 15
			// and 20.
			string[] strBugIDs = bugIDs.Split( new char[] { ',', ';' } );
			int[] intBugIDs = new int[ strBugIDs.Length ];

			for( int i = 0; i < strBugIDs.Length; i++ )
			{
				intBugIDs[i] = Int32.Parse( strBugIDs[i].Trim() );
			}

			// login info
			string mantisUsername = messageIn.GetHeaderValue( "Bug-Tracking-Username" );
			string mantisPassword = messageIn.GetHeaderValue( "Bug-Tracking-Password" );

			// have a shot at bugs
			int error = 0;
			// The connection is tried only after the body is parsed; a failure sends its error
			// number instead of SUCCESS.
			if( !this.ConnectToMantis( mantisUsername, mantisPassword, ref error ) )
			{
				messageOut.Number = error;
			}
			else
			{
				this._mantisService.UpdateItemsFromSCC( intBugIDs, comment, resolve );
				messageOut.Number = ProtocolMessage.SUCCESS;
			}

			messageOut.Send( this._socket );
			Log.MethodMessage( "{0}: Exit UpdateBugs()", this._sessionID );
		}

		/// <summary>
		/// Moves a file between projects: it shares the file into MoveTo-Project, branches the
		/// source copy and flags that copy deleted. It is refused with ALREADY_LOCKED when another
		/// user has the file checked out, and with ALREADY_EXISTS when the target is its current
		/// project. Every error becomes the reply number here.
		/// </summary>
		private void MoveFile
		(
			ProtocolMessage messageIn,
			ProtocolMessage messageOut
		)
		{
			Log.MethodMessage( "{0}: Enter MoveFile()", this._sessionID );

			if( messageIn == null || messageOut == null )
				return;

			try
			{
				string strFileName = messageIn.GetHeaderValue( "File" );
				string strSrcProjectName = messageIn.GetHeaderValue( "Project" );
				string strDestProjectName = messageIn.GetHeaderValue( "MoveTo-Project" );

				// File, Project and MoveTo-Project are all required.
				if( strSrcProjectName == null || strFileName == null || strDestProjectName == null )
					throw new ServerException( ProtocolMessage.MISSING_HEADER );

				string strOldPath = strSrcProjectName + "/" + strFileName;

				// A null lookup here, or of the target below, surfaces as an exception and is
				// answered with OPERATION_FAILED.
				SourceSafeTypeLib.IVSSItem itemToMove = ServerUtil.LoadFileFromProject( this._database, strSrcProjectName, strFileName );
				
				// check if file is checked out
				int coStatus = itemToMove.IsCheckedOut;
				// For any checked-out status, every checkout must belong to the database's current
				// user; the name comparison is case-sensitive.
				if( coStatus > (int)SourceSafeTypeLib.VSSFileStatus.VSSFILE_NOTCHECKEDOUT )
				{
					SourceSafeTypeLib.IVSSCheckouts checkouts = itemToMove.Checkouts;
					bool onlyUser = true;
					string currentUser = this._database.Username;
					foreach( SourceSafeTypeLib.IVSSCheckout checkout in checkouts )
					{
						if( checkout.Username != currentUser )
						{
							onlyUser = false;
							break;
						}
					}
					if( !onlyUser )
						throw new ServerException( ProtocolMessage.ALREADY_LOCKED );
				}

				SourceSafeTypeLib.IVSSItem target = null;
				target = this._database.get_VSSItem( strDestProjectName, false );

				// moving into the same project is not allowed.
				string strFrom = itemToMove.Parent.Spec;
				// Both paths are lowercased before comparing, so a move into the current project
				// is refused regardless of case.
				if( String.Compare( strFrom.ToLower(), strDestProjectName.ToLower() ) == 0 )
					throw new ServerException( ProtocolMessage.ALREADY_EXISTS );

				// The target receives a shared copy, with a comment naming the old path and the
				// destination.
				target.Share((SourceSafeTypeLib.VSSItem)itemToMove, "Moved file " + strOldPath + " to " + strDestProjectName, 0);
				itemToMove = ServerUtil.LoadFileFromProject( this._database, strSrcProjectName, strFileName );
				// The parent's LocalSpec is cleared during Branch and put back afterwards.
				string lp = itemToMove.Parent.LocalSpec;
				itemToMove.Parent.LocalSpec = "";
				itemToMove.Branch("Branched as part of a Move File operation", (int)SourceSafeTypeLib.VSSFlags.VSSFLAG_GETNO);
				itemToMove.Parent.LocalSpec = lp;
				// Branching the source copy separates it from the shared copy in the target, and
				// flagging it deleted removes it from the source project.
				itemToMove.Deleted = true;

				messageOut.Number = ProtocolMessage.SUCCESS;
			}
			catch (Exception e)
			{
				// COM errors and unexpected exceptions become OPERATION_FAILED; a ServerException
				// sends its own id.
				if( e is System.Runtime.InteropServices.COMException )
				{
					Log.Message( TraceLevel.Error, "{0}: COM component exception in MoveFile(): {1}", this._sessionID, e.Message );
					messageOut.Number = ProtocolMessage.OPERATION_FAILED;
				}
				else if( e is ServerException )
				{
					Log.Message( TraceLevel.Error, "{0}: Exception in MoveFile(): {1}", this._sessionID, e.Message );
					messageOut.Number = ((ServerException)e).Id;
				}
				else
				{
					Log.Message( TraceLevel.Error, "{0}: Exception in MoveFile(): {1}", this._sessionID, e.Message );
					messageOut.Number = ProtocolMessage.OPERATION_FAILED;
				}
			}

			messageOut.Send( this._socket );

			Log.MethodMessage( "{0}: Exit MoveFile()", this._sessionID );
		}

		/// <summary>
		/// Moves a project under MoveTo-Project with the library's Move call, refusing a move into
		/// its current parent with ALREADY_EXISTS. Every error is answered here.
		/// </summary>
		private void MoveProject
		(
			ProtocolMessage messageIn,
			ProtocolMessage messageOut
		)
		{
			Log.MethodMessage( "{0}: Enter MoveProject()", this._sessionID );
			if( messageIn == null || messageOut == null )
				return;

			try
			{
				string strSrcProjectName = messageIn.GetHeaderValue( "Project" );
				string strDestProjectName = messageIn.GetHeaderValue( "MoveTo-Project" );

				if( strSrcProjectName == null || strDestProjectName == null )
				{
					throw new ServerException( ProtocolMessage.MISSING_HEADER );
				}

				// A null lookup surfaces as an exception in the parent access below and is
				// answered with OPERATION_FAILED.
				SourceSafeTypeLib.VSSItem toBeMoved = null;
                SourceSafeTypeLib.VSSItem target = null;

                toBeMoved = this._database.get_VSSItem(strSrcProjectName, false);
				target = this._database.get_VSSItem( strDestProjectName, false );

				// moving into the same parent project is not allowed.
				string strFrom = toBeMoved.Parent.Spec;
				// Comparing the current parent's spec with the destination, both lowercased,
				// catches a move to the same place.
				if( String.Compare( strFrom.ToLower(), strDestProjectName.ToLower() ) == 0 )
					throw new ServerException( ProtocolMessage.ALREADY_EXISTS );

				toBeMoved.Move( target );

				messageOut.Number = ProtocolMessage.SUCCESS;
			}
			catch (Exception e)
			{
				// A ServerException sends its id; COM and other exceptions are logged separately
				// and both send OPERATION_FAILED.
				if (e is ServerException)
				{
					Log.Message(TraceLevel.Error, "{0}: ServerException in MoveProject(): {1}", this._sessionID, e.Message);
					messageOut.Number = ((ServerException) e).Id;
				}
				else
				{
					if( e is System.Runtime.InteropServices.COMException )
					{
						Log.Message(TraceLevel.Error, "{0}: COM component exception in MoveProject(): {1}", this._sessionID, e.Message);
					}
					else
					{
						Log.Message(TraceLevel.Error, "{0}: Exception in MoveProject(): {1}", this._sessionID, e.Message);
					}
					messageOut.Number = ProtocolMessage.OPERATION_FAILED;
				}
			}

			messageOut.Send( this._socket );

			Log.MethodMessage( "{0}: Exit MoveProject()", this._sessionID );
		}

		/// <summary>
		/// Returns the session user's rights bitmask for a project, which callers test against
		/// VSSRIGHTS flags.
		/// </summary>
		private int GetProjectRights( string strProject )
		{
			Log.MethodMessage( "{0}: Enter GetProjectRights()", this._sessionID );
			// The result starts as VSSRIGHTS_ALL and is returned as such when every attempt fails.
			int iRights = (int)SourceSafeTypeLib.VSSRights.VSSRIGHTS_ALL;
			//  for some reason, this intermittantly errors out.
			//  When it retries, it ALWAYS works on the second
			//  time (100%) so we'll use this...
			lock( _syncGetProjRights )
			{
				int i = 0;
				bool bSuccess = false;
				// Up to five attempts run under a static lock shared by all sessions, so only one
				// rights query runs at a time. Two failures followed by a success take three
				// attempts.
				while( !bSuccess && i < 5 )
				{
					// The user object is fetched again on every attempt.
					SourceSafeTypeLib.IVSSUser user = this._database.get_User( this._username );
					try
					{
						iRights = user.get_ProjectRights( strProject );
						bSuccess = true;
					}
					catch( Exception e )
					{
						Log.Message(TraceLevel.Error, "{0}: Exception during GetProjectRights: {1}", this._sessionID, e.Message);
					}
					i++;
					user = null;
				}
				if( !bSuccess && i == 5 )
				{
					Log.Message( TraceLevel.Error, "{0}: Unable to obtain project rights in {1}", this._sessionID, strProject );
					iRights = (int)SourceSafeTypeLib.VSSRights.VSSRIGHTS_ALL;
				}
			}

			Log.MethodMessage( "{0}: Exit GetProjectRights()", this._sessionID );
			return iRights;
		}

		/// <summary>
		/// Sends one file as its own FILE message with a new Message-ID and the request's
		/// Response-To, then, for project checkouts, locks it with a second message. SendFiles and
		/// SendLabelFiles call it once per file.
		/// </summary>
		private void SendFile
		(
			ProtocolMessage messageIn,
		    SourceSafeTypeLib.IVSSItem file,
			string strParentProject,
			string strResponseTo,
			bool bCompress,
			bool bLockFile,
			bool bUnixEOL,
			bool bMacEOL,
			bool bIsDeleted
		)
		{
			Log.MethodMessage( "{0}: Enter SendFile(1)", this._sessionID );

			// Compression is set on the message from the caller's flag, since no GetMessage reply
			// object exists for these extra messages.
			ProtocolMessage messageOut = new ProtocolMessage( this._crypto );
			messageOut.Compress = bCompress;
			messageOut.AddHeader( new ProtocolHeader( "Message-ID", ServerUtil.FormatInt(this._messageId++, 8, '0') ) );
			if( strResponseTo != null )
				messageOut.AddHeader( new ProtocolHeader( "Response-To", strResponseTo ) );

			//  send the file over
			//
			this.SendFile( messageIn, messageOut, file, strParentProject, bCompress, bUnixEOL, bMacEOL, bIsDeleted );

			//  Apply a lock on the file if it gets sent back
			//
			if( bLockFile )
			{
				//  Apply a lock to the file.
				messageOut = new ProtocolMessage(this._crypto);
				// The lock reply gets a new message object and id, so none of the FILE message's
				// headers carry over.
				messageOut.AddHeader(new ProtocolHeader("Message-ID", ServerUtil.FormatInt(this._messageId++, 8, '0')));
				if (strResponseTo != null)
					messageOut.AddHeader(new ProtocolHeader("Response-To", strResponseTo));
			
				string strFilename = file.Name;
				bool bIgnoreRemoteDates = messageIn.GetHeaderValue( "Ignore-Remote-Dates" ) != null;
				// LockFile sends its own FILE_LOCKED or error reply right after the FILE message,
				// so CHECKOUT_PROJECT produces two messages per file. The checkout comment is
				// empty.
				this.LockFile(messageOut, strParentProject, strFilename, bUnixEOL, bMacEOL, bIgnoreRemoteDates, "");
			}
			Log.MethodMessage( "{0}: Exit SendFile(1)", this._sessionID );
		}

		/// <summary>
		/// Fetches a file into the user temp dir and fills a FILE reply with Project, File,
		/// Version, Date, Mod Time, size and checkout headers. It sends the header message and then
		/// the body, compressing it when asked. It returns without sending when messageOut, file or
		/// the parent name is null.
		/// </summary>
		private void SendFile
		(
			ProtocolMessage messageIn,
			ProtocolMessage messageOut,
		    SourceSafeTypeLib.IVSSItem file,
			string strParentProject,
			bool bCompress,
			bool bUnixEOL,
			bool bMacEOL,
			bool bIsDeleted
		)
		{
			Log.MethodMessage( "{0}: Enter SendFile(2)", this._sessionID );

			// These null cases return quietly, sending no reply.
			if( messageOut == null || file == null || strParentProject == null )
				return;
			
			bool ignoreRemoteDates = messageIn.GetHeaderValue( "Ignore-Remote-Dates" ) != null;
			string strFile = file.Name;

			//  compose the temp file name
			//
			_tmpFile = Path.Combine( _userTempDir, strFile );

			// Flags are REPREPLACE and USERRONO, one EOL flag with Unix taking precedence, and
			// TIMEMOD when Mod Time is present.
			int iGetFlags = (int)( SourceSafeTypeLib.VSSFlags.VSSFLAG_REPREPLACE | SourceSafeTypeLib.VSSFlags.VSSFLAG_USERRONO );
			if( bUnixEOL )
				iGetFlags |= (int)SourceSafeTypeLib.VSSFlags.VSSFLAG_EOLLF;
			else if( bMacEOL )
				iGetFlags |= (int)SourceSafeTypeLib.VSSFlags.VSSFLAG_EOLCR;
			string strModTime = messageIn.GetHeaderValue("Mod Time");
			if (strModTime != null)
			    iGetFlags |= (int)SourceSafeTypeLib.VSSFlags.VSSFLAG_TIMEMOD;
			try
			{
				// _tmpFile is passed by ref, and the existence check, the Mod Time read and the
				// cleanup all use whatever value it holds after the call. A failed get becomes
				// OPERATION_FAILED, and GetMessage deletes any leftover file.
				file.Get( ref _tmpFile, iGetFlags );
			}
			catch ( Exception e ) 
			{
				Log.Message( TraceLevel.Error, "{0}: Exception getting file. {1}", this._sessionID, e.Message );
				throw new ServerException(ProtocolMessage.OPERATION_FAILED);
			}

			// A get that wrote nothing is reported as OPERATION_FAILED naming the path.
			if( !File.Exists(_tmpFile) )
				throw new ServerException(ProtocolMessage.OPERATION_FAILED, _tmpFile);

			//  open the filestream to send...
			//
			FileStream storageReader = File.Open( _tmpFile, FileMode.Open, FileAccess.Read );

			//  get remote file date
			//
			DateTime dtModified = DateTime.Now;
			// With remote dates in use, live items take their date from GetVersionInfo, falling
			// back to now with an error logged when it is null; deleted items skip the lookup.
			// Exceptions become OPERATION_FAILED, or are rethrown as they are when already a
			// ServerException.
			if (ignoreRemoteDates == false)
			{
				Log.Message(TraceLevel.Verbose, "{0}: Getting version information: {1}", this._sessionID, file.Spec);
				SourceSafeTypeLib.IVSSVersion version = null;

				//  Get the file version
				try
				{
					if( !bIsDeleted )
					{
						version = ServerUtil.GetVersionInfo(file);
						if (version != null)
						{
							dtModified = version.Date;
						}
						else
						{
							dtModified = DateTime.Now;
						}
					}

					if( version == null && !bIsDeleted )
					{
						Log.Message(TraceLevel.Error, "{0}: Unable to get remote date from file version for {1}", this._sessionID, file.Spec);
					}
				}
				catch ( Exception e ) 
				{
					Log.Message(TraceLevel.Error, "{0}: Exception trying to retrieve version date: {1}", this._sessionID, e.Message);
					if( e is ServerException )
						throw;
					throw new ServerException(ProtocolMessage.OPERATION_FAILED);
				}
			}

			//  Send the file back over the socket
			//
			messageOut.Number         = ProtocolMessage.FILE;
			// The parent name sent is the caller's, which for project walks is the subproject's
			// spec.
			messageOut.AddHeader( new ProtocolHeader( "Project", strParentProject ) );
			messageOut.AddHeader( new ProtocolHeader( "File", strFile ) );
			// Direct replies already carry Client-Cookie from GetMessage; messages built in
			// SendFile(1) do not, so the cookie is copied here only when missing and never twice.
			string strCookie = messageIn.GetHeaderValue( "Client-Cookie" );
			if( strCookie != null && messageOut.GetHeaderValue( "Client-Cookie" ) == null )
			{
				messageOut.AddHeader( new ProtocolHeader( "Client-Cookie", strCookie ) );
			}
			// Deleted items get no Version, Date or Mod Time headers.
			if( !bIsDeleted )
			{
				int iVersionNumber = file.VersionNumber;
				// With Mod Time the file was fetched with TIMEMOD, and the staged file's last
				// write time, in local time, is reported back.
				if (strModTime != null)
				{
					String strDate = ServerUtil.ConvertDate(File.GetLastWriteTime(_tmpFile));
					messageOut.AddHeader( new ProtocolHeader( "Mod Time", strDate ) );
				}
				messageOut.AddHeader( new ProtocolHeader( "Version", iVersionNumber.ToString() ) );
				if (ignoreRemoteDates == false)
					messageOut.AddHeader( new ProtocolHeader( "Date", ServerUtil.ConvertDate( dtModified ) ) );
			}
			// fileSize is the uncompressed size. It goes out as Original-Size and also picks
			// SendBig over Send, even when the compressed stream is smaller.
			long fileSize = storageReader.Length;
			if( bCompress )
			{
				messageOut.AddHeader(new ProtocolHeader("Original-Size", fileSize.ToString()));
				if( fileSize > BIG_FILE_SIZE )
					storageReader = ServerUtil.CompressBigFile( storageReader );
				else
					storageReader = ServerUtil.CompressFile( storageReader );
			}

			// Content-Length is the length of the stream actually sent, compressed or not.
			long responseContentLength = storageReader.Length;
			messageOut.AddHeader( new ProtocolHeader( "Content-Length", responseContentLength.ToString() ) );
			
            // Checkout headers describe the sent item, judged against the request's Project
            // header.
            AddCheckoutHeaders(messageIn, messageOut, file);
			
			messageOut.Send( this._socket );
			// The header message goes first, then the body on the same socket with the session
			// crypto object.
			if( fileSize > BIG_FILE_SIZE )
				MessageBody.SendBig( this._socket, this._crypto, storageReader );
			else
				MessageBody.Send( this._socket, this._crypto, storageReader );

			// Whichever file the final stream is on is deleted, and _tmpFile is cleared to show
			// the send finished.
			storageReader.Close();
			File.Delete(storageReader.Name);
			_tmpFile = null;
			Log.MethodMessage( "{0}: Exit SendFile(2)", this._sessionID );
		}

		/// <summary>
		/// Adds Locked-By, plus Locked-Project when Send-Checkout-Project is present, to a reply
		/// about a checked-out file; nothing is added when the file is not checked out.
		/// </summary>
		private void AddCheckoutHeaders( ProtocolMessage messageIn, ProtocolMessage messageOut, SourceSafeTypeLib.IVSSItem file )
		{
			int status = file.IsCheckedOut;
			if( status == (int)SourceSafeTypeLib.VSSFileStatus.VSSFILE_NOTCHECKEDOUT )
			{
				//  file isn't checked out, so move on.
				return;
			}

			bool bSendProject = false;
			string strSendCheckoutProject = messageIn.GetHeaderValue( "Send-Checkout-Project" );
			if(strSendCheckoutProject != null)
				bSendProject = true;

			// The requested project decides which of the user's own checkouts is reported.
			string strRequestedFrom = messageIn.GetHeaderValue("Project");

			// For the user's own checkouts the one in the requested project wins, otherwise the
			// last one seen: checkouts in $/A and $/B give $/B for a request from $/B and also for
			// one from $/C.
			if( status == (int)SourceSafeTypeLib.VSSFileStatus.VSSFILE_CHECKEDOUT_ME )
			{
				//  user checked out file
				messageOut.AddHeader( new ProtocolHeader("Locked-By", _username ) );
				if( bSendProject )
				{
					SourceSafeTypeLib.IVSSCheckouts projects = file.Checkouts;
					String lockedProject = null;
					int numChecked = projects.Count;
					for( int i = 1; i <= numChecked; i++ )
					{
						SourceSafeTypeLib.IVSSCheckout co = projects[i];
						if( String.Compare( _username, co.Username, true ) == 0 )
						{
							lockedProject = co.Project;
							if( String.Compare( lockedProject, strRequestedFrom, true ) == 0 )
								break;
						}
					}
					if( lockedProject != null )
						messageOut.AddHeader( new ProtocolHeader( "Locked-Project", lockedProject ) );
				}
			}
			else
			{
				//  user didn't check out file
				SourceSafeTypeLib.IVSSCheckouts projects = file.Checkouts;
				// When another user holds the file, only the first checkout's user and project are
				// reported.
				SourceSafeTypeLib.IVSSCheckout one = projects[1];
				String user_rooter = one.Username;
				String project_rooter = one.Project;
				
				messageOut.AddHeader( new ProtocolHeader("Locked-By", user_rooter ) );
				if( bSendProject )
					messageOut.AddHeader( new ProtocolHeader( "Locked-Project", project_rooter ) );
			}
		}

		/// <summary>
		/// Sends a header-only FILE_INFO reply holding Project, File, Version, an optional
		/// Send-Checksum with the checksum value, the checkout headers and a Date.
		/// </summary>
		private void SendFileInfo
		(
			ProtocolMessage messageIn,
			ProtocolMessage messageOut,
			SourceSafeTypeLib.IVSSItem file,
			string strParentProject,
			string strChecksum
		)
		{
			Log.MethodMessage( "{0}: Enter SendFileInfo()", this._sessionID );

			if( messageOut == null || file == null || strParentProject == null )
				return;
			
			bool ignoreRemoteDates = messageIn.GetHeaderValue( "Ignore-Remote-Dates" ) != null;
			string strFile = file.Name;
			messageOut.Number = ProtocolMessage.FILE_INFO;
			messageOut.AddHeader( new ProtocolHeader( "Project", strParentProject ) );
			messageOut.AddHeader( new ProtocolHeader( "File", strFile ) );
			messageOut.AddHeader( new ProtocolHeader( "Version", file.VersionNumber.ToString() ) );
			// An empty checksum string leaves the header out.
			if( strChecksum.Length > 0 )
				messageOut.AddHeader( new ProtocolHeader( "Send-Checksum", strChecksum ) );
			
			this.AddCheckoutHeaders(messageIn, messageOut, file);
			
			// Missing version info removes every header and sends a bare OPERATION_FAILED.
			if (ignoreRemoteDates == false)
			{
				SourceSafeTypeLib.IVSSVersion version = ServerUtil.GetVersionInfo(file);
				Log.Message(TraceLevel.Verbose, "{0}: Version information obtained: {1}", this._sessionID, strFile);
				if (version == null)
				{
					messageOut.RemoveAllHeaders();
					messageOut.Number = ProtocolMessage.OPERATION_FAILED;
				}
				else
				{
					messageOut.AddHeader(new ProtocolHeader("Date", ServerUtil.ConvertDate(version.Date)));
				}
			}

			messageOut.Send( this._socket );
			Log.MethodMessage( "{0}: Exit SendFileInfo()", this._sessionID );
		}
		
		/// <summary>
		/// Sets the session user's password from the Password header and replies SUCCESS. With no
		/// header, or no user object, nothing changes but SUCCESS is still sent. Exceptions become
		/// OPERATION_FAILED carrying the exception message.
		/// </summary>
		private void ChangePassword
		(
			ProtocolMessage messageIn,
			ProtocolMessage messageOut
		)
		{
			Log.MethodMessage( "{0}: Enter ChangePassword()", this._sessionID );
			SourceSafeTypeLib.IVSSUser user = this._database.get_User( this._username );
			string strNewPassword = messageIn.GetHeaderValue( "Password" );
			try
			{
				// Both the user object and the new password must be non-null for the change to
				// happen.
				if( user != null && strNewPassword != null )
				{
					user.Password = strNewPassword;
				}

				Log.Message( TraceLevel.Info, "{0}: Changed password for user {1}", this._sessionID, this._username );
				messageOut.Number = ProtocolMessage.SUCCESS;
				messageOut.Send( this._socket );
				user = null;
			}
			catch( Exception e )
			{
				throw new ServerException( ProtocolMessage.OPERATION_FAILED, e.Message );
			}
			Log.MethodMessage( "{0}: Exit ChangePassword()", this._sessionID );
		}

		/// <summary>
		/// Creates a subproject named by the last segment of Project under the part before it,
		/// replying SUCCESS, or ALREADY_EXISTS when NewSubproject returns null.
		/// </summary>
		private void CreateProject
		(
			ProtocolMessage messageIn,
			ProtocolMessage messageOut
		)
		{
			Log.MethodMessage( "{0}: Enter CreateProject()", this._sessionID );
			if( messageIn == null || messageOut == null )
				return;

			string strProject = messageIn.GetHeaderValue( "Project" );
			if( strProject == null )
				throw new ServerException(ProtocolMessage.MISSING_HEADER);
			
			// A path without '/' fails with NO_SUCH_FILE_OR_PROJECT.
			int iTmp = strProject.LastIndexOf('/');
			if(iTmp == -1)
			{
				throw new ServerException(ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, strProject);
			}

			SourceSafeTypeLib.IVSSItem parentToBe = null;
			
			// The parent is the text before the last '/', and a bare "$" becomes "$/": "$/New"
			// creates "New" under "$/", while "$/A/B" creates "B" under "$/A".
			string strParent = strProject.Substring(0, iTmp);
			if ( strParent.CompareTo("$") == 0 )
				strParent = "$/";
			parentToBe = this._database.get_VSSItem(strParent, false);
			if(parentToBe == null)
				throw new ServerException(ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, strProject);
			
			string strComment = messageIn.GetHeaderValue( "Log" );
			if(strComment == null)
				strComment = "";

			SourceSafeTypeLib.IVSSItem checkForProj = null;
			// The Log header, or an empty string, becomes the creation comment.
			checkForProj = parentToBe.NewSubproject(strProject.Substring(iTmp+1), strComment);
			if(checkForProj == null)
				messageOut.Number = ProtocolMessage.ALREADY_EXISTS;
			else
				messageOut.Number = ProtocolMessage.SUCCESS;
			messageOut.Send( this._socket );
			Log.MethodMessage( "{0}: Exit CreateProject()", this._sessionID );
		}

		private static string CombineInDir( string strDir, string strName )
		{
			string strPath = Path.Combine( strDir, strName );
			string strFullDir = Path.GetFullPath( strDir ).TrimEnd( Path.DirectorySeparatorChar ) + Path.DirectorySeparatorChar;
			if( !Path.GetFullPath( strPath ).StartsWith( strFullDir, StringComparison.OrdinalIgnoreCase ) )
				throw new ServerException( ProtocolMessage.OPERATION_FAILED );
			return strPath;
		}

		/// <summary>
		/// Writes a copy of a file with every line end rewritten to Environment.NewLine and returns
		/// its path (the input path plus ".cmp"), or null on failure after deleting any partial
		/// copy. Checkin uses it to re-test text files for differences.
		/// </summary>
		private string StripFileEOL( string strFilePath )
		{
			string strFilePathTemp = null;
			
			FileStream fsInputFile = null;
			BufferedStream bsInputFile = null;
			FileStream fsOutputFile = null;
			BufferedStream bsOutputFile = null;
			try
			{
				//  Open the source file and create a buffered stream for reading and writing...

				fsInputFile = File.OpenRead( strFilePath );
				bsInputFile = new BufferedStream(fsInputFile);

				// The copy sits next to the input file, so the caller must delete it.
				strFilePathTemp	  = strFilePath + ".cmp";

				fsOutputFile = File.Create( strFilePathTemp );
				bsOutputFile = new BufferedStream( fsOutputFile );

				// prev holds the previous byte so that a CR LF pair produces one line end, not
				// two.
				int ch = bsInputFile.ReadByte();
				int prev = -1;

				while( ch != -1 )
				{
					// A CR always becomes a line end, and an LF only when it does not follow a CR;
					// an LF after a CR is dropped, and other bytes are copied. "a\nb\r\nc\rd"
					// becomes a, b, c and d separated by single line ends, and "\r\r\n" gives two
					// line ends.
					if( ch == '\r' || ( ch == '\n' && prev != '\r' ) )
					{
						byte[] unixMarker = ServerUtil.StringToBlocks( Environment.NewLine );
						bsOutputFile.Write( unixMarker, 0, unixMarker.Length );
					}
					else if( ch != '\n' )
					{
						bsOutputFile.Write( new byte[]{(byte)ch}, 0, 1 );
					}
					prev = ch;
					ch = bsInputFile.ReadByte();
				}
				bsOutputFile.Flush();
				bsOutputFile.Close();
				bsInputFile.Close();
			}
			catch( Exception e )
			{
				// On failure the partial output is closed and deleted, the input is closed, and
				// null is returned so Checkin keeps its first comparison.
				Log.Message( TraceLevel.Error, "{0}: Exception in StripFileEOL: {1}", this._sessionID, e.Message );
				if( bsOutputFile != null )
				{
					bsOutputFile.Close(); 
					File.Delete( strFilePathTemp );
				}
				if( bsInputFile != null )
				{
					bsInputFile.Close();
				}
				strFilePathTemp = null;
			}
			return strFilePathTemp;
		}
	}
}
