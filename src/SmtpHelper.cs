/*
 * Wraps one SmtpClient connection for sending assembled MIME entities. Open connects and greets,
 * and OpenEx also authenticates, but only when the session holds the needed values. SendMessage
 * then runs MAIL FROM, RCPT TO and DATA on that same connection, and Dispose resets and
 * disconnects it. Each step checks the server reply code and throws ApplicationException with the
 * reply text on failure.
 */
using System;
using System.Text.RegularExpressions;
using System.IO;
using System.Web;

using Hunny.Base;
using Hunny.Mail;
using Hunny.Mime;
using IMailAPI_NET;
using Mailbox = Hunny.Mime.Mailbox;
using Priveren.Web.Common;

namespace Priveren.Web.Mail
{
	/// <summary>
	/// Summary description for SmtpHelper.
	/// </summary>
	public class SmtpHelper : IDisposable
	{
		public SmtpHelper()
		{
			client = null;
		}

		public void Open(string sServer)
		{
			string		server = AppSettings.GetSetting("SmtpServer");
			if (sServer.Length > 0)
			{
				server = sServer;
			}

			int	iPort = 0;
			// The port is read from the SMTP service's registry key; if that value is missing, 25
			// is used and also written back as the default.
			RegSettings.GetRegValue("SYSTEM\\CurrentControlSet\\Services\\SMTPD32\\Parameters", "Port", ref iPort, 25);

			client = new SmtpClient();
			try
			{
				client.Connect(server, iPort);
				if (client.ReplyCode != 220)
					throw new ApplicationException(client.ReplyText);
			}
			catch(Exception e)
			{
				throw e;
			}
			client.Ehlo(server);
			// ReplyCode/100%10 takes the hundreds digit, so 502 gives 5 and 250 gives 2. A 5xx
			// reply to EHLO falls back to HELO, and any reply other than 2xx after that aborts.
			if (client.ReplyCode/100%10 == 5)
				client.Helo(server);
			if (client.ReplyCode/100%10 != 2)
				throw new ApplicationException(client.ReplyText);
		}

		public void OpenEx(UserData udUser)
		{
            // Without both session values this does nothing: no connection is opened, so a later
            // SendMessage finds client null and throws.
            if (HttpContext.Current.Session["Word"] != null && HttpContext.Current.Session["SecToken"] != null)
            {
                this.Open(udUser.Server);
                string password = HttpContext.Current.Session["Word"].ToString();
                // Example: a decrypted value "pw123TOK" with token "TOK" leaves "pw123" after the
                // Substring below.
                string secToken = HttpContext.Current.Session["SecToken"].ToString();

                // decrypt the current (Nims) logged in password
                password = CryptoUtil.DecryptTripleDES(password);

                // remove the security token appended to password
                password = password.Substring(0, password.Length-secToken.Length);
				

				string loginName = 
					(HttpContext.Current.Session["LoginName"] == null)
						? udUser.Name + '@' + udUser.Domain
						: HttpContext.Current.Session["LoginName"].ToString();

                // CRAM-MD5?
                if (SupportsCramMd5())
                {
                    // If the CRAM-MD5 exchange fails, it is cleared with RSET and retried as AUTH
                    // PLAIN with the same credentials before giving up.
                    client.AuthCramMd5(loginName, password);
                    if (client.ReplyCode/100%10 != 2)
                    {
                        client.Rset();
						client.AuthPlain(loginName, password);
						if (client.ReplyCode/100%10 != 2)
							throw new ApplicationException(client.ReplyText);
                    }
                }
                else
                {
					client.AuthPlain(loginName, password);
					if (client.ReplyCode/100%10 != 2)
						throw new ApplicationException(client.ReplyText);
                }
            }
        }
        
		public void SendMessage(Entity message)
		{
			if (client == null)
				throw new ApplicationException("");
			
			// The serialized entity is read up front so that its byte length can be offered as the
			// SIZE parameter when the server advertises that capability.
			ByteString buffer = message.String;
			string	size = "";
			if (client.HasCapability("SIZE"))
				size=String.Format("SIZE={0}", buffer.Length);
			Mailbox from = (Mailbox)message.Headers.From.AddressAt(0);
			string	fromEmailAddress = String.Format("{0}@{1}", from.LocalPart, from.Domain);
			client.MailFrom(fromEmailAddress, size);
			if (client.ReplyCode/100%10 != 2)
				throw new ApplicationException(client.ReplyText);
			// Each To, Cc and Bcc address becomes one RCPT TO. An address with no domain is sent
			// as its local part alone, and the first rejected recipient aborts the send.
			for (int i = 0; i < message.Headers.To.NumAddresses; i++)
			{
				Mailbox to = (Mailbox)message.Headers.To.AddressAt(i);
				string toEmailAddress = "";
				string domain = to.Domain;
				string localPart = to.LocalPart;
				if (domain.Length > 0)
					toEmailAddress=String.Format("{0}@{1}", localPart, domain);
				else
					toEmailAddress=localPart;
				client.RcptTo(toEmailAddress, "");
				if (client.ReplyCode/100%10 != 2)
					throw new ApplicationException(client.ReplyText);
			}
			for (int i = 0; i < message.Headers.Cc.NumAddresses; i++)
			{
				Address address = message.Headers.Cc.AddressAt(i);
				string toEmailAddress = "";
				string domain = ((Mailbox)address).Domain;
				string localPart = ((Mailbox)address).LocalPart;
				if (domain.Length > 0) 
					toEmailAddress=String.Format("{0}@{1}", localPart, domain);
				else
					toEmailAddress=localPart;
				client.RcptTo(toEmailAddress, "");
				if (client.ReplyCode/100%10 != 2)
					throw new ApplicationException(client.ReplyText);
			}
			for (int i = 0; i < message.Headers.Bcc.NumAddresses; i++)
			{
				Address address = message.Headers.Bcc.AddressAt(i);
				string toEmailAddress = "";
				string domain = ((Mailbox)address).Domain;
				string localPart = ((Mailbox)address).LocalPart;
				if (domain.Length > 0)
					toEmailAddress=String.Format("{0}@{1}", localPart, domain);
				else
					toEmailAddress=localPart;
				client.RcptTo(toEmailAddress, "");
				if (client.ReplyCode/100%10 != 2)
					throw new ApplicationException(client.ReplyText);
			}
			// The Bcc header is removed only after its addresses were used as recipients, so those
			// recipients still get the message without being listed in it. The entity is
			// reassembled because buffer still holds the old bytes.
			if (message.Headers.HasField("Bcc"))
			{
			    for (int i = 0; i < message.Headers.NumFields; i++)
				{
				    Field field = message.Headers.FieldAt(i);
				    if (String.Compare(field.ToString(), 0, "Bcc", 0, 3, true) == 0)
				    {
					    message.Headers.RemoveFieldAt(i);
					    message.Assemble();
					    buffer = message.String;
					    break;
				    }
				}
			}

			client.Data();
			// 354 is the SMTP go-ahead for message content; any other reply ends the send before
			// data is written.
			if (client.ReplyCode != 354)
				throw new ApplicationException(client.ReplyText);
			bool first = true;
			int type;
			byte[] bufferBin = new byte[8192];
			MemoryStream ms = new MemoryStream(buffer.Data);
			int lenBin = ms.Read(bufferBin, 0, bufferBin.Length);
			while (lenBin > 0)
			{
				// Every 8192-byte chunk is sent with type 4, and the first chunk also gets bit 1.
				type = 4;
				if (first)
				{
					type |= 1;
					first = false;
				}
				client.SendLines(bufferBin, lenBin, type);
				lenBin = ms.Read(bufferBin, 0, bufferBin.Length);
			}
			// The loop exits once Read returns 0, so this final call passes a zero length with
			// type 6.
			type = 6;
			client.SendLines(bufferBin, lenBin, type);
			if (client.ReplyCode/100%10 != 2)
				throw new ApplicationException(client.ReplyText);
			// RSET clears the transaction so the same connection can carry another message.
			client.Rset();
		}

		private bool SupportsCramMd5()
		{
		    bool supportsCramMd5 = false;

		    // Check if this server supports AUTH CRAM-MD5
		    for (int i = 0; i < client.NumCapabilities; i++)
		    {
				string capability = client.CapabilityAt(i);

			    // Matches an AUTH line that lists CRAM-MD5 among its mechanisms, ignoring case.
			    // "AUTH LOGIN CRAM-MD5" matches, but "AUTH CRAM-MD5X" does not, because the name
			    // must be followed by a space, a line break or the end of the text.
			    Match authCramMd5 = Regex.Match( capability, @"AUTH (.+? )??CRAM-MD5([ \r\n]|\Z)",
		                                                       RegexOptions.IgnoreCase);
			    if (authCramMd5.Success)
			    {
				    supportsCramMd5 = true;
				    break;
			    }
			}

		    return supportsCramMd5;
		}

		/// <summary>
		/// Setting client to null makes a second Dispose call do nothing.
		/// </summary>
		public void Dispose()
		{
			if (client != null)
			{
				client.Rset();
				client.Disconnect();
				client.Dispose();
				client = null;
			}
		}

		private SmtpClient client;
	}
}
