using System;
using System.Data;
using System.IO;
using System.Web;
using IMailAPI_NET;
using Priveren.Web.Common;
using Priveren.Web.Mail;

// Uses the back end as a page would: appends a message to a user's INBOX, lists the folders and
// the INBOX, and shows the message. The ASP.NET host is the stand-in from stubs/, with the
// application folder (holding IClient.config) beside this program.
// Usage: Example <user> <domain> <message.eml>
public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length != 3)
        {
            Console.Error.WriteLine("usage: Example <user> <domain> <message.eml>");
            return 2;
        }
        AspNetHost.Host.BeginRequest(AppDomain.CurrentDomain.BaseDirectory);
        UserData user = new UserData(args[0], args[1]);
        HttpContext.Current.Session["User"] = user;

        IMailSource source = MailSourceHelper.GetMailSource(user);
        IMailFolder inbox = source.GetFolder("INBOX");
        inbox.AppendMessage("", "", File.ReadAllBytes(args[2]));

        Console.WriteLine("Folders:");
        foreach (IMailFolder folder in source.Folders) PrintFolder(folder, "  ");

        Console.WriteLine("INBOX:");
        uint last = 0;
        foreach (DataRow row in inbox.GetMessagesAsDataSet(user.Name + "/INBOX").Tables["MsgList"].Rows)
        {
            Console.WriteLine("  {0,4}  {1:yyyy-MM-dd HH:mm}  {2}  {3}", row["SeqNo"], row["Date"], HttpUtility.HtmlDecode((string)row["From"]), HttpUtility.HtmlDecode((string)row["Subject"]));
            last = Math.Max(last, (uint)row["SeqNo"]);
        }

        IMessage message = inbox.GetMessage(last);
        Console.WriteLine();
        Console.WriteLine("Subject: " + message.Subject);
        Console.WriteLine("From: {0} <{1}>", Utility.DecodeText(message.From.DisplayName), message.From.EmailAddress);
        Console.WriteLine(message.Body);
        return 0;
    }

    private static void PrintFolder(IMailFolder folder, string indent)
    {
        Console.WriteLine("{0}{1}  {2} messages, {3} unread, {4} bytes", indent, folder.DisplayName, folder.Count, folder.UnreadCount, folder.Size);
        foreach (IMailFolder sub in folder.SubFolders) PrintFolder(sub, indent + "  ");
    }
}
