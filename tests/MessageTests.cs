/*
 * These tests check message parsing and building. They read a multipart message with an inline
 * image, an attachment and an attached message, and turn plain text into preformatted HTML with
 * links. They also build a message, append it and read it back, and test the address and date
 * helpers. Inbox gives each test a new user whose INBOX holds the named data files.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using IMailAPI_NET;
using Priveren.Web.Common;
using Xunit;

namespace Priveren.Web.Mail.Tests
{
    public class MessageTests
    {
        private UserData _user;

        /// <summary>
        /// Appends each named data file with no flags, so all start unread, numbered from 1 in
        /// argument order.
        /// </summary>
        private IMailFolder Inbox(params string[] messages)
        {
            Web.Begin();
            _user = Web.User();
            IMailFolder inbox = MailSourceHelper.GetMailSource(_user).GetFolder("INBOX");
            foreach (string name in messages) inbox.AppendMessage("", "", Web.Data(name));
            return inbox;
        }

        [Fact]
        public void ReadAMultipartMessage()
        {
            IMailFolder inbox = Inbox("invoice.eml");
            NimMessage msg = (NimMessage)inbox.GetMessage(1);
            // The sender's display name comes back still encoded and needs DecodeText, while the
            // To name comes back plain.
            Assert.Equal("Björn Berg", Utility.DecodeText(msg.From.DisplayName));
            Assert.Equal("bjorn@example.org", msg.From.EmailAddress);
            NimAddress to = (NimAddress)Assert.Single(msg.To);
            Assert.Equal("Doe, Jane", to.DisplayName);
            Assert.Equal("jane@example.com", to.EmailAddress);
            Assert.Equal("bob@example.com", ((NimAddress)Assert.Single(msg.Cc)).EmailAddress);
            Assert.Equal("billing@example.org", msg.ReplyTo.EmailAddress);
            Assert.Equal("Invoice Été", msg.Subject);
            Assert.Equal(new DateTime(2026, 12, 13, 8, 0, 0, DateTimeKind.Utc).ToLocalTime(), msg.Date);
            // The flags string keeps a trailing comma.
            Assert.Equal("unread,", msg.Flags);
            Assert.Contains("Reply-To: billing@example.org\r\n", msg.Header);

            // One part's text, with the inline image pointing at its temp file.
            string html = "<p>Your invoice — <img src=\"./temp/logo@example.org@logo.png\"></p>";
            // Reading one body part returns its HTML with the inline image's src rewritten to a
            // file under ./temp, and does not mark the message read.
            Assert.Equal(html, msg.GetBodyPartText("1.1.2"));
            Assert.Equal(1, inbox.UnreadCount);

            msg = (NimMessage)inbox.GetMessage(1);
            Assert.Equal(html, msg.Body);
            // After reading Body, the image bytes are in the app's temp folder and the unread
            // count drops to 0.
            Assert.Equal(Web.Data("logo.png"), File.ReadAllBytes(Path.Combine(Web.App, "temp", "logo@example.org@logo.png")));
            Assert.Equal(0, inbox.UnreadCount);

            IAttachment pdf = (IAttachment)Assert.Single(msg.Attachments);
            Assert.Equal("invoice.pdf", pdf.FileName);
            Assert.Equal("application/pdf", pdf.ContentType);
            Assert.Equal(Web.Data("invoice.pdf"), msg.GetAttachment("2").Content);
            // GetRawMessageBodyPart reads the same attachment bytes statically by user, folder,
            // sequence number and part number.
            Assert.Equal(Web.Data("invoice.pdf"), NimMessage.GetRawMessageBodyPart(_user, "INBOX", 1, "2", ""));

            // An attached message comes back as it was attached, its own base64 body not decoded.
            inbox.AppendMessage("", "", Web.Data("forward.eml"));
            string eml = Encoding.ASCII.GetString(Web.Data("forward.eml"));
            // Cuts the attached message out of the raw file, from just after the blank line that
            // follows its message/rfc822 header up to the closing boundary.
            int start = eml.IndexOf("\r\n\r\n", eml.IndexOf("message/rfc822")) + 4;
            byte[] attached = Encoding.ASCII.GetBytes(eml.Substring(start, eml.IndexOf("\r\n--fwd--") - start));
            Assert.Equal(attached, ((IAttachment)Assert.Single(inbox.GetMessage(2).Attachments)).Content);
            Assert.Equal(attached, NimMessage.GetRawMessageBodyPart(_user, "INBOX", 2, "2", ""));
        }

        [Fact]
        public void PlainTextBodyIsPreformattedWithLinks()
        {
            IMailFolder inbox = Inbox("plain.eml");
            IMessage msg = inbox.GetMessage(1);
            Assert.Equal("<pre>See <a href=\"http://www.example.com/menu\" target=\"_blank\">www.example.com/menu</a> "
                + "or <a href=\"http://example.com/map\" target=\"_blank\">http://example.com/map</a>\r\n"
                + "Bring &lt;cake&gt; & tea.\r\n</pre>", msg.Body);
            Assert.False(msg.HasAttachments);
            Assert.Equal(new DateTime(2026, 12, 12, 14, 30, 0, DateTimeKind.Utc).ToLocalTime(), msg.Date);

            // Two plain parts: a quote stays inside the link, an '=' that ends a line of text that is
            // not quoted-printable stays, and reading one part first leaves the body whole.
            inbox.AppendMessage("", "", Encoding.ASCII.GetBytes("From: bob@example.com\r\nContent-Type: multipart/mixed; boundary=b\r\n\r\n"
                + "--b\r\n\r\nhttp://example.com/\"onclick=\"x\r\n--b\r\n\r\n1 + 1 =\r\n2\r\n--b--\r\n"));
            NimMessage two = (NimMessage)inbox.GetMessage(2);
            // The quote after the URL stays inside the link and is escaped as &quot; in both href
            // and text.
            string link = "<pre><a href=\"http://example.com/&quot;onclick=&quot;x\" target=\"_blank\">http://example.com/&quot;onclick=&quot;x</a></pre>";
            Assert.Equal("<pre>1 + 1 =\r\n2</pre>", two.GetBodyPartText("2"));
            Assert.Equal(link, two.GetBodyPartText("1"));
            // Body joins the HTML of each part in order, even after single parts have been read
            // first.
            Assert.Equal(link + "<pre>1 + 1 =\r\n2</pre>", two.Body);
        }

        [Fact]
        public void BuiltMessageReadsBackTheSame()
        {
            IMailFolder inbox = Inbox();
            // FullName is set before BuildFromAddress so the From display name carries the
            // non-ASCII name.
            _user.FullName = "Jäne Doe";
            NimMessage msg = new NimMessage();
            msg.From = NimAddress.BuildFromAddress(_user, "utf-8");
            // The list is split on ";" while the comma inside the quoted name stays. The bare
            // "bob" reads back with the same domain as the sender.
            foreach (NimAddress a in NimAddress.ParseAddressList("\"Doe, Jane\" <jane@example.com>; bob", "utf-8"))
                msg.AddToAddress(a);
            msg.AddCcAddress(new NimAddress("Carol", "carol@example.com"));
            msg.Subject = "Grüße aus Köln";
            msg.Body = "<p>Hallo <b>Welt</b> é</p>";
            msg.PlainText = "Hallo Welt é";
            msg.AddAttachment(new NimAttachment("résumé.pdf", "application/pdf", "", "") { Content = Web.Data("invoice.pdf") });
            msg.Date = new DateTime(2026, 12, 13, 9, 30, 0, DateTimeKind.Local);
            byte[] content = msg.Content;
            // The plain-text alternative is quoted-printable, so é is written as =E9.
            Assert.Contains("Hallo Welt =E9", Encoding.ASCII.GetString(content));

            inbox.AppendMessage("\\Seen", "", content);
            IMessage back = inbox.GetMessage(1);
            Assert.Equal("Jäne Doe", Utility.DecodeText(back.From.DisplayName));
            Assert.Equal(_user.Name + "@example.com", back.From.EmailAddress);
            Assert.Equal(new[] { "jane@example.com", "bob@example.com" }, Emails(back.To));
            Assert.Equal("Doe, Jane", ((IAddress)back.To[0]).DisplayName);
            Assert.Equal(new[] { "carol@example.com" }, Emails(back.Cc));
            Assert.Equal(msg.Date, back.Date);
            Assert.Equal("Grüße aus Köln", back.Subject);
            Assert.Equal("<p>Hallo <b>Welt</b> é</p>", back.Body);
            IAttachment att = (IAttachment)Assert.Single(back.Attachments);
            Assert.Equal("résumé.pdf", Utility.DecodeText(att.FileName));
            Assert.Equal(Web.Data("invoice.pdf"), att.Content);
            // Its content, read again, names each recipient once.
            inbox.AppendMessage("", "", back.Content);
            Assert.Equal(new[] { "jane@example.com", "bob@example.com" }, Emails(inbox.GetMessage(2).To));
            Assert.Equal("Unknown", new NimMessage().FromAddress);

            // IsPlainText produces a single text/plain body with no HTML part, and reading it back
            // wraps the text in pre.
            NimMessage plain = new NimMessage { IsPlainText = true, Body = "Just text", Subject = "Plain" };
            plain.From = new NimAddress("jane@example.com");
            plain.AddToAddress(new NimAddress("", "bob@example.com"));
            string text = Encoding.ASCII.GetString(plain.Content);
            Assert.Contains("Content-Type: text/plain", text);
            Assert.DoesNotContain("text/html", text);
            inbox.AppendMessage("", "", plain.Content);
            Assert.Equal("<pre>Just text</pre>", inbox.GetMessage(3).Body);
        }

        [Fact]
        public void AddressAndDateHelpers()
        {
            NimAddress a = new NimAddress("\"Doe, Jane\" <jane@example.com>");
            Assert.Equal("Doe, Jane", a.DisplayName);
            Assert.Equal("jane@example.com", a.EmailAddress);
            // A display name containing a comma is quoted when written. An encoded word is written
            // unchanged, and with no display name only the bracketed address is written.
            Assert.Equal("\"Doe, Jane\" <jane@example.com>", a.ToString());
            Assert.Equal("=?utf-8?B?SsOkbmU=?= <j@example.com>", new NimAddress(Utility.EncodeWord("Jäne", "utf-8"), "j@example.com").ToString());
            Assert.Equal("<j@example.com>", new NimAddress("j@example.com").ToString());

            // The offset is taken away to reach UTC: 10:00 at +0200 gives 08:00 and 10:00 at -0500
            // gives 15:00. Without an offset the time is kept as written.
            Assert.Equal(new DateTime(2026, 12, 13, 8, 0, 0), NimHelper.ConvertStringToDateTime("Mon, 13 Dec 2026 10:00:00 +0200"));
            Assert.Equal(new DateTime(2026, 12, 13, 15, 0, 0), NimHelper.ConvertStringToDateTime("13 Dec 2026 10:00:00 -0500"));
            Assert.Equal(new DateTime(2026, 12, 13, 10, 0, 0), NimHelper.ConvertStringToDateTime("Mon, 13 Dec 2026 10:00:00"));
        }

        private static string[] Emails(ArrayList list)
        {
            string[] emails = new string[list.Count];
            for (int i = 0; i < emails.Length; i++) emails[i] = ((IAddress)list[i]).EmailAddress;
            return emails;
        }
    }
}
