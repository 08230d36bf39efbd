/*
 * These tests cover the mail store: the folder tree and its counts, creating, renaming and
 * deleting folders on disk, and the message list DataSet with its HTML translation, sorting and
 * caching. They also cover flags, copying, moving and deleting messages, and search with
 * attachment filters. Each test builds its own mailbox through NewMailbox. SessionCopy sends
 * objects through BinaryFormatter to check that sources and folders still work after the kind of
 * serialization an out-of-process session uses.
 */
using System.Collections;
using System.Data;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Web;
using IMailAPI_NET;
using Priveren.Web.Common;
using Xunit;

namespace Priveren.Web.Mail.Tests
{
    public class MailStoreTests
    {
        private UserData _user;

        /// <summary>A user with INBOX (plain.eml read, invoice.eml unread), Sent, Work/Sub and Été.</summary>
        private IMailSource NewMailbox()
        {
            Web.Begin();
            _user = Web.User();
            IMailSource source = MailSourceHelper.GetMailSource(_user);
            source.CreateFolder("Sent");
            source.CreateFolder("Work/Sub");
            // The folder name is stored in its modified UTF-7 form; the tests expect it to display
            // as "Été".
            source.CreateFolder("&AMk-t&AOk-");
            IMailFolder inbox = source.GetFolder("INBOX");
            inbox.AppendMessage("\\Seen", "", Web.Data("plain.eml"));
            inbox.AppendMessage("", "", Web.Data("invoice.eml"));
            HttpContext.Current.Session["folder"] = "INBOX";
            return MailSourceHelper.GetMailSource(_user);
        }

        private static string Mbx(UserData user, string name)
        {
            // A folder's files sit under the user's TopDirectory; the tests add the .mbx or .xml
            // extension themselves.
            return Path.Combine(user.TopDirectory, name);
        }

        private static int Rows(DataSet ds)
        {
            // Counts every row of the MsgList table, with no filter.
            return ds.Tables["MsgList"].Select().Length;
        }

        [Fact]
        public void FoldersShowTheTreeAndCounts()
        {
            IMailSource source = NewMailbox();
            ArrayList folders = source.Folders;
            // Only top-level folders are listed, with INBOX first. Work/Sub appears only under
            // Work's SubFolders.
            Assert.Equal(new[] { "INBOX", "&AMk-t&AOk-", "Sent", "Work" }, Names(folders));
            NimFolder work = (NimFolder)folders[3];
            Assert.Equal(new[] { "Work/Sub" }, Names(work.SubFolders));
            Assert.Equal("Été", ((IMailFolder)folders[1]).DisplayName);

            // Folder lookup ignores case, as "inbox" here and "WORK/sub" below both show.
            IMailFolder inbox = source.GetFolder("inbox");
            long bytes = Web.Data("plain.eml").Length + Web.Data("invoice.eml").Length;
            Assert.Equal(2, inbox.Count);
            Assert.Equal(1, inbox.UnreadCount);
            // Size is the sum of the two appended files' byte lengths. TotalSize equals it because
            // every other folder is empty.
            Assert.Equal(bytes, (long)inbox.Size);
            Assert.Equal(bytes, source.TotalSize());
            Assert.Equal("Work/Sub", source.GetFolder("WORK/sub").Name);
            Assert.False(source.DoesFolderExist("Nope"));

            // Read back as an out-of-process session keeps them.
            IMailSource kept = (IMailSource)SessionCopy(source);
            Assert.Equal(bytes, kept.TotalSize());
            Assert.Equal(2, kept.GetFolder("INBOX").Count);
            // After deserialization the copy can still rename and create folders, and its folder
            // list reflects both changes.
            kept.RenameFolder("Sent", "Outbox");
            kept.CreateFolder("Later");
            Assert.Equal(new[] { "INBOX", "&AMk-t&AOk-", "Later", "Outbox", "Work" }, Names(kept.Folders));
            NimFolder keptWork = (NimFolder)SessionCopy(work);
            Assert.Equal(new[] { "Work/Sub" }, Names(keptWork.SubFolders));
            keptWork.Dispose();
        }

        /// <summary>
        /// Serializes into a memory stream, rewinds to position 0 and deserializes, so the result
        /// is a separate object graph built only from serialized state.
        /// </summary>
        private static object SessionCopy(object value)
        {
            MemoryStream session = new MemoryStream();
            new BinaryFormatter().Serialize(session, value);
            session.Position = 0;
            return new BinaryFormatter().Deserialize(session);
        }

        [Fact]
        public void CreateRenameDeleteFolders()
        {
            IMailSource source = NewMailbox();
            source.CreateFolder("Work/New");
            Assert.True(File.Exists(Mbx(_user, "Work/New.mbx")));
            Assert.Equal(new[] { "Work/New", "Work/Sub" }, Names(((NimFolder)source.GetFolder("Work")).SubFolders));
            // Creating a folder that already exists does not throw.
            source.CreateFolder("Work/New");

            source.RenameFolder("Work/New", "Work/Old");
            Assert.False(source.DoesFolderExist("Work/New"));
            Assert.True(File.Exists(Mbx(_user, "Work/Old.mbx")));
            // Renaming moves both the .mbx file and the .xml file beside it.
            Assert.True(File.Exists(Mbx(_user, "Work/Old.xml")));

            source.DeleteFolder("Work/Old");
            // Deleting a folder that doesn't exist does not throw.
            source.DeleteFolder("Missing");
            Assert.False(File.Exists(Mbx(_user, "Work/Old.mbx")));
            Assert.False(source.DoesFolderExist("Work/Old"));

            // With no user set, folder operations throw CustomException with the message "Invalid
            // User".
            source.User = null;
            Assert.Equal("Invalid User", Assert.Throws<CustomException>(() => source.CreateFolder("X")).Message);
        }

        [Fact]
        public void MessageListIsTranslatedSortedAndKept()
        {
            IMailSource source = NewMailbox();
            IMailFolder inbox = source.GetFolder("INBOX");
            string name = _user.Name + "/INBOX";
            // The mailbox name passed here is the key under which the list is kept, both in the
            // session (393) and in HttpRuntime.Cache (408).
            DataSet ds = inbox.GetMessagesAsDataSet(name);
            Assert.Equal(2, Rows(ds));
            // The MsgList primary key is the sequence number as a uint, so Find needs 2u and not
            // 2.
            DataRow invoice = ds.Tables["MsgList"].Rows.Find(2u);
            Assert.Equal(HttpUtility.HtmlEncode("Invoice Été"), invoice["Subject"]);
            // Flags and attachments are turned into icon img tags. A read message with no
            // attachment gets empty strings, and addresses are HTML-encoded.
            Assert.Equal("<img src='images/msglistflagicons/unread.gif' border=0>", invoice["Flags"]);
            Assert.Equal("<img src='images/msglistflagicons/paperclip.gif' border=0>", invoice["Attachments"]);
            DataRow plain = ds.Tables["MsgList"].Rows.Find(1u);
            Assert.Equal("", plain["Flags"]);
            Assert.Equal("", plain["Attachments"]);
            Assert.Equal("Bob &lt;bob@example.com&gt;", plain["From"]);
            Assert.Equal("Received", ds.Tables["MsgList"].Columns["Date"].Caption);
            Assert.Equal(name, HttpContext.Current.Session["MailboxName"]);
            Assert.NotNull(HttpContext.Current.Session["MessageList"]);
            ds = inbox.GetMessagesAsDataSet(name);
            // A second call for the same mailbox returns the DataSet object already kept in the
            // session.
            Assert.Same(HttpContext.Current.Session["MessageList"], ds);

            // Sorting on column 5 puts message 2 first ascending and message 1 first descending;
            // the order shows in DefaultView and the table rows are left as they are.
            inbox.SortColumn = 5;
            inbox.SortDirection = "Ascending";
            inbox.SortDataSet();
            Assert.Equal(2u, ds.Tables["MsgList"].DefaultView[0]["SeqNo"]);
            inbox.SortDirection = "Descending";
            inbox.SortDataSet();
            Assert.Equal(1u, ds.Tables["MsgList"].DefaultView[0]["SeqNo"]);

            // ParseXMLToDS gives the raw flag words, such as "unread", not the icon markup.
            DataSet raw = inbox.ParseXMLToDS();
            Assert.Equal("unread", raw.Tables["MsgList"].Rows.Find(2u)["Flags"]);
            Assert.NotNull(HttpRuntime.Cache[name]);
        }

        [Fact]
        public void AppendAndUpdateSetTheFlags()
        {
            IMailSource source = NewMailbox();
            IMailFolder sent = source.GetFolder("Sent");
            // Flags are comma-separated IMAP names. \Seen keeps the unread count at 0 and \Flagged
            // shows as "flagged".
            sent.AppendMessage("\\Seen,\\Flagged", "", Web.Data("plain.eml"));
            Assert.Equal(0, sent.UnreadCount);
            string text = File.ReadAllText(Path.Combine(Web.Bin, "data", "plain.eml"));
            // Header is the text up to the blank line, keeping its final CRLF, which is why 2 is
            // added to the index of the first CRLFCRLF.
            Assert.Equal(text.Substring(0, text.IndexOf("\r\n\r\n") + 2), ((NimMessage)sent.GetMessage(1)).Header);
            Assert.Equal("flagged", Flags(sent, 1));

            // UpdateMessage adds to the existing flags and accepts ", " between them. The words
            // come back in a fixed order, not the order given, and "unread" clears the seen state.
            sent.UpdateMessage(1, null, "\\Answered, \\Draft");
            Assert.Equal("answered draft flagged", Flags(sent, 1));
            sent.UpdateMessage(1, null, "unread");
            Assert.Equal(1, sent.UnreadCount);
            Assert.Equal("unread answered draft flagged", Flags(sent, 1));
        }

        [Fact]
        public void CopyMoveAndDeleteMessages()
        {
            IMailSource source = NewMailbox();
            IMailFolder inbox = source.GetFolder("INBOX");
            // Message ids are a comma-separated list of sequence numbers; copying leaves the
            // source folder unchanged.
            inbox.CopyMessage("Sent", "1,2");
            Assert.Equal(2, source.GetFolder("Sent").Count);
            Assert.Equal(2, inbox.Count);

            inbox.MoveMessage("Work/Sub", "2");
            Assert.Equal(1, inbox.Count);
            Assert.Equal(1, source.GetFolder("Work/Sub").UnreadCount);
            // Moving a message into the folder it is already in leaves the count unchanged.
            source.GetFolder("Work/Sub").MoveMessage("Work/Sub", "1");
            Assert.Equal(1, source.GetFolder("Work/Sub").UnreadCount);

            inbox.DeleteMessage("1");
            Assert.Equal(0, inbox.Count);

            IMailFolder sent = source.GetFolder("Sent");
            // With false, deleting all of Sent moves its two messages into a Deleted folder.
            // Deleting all of Deleted then empties it.
            Assert.True(sent.DeleteAllMessages("Sent", false, source, sent.GetMessagesAsDataSet("sent")));
            Assert.Equal(0, sent.Count);
            IMailFolder deleted = source.GetFolder("Deleted");
            Assert.Equal(2, deleted.Count);

            Assert.True(deleted.DeleteAllMessages("Deleted", false, source, deleted.GetMessagesAsDataSet("deleted")));
            Assert.Equal(0, deleted.Count);
            IMailFolder sub = source.GetFolder("Work/Sub");
            Assert.True(sub.DeleteAllMessages("Work/Sub", true, source, sub.GetMessagesAsDataSet("sub")));
            Assert.Equal(0, sub.Count);
        }

        [Fact]
        public void SearchAndAttachmentFilters()
        {
            IMailSource source = NewMailbox();
            NimFolder inbox = (NimFolder)source.GetFolder("INBOX");
            // Criteria are IMAP-style search strings; the result list is written to the named
            // file, and the mailbox name is stored in the session.
            DataSet ds = inbox.GetSearchedMessagesAsDataSet(_user, "INBOX", null, "SUBJECT \"invoice\"", "search.xml", false);
            Assert.Equal(1, Rows(ds));
            Assert.Equal(HttpUtility.HtmlEncode("Invoice Été"), ds.Tables["MsgList"].Select()[0]["Subject"]);
            Assert.Equal(_user.Name + "/INBOX", HttpContext.Current.Session["MailboxName"]);

            Assert.Equal(1, Rows(inbox.GetSearchedMessagesAsDataSet(_user, "INBOX", null, "FROM bob", "search.xml", false)));
            // The last argument keeps only messages with attachments. "FROM bob" matches plain.eml
            // alone, which has none, so nothing is left, while "ALL" leaves invoice.eml.
            Assert.Equal(0, Rows(inbox.GetSearchedMessagesAsDataSet(_user, "INBOX", null, "FROM bob", "search.xml", true)));
            Assert.Equal(1, Rows(inbox.GetSearchedMessagesAsDataSet(_user, "INBOX", null, "ALL", "search.xml", true)));
            Assert.Equal(2, Rows(inbox.GetSearchedMessagesAsDataSet(_user, "INBOX", null, "TEXT example BODY http", "search.xml", false)));
            Assert.Equal(0, Rows(inbox.GetSearchedMessagesAsDataSet(_user, "INBOX", null, "SUBJECT nothing-like-this", "search.xml", false)));
            // A result file name that climbs out of its directory with ".." throws
            // CustomException.
            Assert.Throws<CustomException>(() => inbox.GetSearchedMessagesAsDataSet(_user, "INBOX", null, "ALL", "../../x.xml", false));

            ArrayList ids = new ArrayList { 1u, 2u };
            NimSearch search = new NimSearch();
            // The attachment filter is passed as the string "true" or "false"; with "true" only
            // message 2 remains.
            Assert.Equal(2, Rows(search.GetMessageListByUID(ids, _user, "INBOX", "false")));
            DataSet withAttachments = search.GetMessageListByUID(ids, _user, "INBOX", "true");
            Assert.Equal(2u, Assert.Single(withAttachments.Tables[0].Select())["SeqNo"]);
        }

        private static string Flags(IMailFolder folder, uint id)
        {
            // Reads the raw flag words for one message from ParseXMLToDS, keyed by its uint
            // sequence number.
            return (string)folder.ParseXMLToDS().Tables["MsgList"].Rows.Find(id)["Flags"];
        }

        private static string[] Names(ArrayList folders)
        {
            string[] names = new string[folders.Count];
            for (int i = 0; i < names.Length; i++) names[i] = ((IMailFolder)folders[i]).Name;
            return names;
        }
    }
}
