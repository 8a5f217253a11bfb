/*
 * Holds one protocol header as a mutable name and value pair, and gathers as string constants the
 * header names used in messages, plus one error-code value. The class does no checking: either
 * field may be null or any string, and nothing here parses or validates a value or links a name to
 * it.
 */
using System;

namespace ClassicService
{
	public class ProtocolHeader
	{
		/// <summary>
		/// Header names are exact strings; these earlier ones use hyphens between capitalized
		/// words, as in "Protocol-Version".
		/// </summary>
		public const string DATABASE				= "Database";
		public const string USERNAME				= "Username";
		public const string PASSWORD				= "Password";
		public const string PROTOCOL_VERSION		= "Protocol-Version";
		public const string MESSAGE_ID				= "Message-ID";
		public const string RESPONSE_TO				= "Response-To";
		public const string CONTENT_LENGTH			= "Content-Length";
		public const string PROJECT					= "Project";
		public const string SHARE_PROJECT			= "Share-Project";
		public const string MOVETO_PROJECT			= "MoveTo-Project";
		public const string FILE					= "File";
		public const string VERSION					= "Version";
		public const string LABEL					= "Label";
		public const string LOG						= "Log";
		public const string RECURSIVE				= "Recursive";
		public const string LOCKED_BY				= "Locked-By";
		public const string LOCKED_PROJECT			= "Locked-Project";
		public const string DATE					= "Date";
		public const string CLIENT_COOKIE			= "Client-Cookie";
		public const string PERMANENT				= "Permanent";
		public const string NAME					= "Name";
		public const string USE_COMPRESSION			= "Use-Compression";
		public const string ORIGINAL_SIZE			= "Original-Size";
		public const string DAYS_LEFT				= "Days-Left";
		public const string KEEP_CHECKED_OUT		= "Keep-Checked-Out";
		public const string UNIX_EOL_MARKER			= "Unix-EOL-Marker";
		public const string MAC_EOL_MARKER			= "Mac-EOL-Marker";
		public const string SEND_CHECKSUM			= "Send-Checksum";
		public const string SEND_CHECKOUT_PROJECT	= "Send-Checkout-Project";
		public const string SEND_ACTION				= "Send-Action";
		public const string SEND_PIN_STATUS			= "Send-Pin-Status";
		public const string PIN_STATUS				= "Pin-Status";
		public const string SUPPORT_PIN_STATUS		= "Support-Pin-Status";
		public const string SUPPORT_BUG_TRACKING	= "Support-Bug-Tracking";
        /// <summary>
        /// From here several names use spaces instead of hyphens, such as "Search string" and "Key
        /// Length", and must be written exactly as spelled here for a lookup by name to match.
        /// </summary>
        public const string VSS6_BUILD              = "VSS6 Build";
        public const string ERROR_ID                = "Error-ID";
        public const string FROM_DATE               = "From-Date";
        public const string TO_DATE                 = "To-Date";
        public const string IGNORE_FILES            = "Ignore-Files";
        public const string DEPLOY_DIR              = "Deploy-Directory";
        public const string READONLY                = "Read-only";
        public const string SEARCH_STRING           = "Search string";
        public const string DATABASE_ALIASES        = "Database Aliases";
        public const string SEND_SHARE_INFO         = "Send Share Info";
        public const string SEND_LABEL_COMMENT      = "Send Label Comment";
        public const string KEY_LENGTH              = "Key Length";
        public const string BRANCH_AFTER_SHARE      = "Branch After Share";
        public const string HEADER_NEW_PROJECT_NAME = "New Project Name";
        public const string MOD_TIME                = "Mod Time";
        public const string TYPE                    = "Type";
        public const string SIZE                    = "Size";
        public const string NUM_CHECKOUTS           = "Num-Checkouts";
        public const string NUM_LINKS               = "Num-Links";
        public const string NUM_FILES               = "Num-Files";
        public const string NUM_DELETED_FILES       = "Num-Deleted-Files";
        public const string NUM_PROJECTS            = "Num-Projects";
        public const string NUM_DELETED_PROJECTS    = "Num-Deleted-Projects";
		/// <summary>
		/// The hyphenated style resumes here; the bug-tracking names keep their own username and
		/// password headers, separate from USERNAME and PASSWORD above.
		/// </summary>
		public const string IGNORE_REMOTE_DATES		= "Ignore-Remote-Dates";
		public const string RESOLVE_BUGS			= "Resolve-Bugs";
		public const string BUGS					= "Bug-IDs";
		public const string BUG_TRACKING_USERNAME	= "Bug-Tracking-Username";
		public const string BUG_TRACKING_PASSWORD	= "Bug-Tracking-Password";

		// Error codes
		public const string ERROR_ID_USER_NOT_FOUND	= "421";

		/// <summary>
		/// Both fields start null from the parameterless constructor and stay null until the
		/// setters are used.
		/// </summary>
		private string _name;
		private string _value;

		/// <summary>
		/// Leaves both fields null; callers must set Name and Value before the header carries
		/// anything.
		/// </summary>
		public ProtocolHeader()
		{
			_name = null;
			_value = null;
		}

		/// <summary>
		/// Stores the arguments as given, null included, without trimming or checking them.
		/// </summary>
		public ProtocolHeader(string strName, string strValue)
		{
			_name  = strName;
			_value = strValue;
		}

		/// <summary>
		/// Readable and writable with no checks, so a header can be renamed after it is created.
		/// </summary>
		public string Name
		{
			get	{return _name;}
			set	{_name = value;}
		}

		/// <summary>
		/// Value is any string or null; numeric headers keep their digits as text, so parsing is
		/// left to the caller.
		/// </summary>
		public string Value
		{
			get {return _value;}
			set {_value = value;}
		}
	}
}
