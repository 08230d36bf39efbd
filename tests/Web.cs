using System;
using System.IO;
using System.Web;
using IMailAPI_NET;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Priveren.Web.Mail.Tests
{
    /// <summary>
    /// Starts each test as a request to one application folder (IClient.config laid anew) with a
    /// new session and a new mail folder (IMAIL_TOPDIR) of its own.
    /// </summary>
    public static class Web
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string App = Path.Combine(Path.GetTempPath(), "priveren-app-" + System.Diagnostics.Process.GetCurrentProcess().Id);
        private static int _users;

        public static HttpContext Begin()
        {
            Directory.CreateDirectory(App);
            File.Copy(Path.Combine(Bin, "IClient.config"), Path.Combine(App, "IClient.config"), true);
            string top = Path.Combine(App, "mail" + (++_users));
            Directory.CreateDirectory(top);
            Environment.SetEnvironmentVariable("IMAIL_TOPDIR", top);
            return AspNetHost.Host.BeginRequest(App);
        }

        /// <summary>A new user, signed in: the session holds it as the login page leaves it.</summary>
        public static UserData User(string name = "jane")
        {
            UserData user = new UserData(name + _users, "example.com") { FullName = "Jane Doe" };
            HttpContext.Current.Session["User"] = user;
            return user;
        }

        public static byte[] Data(string name)
        {
            return File.ReadAllBytes(Path.Combine(Bin, "data", name));
        }
    }
}
