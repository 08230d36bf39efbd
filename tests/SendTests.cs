/*
 * Starts an external SMTP server process once for the whole test class and checks that a composed
 * message reaches it, both on the wire and after being parsed back. The server writes each message
 * it receives as a numbered JSON file in a temporary folder. Each test reads Count before sending
 * and then Message(before + 1), so files must be numbered in arrival order. Login must run before
 * Compose, since Compose builds the sender from the user that Login creates.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using IMailAPI_NET;
using Microsoft.Win32;
using Priveren.Web.Common;
using Xunit;

namespace Priveren.Web.Mail.Tests
{
    /// <summary>A real SMTP server (tests/smtpd.py) on two loopback ports for the class.</summary>
    public sealed class SmtpServer : IDisposable
    {
        /// <summary>
        /// Two distinct loopback ports are passed to the server in this order; the test expecting a
        /// fallback to PLAIN uses the second one.
        /// </summary>
        public readonly int Port = FreePort(), PortRefusingCram = FreePort();
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each fixture gets its own empty
        /// folder under the temp path.
        /// </summary>
        public readonly string Received = Path.Combine(Path.GetTempPath(), "smtp-" + Guid.NewGuid().ToString("N"));
        private readonly Process _process;

        public SmtpServer()
        {
            Directory.CreateDirectory(Received);
            // The arguments are the script, both ports, the output folder and the single login and
            // password the server accepts. Only a Login with that same password is expected to
            // succeed.
            _process = Process.Start(new ProcessStartInfo("/usr/bin/python3",
                $"{Path.Combine(Web.Bin, "smtpd.py")} {Port} {PortRefusingCram} {Received} jane@example.com s3cret")
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
            // Blocks until the server's first output line arrives; anything but "ready" fails
            // fixture construction before any test runs.
            Assert.Equal("ready", _process.StandardOutput.ReadLine());
        }

        private static int FreePort()
        {
            // Port 0 makes the OS pick an unused port, which is read back and released.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Counts every file in the folder, so only message files may be written there.
        /// </summary>
        public int Count { get { return Directory.GetFiles(Received).Length; } }

        public dynamic Message(int n)
        {
            // JavaScriptSerializer turns JSON objects into string-keyed dictionaries and arrays
            // into object[], which is what the recipient assertion compares against.
            return new JavaScriptSerializer().DeserializeObject(File.ReadAllText(Path.Combine(Received, n + ".json")));
        }

        public void Dispose()
        {
            // Closing standard input lets the server exit by itself; it is killed only if it is
            // still running after 5 seconds.
            _process.StandardInput.Close();
            if (!_process.WaitForExit(5000)) _process.Kill();
            Directory.Delete(Received, true);
        }
    }

    public class SendTests : IClassFixture<SmtpServer>
    {
        private readonly SmtpServer _server;
        private UserData _user;

        public SendTests(SmtpServer server)
        {
            _server = server;
        }

        /// <summary>Signs in as the login page does: the password ciphered with the token after it.</summary>
        private void Login(string password, int port)
        {
            // Gives this test a fresh request, session and mail folder, so INBOX and Sent start
            // empty and GetMessage(1) is the message just appended.
            Web.Begin();
            _user = Web.User();
            _user.Server = "127.0.0.1";
            // The token is appended to the password before encryption ("s3cret" + "8f2c1a"), and
            // the same token is kept in the session.
            const string token = "8f2c1a";
            using (TripleDES des = TripleDES.Create())
            using (ICryptoTransform enc = des.CreateEncryptor(Encoding.ASCII.GetBytes("Priveren.Web.Session.Key"), Encoding.ASCII.GetBytes("PrivWeb1")))
            {
                byte[] plain = Encoding.UTF8.GetBytes(password + token);
                // The ciphertext is stored Base64-encoded under "Word"; removing this entry is how
                // a test simulates a missing login.
                HttpContext.Current.Session["Word"] = Convert.ToBase64String(enc.TransformFinalBlock(plain, 0, plain.Length));
            }
            HttpContext.Current.Session["SecToken"] = token;
            HttpContext.Current.Session["LoginName"] = "jane@example.com";
            // Points sending at whichever fixture port the test picked.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SYSTEM\\CurrentControlSet\\Services\\SMTPD32\\Parameters"))
                key.SetValue("Port", port);
        }

        private NimMessage Compose()
        {
            NimMessage msg = new NimMessage();
            msg.From = NimAddress.BuildFromAddress(_user, "utf-8");
            foreach (NimAddress a in NimAddress.ParseAddressList("\"Doe, John\" <john@example.org>, bob", null)) msg.AddToAddress(a);
            msg.AddCcAddress(new NimAddress("", "carol@example.org"));
            msg.AddBccAddress(new NimAddress("Dave", "dave@example.org"));
            msg.Subject = "Grüße";
            // A body line starting with a dot checks that it survives SMTP transfer unchanged.
            msg.Body = "<p>Hi</p>\r\n.leading dot";
            msg.PlainText = "Hi";
            msg.AddAttachment(new NimAttachment("invoice.pdf", "application/pdf", "", "") { Content = Web.Data("invoice.pdf") });
            return msg;
        }

        [Fact]
        public void SendDeliversToEveryRecipientWithoutBccHeader()
        {
            Login("s3cret", _server.Port);
            int before = _server.Count;
            byte[] sent = Compose().Send(_user);

            dynamic got = _server.Message(before + 1);
            // The normal port is expected to accept CRAM-MD5.
            Assert.Equal("CRAM-MD5:jane@example.com", got["login"]);
            Assert.Equal(_user.Name + "@example.com", got["from"]);
            // The envelope lists every recipient in To, Cc, Bcc order, Bcc included.
            Assert.Equal(new object[] { "john@example.org", "bob@example.com", "carol@example.org", "dave@example.org" }, got["to"]);

            IMailSource source = MailSourceHelper.GetMailSource(_user);
            IMailFolder inbox = source.GetFolder("INBOX");
            byte[] data = Convert.FromBase64String((string)got["data"]);
            // Appending the raw transmitted bytes lets the mail store parse them back for the
            // header and part checks.
            inbox.AppendMessage("", "", data);
            IMessage received = inbox.GetMessage(1);
            // Bcc must not appear in the transmitted header, yet the bytes returned by Send are
            // expected to keep it for the Sent copy.
            Assert.DoesNotContain("Bcc:", received.Header);
            Assert.Contains("Subject: =?ISO-8859-15?B?", received.Header);
            Assert.Equal("Grüße", received.Subject);
            Assert.Equal("<p>Hi</p>\r\n.leading dot", received.Body);
            Assert.Equal(Web.Data("invoice.pdf"), ((IAttachment)Assert.Single(received.Attachments)).Content);

            source.CreateFolder("Sent");
            IMailFolder sentFolder = source.GetFolder("Sent");
            sentFolder.AppendMessage("\\Seen", "", sent);
            // The Sent copy is built from the returned bytes, not from the transmitted data.
            Assert.Equal("dave@example.org", ((IAddress)Assert.Single(sentFolder.GetMessage(1).Bcc)).EmailAddress);
        }

        [Fact]
        public void RefusedCramMd5FallsBackToPlain()
        {
            Login("s3cret", _server.PortRefusingCram);
            int before = _server.Count;
            MailSourceHelper.GetMailSource(_user).SendMessage(Compose());
            // On the second port the login mechanism is expected to drop from CRAM-MD5 to PLAIN.
            Assert.Equal("PLAIN:jane@example.com", _server.Message(before + 1)["login"]);
        }

        [Fact]
        public void WrongPasswordOrNoLoginSendsNothing()
        {
            Login("wrong", _server.Port);
            int before = _server.Count;
            ApplicationException e = Assert.Throws<ApplicationException>(() => Compose().Send(_user));
            Assert.Contains("Authentication credentials invalid", e.Message);

            // Without the ciphered password, Send must also throw.
            HttpContext.Current.Session.Remove("Word");
            Assert.Throws<ApplicationException>(() => Compose().Send(_user));
            // Neither failed attempt may leave a message file.
            Assert.Equal(before, _server.Count);
        }
    }
}
