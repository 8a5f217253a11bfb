// Stand-in for the bug tracker's SOAP web service (DragnetWebService.asmx), a server that can't be
// had here. It serves, on the address and port given on its command line, the five operations
// the source-control server calls through ClassicService.DragnetService.DragnetWebService:
// GetPublicKey, Login, CheckLoggedIn, ListMyOpenItems and UpdateItemsFromSCC, as SOAP 1.1
// document/literal. Its users and items are kept in a data file (dragnet.xml beside it, or the
// file named third on the command line), which it writes back when items change.
//
//   mono DragnetWebService.exe 127.0.0.1 8081 [data file]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using ClassicService.DragnetService;

namespace DragnetWebService
{
	[XmlRoot("Dragnet", Namespace = Program.Ns)]
	public class BugData
	{
		[XmlElement("User")]
		public BugUser[] Users;
		[XmlElement("Item")]
		public MantisItemFullDetail[] Items;
	}

	[XmlType(Namespace = Program.Ns)]
	public class BugUser
	{
		[XmlAttribute]
		public string Login;
		[XmlAttribute]
		public string Password;
	}

	public class Program
	{
		public const string Ns = "http://www.dorlaren.com/schemas/dragnet";
		private const string SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";

		private static RSACryptoServiceProvider _rsa = new RSACryptoServiceProvider(1024);
		private static Dictionary<string, string> _tokens = new Dictionary<string, string>();
		private static XmlSerializer _dataSerializer = new XmlSerializer(typeof(BugData));
		private static BugData _data;
		private static string _dataFile;

		public static void Main(string[] args)
		{
			_dataFile = args.Length > 2 ? args[2] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dragnet.xml");
			using (FileStream s = File.OpenRead(_dataFile))
				_data = (BugData)_dataSerializer.Deserialize(s);

			HttpListener listener = new HttpListener();
			listener.Prefixes.Add("http://" + args[0] + ":" + args[1] + "/");
			listener.Start();
			Console.WriteLine("Bug tracker stand-in listening on {0}:{1}", args[0], args[1]);
			while (true)
			{
				HttpListenerContext context = listener.GetContext();
				try
				{
					Serve(context);
				}
				catch (Exception e)
				{
					Console.WriteLine("Request failed: {0}", e.Message);
					context.Response.StatusCode = 400;
				}
				context.Response.Close();
			}
		}

		private static void Serve(HttpListenerContext context)
		{
			XmlDocument request = new XmlDocument();
			request.Load(context.Request.InputStream);
			XmlNamespaceManager names = new XmlNamespaceManager(request.NameTable);
			names.AddNamespace("soap", SoapNs);
			names.AddNamespace("d", Ns);
			XmlElement call = (XmlElement)request.SelectSingleNode("/soap:Envelope/soap:Body/*", names);
			XmlNode tokenNode = request.SelectSingleNode("/soap:Envelope/soap:Header/d:DragnetAuth/d:Token", names);
			string login = null;
			if (tokenNode != null)
				_tokens.TryGetValue(tokenNode.InnerText, out login);

			MemoryStream body = new MemoryStream();
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.Encoding = new UTF8Encoding(false);
			using (XmlWriter w = XmlWriter.Create(body, settings))
			{
				w.WriteStartElement("soap", "Envelope", SoapNs);
				w.WriteStartElement("soap", "Body", SoapNs);
				if (call.LocalName != "GetPublicKey" && call.LocalName != "Login" && call.LocalName != "CheckLoggedIn" && login == null)
				{
					context.Response.StatusCode = 500;
					w.WriteStartElement("soap", "Fault", SoapNs);
					w.WriteElementString("faultcode", "soap:Client");
					w.WriteElementString("faultstring", "Not logged in");
					w.WriteEndElement();
				}
				else
				{
					w.WriteStartElement(call.LocalName + "Response", Ns);
					Answer(call, names, login, w);
					w.WriteEndElement();
				}
				w.WriteEndElement();
				w.WriteEndElement();
			}
			context.Response.ContentType = "text/xml; charset=utf-8";
			byte[] bytes = body.ToArray();
			context.Response.ContentLength64 = bytes.Length;
			context.Response.OutputStream.Write(bytes, 0, bytes.Length);
		}

		private static string Arg(XmlElement call, XmlNamespaceManager names, string name)
		{
			XmlNode node = call.SelectSingleNode("d:" + name, names);
			return node == null ? null : node.InnerText;
		}

		private static void Answer(XmlElement call, XmlNamespaceManager names, string login, XmlWriter w)
		{
			switch (call.LocalName)
			{
				case "GetPublicKey":
					RSAParameters key = _rsa.ExportParameters(false);
					w.WriteElementString("GetPublicKeyResult", Ns, "0");
					w.WriteElementString("publicKey", Ns, Convert.ToBase64String(key.Modulus));
					w.WriteElementString("exponent", Ns, Convert.ToBase64String(key.Exponent));
					break;

				case "Login":
					string user = Arg(call, names, "strLogin");
					string password = DecryptPassword(Arg(call, names, "strEncryptedPassword"), Arg(call, names, "strRMKey"));
					bool known = false;
					foreach (BugUser u in _data.Users)
						known |= String.Compare(u.Login, user, true) == 0 && u.Password == password;
					w.WriteElementString("LoginResult", Ns, known ? "0" : "1");
					if (known)
					{
						string token = Guid.NewGuid().ToString("N");
						_tokens[token] = user;
						w.WriteElementString("strAuthTicket", Ns, token);
					}
					break;

				case "CheckLoggedIn":
					w.WriteElementString("CheckLoggedInResult", Ns, login != null ? "true" : "false");
					break;

				case "ListMyOpenItems":
					List<MantisItemExpanded> mine = new List<MantisItemExpanded>();
					foreach (MantisItemFullDetail item in _data.Items)
					{
						if (String.Compare(item.Assignee, login, true) == 0 && item.Status == "Open")
							mine.Add(item);
					}
					w.WriteElementString("ListMyOpenItemsResult", Ns, "0");
					new XmlSerializer(typeof(MantisItemExpanded[]), new XmlRootAttribute("meiColl") { Namespace = Ns }).Serialize(w, mine.ToArray());
					break;

				case "UpdateItemsFromSCC":
					XmlSerializer commentSerializer = new XmlSerializer(typeof(MantisItemComment), new XmlRootAttribute("comment") { Namespace = Ns });
					MantisItemComment comment = (MantisItemComment)commentSerializer.Deserialize(new XmlNodeReader(call.SelectSingleNode("d:comment", names)));
					comment.UserLogin = login;
					comment.Posted = DateTime.Now;
					bool resolve = XmlConvert.ToBoolean(Arg(call, names, "bResolve"));
					w.WriteStartElement("UpdateItemsFromSCCResult", Ns);
					foreach (XmlNode id in call.SelectNodes("d:itemIDs/d:int", names))
					{
						foreach (MantisItemFullDetail item in _data.Items)
						{
							if (item.ID != XmlConvert.ToInt32(id.InnerText))
								continue;
							List<MantisItemComment> comments = new List<MantisItemComment>(item.Comments ?? new MantisItemComment[0]);
							comments.Add(comment);
							item.Comments = comments.ToArray();
							item.LastModified = comment.Posted;
							if (resolve)
								item.Status = "Resolved";
							w.WriteElementString("int", Ns, id.InnerText);
						}
					}
					w.WriteEndElement();
					using (FileStream s = File.Create(_dataFile))
						_dataSerializer.Serialize(s, _data);
					break;
			}
		}

		/// <summary>
		/// The password comes encrypted with a fresh Rijndael key and IV, which come encrypted with
		/// this service's public key as "key:iv", all in base64.
		/// </summary>
		private static string DecryptPassword(string encrypted, string rmKey)
		{
			string[] parts = rmKey.Split(':');
			RijndaelManaged rm = new RijndaelManaged();
			rm.Key = _rsa.Decrypt(Convert.FromBase64String(parts[0]), false);
			rm.IV = _rsa.Decrypt(Convert.FromBase64String(parts[1]), false);
			byte[] cipher = Convert.FromBase64String(encrypted);
			return Encoding.Unicode.GetString(rm.CreateDecryptor().TransformFinalBlock(cipher, 0, cipher.Length));
		}
	}
}
