/*
 * Reads one message from a mailbox (.mbx) file into a parsed MIME tree and turns it into HTML for
 * display, and also builds and sends new messages. GetMessageFromServer or SetMessage parse the
 * raw text, ParseMessage copies date, subject, addresses and flags into fields, and
 * ProcessBodyPart walks the MIME tree once, collecting text, HTML and inline images into
 * _bodyParts and attached files into _attachments. The Body getter joins those parts into HTML,
 * pointing cid: references at image files written to a per-session temp folder. For sending,
 * _Assemble writes the fields back into _entity as a multipart/mixed structure with attachments,
 * and Send passes it to SmtpHelper. Static helpers remove transfer encodings and convert charsets
 * to .NET strings.
 */
using System;
using System.IO;
using System.Web;
using System.Runtime.Serialization;
using System.Text;
using System.Collections;
using System.Data;
using Priveren.Web.Common;
using Hunny.Mime;
using Hunny.Base;
using IMailAPI_NET;
using DateTime = System.DateTime;

namespace Priveren.Web.Mail
{
	/// <summary>
	/// Represents a message recieved from or sent to an email server
	/// </summary>
	[Serializable()]
	public class NimMessage : IMessage, ISerializable, IDisposable
	{
		#region ISerializable Implementation

		/// <summary>
		/// Constructs a new NimMessage, using SerializationInfo
		/// </summary>
		public NimMessage(SerializationInfo info, StreamingContext ctxt)
		{
		}

		/// <summary>
		/// Sets the serialization information for this NimMessage
		/// </summary>
		public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
		{
		}

		#endregion //ISerializable Implementation

        /// <summary>
        /// Carriage return plus line feed as bytes; the plain-text scanner appends it in place of a
        /// quoted-printable soft break, and the external-body summary uses it to end each line.
        /// </summary>
        private static readonly ByteString CRLF = new ByteString("\r\n"); 

		#region private vars
		/// <summary>
		/// Byte values of ASCII punctuation compared by the byte-level img tag scanners further
		/// down.
		/// </summary>
		private const byte SPACE = 32;
		private const byte QUOTATION_MARK = 34;
		private const byte LESS_THAN_SIGN = 60;
		private const byte EQUALS_SIGN = 61;
		private const byte GREATER_THAN_SIGN = 62;
		/// <summary>
		/// Kind codes held in BodyPart.Type: Body and GetBodyPartText emit image parts as img tags,
		/// append plain parts as they are, and pass HTML parts through ProcessInlineContent.
		/// </summary>
		private const byte TYPE_HTML = 1;
		private const byte TYPE_IMAGE = 2;
		private const byte TYPE_PLAIN = 3;

		/// <summary>
		/// Root MIME entity; ParseMessage replaces it with _message, and _Assemble writes headers,
		/// body parts and attachments into it before sending.
		/// </summary>
		private Entity _entity;
		/// <summary>
		/// Parsed form of the mailbox entry's raw text, set by GetMessageFromServer or SetMessage.
		/// </summary>
		private Message _message;
		private string _header;
		/// <summary>
		/// Comma-terminated list built by ParseMessage, for example "\Answered,unread,".
		/// </summary>
		private string _flags;
		private DateTime _date;
		private IAddress _from;
		/// <summary>
		/// Recipient lists of IAddress; ParseMessage fills them with NimAddress objects, and
		/// _Assemble turns each entry's ToString text back into header addresses.
		/// </summary>
		private ArrayList _to;
		private ArrayList _cc;
		private ArrayList _bcc;
		private string _subject;
		/// <summary>
		/// Cached HTML body; while empty, the Body getter rebuilds it from _bodyParts on the next
		/// read.
		/// </summary>
		private string _body;
		/// <summary>
		/// Text used as the text/plain alternative when _Assemble builds a multipart/alternative
		/// body.
		/// </summary>
		private string _plainText;
		/// <summary>
		/// Text, HTML and inline image parts in the order the MIME walk meets them.
		/// </summary>
		private ArrayList _bodyParts;
		private ArrayList _attachments;
		/// <summary>
		/// Keeps the MIME walk to one run per instance; a second run would append every part to
		/// _bodyParts and _attachments again.
		/// </summary>
		private bool _processedBodyStructure;
		private UserData _user;
		private string _folder;
		/// <summary>
		/// Mailbox UID; ParseMessage overwrites it with the value from the mailbox entry.
		/// </summary>
		private uint _uid;
		/// <summary>
		/// Charset _Assemble uses to encode the body, subject and attachment names; ISO-8859-15
		/// unless set.
		/// </summary>
		private string _charset;
		private long _size;
		/// <summary>
		/// Chooses in _Assemble between one text/plain part and a multipart/alternative with plain
		/// and HTML parts.
		/// </summary>
		private bool _IsPlainText;
		/// <summary>
		/// Set on the first _Assemble call so the later call made through Content does not add body
		/// parts or attachments a second time.
		/// </summary>
		private bool _isAssembled;
		/// <summary>
		/// Mailbox entry that supplies the raw text, UID, size and flags.
		/// </summary>
		private MbxMessage _mbxMessage;
		#endregion
 
		//this is needed for embedded images.
		private class BodyPart
		{
			//"Type" can be: 1 - HTML, 2 - MIME image, or 3 - plain text

			//Constructor to pass info about a text body part
			public BodyPart(byte type, string charset, string encoding, 
				string partReference, String content) 
			{
				// Text parts start as used; Used only affects image parts, which Body emits
				// separately while they are unused.
				_type = type;
				_used = true;
				_name = string.Empty;
				// The name stored here is later handed to Encoding.GetEncoding, so variant names
				// are mapped first (ignoring case): "GBK" and "gb18030" become "gb2312",
				// "iso-2022-jp-2" becomes "iso-2022-jp"; anything else is kept unchanged.
				if(String.Compare(charset, "gbk", true) == 0 ||
					String.Compare(charset, "gb18030", true) == 0)
					_charset = "gb2312";
				else if(String.Compare(charset, "iso-2022-jp-2", true) == 0)
					_charset = "iso-2022-jp";
                else if (String.Compare(charset, "sen_850200_b", true) == 0)
                {
                    _charset = "iso-8859-15";
                }
                else
					_charset = charset;

				_encoding = encoding;
				_partreference = partReference;
				_content = content;
			}

			//Constructor to pass info about an image body part
			public BodyPart(string name, string encoding, string partReference) 
			{
				// An image starts unused; ProcessInlineContent sets Used once an HTML part refers
				// to it through "cid:", and Body only adds separate img tags for images still
				// unused. Name is the temp file name and partReference is the bare Content-ID.
				_type = NimMessage.TYPE_IMAGE;
				_used = false;
				_name = name;
				_charset = string.Empty;
				_encoding = encoding;
				_partreference = partReference;
			}

			public byte Type 
			{
				get {return _type;}
			} 

			public bool Used 
			{
				get {return _used;}
				set {_used = value;}
			} 

			public string Name 
			{
				get {return _name;}
			} 

			public string Charset 
			{
				get {return _charset;}
			} 

			public string Encoding 
			{
				get {return _encoding;} 
			} 

			public string PartReference 
			{
				get {return _partreference;} 
			} 

			public string Content 
			{
				get {return _content;} 
				set {_content = value;}
			}

			#region private vars
			private byte _type;
			private bool _used;
			private string _name;
			private string _charset;
			private string _encoding; 
			private string _partreference; 
			private string _content; 
			#endregion
		};

		//  Characters that may precede a web|www|ftp|http(s) link.  
		private bool IsBeginningMark(char ch)
		{
			// '>' counts as a mark because ProcessPlainType puts "<pre>" in front of the text
			// before anchoring, so a link at the very start of the message follows '>'.
			return Char.IsWhiteSpace(ch) || ch == '>';
		}

		private static bool IsWhiteSpace(byte b)
		{
			// Convert.ToChar maps a byte straight to the char with the same code, so besides
			// space, tab, CR and LF, the bytes 0x85 and 0xA0 also count as whitespace.
			char ch = '\0';
			try
			{
				ch = Convert.ToChar(b);
			}
			catch(Exception)
			{
				return false;
			}
			return Char.IsWhiteSpace(ch);
		}


		//	Wraps plain text links of the given scheme with an anchor tag.
		private void AnchorPlainTextLink(string strScheme, ref string strValue, ref bool bAdd)
		{
			// Finds each case-insensitive match of the scheme from nStartFrom; a match is wrapped
			// only at the text start or after a beginning mark, otherwise the search skips past
			// it. The link runs to the next whitespace or to the end of the text. bAdd is false
			// only while a link has been opened and not yet closed, and both closing paths set it
			// back to true.
			int nMatch = 0;
			int nStartFrom = 0;
			bool bWWW = (String.Compare(strScheme, "www.", true) == 0);
			while((nMatch = strValue.IndexOf(strScheme, nStartFrom, 
				StringComparison.CurrentCultureIgnoreCase)) != -1)
			{
				// Only anchor links at the start of the text or after a beginning mark
				if(nMatch == 0 || IsBeginningMark(strValue[nMatch - 1]))
				{
					strValue = strValue.Insert(nMatch, bWWW ? "<a href=\"http://" : "<a href=\"");
					bAdd = false;
					nMatch += (bWWW ? 7 : 0) + 9;
					nStartFrom = nMatch;
					for(; nStartFrom < strValue.Length; nStartFrom++)
					{
						if(Char.IsWhiteSpace(strValue[nStartFrom]))
						{
							string strLink = strValue.Substring(nMatch, nStartFrom - nMatch);
							strValue = strValue.Insert(nStartFrom, "\" target=\"_blank\">" + strLink + "</a>");
							bAdd = true;
							nStartFrom += strLink.Length + 22;
							break;
						}
					}
					// This is the end of string case
					if(!bAdd)
					{
						// No whitespace was found after the link, so the anchor is closed at the
						// end of the text.
						string strLink = strValue.Substring(nMatch, nStartFrom - nMatch);
						strValue = strValue.Insert(nStartFrom, "\" target=\"_blank\">" + strLink + "</a>");
						bAdd = true;
						nStartFrom += strLink.Length + 22;
					}
				}
				else
				{
					// A match inside a word, or after the quote of an href written by an earlier
					// pass, is left alone.
					nStartFrom += strScheme.Length;
				}
				if(nStartFrom == strValue.Length)
					break;
			}
		}


		#region constructor

		/// <summary>
		/// Initializes a new instance of the NimMessage class.
		/// </summary>
		public NimMessage()
		{
			// Defaults for composing: the date is now, From is null (so FromAddress reports
			// "Unknown"), and there is no user, so SetMessageRead does nothing. _Assemble calls
			// _from.ToString(), so From must be set before Content or Send.
			_entity = new Entity();
			_header = string.Empty;
			_flags = string.Empty;
			_date = DateTime.Now;
			_from = null;
			_to = new ArrayList();
			_cc = new ArrayList();
			_bcc = new ArrayList();
			_subject = string.Empty;
			_body = string.Empty;
			_plainText = string.Empty;
			_bodyParts = new ArrayList();
			_attachments = new ArrayList();
			_processedBodyStructure = false;
			_user = null;
			_folder = string.Empty;
			_uid = 0;
			_charset	= "ISO-8859-15";
			_size = 0;
			_IsPlainText = false;
			_isAssembled = false;
			_mbxMessage = null;
		}

		/// <summary>
		/// Initializes a new instance of the NimMessage class.
		/// This constructor populates the object with the information that you specify.
		/// </summary> 
		/// <param name="udUser">UserData from IMailAPI</param>
		/// <param name="folder">Folder of this message</param>
		/// <param name="uid">UID of this message</param>
		public NimMessage(UserData udUser, string folder, uint uid)
		{
			// User, folder and UID locate the mailbox file for GetMessageFromServer and
			// SetMessageRead.
			_entity = new Entity();
			_header = string.Empty;
			_flags = string.Empty;
			_date = DateTime.Now;
			_from = null;
			_to = new ArrayList();
			_cc = new ArrayList();
			_bcc = new ArrayList();
			_subject = string.Empty;
			_body = string.Empty;
			_plainText = string.Empty;
			_bodyParts = new ArrayList();
			_attachments = new ArrayList();
			_processedBodyStructure = false;
			_user = udUser;
			_folder = folder;
			_uid = uid;
			_charset	= "ISO-8859-15";
			_size = 0;
			_IsPlainText = false;
			_isAssembled = false;
			_mbxMessage = null;
		}

		#endregion

		#region Public Properties

		/// <summary>
		/// Gets or sets the message body for multipart/alternative content
		/// </summary>
		public string PlainText
		{
			get 
			{
				return _plainText;
			}
			set
			{
				_plainText = value;
			}
		}

	#endregion

		#region Public Methods

		/// <summary>
		/// Retrieves this message (user, folder and uid) from the mailbox file.
		/// </summary>
		public void GetMessageFromServer()
		{
			// The path is "<TopDirectory>\<folder>.mbx", except that exactly "INBOX"
			// (case-sensitive) maps to "main.mbx"; for example folder "Sent" gives "...\Sent.mbx".
			IMailAPI_NET.Mailbox mbx = new IMailAPI_NET.Mailbox();
			StringBuilder sb = new StringBuilder("");
			sb.AppendFormat("{0}\\{1}.mbx", _user.TopDirectory, 
				_folder.CompareTo("INBOX") == 0? "main" : _folder);
			mbx.FullPath = sb.ToString();

			// If LoadData fails, the method returns without parsing, so the fields keep their
			// constructor defaults and GetAttachment finds nothing.
			_mbxMessage = mbx.GetMessage(_uid, true);
			if (_mbxMessage.LoadData() == false) return;

			// Each character is cast to its low byte so the MIME parser gets one byte per
			// character of the stored text.
			byte[] bsmessage = new byte[_mbxMessage.strMessage.Length];
	        for(int i = 0; i < _mbxMessage.strMessage.Length; i++)
				bsmessage[i] = (byte)_mbxMessage.strMessage[i];
			_message = new Message(new ByteString(bsmessage));
			_message.Parse();

			// ParseMessage reads the parsed headers, so it has to follow _message.Parse().
			ParseMessage();

			if(_processedBodyStructure == false) 
			{
				// The body walk runs eagerly here, so attachments and inline image files exist as
				// soon as loading finishes.
				ProcessBodyPart(_entity, "");
				_processedBodyStructure = true;
			}
		}

		/// <summary>
		/// Populates this message with the information in the mailbox file entry.
		/// </summary> 
		/// <param name="mbxMessage">Mailbox file entry of this message</param>
		/// <param name="charset">Charset used to read the message</param>
		public void SetMessage(IMailAPI_NET.MbxMessage mbxMessage, string charset)
		{
			// Same parse sequence as GetMessageFromServer, but from an entry the caller already
			// holds, with the text turned into bytes through the given charset.
			_mbxMessage = mbxMessage;

			// body type encoding of the message
			try
			{
				_message = new Message(new ByteString(_mbxMessage.strMessage.ToString(), charset));
			}
			catch(ArgumentException e)
			{
				// An ArgumentException whose parameter is "name" is taken as an unusable charset
				// name and the text is read again as iso-8859-15; any other ArgumentException
				// propagates.
				if(String.Compare(e.ParamName, "name", true) == 0)
				{
					_message = new Message(new ByteString(_mbxMessage.strMessage.ToString(), "iso-8859-15"));
				}
				else
				{
					throw e;
				}
			}
			// Parse must come before ParseMessage and the body walk, both of which read the parsed
			// headers and body.
			_message.Parse();

			ParseMessage();

			if(_processedBodyStructure == false) 
			{
				ProcessBodyPart(_entity, "");
				_processedBodyStructure = true;
			}
		}

		/// <summary>
		/// Parses the message header for everything except the 
		/// mime encoded parts (such as the attachments)
		/// </summary>
		private void ParseMessage()
		{
			// UID and size come from the mailbox entry, not from the MIME headers.
			_uid = _mbxMessage.UIDL;
			_size = _mbxMessage.Size;
			// From here on the root entity is the parsed message, so _Assemble and ReplyTo work on
			// it.
			_entity = _message;
				
			// get head string
				_header = _entity.Headers.ToString();
			// get message date
			Date = NimHelper.ConvertHunnyDateTimeToDateTime(_entity.Headers.Date).ToLocalTime();

				// The Date header is shifted to local time, and the subject is decoded from MIME
				// encoded-word form into plain text.
				Subject = Priveren.Web.Common.Utility.DecodeText(_entity.Headers.Subject.ToString());

			// Only the first From address is kept. An address that is not a mailbox (for example a
			// group) is parsed again from its text as a mailbox, and the stored address is
			// LocalPart@Domain with an empty display name when none is given.
			if(_entity.Headers.From.NumAddresses > 0)
			{
				Hunny.Mime.Mailbox box;
				
				if(_entity.Headers.From.AddressAt(0) is Hunny.Mime.Mailbox)
				{
					box = (Hunny.Mime.Mailbox)_entity.Headers.From.AddressAt(0);

				}
				else
				{
					box = new Hunny.Mime.Mailbox(new ByteString(_entity.Headers.From.AddressAt(0).ToString()));
				}
				box.Parse();
				// get from address
				string sdname = "";
				if(box.DisplayName.Length > 0)
				{
					sdname = box.DisplayName;
				}
				
				StringBuilder semail = new StringBuilder(box.LocalPart);
				semail.Append("@");
					semail.Append(box.Domain);

				From = new NimAddress(sdname, semail.ToString());
				
			}
				
			// Every To, Cc and Bcc address goes through the same mailbox conversion as From and is
			// appended to the matching list.
			for(int i = 0; i < _entity.Headers.To.NumAddresses; i++)
			{
				Hunny.Mime.Mailbox box;
				
				if(_entity.Headers.To.AddressAt(i) is Hunny.Mime.Mailbox)
				{
					box = (Hunny.Mime.Mailbox)_entity.Headers.To.AddressAt(i);

				}
				else
				{
					box = new Hunny.Mime.Mailbox(new ByteString(_entity.Headers.To.AddressAt(i).ToString()));
				}
				box.Parse();
				
				string sdname = "";
				if(box.DisplayName.Length > 0)
				{
					sdname = box.DisplayName;
				}
				
				StringBuilder semail = new StringBuilder(box.LocalPart);
				semail.Append("@");
					semail.Append(box.Domain);

				To.Add(new NimAddress(sdname, semail.ToString()));
			}

			for(int i = 0; i < _entity.Headers.Cc.NumAddresses; i++)
			{
				Hunny.Mime.Mailbox box;
				
				if(_entity.Headers.Cc.AddressAt(i) is Hunny.Mime.Mailbox)
				{
					box = (Hunny.Mime.Mailbox)_entity.Headers.Cc.AddressAt(i);

				}
				else
				{
					box = new Hunny.Mime.Mailbox(new ByteString(_entity.Headers.Cc.AddressAt(i).ToString()));
				}
				box.Parse();
				string sdname = "";
				if(box.DisplayName.Length > 0)
				{
					sdname = box.DisplayName;
				}
				
				StringBuilder semail = new StringBuilder(box.LocalPart);
				semail.Append("@");
					semail.Append(box.Domain);

				Cc.Add(new NimAddress(sdname, semail.ToString()));
			}

			for(int i = 0; i < _entity.Headers.Bcc.NumAddresses; i++)
			{
				Hunny.Mime.Mailbox box;
				
				if(_entity.Headers.Bcc.AddressAt(i) is Hunny.Mime.Mailbox)
				{
					box = (Hunny.Mime.Mailbox)_entity.Headers.Bcc.AddressAt(i);

				}
				else
				{
					box = new Hunny.Mime.Mailbox(new ByteString(_entity.Headers.Bcc.AddressAt(i).ToString()));
				}
				box.Parse();
				string sdname = "";
				if(box.DisplayName.Length > 0)
				{
					sdname = box.DisplayName;
				}
				
				StringBuilder semail = new StringBuilder(box.LocalPart);
				semail.Append("@");
					semail.Append(box.Domain);

				Bcc.Add(new NimAddress(sdname, semail.ToString()));
			}	

			// get flags
			if (_mbxMessage.FlagAnswered == true) 
				Flags += "\\Answered,";
			
			// Flags is appended to, not reset, so the result is a comma-terminated list such as
			// "\Answered,\Flagged,unread,"; the read flag is reported inversely, as "unread," when
			// the message is not read.
			if (_mbxMessage.FlagDeleted == true) 
				Flags += "\\Deleted,";

			if (_mbxMessage.FlagDraft == true) 
				Flags += "\\Draft,";

			if (_mbxMessage.FlagFlagged == true) 
				Flags += "\\Flagged,";

			if (_mbxMessage.FlagRead == false) 
				Flags += "unread,";
		}

		private void ProcessBodyPart(Entity part, string partreference)
		{
			// Dispatches on the top-level media type. Multipart and message types recurse;
			// application, audio, image and video go to attachment handling; text and any
			// unrecognised type are treated as text. partreference is the dotted, 1-based MIME
			// path built by the multipart handlers, such as "2.1", and "" for the root.
			MType type = part.Headers.ContentType.TypeAsEnum();
			switch(type)
			{
				// multipart
				case MType.Multipart:
					ProcessMultipartType(part, partreference);
					break;
				
				// message/rfc822
				case MType.Message:		
					ProcessMessageType(part, partreference);
					break;
					
				//	application
				case MType.Application:
				case MType.Audio:	
				case MType.Image:
				case MType.Video:	
					ProcessAttachmentType(part, partreference);
					break;
					
				// text
				case MType.Text:	
				default:
					ProcessTextType(part, partreference);
					break;

			}
		}

		private void ProcessPlainType(Entity part, string partreference)
		{
			// iso-8859-15 is used when there is no Content-Type header or it has no charset
			// parameter.
			string charset = "iso-8859-15";
			if(part.Headers.HasField("Content-type"))
			{
				charset = part.Headers.ContentType.Charset;
				if(charset.Length == 0)
					charset = "iso-8859-15";
			}

			string encoding = "";
			if(part.Headers.HasField("Content-Transfer-Encoding"))
				encoding = part.Headers.ContentTransferEncoding.ToString();
			BodyPart bodyPart = new BodyPart(TYPE_PLAIN, charset, 
				encoding, partreference, "");

			// Decodes the part to a .NET string; the plain-text overload of parseMemoText_Text
			// also handles soft line breaks.
			MailText msg =  parseMemoText_Text(part, ref bodyPart);
			string strValue = msg.Value;
			// Angle brackets and quotes are escaped so the text shows literally inside the HTML
			// body; this must come before the anchoring, which inserts real tags.
			strValue = strValue.Replace("<", "&lt;");
			strValue = strValue.Replace(">", "&gt;");
			strValue = strValue.Replace("\"", "&quot;");

            // <pre> keeps the text's line breaks and spacing in the HTML view, and its '>' lets a
            // link at the start of the text be anchored.
            strValue = strValue.Insert(0, "<pre>");

            bool bAdd = true;

            //  Wrap the url links with html < a href > tags.
            AnchorPlainTextLink("http://", ref strValue, ref bAdd);
            AnchorPlainTextLink("https://", ref strValue, ref bAdd);
            AnchorPlainTextLink("ftp://", ref strValue, ref bAdd);

            AnchorPlainTextLink("www.", ref strValue, ref bAdd);

            // bAdd is true again once every opened anchor has been closed, and only then is the
            // <pre> block closed.
            if (bAdd)
                strValue += "</pre>";

            bodyPart.Content = strValue;
            _bodyParts.Add(bodyPart);
		}

		private void ProcessHtmlType(Entity part, string partreference)
		{
			// Same charset and encoding defaults as for plain text, but the decoded HTML is stored
			// without escaping; cid: image references in it are resolved later by
			// ProcessInlineContent.
			string charset = "iso-8859-15";
			if(part.Headers.HasField("Content-type"))
			{
				charset = part.Headers.ContentType.Charset;
				if(charset.Length == 0)
					charset = "iso-8859-15";
			}

			string encoding = "";
			if(part.Headers.HasField("Content-Transfer-Encoding"))
				encoding = part.Headers.ContentTransferEncoding.ToString();
			BodyPart bodyPart = new BodyPart(TYPE_HTML, charset, 
				encoding, partreference, "");

			MailText msg =  parseMemoText_Text(part, ref bodyPart);

			bodyPart.Content = msg.Value;
			_bodyParts.Add(bodyPart);
		}

		private void ProcessTextType(Entity part, string partreference)
		{
			// An attachment disposition takes precedence over the subtype; html and enriched both
			// go through the HTML path, and every other text subtype is shown as plain text.
			if(String.Compare(part.Headers.ContentDisposition.Type, "attachment", true) == 0)
			{
				ProcessAttachmentType(part, partreference);
			}
			else if(String.Compare(part.Headers.ContentType.Subtype, "html", true) == 0 || String.Compare(part.Headers.ContentType.Subtype, "enriched", true) == 0)
			{
				ProcessHtmlType(part, partreference);
			}
			else
			{
				ProcessPlainType(part, partreference);
			}
		}

		private void ProcessMultipartMixedType(Entity part, string partreference)
		{
			for (int i = 0; i < part.Body.NumBodyParts; i++) 
			{
				// Children are numbered from 1 under the parent's reference, for example the third
				// child of "2" is "2.3" and the root's first child is "1".
				string partreferenceTot;
				if(partreference.Length >0)
					partreferenceTot = string.Format("{0}.{1}", partreference, i+1);
				else 
					partreferenceTot = string.Format("{0}", i+1);
					ProcessBodyPart(part.Body.BodyPartAt(i), partreferenceTot);
			}
		}

		private void ProcessMultipartAlternativeType(Entity part, string partreference)
		{
			// Renders just one child: the first text/html child, or the first nested multipart
			// child, whichever comes first, ends the scan. Otherwise the first non-HTML text child
			// is remembered, and if there is none, the first child is rendered. Example:
			// [text/plain, text/html] renders only "2"; [text/plain, image/png] renders "1" as
			// plain text.
			int textIndex = 0;
			bool textFound = false;
			bool done = false;
			string partreferenceTot = string.Empty;
			MType type;

			for (int i = 0; i < part.Body.NumBodyParts; i++) 
			{
				Entity aPart = part.Body.BodyPartAt(i);
				type = aPart.Headers.ContentType.TypeAsEnum();
				if(type == MType.Text)
				{
					// An HTML child is preferred over any plain text alternative seen before it.
					if(String.Compare(aPart.Headers.ContentType.Subtype, "html", true) == 0)
					{
						if(partreference.Length >0)
							partreferenceTot = string.Format("{0}.{1}", partreference, i+1);
						else 
							partreferenceTot = string.Format("{0}", i+1);

						ProcessTextType(aPart, partreferenceTot);
						//found the best text part
						textFound = false;	
						done = true;
						break;
					}
						// plain text
					else if(!textFound)
					{
						// Only the first plain text child is remembered; its reference stays in
						// partreferenceTot, because later non-text children do not change it.
						if(partreference.Length >0)
							partreferenceTot = string.Format("{0}.{1}", partreference, i+1);
						else 
							partreferenceTot = string.Format("{0}", i+1);
						textFound = true;
						textIndex = i;
					}
				}
				else if(type == MType.Multipart)
				{
					// A nested multipart (for example multipart/related holding HTML and images)
					// is taken as the best alternative and walked in full.
					if(partreference.Length >0)
						partreferenceTot = string.Format("{0}.{1}", partreference, i+1);
					else 
						partreferenceTot = string.Format("{0}", i+1);

					ProcessMultipartType(aPart, partreferenceTot);
					done = true;
					break;
				}
			}
			// Runs when no HTML or multipart child was found; an empty multipart renders nothing.
			if(!done && part.Body.NumBodyParts > 0) 
			{
				if(!textFound)
				{
					if(partreference.Length > 0)
						partreferenceTot = string.Format("{0}.1", partreference);
					else 
						partreferenceTot = "1";
					// With no text child at all, the first child is handed to ProcessTextType,
					// which renders it as plain text unless its disposition is attachment.
					textIndex = 0;
				}
				// Renders the chosen fallback child under its reference.
				ProcessTextType(part.Body.BodyPartAt(textIndex), partreferenceTot);
			}
		}

		private void ProcessMultipartRelatedType(Entity part, string partreference)
		{
			// Every child is walked in order, so image children become inline image parts that the
			// HTML sibling can refer to through "cid:".
			for (int i = 0; i < part.Body.NumBodyParts; i++) 
			{
				string partreferenceTot;
				if(partreference.Length >0)
					partreferenceTot = string.Format("{0}.{1}", partreference, i+1);
				else 
					partreferenceTot = string.Format("{0}", i+1);

				ProcessBodyPart(part.Body.BodyPartAt(i), partreferenceTot);
			}
		}

		private void ProcessMultipartType(Entity part, string partreference)
		{
			// Subtypes are compared ignoring case; mixed, signed and any unknown subtype all walk
			// every child like mixed.
			if(String.Compare(part.Headers.ContentType.Subtype, "alternative", true) == 0)
			{
				ProcessMultipartAlternativeType(part, partreference);
			}
			else if(String.Compare(part.Headers.ContentType.Subtype, "related", true) == 0)
			{
				ProcessMultipartRelatedType(part, partreference);
			}
			else
			{
				ProcessMultipartMixedType(part, partreference);
			}
		}

		private void ProcessMessageType(Entity part, string partreference)
		{
			// Only message/rfc822 parts are kept, as .eml attachments; other message subtypes add
			// nothing to the body or the attachments.
			if(String.Compare(part.Headers.ContentType.Subtype, "rfc822", true) == 0)
			{
				// When the parser left no embedded message, one is built from the part's header
				// text and the text parseMemoText extracts from the part, so that
				// ProcessMessageRFC822AttachmentType can read its subject and content.
				if(part.Body.Message == null)
				{
					part.Body.Message = new Message();
					part.Body.Message.Headers.String = new ByteString((part.Headers).ToString());
					part.Body.Message.Headers.Parse();

					MailText msg =  parseMemoText(part);
					part.Body.Message.Body.String = new ByteString(msg.Value);
					part.Body.Message.Body.Parse();

				}
				// Stores the embedded message as an attachment under this part's reference.
				ProcessMessageRFC822AttachmentType(part, partreference);	
			}
		}

		private void ProcessAttachmentType(Entity part, string partreference)
		{
			// Parts with an attachment disposition or an application type become NimAttachment
			// entries; other image, audio and video parts are written to a session temp file and
			// kept as inline image parts.
			bool bCheckAsAtt = 
				(String.Compare(part.Headers.ContentDisposition.Type, "attachment", true) == 0 ||
				String.Compare(part.Headers.ContentType.Type, "application", true) == 0);

			// The Content-ID identifies the image, and the encoding is kept on the image body
			// part.
			if(!bCheckAsAtt) 
			{
				// get Id
				string cid = part.Headers.ContentId.ToString();
				// get encoding 
				string encoding = part.Headers.ContentTransferEncoding.ToString();


				bool bTickID = false;
				// Without a Content-ID, the tick count and part reference make a name such as
				// "123456-1.2"; bTickID stops a second tick count being added below.
				if(cid.Length == 0)
				{
					int tick = Environment.TickCount;
					cid = tick.ToString() + "-" + partreference;
					bTickID = true;
				}
				// Remove '<' '>'
				else if(cid[0] == '<')
				{
					// Strips the first and last characters, turning "<abc@x>" into "abc@x".
					cid = cid.Substring(1);
					cid = cid.Substring(0,cid.Length - 1);
				}

				// The bare Content-ID is what an HTML "cid:" URL is matched against in
				// ProcessInlineContent; cid below grows into the file name.
				string reference = cid;

				// Add on filename to migrated GIF's
				if(part.Headers.ContentType.Name.Length > 0)
				{
					cid += "@";
					cid += part.Headers.ContentType.Name;

					if(String.Compare(part.Headers.ContentType.Type, "image", true) == 0)
					{
						int lastDot = part.Headers.ContentType.Name.LastIndexOf('.');
						if(lastDot == -1 || part.Headers.ContentType.Name.Length - lastDot > 5)
						{
							string ext = "." + part.Headers.ContentType.Subtype;
							cid += ext;
						}
					}					
				}
				else if(part.Headers.ContentType.Subtype.Length > 0)
				{
					if(!bTickID)
						cid += Environment.TickCount.ToString();

					cid += ".";
					cid += part.Headers.ContentType.Subtype;

				}

				// Slashes, question marks and colons are replaced so the name can serve as a file
				// name and as part of the "./temp/" URL.
				cid = cid.Replace('\\', '_');
				cid = cid.Replace('/', '_');
				cid = cid.Replace('?', '_');
				cid = cid.Replace(':', '_');

				// Find or create the TempFileManager
				TempFileMgr tfm = (TempFileMgr)HttpContext.Current.Session["TempFileMgr"];
				if(tfm == null)
				{
					tfm = new TempFileMgr();
					HttpContext.Current.Session["TempFileMgr"] = tfm;
				}

				// Get a real file that is attached to this session
				string realFile = tfm.GetTempFile(cid);

				// Open the image file and write the contents
				if(System.IO.File.Exists(realFile))
					System.IO.File.Delete(realFile);
				// Any existing file under this name is deleted first, so CreateNew always starts
				// an empty file; the content is written after removing the transfer encoding.
				FileStream fs = new FileStream(realFile, FileMode.CreateNew);
				BinaryWriter bw = new BinaryWriter(fs);
				byte[] btAtt = getAttachmentContent(part, false);

					bw.Write(btAtt);

				bw.Close();
				fs.Close();
				// Name is the temp file name that Body and ProcessInlineContent turn into
				// "./temp/<name>", and reference is the bare Content-ID.
				_bodyParts.Add(new BodyPart(cid, encoding, reference));
			}
			else 
			{

				// The file name comes from the Content-Type name parameter, then the
				// Content-Disposition filename, then the part's subject; a name is accepted only
				// if it is encoded-word text or has a dot after its first character.
				string attName = string.Empty;

				for(int i = 0; i < part.Headers.ContentType.NumParameters; i++)
				{
					if(String.Compare(part.Headers.ContentType.ParameterAt(i).Name, "name", true) == 0) 
					{
						// Only the first name parameter is looked at; "report" with no dot is
						// rejected and the disposition filename is tried next.
						string decodedFileName = part.Headers.ContentType.ParameterAt(i).Value;
						if(Priveren.Web.Common.Utility.IsWordEncoded(decodedFileName) || decodedFileName.IndexOf('.') > 0)
							attName = decodedFileName;
						break;
					}
				}
				// Errors while reading the disposition filename are ignored and leave the name
				// empty.
				if(attName.Length == 0)
				{				
					try
					{
						string decodedFileName = part.Headers.ContentDisposition.Filename;
						if (Priveren.Web.Common.Utility.IsWordEncoded(decodedFileName) || decodedFileName.IndexOf('.') > 0)
							attName = decodedFileName;
					}
					catch(Exception)
					{
					}

					if(attName.Length == 0)
					{
						// The fallback name is the subject with spaces, question marks and slashes
						// replaced by underscores, plus ".txt"; an empty subject gives just
						// ".txt".
						attName = part.Headers.Subject.Text.ToString().Replace(' ','_');
						attName = attName.Replace('?','_');
						attName = attName.Replace('/','_');
						attName = attName.Replace('\\','_');
						attName += ".txt";
					}
				}

				// A missing type or subtype leaves "/" or a string that starts or ends with '/',
				// for example "text/", and these fall back to application/octet-stream.
				string contenttype = part.Headers.ContentType.Type + "/" + part.Headers.ContentType.Subtype;

				if(contenttype.Length == 1 || contenttype[0] == '/' || contenttype[contenttype.Length - 1] == '/')
				{
					contenttype = "application/octet-stream";
				}

				// Content is the body with its base64 or quoted-printable encoding removed;
				// headers are not included.
				NimAttachment attachment = new NimAttachment(attName,
                    contenttype, "",
					partreference);
					attachment.Content = getAttachmentContent(part, false);
				_attachments.Add(attachment);
			}

		}

		// Since the Hunny library is broken in that it doesn't
		// store the headers in the correct format for a message 
		// type, this suits our purposes.
		private void ProcessMessageRFC822AttachmentType(Entity part, string partreference)
		{
			// The name is taken in order from the Content-Type name parameter, the disposition
			// filename, the embedded message's subject (spaces to underscores, plus ".eml"), or
			// "att" plus the tick count plus ".eml". Example: subject "Hi there" gives
			// "Hi_there.eml".
			string attName = "";
			for(int i = 0; i < part.Headers.ContentType.NumParameters; i++)
			{
				if(String.Compare(part.Headers.ContentType.ParameterAt(i).Name, "name", true) == 0) 
				{
					attName = part.Headers.ContentType.ParameterAt(i).Value;
					break;
				}
			}

			if(attName.Length == 0)
			{
				try {
					attName = part.Headers.ContentDisposition.Filename;
				}
				catch(Exception) {}

				// Errors reading the disposition filename are swallowed, leaving the subject
				// fallback.
				if(attName.Length == 0) {
					// Needs part.Body.Message, which ProcessMessageType makes sure exists before
					// calling here.
					attName = part.Body.Message.Headers.Subject.Text.ToString().Replace(' ', '_');
					if(attName.Length == 0)
					{
						attName = "att";
						attName += Environment.TickCount.ToString();
					}
					else 
					{
						attName = attName.Replace('/', '_');
						attName = attName.Replace('\\', '_');
						attName = attName.Replace('?', '_');
					}
					attName += ".eml";
				}
			}

			NimAttachment attachment = new NimAttachment(attName, "message/rfc822", 
				"",
				partreference);
			// Headers and body of the embedded message are stored without transfer decoding, so
			// the attachment is a complete message file.
			attachment.Content = getAttachmentContent(part.Body.Message, true);

			_attachments.Add(attachment);
		}


		//for inline images. replace the url with local urls
		private string ProcessInlineContent(string text)
		{
			// Exceptions are swallowed and the text is returned with whatever replacements were
			// made before the failure.
			try 
			{
				
				for(int index = 0; index < _bodyParts.Count; index++) 
				{
					BodyPart part = (BodyPart)_bodyParts[index];
					if(part.Type == TYPE_IMAGE && part.Used == false)
					{
						StringBuilder find = new StringBuilder("cid:");
						find.Append(part.PartReference);

						StringBuilder replace = new StringBuilder("./temp/");
						replace.Append(part.Name);

						if(text.IndexOf(find.ToString()) != -1)
						{	
							text = text.Replace(find.ToString(), replace.ToString());
							// Marking the image used stops Body from also adding it as a separate
							// img tag, and stops later HTML parts from rewriting the same
							// reference.
							part.Used= true;                            
						}
					}
				}
                
			}
			catch(Exception)
			{}

			return text;
		}

		/// <summary>
		/// set the message to be marked to read
		/// </summary>
		public bool SetMessageRead
		{
			set
			{
				// Setting the property writes the read state into the mailbox file found by the
				// same path rule as GetMessageFromServer; without a user (a composed message)
				// nothing happens.
				if(_user != null)
				{
					StringBuilder sb = new StringBuilder("");
					sb.AppendFormat("{0}\\{1}.mbx", _user.TopDirectory, 
						_folder.CompareTo("INBOX") == 0? "main" : _folder);

					IMailAPI_NET.Mailbox mbx = new IMailAPI_NET.Mailbox(sb.ToString());

					mbx.SetMessageRead(_uid, value);	
				}
			}
		}
		#endregion

		#region IMessage Implementation

		#region Public Properties

		/// <summary>
		/// Header is a snap shot of the message headers
		/// </summary>
		public string Header
		{
			// Header text as captured by ParseMessage; _Assemble does not update it.
			get {return _header;}
		}

		/// <summary>
		/// Gets or sets the mail flags for this message
		/// </summary>
		public string Flags
		{
			get 
			{
				return _flags;
			}
			set
			{
				_flags = value;
			}
		}

		/// <summary>
		/// Gets or sets if the message is plaintext or not
		/// </summary>
		public bool IsPlainText
		{
			get 
			{
				return _IsPlainText;
			}
			set
			{
				_IsPlainText = value;
			}
		}

		/// <summary>
		/// Gets the nuber of bytes for a message
		/// </summary>
		public long Size
		{
			// Size of the mailbox entry; 0 for a message built for sending.
			get 
			{
				return _size;
			}
		}

		/// <summary>
		/// Gets the unique identifier for this message 
		/// </summary>
		public uint Reference
		{
			// Returns the mailbox UID.
			get 
			{
				return _uid;
			}
		}

		/// <summary>
		/// Gets or sets the char set for this message
		/// </summary>
		public string CharSet
		{
			get
			{
				return _charset;
			}
			set
			{
				_charset = value;
			}
		}

		/// <summary>
		/// Gets or sets the date that this message was received
		/// </summary>
		public DateTime Date
		{
			get 
			{
				// ParseMessage stores local time; _Assemble writes this value as UTC in the RFC
				// 1123 "r" format.
				return _date;
			}
			set
			{
				_date = value;
			}
		}

		/// <summary>
		/// Gets the sender's email address
		/// </summary>
		public string FromAddress
		{
			get 
			{
				// Builds "Name <address>" or just "address", with the display name and address
				// each decoded from encoded-word form and written raw if decoding throws.
				StringBuilder frm = new StringBuilder("");

				// "Unknown" is returned when there is no sender, or when the decoded result is
				// empty.
				if(_from == null)
					return "Unknown";

				if(_from.DisplayName.Length > 0)
				{
					try
					{
						frm.Append(Priveren.Web.Common.Utility.DecodeText(_from.DisplayName));
					}
					catch
					{
						frm.Append(_from.DisplayName);
					}
					frm.Append(" <");
				}

				try
				{
					frm.Append(Priveren.Web.Common.Utility.DecodeText(_from.EmailAddress));
				}
				catch
				{
					frm.Append(_from.EmailAddress);
				}
				if(_from.DisplayName.Length > 0)
					frm.Append(">");

				if(frm.Length > 0)
				{
					return frm.ToString();
				}

				return "Unknown";
			}
		}
		
		public IAddress From
		{
			get 
			{
				return _from;
			}
			set
			{
				_from = value;
			}
		}

		/// <summary>
		/// Gets the recipient's email address
		/// </summary>
		public string ToAddresses
		{
			get
			{
				// Same format as FromAddress for every recipient, joined with "; ", or "Unknown"
				// for an empty list.
				StringBuilder addresses = new StringBuilder("");

				for(int i = 0; i < _to.Count; i++)
				{
					// seperate with ; if we already have one in the list
					if(i > 0)
					{
						addresses.Append("; ");
					}

					// Each entry is cast to NimAddress, so every To entry must be one for this
					// property to work.
					NimAddress addr = (NimAddress)_to[i];

					if(addr.DisplayName.Length > 0)
					{
						try
						{
							addresses.Append(Priveren.Web.Common.Utility.DecodeText(addr.DisplayName));
						}
						catch
						{
							addresses.Append(addr.DisplayName);
						}											
						addresses.Append(" <");
					}

					try
					{
						addresses.Append(Priveren.Web.Common.Utility.DecodeText(addr.EmailAddress));
					}
					catch
					{
						addresses.Append(addr.EmailAddress);
					}
					if(addr.DisplayName.Length > 0)
						addresses.Append(">");
				}

				if(addresses.Length > 0)
				{
					return addresses.ToString();
				}

				return "Unknown";
			}
		}

		public ArrayList To
		{
			// The live list is returned, so changes made through it show up in ToAddresses and in
			// _Assemble.
			get {return _to; }
		}

		public ArrayList Cc
		{
			get { return _cc; }
		}

		public ArrayList Bcc
		{
			get { return _bcc; }
		}

	
		/// <summary>
		/// Gets the reply address for a message
		/// </summary>
		public IAddress ReplyTo
		{
			get 
			{
				// Read from the entity headers on every call; only the first Reply-To address is
				// used, rebuilt from its text, and null is returned when there is none.
				if(_entity.Headers.ReplyTo.NumAddresses > 0)
				{
					NimAddress addr = new NimAddress(_entity.Headers.ReplyTo.AddressAt(0).ToString());
					return addr;
				}

				return null;
			}
		}

		/// <summary>
		/// Gets or sets the subject of the message
		/// </summary>
		public string Subject
		{
			get 
			{
				return _subject;
			}
			set
			{
				_subject = value;
			}
		}

		/// <summary>
		/// Gets or sets the message body
		/// </summary>
		public string Body
		{
			get 
			{
				// Reading the body marks the message read in the mailbox file when a user is set.
				SetMessageRead = true;	

				// Lazy evalation of body parts
				if (_processedBodyStructure == false) 
				{	
					// Walks the MIME tree if loading did not already do so.
					ProcessBodyPart(_entity, "");			
					_processedBodyStructure = true;
				} 

				string bodytext = string.Empty;
				// The joined HTML is cached in _body; a non-empty value given through the setter
				// is returned as it is.
				if(_body == null || _body.Length == 0) 
				{
					if(_bodyParts != null && _bodyParts.Count > 0)
					{
						for(int i = 0; i < _bodyParts.Count; i++) 
						{
							BodyPart part = (BodyPart)_bodyParts[i];
							// Images not referred to by any HTML part become separate img tags,
							// with a <br> before them when text already precedes.
							if(part.Type == TYPE_IMAGE)
							{
								if(part.Used == false)
								{
									if(bodytext.Length > 0)
										bodytext += "<br>";

									bodytext += "<img src=\"./temp/";
									bodytext += part.Name + "\"><br>";
								}
							}
							else 
							{
								string bodytemp = part.Content;
								if(bodytemp != null)
								{
									// Plain parts are already escaped and wrapped in <pre> by
									// ProcessPlainType, so they are appended without change.
									if(part.Type == TYPE_PLAIN)
									{
										bodytext += bodytemp;
									}
									else
									{
										// HTML parts get their cid: image references pointed at
										// the temp files, which also marks those images used.
										bodytemp = ProcessInlineContent(bodytemp);
										bodytext += bodytemp;
									}
								}
							}
						}
					}

					// An empty result is cached too, so a message with no displayable parts yields
					// "" and is rebuilt on the next read.
					_body = bodytext;
				}

				return _body;
			} 
			set
			{
				// _Assemble reads _body directly, so whatever is set here is what gets sent as the
				// HTML or plain body.
				_body = value;
			}
		}

		/// <summary>
		/// Gets the assembled message content
		/// </summary>
		public byte[] Content
		{
			get 
			{
				// Assembles once; later reads return the serialised form of the same assembled
				// entity.
				_Assemble();

				byte[] content = _entity.String.ToByteArray();
				return content;
			} 
		}

		/// <summary>
		/// Indicates if this message has any attachments or not
		/// </summary>
		public bool HasAttachments
		{
			// Counts both parsed attachments and those added with AddAttachment.
			get { return (_attachments.Count > 0); }
		}

		/// <summary>
		/// Returns the list of attachments for this message
		/// </summary>
		public ArrayList Attachments
		{
			get { return _attachments; }
		}

		public IAttachment GetAttachment(string partReference)
		{
			// Returns the first attachment whose reference matches exactly (case-sensitive), for
			// example "2" or "1.3", or null when none does.
			for(int count = 0; count < _attachments.Count; count++)
			{
				IAttachment attachment = (IAttachment)(_attachments[count]);
				if(partReference == attachment.PartReference)
				{
					return attachment;
				}
			}
			return null;
		}

		public string GetBodyPartText(string partReference)
		{
			// Lazy evalation of body parts
			if(_processedBodyStructure == false) 
			{
				// Unlike Body, this does not mark the message read and does not cache the text it
				// builds.
				ProcessBodyPart(_entity, "");
				_processedBodyStructure = true;
			}

			string bodytext = string.Empty;
			// for nim, body is lazy evalulated because we don't 
			// want to split the message into multiple parts (body, attachment...)
			if(_body == null || _body.Length == 0) 
			{
				// Used only while _body is empty; once Body has been read or set, that whole text
				// is returned for any reference.
				if(_bodyParts != null && _bodyParts.Count > 0)
				{
					for(int i = 0; i < _bodyParts.Count; i++) 
					{
						
						BodyPart part = (BodyPart)_bodyParts[i];
                        // References are compared ignoring case; the first matching part is
                        // rendered on its own, using the same rules as Body.
                        if (String.Compare(part.PartReference, partReference, true) == 0)
                        {
                            // An image that some HTML part has already used renders as an empty
                            // string here.
                            if (part.Type == TYPE_IMAGE)
                            {
                                if (part.Used == false)
                                {
                                    if (bodytext.Length > 0)
                                        bodytext += "<br>";

                                    bodytext += "<img src=\"./temp/";
                                    bodytext += part.Name + "\"><br>";
                                }

                            }
                            else
                            {

                                string bodytemp = part.Content;
                                if (bodytemp != null)
                                {
                                    if (part.Type == TYPE_PLAIN)
                                    {
                                        bodytext += bodytemp;
                                    }
                                    else
                                    {
                                        bodytemp = ProcessInlineContent(bodytemp);
                                        bodytext += bodytemp;
                                    }
                                }
                            }

                            // Returns as soon as the requested part is found, so later parts are
                            // not looked at.
                            return bodytext;
                        }
                       
					}
				}
			}

			// Reached when nothing matched, in which case _body is still empty and "" is returned.
			return _body;
		}
		#endregion //Public Properties

		#region Public Methods

		/// <summary>
		/// Adds a recipient's email address to the message
		/// </summary>
		/// <param name="address"></param>
		public void AddToAddress(IAddress address)
		{
			// Entries are stored as given; _Assemble later parses each one's ToString text into
			// header addresses.
			_to.Add(address);
		}

		/// <summary>
		/// Adds a carbon copy email address to the message
		/// </summary>
		/// <param name="address"></param>
		public void AddCcAddress(IAddress address)
		{
			_cc.Add(address);
		}

		/// <summary>
		/// Adds a hidden bcc email addresss to the message
		/// </summary>
		/// <param name="address"></param>
		public void AddBccAddress(IAddress address)
		{
			_bcc.Add(address);
		}


		/// <summary>
		/// Adds an attachment for the message
		/// </summary>
		/// <param name="attachment"></param>
		public void AddAttachment(IAttachment attachment)
		{
				// _Assemble reads ContentType, FileName and Content from each attachment when it
				// encodes it.
				_attachments.Add(attachment);
		}
		#endregion //Public Methods

		#endregion //IMessage Implementation

		private void BuildAddressList(ArrayList list, Hunny.Mime.AddressList addrList)
		{
			// The header list is cleared first, so it ends up mirroring the list exactly.
			addrList.DeleteAllAddresses();
			for(int i = 0; i < list.Count; i++)
			{
				IAddress addr = (IAddress)list[i];
				string addrStr = addr.ToString();
				// Semicolons become commas so one entry holding "a@x; b@y" parses into two header
				// addresses.
				addrStr = addrStr.Replace(';', ',');
				AddressList tmpList = new AddressList(new ByteString(addrStr));
				tmpList.Parse();
				for (int j = 0 ; j < tmpList.NumAddresses ; j++) 
				{
					Address tmpAddr = tmpList.AddressAt(j);
					addrList.AddAddress(tmpAddr);
				}
			}
		}

		private void RemoveContentHeaders(Headers partHeaders)
		{
			// Walks from the last field to the first, so removing a field by index does not shift
			// the fields still to be visited.
			int numFields = partHeaders.NumFields;
			
			for (int i = numFields-1; i >= 0 ; i--)
			{
				string fieldName = partHeaders.FieldAt(i).FieldName;

				// Field names whose first eight characters are "content-" (ignoring case) are
				// removed, such as Content-Type and Content-Transfer-Encoding; a name shorter than
				// that never matches.
				if (String.Compare(fieldName, 0, "content-", 0, 8, true) == 0) 
				{
					partHeaders.RemoveFieldAt(i);
				}
			}
		}

		private void RemoveNonContentHeaders(Headers partHeaders)
		{
			// The reverse filter: only content-* fields stay on the part.
			int numFields = partHeaders.NumFields;
			
			for (int i = numFields-1; i >= 0 ; i--)
			{
				string fieldName = partHeaders.FieldAt(i).FieldName;

				if (String.Compare(fieldName, 0, "content-", 0, 8, true) != 0) 
				{
					partHeaders.RemoveFieldAt(i);
				}
			}
		}

		private void EncodeBodyPart(Hunny.Mime.BodyPart bp, ByteString bsText)
		{
			// bsText must already hold bytes in _charset, which is also written as the part's
			// charset parameter.
			bp.Headers.ContentType.Charset = _charset;
			// iso-2022-jp, gb2312 and big5 (ignoring case) are base64 encoded; every other charset
			// is quoted-printable.
			if(
				String.Compare(_charset, "iso-2022-jp", true) == 0 ||
				String.Compare(_charset, "gb2312", true) == 0 ||
				String.Compare(_charset, "big5", true) == 0)
			{
				bp.Headers.ContentTransferEncoding.Type = "base64";
				Base64Encoder btEncoder = new Base64Encoder();
                bp.Body.String = btEncoder.Encode(bsText);
			}
			else
			{
				bp.Headers.ContentTransferEncoding.Type = "quoted-printable";
				QuotedPrintableEncoder qptEncoder = new QuotedPrintableEncoder();
				bp.Body.String = qptEncoder.Encode(bsText);
			}
		}

		private void _Assemble()
		{
			//only _Assemble once
			if(_isAssembled) return;
			// The flag is set at the start, so even a call that throws partway is not repeated.
			_isAssembled = true;

			// Recipient headers are rebuilt from the To, Cc and Bcc lists.
			BuildAddressList(_to, _entity.Headers.To);
			BuildAddressList(_cc, _entity.Headers.Cc);
			BuildAddressList(_bcc, _entity.Headers.Bcc);
			
			// The date is written in UTC with the RFC 1123 pattern and parsed back into the header
			// object.
			_entity.Headers.Date.String = new ByteString(_date.ToUniversalTime().ToString("r"));
			_entity.Headers.Date.Parse();

            // Sets the MIME-Version header to "1.0".
            _entity.Headers.FieldBody("Mime-Version").Text = new ByteString("1.0");
            
			// From is required here; its ToString text is parsed as a mailbox.
			_entity.Headers.From.DeleteAllAddresses();
			ByteString fromBS = new ByteString(_from.ToString());
			Hunny.Mime.Mailbox fromMailbox = new Hunny.Mime.Mailbox(fromBS);
			fromMailbox.Parse();
			_entity.Headers.From.AddAddress(fromMailbox);
			// The field keeps the encoded form, so Subject returns the encoded text after
			// assembly.
			_subject = Priveren.Web.Common.Utility.EncodeWordEx(_subject, _charset);
			_entity.Headers.Subject.String = new ByteString(_subject);
			_entity.Headers.Subject.Assemble();

			// Body text converted to bytes in _charset, for the text/plain or text/html part
			// below.
			ByteString bsBody = new ByteString(_body, _charset);

			//We may have a situation where we have an existing message, which has a different body
			//defines than we currently have - we cannot add another one in this case, as IsPlainText will
			//write out an invidualBody. The caller MUST reset the _entity.Body with the new content, and then
			//call _Assemble
			MediaType t = _entity.Headers.ContentType;

			// Only a top level that is not yet multipart/mixed is rebuilt; a message already
			// multipart/mixed keeps its parts, _body is not written, and only attachments are
			// appended below.
			if(t.TypeAsEnum() != MType.Multipart || 
				String.Compare(t.Subtype, "Mixed", true) != 0)
			{
				//if no body yet, create it.
				Hunny.Mime.BodyPart plainBodyPart = new Hunny.Mime.BodyPart();

				// Plain result: multipart/mixed containing one text/plain part holding _body,
				// followed by the attachments.
				if(_IsPlainText)
				{
					// The new part's non-content headers are removed, leaving only its own content
					// headers.
					_entity.Body.AddBodyPart(plainBodyPart);
					RemoveNonContentHeaders(plainBodyPart.Headers);

					plainBodyPart.Headers.ContentType.Type = "text";
					plainBodyPart.Headers.ContentType.Subtype = "plain";
					EncodeBodyPart(plainBodyPart, bsBody);
				}
				else
				{
					// Create a multi-part/alternative message to stand in as the only body part
					Hunny.Mime.BodyPart mpAltPart = new Hunny.Mime.BodyPart();
					// HTML result: multipart/mixed containing multipart/alternative with
					// text/plain (_plainText) and then text/html (_body), followed by the
					// attachments.
					_entity.Body.AddBodyPart(mpAltPart);
					mpAltPart.Headers.ContentType.Type = "multipart";
					mpAltPart.Headers.ContentType.Subtype = "alternative";
					mpAltPart.Headers.ContentType.CreateBoundary(0);

					// Create a text/plain part under the multi-part/alternative message
					Hunny.Mime.BodyPart plainTextBodyPart = new Hunny.Mime.BodyPart();
					// The plain alternative comes first because the MIME order of alternatives
					// runs from simplest to richest.
					mpAltPart.Body.AddBodyPart(plainTextBodyPart);

					plainTextBodyPart.Headers.ContentType.Type = "text";
					plainTextBodyPart.Headers.ContentType.Subtype = "plain";
					EncodeBodyPart(plainTextBodyPart, new ByteString(_plainText, _charset));

					// Add the HTML part of the multipart/alternative message
					mpAltPart.Body.AddBodyPart(plainBodyPart);
					// The HTML part is added last of the alternatives and holds _body.
					RemoveNonContentHeaders(plainBodyPart.Headers);
					
					plainBodyPart.Headers.ContentType.Type = "text";
					plainBodyPart.Headers.ContentType.Subtype = "html";
					EncodeBodyPart(plainBodyPart, bsBody);
					
				}

				// Make the return the body part of the mulitpart message
				Headers retainHeaders = _entity.Headers;
				// The top-level content headers described the old single-part body, so they are
				// dropped before the top level is declared as multipart/mixed.
				RemoveContentHeaders(retainHeaders);

				// This is a MIME multipart with the specific nature of the multipart 
				// and its subparst to be determined by parsing the top level mime part.
				retainHeaders.ContentType.Type = "multipart";
				// A new boundary separates the body part from the attachments added below.
				retainHeaders.ContentType.Subtype = "mixed";
				retainHeaders.ContentType.CreateBoundary(0);
			}

			// With either the singlepart or multipart message constructed, we can 
			// now append the attachments.
			for (int i = 0 ; i < _attachments.Count ; i++) 
			{
				// Every attachment, parsed or added, is appended as a further body part of the
				// top-level entity.
				IAttachment attachment = (IAttachment)_attachments[i];
				InsertAttachment(attachment);
			}
			// Serialises the whole tree into _entity.String, which Content turns into bytes.
			_entity.Assemble();
		}


		/// <summary>
		/// send this message
		/// </summary>
		public byte[] Send(UserData udUser)
		{
			// construct message to be sent out
			_Assemble();

			// we need to return the message in the sent state (to place it in mailbox)
			byte[] message = this.Content;

			// send the message
			using(SmtpHelper sh = new SmtpHelper())
			{
				// The assembled bytes are taken before sending so they can be stored as the sent
				// copy; the SmtpHelper is opened with the user's settings and disposed by the
				// using block even if sending throws.
				sh.OpenEx(udUser);
				sh.SendMessage(_entity);
			}

			// Returns the bytes taken before sending, not anything produced by the SMTP exchange.
			return message;
		}

		/// <summary>
		/// Inserts a new attachment
		/// </summary>
		/// <param name="attachment"></param>
		private void InsertAttachment(IAttachment attachment)
		{
			// Content arrives raw; only message/rfc822 attachments are kept as 8bit text, and
			// every other type is base64 encoded.
			ByteString content = new ByteString(attachment.Content);
				
			// default encoding
			EType encoding = EType.B8Bit;

			// if the attachment is not an email (message/rfc822), base64 encode it
			if(String.Compare(attachment.ContentType, "message/rfc822", true) != 0)
			{
				encoding = EType.Base64;
				Base64Encoder attEncoder = new Base64Encoder();
				content = attEncoder.Encode(content);
			}

			Hunny.Mime.BodyPart attachPart = new Hunny.Mime.BodyPart();
			_entity.Body.AddBodyPart(attachPart);

			// Name for MIME Content-Type: name=filename
			// e.g : application/doc;name=resum.doc
			Hunny.Mime.MediaType attContentType = attachPart.Headers.ContentType;

			// The attachment's content type string, for example "application/pdf", is parsed into
			// the part's Content-Type.
			attContentType.String = new ByteString(attachment.ContentType);
			attContentType.Parse();

			// The file name is encoded in _charset and used for both the Content-Type name and the
			// Content-Disposition filename.
			attContentType.Name = Priveren.Web.Common.Utility.EncodeWordEx(attachment.FileName, _charset);

			// Filename in MIME header "Content.Disposition: attachment; filename=filename.ext"
			DispositionType attDisposition = attachPart.Headers.ContentDisposition;
			attDisposition.FromEnum(DType.Attachment);
			attDisposition.Filename = attContentType.Name;
			
			// Set the transfer encoding and the content
			attachPart.Headers.ContentTransferEncoding.FromEnum(encoding);
			attachPart.Body.String = content;
		}

        // Removes the transfer encoding and converts the text from its charset to unicode
        public static string DecodeMailText(ByteString textIn,
            string encoding,
            string charset)
        {
            // First, remove transfer and content encodings

            ByteString bsin = ByteString.Empty;
            // Quoted-printable and base64 are removed, ignoring case; if a decoder throws, or the
            // encoding is anything else, the input bytes are used as they are.
            if (string.Compare(encoding, "quoted-printable", true) == 0)
            {
                try
                {
                    QuotedPrintableDecoder qptdec = new QuotedPrintableDecoder();
                    bsin = qptdec.Decode(textIn);
                }
                catch (Exception)
                {
                    bsin = textIn;
                }
            }
            else if (string.Compare(encoding, "base64", true) == 0)
            {
                try
                {
                    Base64Decoder btdec = new Base64Decoder();
                    bsin = btdec.Decode(textIn);
                }
                catch (Exception)
                {
                    bsin = textIn;
                }
            }
            else
            {
                bsin = textIn;
            }

           /*Now that we have our native encoding, we need to convert it to UNICODE*/
            string retValue = null;
            // utf-8 is converted through Encoding.UTF8 and any other name through
            // Encoding.GetEncoding; if that fails, for example for an unknown charset name, the
            // original still-encoded input text is returned.
            if (string.Compare(charset, "utf-8", true) == 0)
            {
                byte[] utf8Value = new byte[bsin.Length];
                bsin.CopyTo(0, utf8Value, 0, bsin.Length);
                try
                {
                    byte[] unicodeMsg = System.Text.Encoding.Convert(System.Text.Encoding.UTF8, System.Text.Encoding.Unicode, utf8Value);
                    retValue = System.Text.Encoding.Unicode.GetString(unicodeMsg);
                }
                catch (Exception)
                {
                    retValue = textIn.ToString();
                }

                return retValue;
            }
            else
            {
                byte[] binVal = new byte[bsin.Length];
                Array.Copy(bsin.Data, 0, binVal, 0, bsin.Length);
                try
                {
                    byte[] unicodeMsg = System.Text.Encoding.Convert(System.Text.Encoding.GetEncoding(charset), System.Text.Encoding.Unicode, binVal);
                    retValue = System.Text.Encoding.Unicode.GetString(unicodeMsg);
                }
                catch (Exception)
                {
                    retValue = textIn.ToString();
                }
                return retValue;
            }
        }

		public static byte[] GetRawMessageBodyPart(UserData udUser, string mailbox, uint sequencenumber, string partreference, string encoding)
		{
			// A null user throws CustomException.
			if(udUser == null)
				throw new CustomException("Invalid User");
			
				// sequencenumber is used as the UID. Loading parses the whole message and writes
				// any inline image files, and only then is the attachment with exactly this
				// reference looked up.
				NimMessage message = new NimMessage(udUser, mailbox, sequencenumber);
				message.GetMessageFromServer();
				// Returns the decoded attachment bytes, or null when the message did not load or
				// no attachment has this reference; the encoding parameter is not read.
				IAttachment attachment = message.GetAttachment(partreference);
				if(attachment != null)
				{
					return attachment.Content;
				}
			return null;		
		}

        #region Image Urls in Message Body

        // Get all embedded image URLs from a String the HTML content
        private ArrayList GetImageUrls(ByteString htmlText)
        {
            // Scans the raw bytes between Offset and Offset + Length for img tags and collects
            // each distinct src URL that starts with "./temp", in order of first appearance.
            int pos = htmlText.Offset;
            int endPos = pos + htmlText.Length;
            byte[] mem = htmlText.Data;

            // Scan through finding tag
            ArrayList imgUrls = new ArrayList();
            while (pos < endPos)
            {
                // Each round finds a tag, its closing '>', and the double-quoted src value inside
                // it.
                pos = FindImgTag(pos, endPos, mem);
                if (pos >= endPos)
                    break;
                int tagBegin = pos;
                int tagEnd = FindTagEnd(tagBegin, endPos, mem);
                // A tag with no double-quoted src gives urlBegin == tagEnd, so the URL is empty
                // and skipped.
                int urlBegin = GetImgUrlBegin(tagBegin, tagEnd, mem);
                int urlEnd = GetImgUrlEnd(urlBegin, tagEnd, mem);
                String imgUrl = Encoding.ASCII.GetString(mem, urlBegin, urlEnd - urlBegin);
                // Duplicates are found by a linear search of the list gathered so far.
                if (imgUrl.IndexOf("./temp") == 0)
                {
                    bool bFound = false;
                    for (int count = imgUrls.Count, i = 0; i < count; i++)
                    {
                        if (imgUrl.Equals(imgUrls[i]))
                        {
                            bFound = true;
                            break;
                        }
                    }
                    if (!bFound)
                        imgUrls.Add(imgUrl);
                }
                // Scanning resumes after the tag just handled.
                pos = tagEnd;
            }
            return imgUrls;
        }

        // Searches for the opening of a tag, returns endPos if not found
        private static int FindImgTag(int pos, int endPos, byte[] text)
        {
            // Looks for '<', then "img" in any case, then a space, and returns the index of the
            // '<'. The scan stops four bytes early so the four look-ahead reads stay inside the
            // range; a tab or newline after "img" does not count.
            int endScan = endPos - 4;   // "<img ".Length
            while (pos < endScan)
            {
                byte ch = text[pos++];
                if (ch == LESS_THAN_SIGN)
                {
                    // ORing with 32 lower-cases ASCII letters, so 'I' (73) becomes 'i' (105).
                    ch = (byte)(text[pos++] | ((byte)32));
                    if (ch == (byte)105)    // 'i'
                    {
                        ch = (byte)(text[pos++] | ((byte)32));
                        if (ch == (byte)109)    // 'm'
                        {
                            ch = (byte)(text[pos++] | ((byte)32));
                            if (ch == (byte)103)    // 'g'
                            {
                                ch = text[pos++];
                                // On any mismatch pos steps back one byte so the byte just read is
                                // checked again as a possible '<'.
                                if (ch == SPACE)
                                    return pos - 5;
                                else
                                    pos--;
                            }
                            else
                                pos--;
                        }
                        else
                            pos--;
                    }
                    else
                        pos--;
                }
            }
            return endPos;
        }

        // Searches for the end of a tag, returns endPos if not found
        private static int FindTagEnd(int pos, int endPos, byte[] text)
        {
            // Returns the index just after the first '>', or endPos when there is none.
            while (pos < endPos)
            {
                byte ch = text[pos++];
                if (ch == GREATER_THAN_SIGN)
                    break;
            }
            return pos;
        }

        // Searches for the beginning of a image URL, returns endPos if not found
        private static int GetImgUrlBegin(int pos, int endPos, byte[] text)
        {
            // Looks for "src" in any case followed directly by =" and returns the index after the
            // quote, or endPos when there is none; single-quoted or unquoted values are not found.
            int endScan = endPos - 3;   // "src="
            while (pos < endScan)
            {
                byte ch = (byte)(text[pos++] | ((byte)32));
                if (ch == (byte)115)    // 's'
                {
                    ch = (byte)(text[pos++] | ((byte)32));
                    if (ch == (byte)114)    // 'r'
                    {
                        ch = (byte)(text[pos++] | ((byte)32));
                        if (ch == (byte)99)     // 'c'
                        {
                            ch = text[pos++];
                            // As in FindImgTag, a mismatched byte is read again from the outer
                            // loop.
                            if (ch == EQUALS_SIGN)
                            {
                                ch = text[pos++];
                                if (ch == QUOTATION_MARK)
                                    return pos;
                                else
                                    pos--;
                            }
                            else
                                pos--;
                        }
                        else
                            pos--;
                    }
                    else
                        pos--;
                }
            }
            return endPos;
        }

        // Searches for the end of the image URL, returns endPos if not found
        private static int GetImgUrlEnd(int pos, int endPos, byte[] text)
        {
            // Returns the index of the closing double quote, or endPos when there is none.
            while (pos < endPos)
            {
                byte ch = text[pos];
                if (ch == QUOTATION_MARK)
                    break;
                pos++;
            }
            return pos;
        }

        // Replace the relative image URLs with CIDs in the body
        private ByteString ReplaceImageUrls(ByteString text, Hashtable cids)
        {
            // Copies the text into a new builder and replaces each src URL that starts with
            // "./temp/" (ignoring case) with "cid:" plus the value looked up in cids for that URL;
            // 500 extra bytes of capacity leave room for the longer URLs.
            int pos = text.Offset;
            int endPos = pos + text.Length;
            byte[] mem = text.Data;
            // copyBegin marks the start of text not yet copied; each replacement copies up to the
            // URL start and then skips past the old URL.
            int copyBegin = pos;
            ByteStringBuilder bldr = new ByteStringBuilder(text.Length + 500);

            while (true)
            {
                pos = FindImgTag(pos, endPos, mem);
                if (pos >= endPos)
                {
                    break;
                }

                int tagBegin = pos;
                int tagEnd = FindTagEnd(tagBegin, endPos, mem);
                int urlBegin = GetImgUrlBegin(tagBegin, tagEnd, mem);
                int urlEnd = GetImgUrlEnd(urlBegin, tagEnd, mem);
                String imgUrl = Encoding.ASCII.GetString(mem, urlBegin, urlEnd - urlBegin);
				// Example: src="./temp/a.gif" with cids["./temp/a.gif"] = "abc@x" becomes
				// src="cid:abc@x"; other URLs are copied unchanged with the surrounding text.
				if(String.Compare(imgUrl, 0, "./temp/", 0, 7, true) == 0)
				{
					String cid = (String)cids[imgUrl];
					// Replace attachment file with cid
					bldr.Append(mem, copyBegin, urlBegin - copyBegin);
					bldr.Append("cid:");
					bldr.Append(cid);
					copyBegin = urlEnd;
				}
                pos = tagEnd;
            }

            // Copy rest of text if any remains
            bldr.Append(mem, copyBegin, endPos - copyBegin);
            return bldr.ToByteString();
        }

        #endregion //Image Urls in Message Body

		#region Static Helper Functions

		// Reads the contents of the specified file
		private static ByteString ReadFile(string fileName)
		{
			// Reads the whole file in 8 KB chunks into a builder presized to the file length.
			ByteStringBuilder bldr = new ByteStringBuilder();

			// Get the size of the file to set the initial capacity of the CharBuilder
			FileInfo file = new FileInfo(fileName);
			// The length is cast to int for the capacity.
			int len = (int)file.Length;
			bldr.Capacity = len;

			// Open the file
			FileStream stream = file.OpenRead();

			// Read 8K at a time
			byte[] buffer = new byte[8*1024];
			while(true)
			{
				// A read that returns 0 marks the end of the file.
				int cnt = stream.Read(buffer, 0, buffer.Length);
				if(cnt == 0)
					break;
				bldr.Append(buffer, 0, cnt);
			} // while(true)

			// Close the stream
			stream.Close();

			// Return the resulting CharBuilder which converts to a String
			return bldr.ToByteString();
		}

		private static MailText parseMemoText(Hunny.Mime.Entity aMessage)
		{
			// Picks the body text of a message entity by media type; a missing Content-Type counts
			// as text/plain.
			MailText mailText = null;			
			string mediaType = "text";
			string subType = "plain";

			Headers msgHeaders = aMessage.Headers;
			if(msgHeaders.HasField("Content-Type"))
			{
				mediaType = msgHeaders.ContentType.Type;
				subType = msgHeaders.ContentType.Subtype;
			}

			// message is compatible with RFC 822
			if(String.Compare(mediaType, "text", true) == 0)
			{
				// message/rfc822 and multipart are handled by their own helpers; application,
				// image, audio and video give empty US-ASCII text.
				mailText = parseMemoText_Text(aMessage);
			}
			else if(String.Compare(mediaType, "message", true) == 0 && String.Compare(subType, "rfc822", true) == 0)
			{
				mailText = parseMemoText_Message(aMessage);
			}
			else if(String.Compare(mediaType, "multipart", true) == 0)
			{
				mailText = parseMemoText_Multipart(aMessage);
			}
			else
			{
				// application/* or image/* or audio/* or video/*
				mailText = new MailText("", "US-ASCII");
			}

			return mailText;
		}

		//
		// Recurse function to descend the picture
		//
		private static MailText parseMemoText_Text(Entity aEntity)
		{
			// MIME headers
			Headers mimeHeader = aEntity.Headers;
			// Decodes a text entity using its own headers: transfer encoding first, then charset,
			// defaulting to US-ASCII.
			Body mimeBody = aEntity.Body;

			// mailText
			ByteString bsfText = mimeBody.String;
			EType encType = EType.B8Bit;
			string strEncoding = "";

			// start checking
			if(mimeHeader.HasField("Content-Transfer-Encoding"))
			{
				// Anything from a comma onward is cut from the recorded encoding name, so "base64,
				// x" is kept as "base64"; the enum used for decoding comes from the header
				// separately.
				string tmpEncoding = mimeHeader.ContentTransferEncoding.ToString();
				int index = tmpEncoding.IndexOf(',');

				if(index >= 0)
	        		 tmpEncoding = tmpEncoding.Substring(0, index);

				strEncoding = tmpEncoding;

				encType = mimeHeader.ContentTransferEncoding.AsEnum();
			}
			
			// Decoder failures are ignored and the bytes are kept as they were.
			if(encType == EType.QuotedPrintable)
			{
				try
				{
					QuotedPrintableDecoder qptdec = new QuotedPrintableDecoder();
					bsfText = qptdec.Decode(bsfText);
				}
				catch
				{}
			}
			else if(encType == EType.Base64)
			{	
				try
				{
					Base64Decoder btdec = new Base64Decoder();
					bsfText = btdec.Decode(bsfText);
				}
				catch
				{}
			}
    
			string retVal;
			string charSet = "US-ASCII";
			if(mimeHeader.ContentType.Charset.Length > 0)
				charSet = mimeHeader.ContentType.Charset;
		byte[] btConvertedCharSet;
		try
		{
			// The charset conversion goes through EncodingTool; if it throws, the bytes are read
			// directly as text.
			btConvertedCharSet = EncodingTool.ConvertTo(bsfText.ToByteArray(), charSet);
			retVal =  EncodingTool.GetString(btConvertedCharSet);
		}
		catch	//if we get any kind of exception, just use the original, since it will basically be ascii
		{
			retVal = bsfText.ToString();
		}
		
		// The encoding name is kept in the result only when the part had a transfer-encoding
		// header.
		if(strEncoding.Length > 0)
			return new MailText(retVal, strEncoding, charSet);
        
		return new MailText(retVal, charSet);
	}

		//
		// Recurse function to descend the picture
		//
		private static MailText parseMemoText_Text(Entity aEntity, ref NimMessage.BodyPart bodyPart)
		{
			// MIME headers
			Headers mimeHeader = aEntity.Headers;
			// Decodes a body part with the encoding and charset stored in its BodyPart, which
			// ProcessPlainType and ProcessHtmlType set from the part's headers.
			Body mimeBody = aEntity.Body;

			// mailText
			ByteString bsfText = ByteString.Empty;
			// For plain quoted-printable text, a byte state machine runs before decoding: outside
			// links, a soft break "=\r\n" becomes a real CRLF, so lines wrapped by the sender stay
			// broken in the <pre> view; inside a link it is left for the decoder, which removes it
			// and joins the link. Example: "word=\r\nmore" becomes "word\r\nmore".
			if(bodyPart.Type == NimMessage.TYPE_PLAIN)
			{
				int state = 0;
				ByteString inText = mimeBody.String;
				ByteStringBuilder bsb = new ByteStringBuilder();
				for(int i = 0; i < inText.Length; i++)
				{
					byte ch = inText[i];
					switch(state)
					{
						case 0:
							// '=' is special only in quoted-printable text, so other plain parts
							// are copied byte for byte.
							if(ch == '=' && String.Compare(bodyPart.Encoding, "quoted-printable", true) == 0)
							{
								state = 1;
								break;
							}
							else if(i == 0 || IsWhiteSpace(inText[i - 1]))
							{
								// Link matching starts only at the first byte or after a
								// whitespace byte, the same rule AnchorPlainTextLink uses for
								// whitespace.
								if(ch == 'h' || ch == 'H')
									state = 3;
								else if(ch == 'f' || ch == 'F')
									state = 4;
								else if(ch == 'w' || ch == 'W')
									state = 5;
							}
							bsb.Append(ch);
							break;
						// "=" followed by anything other than CR is restored unchanged for the
						// decoder, for example "=3D".
						case 1:
							if(ch == '\r')
							{
								state = 2;
							}
							else
							{
								bsb.Append((byte)'=');
								bsb.Append(ch);
								state = 0;
							}
							break;

						// "=\r" followed by a byte other than LF is restored as all three bytes.
						case 2:
							if(ch == '\n')
							{
								bsb.Append(CRLF);
							}
							else
							{
								bsb.Append((byte)'=');
								bsb.Append((byte)'\r');
								bsb.Append(ch);
							}
							state = 0;
							break;

						// A byte that breaks the match sends the state back to 0 and is copied,
						// without being checked again as '=' or as the start of a new link.
						case 3:
							if(ch == 't' || ch == 'T')
								state = 6;
							else
								state = 0;
							bsb.Append(ch);
							break;

						case 4:
							if(ch == 't' || ch == 'T')
								state = 14;
							else
								state = 0;
							bsb.Append(ch);
							break;

						case 5:
							if(ch == 'w' || ch == 'W')
								state = 18;
							else
								state = 0;
							bsb.Append(ch);
							break;

						case 6:
							if(ch == 't' || ch == 'T')
								state = 7;
							else
								state = 0;
							bsb.Append(ch);
							break;

						case 7:
							if(ch == 'p' || ch == 'P')
								state = 8;
							else
								state = 0;
							bsb.Append(ch);
							break;

						case 8:
							if(ch == 's' || ch == 'S')
								state = 11;
							else if(ch == ':')
								state = 9;
							else
								state = 0;
							bsb.Append(ch);
							break;

						case 9:
							if(ch == '/')
								state = 10;
							else
								state = 0;
							bsb.Append(ch);
							break;

						case 10:
							if(ch == '/')
								state = 20;
							else
								state = 0;
							bsb.Append(ch);
							break;

						case 11:
							if(ch == ':')
								state = 12;
							else
								state = 0;
							bsb.Append(ch);
							break;

						case 12:
							if(ch == '/')
								state = 13;
							else
								state = 0;
							bsb.Append(ch);
							break;

						case 13:
							if(ch == '/')
								state = 20;
							else
								state = 0;
							bsb.Append(ch);
							break;

						case 14:
							if(ch == 'p' || ch == 'P')
								state = 15;
							else
								state = 0;
							bsb.Append(ch);
							break;

						case 15:
							if(ch == ':')
								state = 16;
							else
								state = 0;
							bsb.Append(ch);
							break;

						case 16:
							if(ch == '/')
								state = 17;
							else
								state = 0;
							bsb.Append(ch);
							break;

						case 17:
							if(ch == '/')
								state = 20;
							else
								state = 0;
							bsb.Append(ch);
							break;

						case 18:
							if(ch == 'w' || ch == 'W')
								state = 19;
							else
								state = 0;
							bsb.Append(ch);
							break;

						case 19:
							if(ch == '.')
								state = 20;
							else
								state = 0;
							bsb.Append(ch);
							break;

						// Inside a link every byte, including '=', is copied until whitespace ends
						// it.
						case 20:
							if(IsWhiteSpace(ch))
								state = 0;
							bsb.Append(ch);
							break;
					}
				}
				// HTML parts skip the state machine and decode the body bytes as they are.
				bsfText = bsb.ToByteString();
			}
			else
			{
				// NOTE - HTML already is encoded in this fashion
                bsfText = mimeBody.String;
            }

			// Transfer decoding follows the BodyPart's encoding, ignoring case; decoder failures
			// are ignored and the bytes kept.
			if(String.Compare(bodyPart.Encoding, "quoted-printable", true) == 0)
			{
				try
				{
					QuotedPrintableDecoder qptdec = new QuotedPrintableDecoder();
					bsfText = qptdec.Decode(bsfText);
				}
				catch
				{}
			}
			else if(String.Compare(bodyPart.Encoding, "base64", true) == 0)
			{	
				try
				{
					Base64Decoder btdec = new Base64Decoder();
					bsfText = btdec.Decode(bsfText);
				}
				catch
				{}
			}


			// utf-8 goes through Encoding.UTF8 and any other charset through Encoding.GetEncoding
			// with the name mapped in the BodyPart constructor; on failure, for example an unknown
			// name, the bytes are read directly as text.
			string retVal;
			// if the charset is "utf-8" we have to do two conversions
			if(String.Compare(bodyPart.Charset, "utf-8", true) == 0)
			{
				byte[] utf8Value = new byte[bsfText.Length];
				bsfText.CopyTo(0, utf8Value, 0, bsfText.Length);
				try
				{
					byte[] unicodeMsg = System.Text.Encoding.Convert(System.Text.Encoding.UTF8, System.Text.Encoding.Unicode, utf8Value);
					retVal = System.Text.Encoding.Unicode.GetString(unicodeMsg);
				}
				catch(Exception)
				{
					retVal = bsfText.ToString();
				}
			}
			else
			{
				byte[] binVal = new byte[bsfText.Length];
				Array.Copy(bsfText.ToByteArray(), 0, binVal, 0 ,bsfText.Length);
				try
				{
					byte[] unicodeMsg = System.Text.Encoding.Convert(System.Text.Encoding.GetEncoding(bodyPart.Charset), System.Text.Encoding.Unicode, binVal);
					retVal = System.Text.Encoding.Unicode.GetString(unicodeMsg);
				}
				catch(Exception)
				{
					retVal = bsfText.ToString();
				}
			}

			// The encoding name is kept in the result only when the part had one.
			if(bodyPart.Encoding.Length>0)
				return new MailText(retVal, bodyPart.Encoding, bodyPart.Charset);

			return new MailText(retVal, bodyPart.Charset);
		}

		private static MailText parseMemoText_Message(Hunny.Mime.Entity aMessage)
		{
			// partial and external-body get short summary text; any other subtype, rfc822
			// included, gives the raw body text as US-ASCII.
			MailText mailText;

			Headers mimeHeader = aMessage.Headers;
			Body mimeBody = aMessage.Body;

			string subType = mimeHeader.ContentType.Subtype;
	
			if(String.Compare(subType, "partial", true) == 0)
			{
				mailText = parseMemoText_MessagePartial(aMessage);
			}
			else if(String.Compare(subType, "external-body", true) == 0)
			{
				mailText = parseMemoText_MessageExternalBody(aMessage);
			}
			else
			{
				mailText = new MailText(mimeBody.String.ToString(), "US-ASCII");
			}

			return mailText;
		}

		//
		// Recurse function to descend the picture
		//
		private static MailText parseMemoText_MessagePartial(Hunny.Mime.Entity aEntity)
		{
			// Builds "[This is part 2 of a total of 3 parts]" from the number and total
			// parameters; a missing total becomes "?" and a missing number is left blank.
			string msgNumber = "";
			string msgTotal = "";

			// get Media Type param to id this message
			MediaType mediaType = aEntity.Headers.ContentType;
			int n = mediaType.NumParameters;
			for(int i = 0; i < n; i++)
			{
				Parameter para = mediaType.ParameterAt(i);
				string name = para.Name;
				string val = para.Value;
				if(String.Compare(name, "number", true) == 0)
				{
					msgNumber = val;
				}
				if(String.Compare(name, "total", true) == 0)
				{
					msgTotal = val;
				}
			}

			if(msgTotal.Length == 0)
				msgTotal = "?";

			StringBuilder sb = new StringBuilder(30);
			sb.Append("[This is part ");
			sb.Append(msgNumber);
			sb.Append(" of a total of ");
			sb.Append(msgTotal);
			sb.Append(" parts]");

			return new MailText(sb.ToString(), "US-ASCII");
		}

		//
		// Recurse function to descend the picture
		//
		private static MailText parseMemoText_MessageExternalBody(Hunny.Mime.Entity aEntity)
		{
			// MIME headers
			ByteString externBody = new ByteString("[The body of this message is stored elsewhere]\r\n\r\n");

			// get Media Type param to id this message
			MediaType mediaType = aEntity.Headers.ContentType;

			// build this string b/c we use it A LOT!
			ByteStringBuilder sb = new ByteStringBuilder(30);
			// Output is the fixed notice, one "name: value" line for each Content-Type parameter,
			// an empty line, and then the embedded message text if there is one.
			sb.Append(externBody);

			int num = mediaType.NumParameters;
			for(int i = 0; i < num; i++)
			{
				Parameter para = mediaType.ParameterAt(i);
				sb.Append(para.Name);
				sb.Append((byte)':');
				sb.Append((byte)' ');
				sb.Append(para.Value);
				sb.Append(CRLF);
			}

			sb.Append(CRLF);

			Hunny.Mime.Message msg = aEntity.Body.Message;
			if(msg != null)
				sb.Append(msg.String);

			return  new MailText(sb.ToString(), "US-ASCII");	
		}

		private static MailText parseMemoText_Multipart(Hunny.Mime.Entity aMessage)
		{
			// Only the first leaf is used: multipart levels descend into their first child until a
			// text part or something else is reached.
			return parseMemoText_Multipart_Recursive(aMessage);
		}

		//
		// Recurse function to descend the picture
		//
		private static MailText parseMemoText_Multipart_Recursive(Hunny.Mime.Entity aEntity)
		{
			// Example: multipart/mixed, then multipart/alternative, then text/plain returns that
			// text/plain; if the first leaf is an image, or a multipart has no children, the
			// result is empty US-ASCII text.
			MailText mailText = null;

			// MIME headers
			Headers mimeHeader = aEntity.Headers;

			// MIME body
			Body mimeBody = aEntity.Body;

			string mediaType = "text";

			if(mimeHeader.HasField("Content-Type"))
			{
				mediaType = mimeHeader.ContentType.Type;
			}

			if(String.Compare(mediaType, "multipart", true) == 0)
			{
				if(mimeBody.NumBodyParts > 0)
				{
					Hunny.Mime.BodyPart firstBodyPart = mimeBody.BodyPartAt(0);
					mailText = parseMemoText_Multipart_Recursive(firstBodyPart);
				}
			}
			else if(String.Compare(mediaType, "text", true) == 0)
			{
				mailText = parseMemoText_Text(aEntity);
			}

			if(mailText == null)
			{
				// application/* or image/* or audio/* or video/*
				mailText = new MailText("", "US-ASCII");
			}

			return mailText;
		}

		private byte[] getAttachmentContent(Hunny.Mime.Entity aEntity, bool bIncludeHeader)
		{
			// MIME headers
			Headers mimeHeader = aEntity.Headers;

			// MIME body
			Body mimeBody = aEntity.Body;

			// With headers, the result is the header text, CRLF and the body text, undecoded,
			// which gives a complete .eml file for message/rfc822 parts.
			StringBuilder sb = new StringBuilder("");
			if(bIncludeHeader)
			{
				sb.AppendFormat("{0}\r\n{1}",mimeHeader.ToString(), mimeBody.ToString());
			}
			else
			{
				sb.Append(mimeBody.ToString());
			}
			
			// mailText
			ByteString bsfText = new ByteString(sb.ToString());

			// Without headers, base64 or quoted-printable bodies are decoded, matching the whole
			// encoding value ignoring case; any other encoding, or a decoder failure, leaves the
			// bytes as they are.
			if(!bIncludeHeader && mimeHeader.HasField("Content-Transfer-Encoding"))
			{
				string strEncoding = mimeHeader.ContentTransferEncoding.String.ToString();
				if(String.Compare(strEncoding, "base64", true) == 0)
				{	
					try
					{
						Base64Decoder btdec = new Base64Decoder();
						bsfText = btdec.Decode(bsfText);
					}
					catch
					{}
				}
				else if(String.Compare(strEncoding, "quoted-printable", true) == 0)
				{
					try
					{
						QuotedPrintableDecoder qptdec = new QuotedPrintableDecoder();
						bsfText = qptdec.Decode(bsfText);
					}
					catch
					{}
				}			
			}
			
			return bsfText.ToByteArray();
		}

		private static bool partContainsText(Hunny.Mime.Entity aEntity)
		{
			// boolean flag to start as not being text
			bool bText = false;

			// message text type set to "text" by default
			string mediaType = "text";

			// True for a text part, or for a multipart with a text part anywhere below it; a
			// missing Content-Type counts as text.
			Headers mimeHeader = aEntity.Headers;
			Body mimeBody = aEntity.Body;

			if(mimeHeader.HasField("Content-Type"))
			{
				mediaType = mimeHeader.ContentType.Type;
			}

			if(String.Compare(mediaType, "text", true) == 0)
			{
				bText = true;
			}
			else if(String.Compare(mediaType, "multipart", true) == 0)
			{
				// Stops at the first child subtree that contains text.
				int i, n;
				for(i = 0, n = mimeBody.NumBodyParts; i < n; i++)
				{
					Hunny.Mime.BodyPart bodyPart = mimeBody.BodyPartAt(i);

					if(partContainsText(bodyPart))
					{
						bText = true;
						break;
					}
				}
			}
			return bText;
		}
		#endregion

        #region IDisposable Members

        /// <summary>
        /// Dispose the message.
        /// </summary>
		public void Dispose()
		{
			// Only managed state is released; no finalizer calls Dispose(false).
			Dispose(true);
		}

		/// <summary>
		/// Dispose the message.
		/// </summary>
		/// <param name="disposing"></param>
		protected virtual void Dispose(bool disposing) 
		{
			// Lists are cleared and references dropped; afterwards the object is not meant to be
			// used, and reads that reach _entity or other nulled fields throw.
			if(disposing) 
			{
				_to.Clear();
				_cc.Clear();
				_bcc.Clear();
				_bodyParts.Clear();
				_attachments.Clear();
				_entity = null;
				_header = null;
				_flags = null;
				_subject = null;
				_body = null;
				_folder = null;
				_charset = null;
			}
		}

		#endregion
	}
}
