/*
 * Holds fixed build constants (protocol version, properties header, build and edition strings) as
 * read-only static properties, plus one settable static idle interval in milliseconds.
 * BuildStandard is hard-wired to true, so EditionString always returns the standard,
 * no-cryptography text.
 */
namespace ClassicService
{
	public class BuildSettings
	{
		const string _ProtocolVersion			= "2.0";

		const string _PropertiesHeader			= "SourceOffSite Server 4.2 Properties";
		const string _BuildString				= "SourceOffSite Server 4.2";
		const string _EditionStringPro			= "Professional - With Cryptography";
		const string _EditionStringStd			= "Standard - No Cryptography";

		const int _Crypto_Key_Length			= 16;

		/// <summary>
		/// Static, so one value is shared by every caller; it stays 0 until something assigns
		/// IdleMillis.
		/// </summary>
		private static int _IdleMillis		=	0;

		const bool _EvalOnly					=	false;

		public BuildSettings()
		{
			// No Constructor Needed
		}

		public static int IdleMillis
		{
			get{return _IdleMillis;}
			set{_IdleMillis = value;}
		}

		public static bool BuildStandard
		{
			get
			{
				return true;
			}
		}

		public static bool EvalOnly 
		{
			get
			{
				return _EvalOnly;
			}
		}

		public static string ProtocolVersion
		{
			get{return _ProtocolVersion;}
		}

		public static string PropertiesHeader
		{
			get{return _PropertiesHeader;}
		}

		public static string BuildString
		{
			get{return _BuildString;}
		}

		public static string EditionString 
		{
			get
			{
				if (BuildStandard) return _EditionStringStd;
				else return	_EditionStringPro;
			}
		}
	}
}
