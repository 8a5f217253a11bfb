/*
 * Turns a numeric protocol error code into an exception whose message comes from a fixed table. Id
 * -100 maps to "CONNECTION CLOSED", and any other id indexes _errMsgs at id - 400. Each
 * constructor that completes logs the timestamp, the id and the message at error level.
 */
using System;

namespace ClassicService {
// exception for server
    public class ServerException : ApplicationException   
    {
                
        private int _id;
                
        /// <summary>
        /// Example: 403 gives index 3, "AUTHENTICATION_FAILED". Valid ids are -100 and 400–422; any
        /// other id throws IndexOutOfRangeException while the base argument is evaluated, before
        /// anything is logged.
        /// </summary>
        public ServerException(int id) : base((id == -100) ? "CONNECTION CLOSED" : _errMsgs[id-400]) 
        {
            _id = id;
            Log.Message(System.Diagnostics.TraceLevel.Error, "{0} - Server Exception ({1}): {2}", DateTime.Now, id, Message);
        }

        /// <summary>
        /// Same mapping as above; data appears only in the log line, not in Message.
        /// </summary>
        public ServerException(int id, string data) : base((id == -100) ? "CONNECTION CLOSED" : _errMsgs[id-400]) 
        {
            _id = id;
            Log.Message(System.Diagnostics.TraceLevel.Error, "{0} - Server Exception ({1}): [{2}] - {3}", DateTime.Now, id, data, Message);
        }
        
        public int Id 
        {
            get {
                return _id;
            }
        }

        /// <summary>
        /// Equals the -100 literal that both constructors test for.
        /// </summary>
        public static int CONNECTION_CLOSED = -100;

        /// <summary>
        /// Position is id - 400, so inserting or removing an entry shifts the message of every
        /// later code.
        /// </summary>
        private static string[] _errMsgs = {
            "OPERATION_FAILED",  // 400 
            "NO_SUCH_FILE_OR_PROJECT", // 401 
            "NOT_LOCKED", // 402
            "AUTHENTICATION_FAILED", // 403
            "MISSING_HEADER", // 404
            "INVALID_LABEL", // 405
            "INVALID_VERSION",	// 406
            "UNRECOGNIZED_MESSAGE", // 407
            "INVALID_PROTOCOL_VERSION", // 408
            "ALREADY_EXISTS",// 409 
            "ALREADY_LOCKED", // 410
            "UNAUTHORIZED_USER", // 411
            "SERVER_EXPIRED", // 412
            "KEY_NOT_FOUND", // 413
            "KEY_EXPIRED", // 414
            "INVALID_KEY", // 415
            "BAD_SRCSAFE_INI", // 416
            "MISSING_SRCSAFE_AUTO", // 417
            "MISSING_CRYPTO", // 418
            "CHECKIN_MERGE_FAILED", // 419 
			"FAILED_DATABASE_OPEN", // 420
            "BAD_PERMISSIONS", // 421
			"PINNED_TO_VERSION" // 422
            
        };    
    }
}
