// Stand-in for Hunny.Mime, the MIME library, which cannot be had here. Own code written from its
// callers: a DOM of nodes that each hold their text (String), Parse() it into parts and
// Assemble() it back. RFC 5322 headers (unfolded, typed field bodies made on first use),
// multipart bodies split on their boundary, message/rfc822 bodies, address lists, dates with
// zones, and base64 / quoted-printable coders.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Hunny.Base;

namespace Hunny.Mime
{
    public enum MType { Text, Multipart, Message, Application, Audio, Image, Video }

    public enum EType { B8Bit, QuotedPrintable, Base64 }

    public enum DType { Attachment }

    public class Node
    {
        private ByteString _string = ByteString.Empty;

        public ByteString String
        {
            get { return _string; }
            set { _string = value ?? ByteString.Empty; }
        }

        public virtual void Parse() { }

        public virtual void Assemble() { }

        public override string ToString() { return String.ToString(); }

        /// <summary>Splits at the separator where it stands outside quotes, angle brackets and comments.</summary>
        internal static List<string> SplitOutside(string text, char separator)
        {
            List<string> pieces = new List<string>();
            int depth = 0, start = 0;
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                if (quoted)
                {
                    if (ch == '\\') i++;
                    else if (ch == '"') quoted = false;
                }
                else if (ch == '"') quoted = true;
                else if (ch == '<' || ch == '(') depth++;
                else if ((ch == '>' || ch == ')') && depth > 0) depth--;
                else if (ch == separator && depth == 0)
                {
                    pieces.Add(text.Substring(start, i - start));
                    start = i + 1;
                }
            }
            pieces.Add(text.Substring(start));
            return pieces;
        }

        internal static string Unquote(string s)
        {
            s = s.Trim();
            if (s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"')
                return Regex.Replace(s.Substring(1, s.Length - 2), @"\\(.)", "$1");
            return s;
        }
    }

    /// <summary>An unstructured field body: its text is its String.</summary>
    public class FieldBody : Node
    {
        public ByteString Text
        {
            get { return String; }
            set { String = value; }
        }

        internal virtual bool IsEmpty { get { return String.ToString().Trim().Length == 0; } }
    }

    /// <summary>Content-Transfer-Encoding.</summary>
    public class Mechanism : FieldBody
    {
        public string Type { set { String = new ByteString(value); } }

        public override void Parse() { String = new ByteString(String.ToString().Trim()); }

        public EType AsEnum()
        {
            switch (String.ToString().Trim().ToLowerInvariant())
            {
                case "quoted-printable": return EType.QuotedPrintable;
                case "base64": return EType.Base64;
                default: return EType.B8Bit;
            }
        }

        public void FromEnum(EType type)
        {
            Type = type == EType.Base64 ? "base64" : type == EType.QuotedPrintable ? "quoted-printable" : "8bit";
        }
    }

    public class Parameter
    {
        internal Parameter(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }
        public string Value { get; internal set; }
    }

    /// <summary>A field body of a value followed by "; name=value" parameters.</summary>
    public class ParameterizedBody : FieldBody
    {
        protected string _value = string.Empty;
        private readonly List<Parameter> _parameters = new List<Parameter>();

        public int NumParameters { get { return _parameters.Count; } }

        public Parameter ParameterAt(int index) { return _parameters[index]; }

        internal override bool IsEmpty { get { return _value.Length == 0; } }

        protected string GetParameter(string name)
        {
            Parameter p = _parameters.Find(x => string.Compare(x.Name, name, true) == 0);
            return p == null ? string.Empty : p.Value;
        }

        protected void SetParameter(string name, string value)
        {
            Parameter p = _parameters.Find(x => string.Compare(x.Name, name, true) == 0);
            if (p != null) p.Value = value;
            else _parameters.Add(new Parameter(name, value));
        }

        public override void Parse()
        {
            List<string> pieces = SplitOutside(String.ToString(), ';');
            _value = pieces[0].Trim();
            _parameters.Clear();
            for (int i = 1; i < pieces.Count; i++)
            {
                int eq = pieces[i].IndexOf('=');
                if (eq > 0)
                    _parameters.Add(new Parameter(pieces[i].Substring(0, eq).Trim(), Unquote(pieces[i].Substring(eq + 1))));
            }
        }

        public override void Assemble()
        {
            StringBuilder sb = new StringBuilder(_value);
            foreach (Parameter p in _parameters)
            {
                string value = Regex.IsMatch(p.Value, "^[^][()<>@,;:\\\\\"/?=\\s]+$") ? p.Value
                    : "\"" + p.Value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
                sb.Append(";\r\n\t").Append(p.Name).Append('=').Append(value);
            }
            String = new ByteString(_value.Length == 0 ? string.Empty : sb.ToString());
        }
    }

    /// <summary>Content-Type: type/subtype with parameters.</summary>
    public class MediaType : ParameterizedBody
    {
        public string Type
        {
            get { int slash = _value.IndexOf('/'); return slash < 0 ? _value : _value.Substring(0, slash); }
            set { _value = value + "/" + Subtype; }
        }

        public string Subtype
        {
            get { int slash = _value.IndexOf('/'); return slash < 0 ? string.Empty : _value.Substring(slash + 1); }
            set { _value = Type + "/" + value; }
        }

        public string Charset
        {
            get { return GetParameter("charset"); }
            set { SetParameter("charset", value); }
        }

        public string Name
        {
            get { return GetParameter("name"); }
            set { SetParameter("name", value); }
        }

        public MType TypeAsEnum()
        {
            switch (Type.ToLowerInvariant())
            {
                case "multipart": return MType.Multipart;
                case "message": return MType.Message;
                case "application": return MType.Application;
                case "audio": return MType.Audio;
                case "image": return MType.Image;
                case "video": return MType.Video;
                default: return MType.Text;
            }
        }

        public void CreateBoundary(int seed)
        {
            SetParameter("boundary", "=_Part_" + Guid.NewGuid().ToString("N"));
        }

        internal string Boundary { get { return GetParameter("boundary"); } }
    }

    /// <summary>Content-Disposition.</summary>
    public class DispositionType : ParameterizedBody
    {
        public string Type { get { return _value; } }

        public string Filename
        {
            get { return GetParameter("filename"); }
            set { SetParameter("filename", value); }
        }

        public void FromEnum(DType type)
        {
            _value = "attachment";
        }
    }

    /// <summary>An RFC 822 date; Zone is the offset from UTC in minutes.</summary>
    public class DateTime : FieldBody
    {
        private static readonly string[] Months = { "jan", "feb", "mar", "apr", "may", "jun", "jul", "aug", "sep", "oct", "nov", "dec" };
        private static readonly Dictionary<string, int> Zones = new Dictionary<string, int>
        {
            { "UT", 0 }, { "UTC", 0 }, { "GMT", 0 }, { "Z", 0 }, { "EST", -300 }, { "EDT", -240 },
            { "CST", -360 }, { "CDT", -300 }, { "MST", -420 }, { "MDT", -360 }, { "PST", -480 }, { "PDT", -420 },
        };
        private bool _set;

        public DateTime() { }

        public DateTime(ByteString text) { String = text; }

        public int Year { get; private set; } = 1970;
        public int Month { get; private set; } = 1;
        public int Day { get; private set; } = 1;
        public int Hour { get; private set; }
        public int Minute { get; private set; }
        public int Second { get; private set; }
        public int Zone { get; private set; }

        internal override bool IsEmpty { get { return !_set; } }

        public override void Parse()
        {
            string text = Regex.Replace(String.ToString(), @"\([^)]*\)", " ");
            int day = 0, month = 0, year = -1, hour = 0, minute = 0, second = 0, zone = 0;
            bool time = false, zoneSet = false;
            foreach (string token in Regex.Split(text, @"[\s,]+"))
            {
                Match m;
                if (token.Length == 0) continue;
                if (!time && (m = Regex.Match(token, @"^(\d{1,2}):(\d{2})(?::(\d{2}))?$")).Success)
                {
                    hour = int.Parse(m.Groups[1].Value);
                    minute = int.Parse(m.Groups[2].Value);
                    second = m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : 0;
                    time = true;
                }
                else if (time && !zoneSet && (m = Regex.Match(token, @"^([+-])(\d{2})(\d{2})$")).Success)
                {
                    zone = (int.Parse(m.Groups[2].Value) * 60 + int.Parse(m.Groups[3].Value)) * (m.Groups[1].Value == "-" ? -1 : 1);
                    zoneSet = true;
                }
                else if (time && !zoneSet && Zones.ContainsKey(token.ToUpperInvariant()))
                {
                    zone = Zones[token.ToUpperInvariant()];
                    zoneSet = true;
                }
                else if (Regex.IsMatch(token, @"^\d+$"))
                {
                    if (day == 0) day = int.Parse(token);
                    else if (year < 0) year = int.Parse(token);
                }
                else if (token.Length >= 3 && Array.IndexOf(Months, token.Substring(0, 3).ToLowerInvariant()) >= 0 && month == 0)
                {
                    month = Array.IndexOf(Months, token.Substring(0, 3).ToLowerInvariant()) + 1;
                }
            }
            if (day == 0 || month == 0 || year < 0) return;
            Year = year < 50 ? year + 2000 : year < 100 ? year + 1900 : year;
            Month = month;
            Day = day;
            Hour = hour;
            Minute = minute;
            Second = second;
            Zone = zone;
            _set = true;
        }

        public override void Assemble()
        {
            if (!_set) return;
            System.DateTime dt = new System.DateTime(Year, Month, Day, Hour, Minute, Second);
            int abs = Math.Abs(Zone);
            String = new ByteString(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0:ddd, d MMM yyyy HH:mm:ss} {1}{2:00}{3:00}", dt, Zone < 0 ? "-" : "+", abs / 60, abs % 60));
        }
    }

    public class Address : Node { }

    /// <summary>One address: display name, local part and domain.</summary>
    public class Mailbox : Address
    {
        public Mailbox(ByteString text) { String = text; }

        public string DisplayName { get; private set; } = string.Empty;
        public string LocalPart { get; private set; } = string.Empty;
        public string Domain { get; private set; } = string.Empty;

        public override void Parse()
        {
            string text = String.ToString().Trim();
            string spec;
            int lt = -1;
            bool quoted = false;
            for (int i = 0; i < text.Length && lt < 0; i++)
            {
                if (text[i] == '\\' && quoted) i++;
                else if (text[i] == '"') quoted = !quoted;
                else if (text[i] == '<' && !quoted) lt = i;
            }
            if (lt >= 0)
            {
                DisplayName = Unquote(text.Substring(0, lt));
                int gt = text.IndexOf('>', lt);
                spec = gt < 0 ? text.Substring(lt + 1) : text.Substring(lt + 1, gt - lt - 1);
            }
            else
            {
                Match comment = Regex.Match(text, @"\(([^)]*)\)");
                DisplayName = comment.Success ? comment.Groups[1].Value.Trim() : string.Empty;
                spec = Regex.Replace(text, @"\([^)]*\)", "");
            }
            spec = Regex.Replace(spec, @"\s+", "");
            int at = spec.LastIndexOf('@');
            LocalPart = at < 0 ? spec : spec.Substring(0, at);
            Domain = at < 0 ? string.Empty : spec.Substring(at + 1);
        }
    }

    public class AddressList : FieldBody
    {
        private readonly List<Address> _addresses = new List<Address>();

        public AddressList() { }

        public AddressList(ByteString text) { String = text; }

        public int NumAddresses { get { return _addresses.Count; } }

        internal override bool IsEmpty { get { return _addresses.Count == 0; } }

        public Address AddressAt(int index) { return _addresses[index]; }

        public void AddAddress(Address address) { _addresses.Add(address); }

        public void DeleteAllAddresses() { _addresses.Clear(); }

        public override void Parse()
        {
            _addresses.Clear();
            // A group "name: a, b;" lists its members.
            string text = Regex.Replace(String.ToString(), "^[^\"<:]*:(.*?);?\\s*$", "$1");
            foreach (string piece in SplitOutside(text, ','))
            {
                if (piece.Trim().Length == 0) continue;
                Mailbox box = new Mailbox(new ByteString(piece.Trim()));
                box.Parse();
                _addresses.Add(box);
            }
        }

        public override void Assemble()
        {
            List<string> list = _addresses.ConvertAll(a => a.String.ToString());
            String = new ByteString(string.Join(",\r\n\t", list.ToArray()));
        }
    }

    public class Field
    {
        internal Field(string name, FieldBody body)
        {
            FieldName = name;
            Body = body;
        }

        public string FieldName { get; private set; }
        internal FieldBody Body { get; private set; }

        public override string ToString() { return FieldName + ": " + Body.String.ToString(); }
    }

    public class Headers : Node
    {
        private readonly List<Field> _fields = new List<Field>();

        public int NumFields { get { return _fields.Count; } }

        public Field FieldAt(int index) { return _fields[index]; }

        public void RemoveFieldAt(int index) { _fields.RemoveAt(index); }

        public bool HasField(string name)
        {
            Field f = Find(name);
            return f != null && !f.Body.IsEmpty;
        }

        /// <summary>The body of the named field, made (empty) when the field is missing.</summary>
        public FieldBody FieldBody(string name)
        {
            Field f = Find(name);
            if (f == null)
            {
                f = new Field(name, Create(name));
                _fields.Add(f);
            }
            return f.Body;
        }

        public MediaType ContentType { get { return (MediaType)FieldBody("Content-Type"); } }
        public Mechanism ContentTransferEncoding { get { return (Mechanism)FieldBody("Content-Transfer-Encoding"); } }
        public DispositionType ContentDisposition { get { return (DispositionType)FieldBody("Content-Disposition"); } }
        public FieldBody ContentId { get { return FieldBody("Content-ID"); } }
        public FieldBody Subject { get { return FieldBody("Subject"); } }
        public DateTime Date { get { return (DateTime)FieldBody("Date"); } }
        public AddressList From { get { return (AddressList)FieldBody("From"); } }
        public AddressList To { get { return (AddressList)FieldBody("To"); } }
        public AddressList Cc { get { return (AddressList)FieldBody("Cc"); } }
        public AddressList Bcc { get { return (AddressList)FieldBody("Bcc"); } }
        public AddressList ReplyTo { get { return (AddressList)FieldBody("Reply-To"); } }

        private Field Find(string name)
        {
            return _fields.Find(f => string.Compare(f.FieldName, name, true) == 0);
        }

        private static FieldBody Create(string name)
        {
            switch (name.ToLowerInvariant())
            {
                case "content-type": return new MediaType();
                case "content-transfer-encoding": return new Mechanism();
                case "content-disposition": return new DispositionType();
                case "date": return new DateTime();
                case "from":
                case "to":
                case "cc":
                case "bcc":
                case "reply-to":
                case "sender": return new AddressList();
                default: return new FieldBody();
            }
        }

        public override void Parse()
        {
            _fields.Clear();
            string unfolded = Regex.Replace(String.ToString(), @"\r?\n(?=[ \t])", "");
            foreach (string line in unfolded.Split('\n'))
            {
                int colon = line.IndexOf(':');
                if (colon <= 0) continue;
                string name = line.Substring(0, colon).Trim();
                FieldBody body = Create(name);
                body.String = new ByteString(line.Substring(colon + 1).Trim());
                body.Parse();
                _fields.Add(new Field(name, body));
            }
        }

        public override void Assemble()
        {
            StringBuilder sb = new StringBuilder();
            foreach (Field f in _fields)
            {
                f.Body.Assemble();
                if (!f.Body.IsEmpty)
                    sb.Append(f.ToString()).Append("\r\n");
            }
            String = new ByteString(sb.ToString());
        }
    }

    public class Entity : Node
    {
        public Entity()
        {
            Headers = new Headers();
            Body = new Body(this);
        }

        public Headers Headers { get; private set; }
        public Body Body { get; private set; }

        public override void Parse()
        {
            string text = String.ToString();
            Match blank = Regex.Match(text, @"^\r?\n|\r?\n\r?\n");
            string head = blank.Success ? text.Substring(0, blank.Index) : text;
            Headers.String = new ByteString(head.Length == 0 ? head : head + "\r\n");
            Headers.Parse();
            Body.String = new ByteString(blank.Success ? text.Substring(blank.Index + blank.Length) : string.Empty);
            Body.Parse();
        }

        public override void Assemble()
        {
            Headers.Assemble();
            Body.Assemble();
            String = new ByteString(Headers.String.ToString() + "\r\n" + Body.String.ToString());
        }
    }

    public class Message : Entity
    {
        public Message() { }

        public Message(ByteString text) { String = text; }
    }

    public class BodyPart : Entity { }

    public class Body : Node
    {
        private readonly Entity _owner;
        private readonly List<BodyPart> _parts = new List<BodyPart>();

        internal Body(Entity owner) { _owner = owner; }

        public Message Message { get; set; }

        public int NumBodyParts { get { return _parts.Count; } }

        public BodyPart BodyPartAt(int index) { return _parts[index]; }

        public void AddBodyPart(BodyPart part) { _parts.Add(part); }

        public override void Parse()
        {
            _parts.Clear();
            Message = null;
            MediaType type = _owner.Headers.ContentType;
            string text = String.ToString();
            if (type.TypeAsEnum() == MType.Multipart && type.Boundary.Length > 0)
            {
                MatchCollection lines = Regex.Matches(text, "(?:^|\\r?\\n)--" + Regex.Escape(type.Boundary) + "(--)?[ \\t]*(?:\\r?\\n|$)");
                for (int i = 0; i + 1 < lines.Count && !lines[i].Groups[1].Success; i++)
                {
                    int start = lines[i].Index + lines[i].Length;
                    BodyPart part = new BodyPart();
                    part.String = new ByteString(text.Substring(start, lines[i + 1].Index - start));
                    part.Parse();
                    _parts.Add(part);
                }
            }
            else if (type.TypeAsEnum() == MType.Message && string.Compare(type.Subtype, "rfc822", true) == 0)
            {
                Message = new Message(String);
                Message.Parse();
            }
        }

        public override void Assemble()
        {
            MediaType type = _owner.Headers.ContentType;
            if (type.TypeAsEnum() == MType.Multipart && _parts.Count > 0)
            {
                if (type.Boundary.Length == 0) type.CreateBoundary(0);
                StringBuilder sb = new StringBuilder();
                foreach (BodyPart part in _parts)
                {
                    part.Assemble();
                    sb.Append("--").Append(type.Boundary).Append("\r\n").Append(part.String.ToString()).Append("\r\n");
                }
                sb.Append("--").Append(type.Boundary).Append("--\r\n");
                String = new ByteString(sb.ToString());
            }
            else if (Message != null)
            {
                Message.Assemble();
                String = Message.String;
            }
        }
    }

    public class Base64Encoder
    {
        public ByteString Encode(ByteString data)
        {
            return new ByteString(Convert.ToBase64String(data.ToByteArray(), Base64FormattingOptions.InsertLineBreaks));
        }
    }

    public class Base64Decoder
    {
        public ByteString Decode(ByteString data)
        {
            string text = Regex.Replace(data.ToString(), "[^A-Za-z0-9+/]", "");
            return new ByteString(Convert.FromBase64String(text.PadRight((text.Length + 3) / 4 * 4, '=')));
        }
    }

    public class QuotedPrintableEncoder
    {
        public ByteString Encode(ByteString data)
        {
            StringBuilder sb = new StringBuilder();
            int lineLength = 0;
            for (int i = 0; i < data.Length; i++)
            {
                byte b = data[i];
                if (b == '\r' && i + 1 < data.Length && data[i + 1] == '\n') continue;
                if (b == '\n')
                {
                    sb.Append("\r\n");
                    lineLength = 0;
                    continue;
                }
                bool lineEnd = i + 1 == data.Length || data[i + 1] == '\r' || data[i + 1] == '\n';
                string code = (b >= 33 && b <= 126 && b != '=') || ((b == ' ' || b == '\t') && !lineEnd)
                    ? ((char)b).ToString() : "=" + b.ToString("X2");
                if (lineLength + code.Length > 75)
                {
                    sb.Append("=\r\n");
                    lineLength = 0;
                }
                sb.Append(code);
                lineLength += code.Length;
            }
            return new ByteString(sb.ToString());
        }
    }

    public class QuotedPrintableDecoder
    {
        public ByteString Decode(ByteString data)
        {
            MemoryStream ms = new MemoryStream();
            byte[] d = data.Data;
            for (int i = 0; i < d.Length; i++)
            {
                if (d[i] != '=')
                {
                    ms.WriteByte(d[i]);
                }
                else if (i + 2 < d.Length && d[i + 1] == '\r' && d[i + 2] == '\n')
                {
                    i += 2;
                }
                else if (i + 1 < d.Length && d[i + 1] == '\n')
                {
                    i += 1;
                }
                else if (i + 2 < d.Length && Uri.IsHexDigit((char)d[i + 1]) && Uri.IsHexDigit((char)d[i + 2]))
                {
                    ms.WriteByte(Convert.ToByte(((char)d[i + 1]).ToString() + (char)d[i + 2], 16));
                    i += 2;
                }
                else
                {
                    ms.WriteByte(d[i]);
                }
            }
            return new ByteString(ms.ToArray());
        }
    }
}
