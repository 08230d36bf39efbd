// Stand-in for Hunny.Mail, the mail client library, which cannot be had here. Own code written
// from its callers. SmtpClient speaks SMTP for real over TcpClient (multi-line replies, EHLO
// capabilities, AUTH PLAIN and CRAM-MD5, MAIL/RCPT/DATA with dot-stuffing, RSET, QUIT).
// Imap4Client is only a plain stand-in: nothing in the project makes one, and it reaches no server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Hunny.Base;

namespace Hunny.Mail
{
    public class SmtpClient : IDisposable
    {
        private TcpClient _tcp;
        private Stream _stream;
        private readonly List<string> _capabilities = new List<string>();
        private bool _atLineStart = true;
        private bool _afterCR;

        public int ReplyCode { get; private set; }
        public string ReplyText { get; private set; } = string.Empty;
        public int NumCapabilities { get { return _capabilities.Count; } }

        public string CapabilityAt(int index) { return _capabilities[index]; }

        public bool HasCapability(string name)
        {
            return _capabilities.Exists(c => string.Compare(c.Split(' ')[0], name, true) == 0);
        }

        public void Connect(string host, int port)
        {
            _tcp = new TcpClient(host, port);
            _stream = _tcp.GetStream();
            ReadReply();
        }

        public void Ehlo(string domain)
        {
            List<string> lines = Command("EHLO " + domain);
            _capabilities.Clear();
            if (ReplyCode / 100 == 2)
                _capabilities.AddRange(lines.GetRange(1, lines.Count - 1));
        }

        public void Helo(string domain) { Command("HELO " + domain); }

        public void AuthCramMd5(string user, string password)
        {
            Command("AUTH CRAM-MD5");
            if (ReplyCode != 334) return;
            byte[] challenge = Convert.FromBase64String(ReplyText.Trim());
            using (HMACMD5 hmac = new HMACMD5(Encoding.UTF8.GetBytes(password)))
            {
                string digest = BitConverter.ToString(hmac.ComputeHash(challenge)).Replace("-", "").ToLowerInvariant();
                Command(Convert.ToBase64String(Encoding.UTF8.GetBytes(user + " " + digest)));
            }
        }

        public void AuthPlain(string user, string password)
        {
            Command("AUTH PLAIN " + Convert.ToBase64String(Encoding.UTF8.GetBytes("\0" + user + "\0" + password)));
        }

        public void MailFrom(string address, string parameters)
        {
            Command("MAIL FROM:<" + address + ">" + (string.IsNullOrEmpty(parameters) ? "" : " " + parameters));
        }

        public void RcptTo(string address, string parameters)
        {
            Command("RCPT TO:<" + address + ">" + (string.IsNullOrEmpty(parameters) ? "" : " " + parameters));
        }

        public void Data() { Command("DATA"); }

        /// <summary>
        /// Sends message data after DATA. Type bits: 1 starts the data, 4 dot-stuffs lines and
        /// turns bare LF into CRLF, 2 ends the data with "." and reads the reply.
        /// </summary>
        public void SendLines(byte[] buffer, int length, int type)
        {
            if ((type & 1) != 0)
            {
                _atLineStart = true;
                _afterCR = false;
            }
            MemoryStream output = new MemoryStream();
            for (int i = 0; i < length; i++)
            {
                byte b = buffer[i];
                if ((type & 4) != 0)
                {
                    if (_atLineStart && b == '.') output.WriteByte((byte)'.');
                    if (b == '\n' && !_afterCR) output.WriteByte((byte)'\r');
                }
                output.WriteByte(b);
                _afterCR = b == '\r';
                _atLineStart = b == '\n';
            }
            if ((type & 2) != 0)
            {
                if (!_atLineStart) output.Write(new byte[] { 13, 10 }, 0, 2);
                output.Write(Encoding.ASCII.GetBytes(".\r\n"), 0, 3);
            }
            _stream.Write(output.GetBuffer(), 0, (int)output.Length);
            if ((type & 2) != 0)
                ReadReply();
        }

        public void Rset() { Command("RSET"); }

        public void Disconnect()
        {
            try
            {
                if (_tcp != null && _tcp.Connected) Command("QUIT");
            }
            catch (IOException)
            {
            }
            Dispose();
        }

        public void Dispose()
        {
            if (_tcp != null) _tcp.Close();
            _tcp = null;
        }

        private List<string> Command(string line)
        {
            byte[] data = Encoding.ASCII.GetBytes(line + "\r\n");
            _stream.Write(data, 0, data.Length);
            return ReadReply();
        }

        /// <summary>Reads a reply ("250-..." lines up to "250 ..."); gives the text of each line.</summary>
        private List<string> ReadReply()
        {
            List<string> lines = new List<string>();
            string line;
            do
            {
                line = ReadLine();
                lines.Add(line.Length > 4 ? line.Substring(4) : string.Empty);
            }
            while (line.Length > 3 && line[3] == '-');
            ReplyCode = int.Parse(line.Substring(0, 3));
            ReplyText = string.Join("\r\n", lines.ToArray());
            return lines;
        }

        private string ReadLine()
        {
            StringBuilder sb = new StringBuilder();
            int b;
            while ((b = _stream.ReadByte()) != '\n')
            {
                if (b < 0) throw new IOException("The SMTP server closed the connection");
                if (b != '\r') sb.Append((char)b);
            }
            return sb.ToString();
        }
    }

    public enum Imap4StatusCode { OK, No, Bad }

    public class Response { }

    public class SearchResponse : Response
    {
        private readonly int[] _matches;

        internal SearchResponse(int[] matches) { _matches = matches; }

        public int NumMatches { get { return _matches.Length; } }

        public int Match(int index) { return _matches[index]; }
    }

    /// <summary>Plain stand-in: there is no IMAP server behind it, so every command fails.</summary>
    public class Imap4Client
    {
        private readonly List<Response> _responses = new List<Response>();

        public Imap4StatusCode CommandStatus { get; private set; } = Imap4StatusCode.Bad;
        public int NumResponses { get { return _responses.Count; } }

        public Response ResponseAt(int index) { return _responses[index]; }

        public void Search(string charset, ByteString criteria)
        {
            CommandStatus = Imap4StatusCode.Bad;
            throw new NotSupportedException("No IMAP server in this stand-in");
        }
    }
}
