/*
 * Serves one mail folder to the web pages. Counts, sizes and message changes go to a Mailbox
 * object. The message list is a DataSet built from an XML index file in the user's top directory
 * and then rewritten for HTML display. GetMessagesAsDataSet first tries a list held in the session
 * and rebuilds through GetIndexDataSet only when that list is missing, belongs to another mailbox
 * or has a stale row count. Copy, move and search resolve file paths under the user's top
 * directory and refuse any that leave it. The Mailbox property must be set before counts, sizes,
 * copy, move, delete, append or flag updates are used.
 */
using System;
using System.Web;
using System.IO;
using IMailAPI_NET;
using Priveren.Web.Common;
using Priveren.Web.Resources;
using System.Xml;
using System.Collections;
using System.Runtime.Serialization;
using System.Text;
using System.Security.Cryptography;


using System.Data;

namespace Priveren.Web.Mail
{
    /// <summary>
    /// Folder object kept in the web session; the custom serialization writes and reads back the
    /// user, names, delimiter, flags, subfolders, index path, sort settings and message DataSet.
    /// </summary>
    [Serializable]
    public class NimFolder : IMailFolder, ISerializable, IDisposable
    {
        /// <summary>
        /// The user's TopDirectory roots the index file, the mailbox files and the search files, so
        /// it must be non-null before any path is built.
        /// </summary>
        private UserData _user;
        private string _name;
        private string _displayName;
        private char _delimiter;
        private bool _noinferiors;
        /// <summary>
        /// Handed out directly by SubFolders, so callers share this instance.
        /// </summary>
        private System.Collections.ArrayList _subFolders;

        /// <summary>
        /// The index path is "{TopDirectory}\{name}.xml", with the inbox stored as main. For
        /// example, top directory T and name Inbox give T\main.xml.
        /// </summary>
        private string _messageIndexFile;
        /// <summary>
        /// Index into the MsgList columns. The default 6 is Date, which gives the sort "Date DESC".
        /// </summary>
        private int _sortColumn;
        /// <summary>
        /// Any value other than Ascending, in any case, sorts descending.
        /// </summary>
        private string _sortDirection;

        /// <summary>
        /// The current message list, holding the MsgList and MsgIndex tables. It is replaced on
        /// each rebuild or search, and AddDSToSession stores copies of it rather than this
        /// instance.
        /// </summary>
        private System.Data.DataSet _messageDs;


        //mailbox object
        private Mailbox _mailbox;
        /// <summary>
        /// Not written by GetObjectData, so a folder read back from serialized state has no mailbox
        /// until this is set again.
        /// </summary>
        public Mailbox Mailbox
        {
            get { return _mailbox; }
            set { _mailbox = value; }
        }


        /// <summary>
        /// Leaves the user and the index path unset and the delimiter at its default char. The sort
        /// defaults match the other constructor.
        /// </summary>
        public NimFolder()
        {
            _user = null;
            _name = string.Empty;
            _displayName = string.Empty;
            _noinferiors = false;
            _subFolders = new System.Collections.ArrayList();
            _sortColumn = 6;
            _sortDirection = "Descending";
        }

 
        /// <summary>
        /// udUser must be non-null, because the index path is derived here from its TopDirectory.
        /// </summary>
        public NimFolder(UserData udUser, string name, string displayName, char delimiter, bool noinferiors)
        {
            _user = udUser;
            _name = name;
            _displayName = displayName;
            _delimiter = delimiter;
            _noinferiors = noinferiors;
            _subFolders = new System.Collections.ArrayList();
            string tmp = _name;
            // The inbox is stored on disk under the name main. The test ignores case, so INBOX and
            // Inbox map the same way.
            if (tmp.ToLower() == "inbox")
            {  
                tmp = "main";
            }
            
            _messageIndexFile = string.Format("{0}\\{1}.xml", _user.TopDirectory,tmp);
            _sortColumn = 6;
            _sortDirection = "Descending";
        }


        /// <summary>
        /// Restores the fields written by GetObjectData.
        /// </summary>
        public NimFolder(SerializationInfo info, StreamingContext ctxt)
        {
            _user = (UserData)info.GetValue("User", typeof(UserData));
            _name = info.GetString("Name");
            _displayName = info.GetString("DisplayName");
            _delimiter = info.GetChar("Delimiter");
            _noinferiors = info.GetBoolean("Noinferiors");
            _subFolders = (ArrayList)info.GetValue("SubFolders", typeof(ArrayList));
            _messageIndexFile = info.GetString("MessageIndexFile");
            // The message set comes back with its rows, so a restored folder keeps its last list
            // without rereading the index file.
            _messageDs = (DataSet)info.GetValue("MessageDataset", typeof(DataSet));
            _sortColumn = info.GetInt32("SortColumn");
            _sortDirection = info.GetString("SortDirection");
        }

        #region ISerializable Members

        /// <summary>
        /// Writes exactly the keys the serialization constructor reads; the two must stay in step.
        /// The Mailbox is not written.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
        {
            info.AddValue("User", _user);
            info.AddValue("Name", _name);
            info.AddValue("DisplayName", _displayName);
            info.AddValue("Delimiter", _delimiter);
            info.AddValue("Noinferiors", _noinferiors);
            info.AddValue("SubFolders", _subFolders);
            info.AddValue("MessageIndexFile", _messageIndexFile);
            info.AddValue("SortColumn", _sortColumn);
            info.AddValue("SortDirection", _sortDirection);
            info.AddValue("MessageDataset", _messageDs);
        }

        #endregion


        #region IMailFolder Members

        /// <summary>
        /// Null for a folder from the default constructor until GetIndexDataSet or ParseXMLToDS
        /// derives it.
        /// </summary>
        public string MessageIndexFile
        {
            get { return _messageIndexFile; }
        }
                
        // Noinferiors
        public bool Noinferiors
        {
            get { return _noinferiors; }
            set { _noinferiors = value; }
        }
        // SortColumn
        public int SortColumn
        {
            get
            {
                return _sortColumn;
            }
            set
            {
                _sortColumn = value;
            }
        }
        // SortDirection
        public string SortDirection
        {
            get
            {
                return _sortDirection;
            }
            set
            {
                _sortDirection = value;
            }
        }


        //sorts the dataset
        //transaltes the sortcolumn and direction to dataset friendly format and applies the sorting
        public void SortDataSet()
        {
            // Requires a loaded message set, since the MsgList table of _messageDs is read. The
            // comparison ignores case, so "ascending" also sorts ascending.
            string direction = "DESC";
            if (String.Compare(_sortDirection, "Ascending", true) == 0)
                direction = "ASC";
            string sort = string.Format("{0} {1}", _messageDs.Tables["MsgList"].Columns[_sortColumn].ColumnName, direction);
            // Only the default view is ordered. The table rows keep their loaded order, so access
            // by row position is unaffected.
            _messageDs.Tables["MsgList"].DefaultView.Sort = sort;
        }


        // Name
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }
        // DisplayName
        public string DisplayName
        {
            get { return _displayName; }
        }
        // Count
        public int Count
        {
            // Read from the mailbox, so Mailbox must be set. The unsigned count is cast to int.
            get { return (int)_mailbox.MessageCount; }
        }
        // UnreadCount
        public int UnreadCount
        {
            get { return (int)_mailbox.UnreadCount; }
        }
        // Size
        public uint Size
        {
            get { return _mailbox.Size; }
        }
        // Delimiter
        public char Delimiter
        {
            get { return _delimiter; }
            set { _delimiter = value; }
        }
        // SubFolders
        public ArrayList SubFolders
        {
            get { return _subFolders; }
        }


        //Messages
        //returns the message dataset.
        public System.Data.DataSet Messages
        {
            get
            {
                // Goes through the session check in GetMessagesAsDataSet, so the result may be a
                // stored list rather than a fresh read of the index.
                return GetMessagesAsDataSet("");
            }
        }



        public IMessage GetMessage(uint messageIndex)
        {
            // The message is built from the user, this folder's name and the index, and is loaded
            // by GetMessageFromServer before it is returned.
            NimMessage nim = new NimMessage(_user, _name, messageIndex);
            nim.GetMessageFromServer();

            return nim; 
        }

        /// <summary>
        /// Joins the top directory and folderName with exactly one backslash between them, then
        /// refuses any result that resolves outside the top directory. For example, T and
        /// Work\Sub.mbx give T\Work\Sub.mbx, while ..\other.mbx throws ArgumentException.
        /// </summary>
        private string GetFullPath(string folderName)
        {
            StringBuilder path = new StringBuilder(_user.TopDirectory);

            if (path[path.Length - 1] != '\\')
                path.Append('\\');

            string baseDirectory = path.ToString();
            path.Append(folderName);

            if (!IsWithinDirectory(baseDirectory, path.ToString()))
                throw new ArgumentException("Invalid folder name", "folderName");

            return path.ToString();
        }

        private static bool IsWithinDirectory(string baseDirectory, string path)
        {
            // An empty base means the current directory. GetFullPath resolves any .. parts before
            // the prefix test, and that test ignores case.
            string root = Path.GetFullPath(baseDirectory.Length == 0 ? "." : baseDirectory);
            if (root[root.Length - 1] != Path.DirectorySeparatorChar)
                root += Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Applies the same inbox-to-main mapping as the constructor, to a target folder name,
        /// before that name becomes a file path.
        /// </summary>
        private string TranslateInbox(string name)
        {
            //this code is from the api,
            //because we cannot include it with the nim app, 
            //for probably only 2 servers
            //we need it here
            if (String.Compare(name, "inbox", true) == 0)
                return "main";
            return name;
        }


        //copy - move messages
        public void CopyMessage(string ToFolderName, string messageSequenceList)
        {
            // The target name is turned into a mailbox file path: inbox becomes main, slashes
            // become backslashes and .mbx is appended. So Work/Sub becomes Work\Sub.mbx under the
            // top directory.
            string tmp = TranslateInbox(ToFolderName);

            // The sequence list goes over with commas turned into pipes, so 3,7 becomes 3|7. The
            // call matches MoveMessage except for the last argument, which is false here.
            MbxUtility.MoveMessages(
                    messageSequenceList.Replace(',', '|'),
                    _mailbox.FullPath,
                    GetFullPath(tmp.Replace('/', '\\') + ".mbx"), true, false);

        }
        public void MoveMessage(string ToFolderName, string messageSequenceList)
        {
            string tmp = TranslateInbox(ToFolderName);
            // The target path is built as in CopyMessage and checked by GetFullPath, which throws
            // for a name outside the top directory.
            MbxUtility.MoveMessages(messageSequenceList.Replace(',', '|'), 
                _mailbox.FullPath, 
                GetFullPath(tmp.Replace('/', '\\') + ".mbx"),
                true, true);
        }



        //delete - purge all messages
        public bool DeleteAllMessages(string sFolder, bool bPurgeMessages, IMailSource ms, System.Data.DataSet ds)
        {
            // Both returns give true; failures surface as exceptions from the mailbox or the mail
            // source.
            bool bRet = true;
            uint uiMsg = 0;


            DataTable
                MessageIndexTable = ds.Tables["MsgList"];
            // An empty list ends the call before the mailbox or the Deleted folder is touched.
            if (MessageIndexTable.Rows.Count == 0)
            {
                return true;
            }

            // Messages are purged outright when asked, or when this folder is already Deleted (in
            // any case). Otherwise they are moved into Deleted.
            if ( bPurgeMessages || String.Compare(sFolder, "Deleted", true)==0)
            {
                //purging
                Mailbox.DeleteAllMessages();


            }
            else
            {
                //moving
                if (!ms.DoesFolderExist("Deleted"))
                {
                    // Created through the mail source before the move, which targets Deleted.mbx
                    // under the top directory.
                    ms.CreateFolder("Deleted");
                    //this new folder could throw exception, should let it.
                }

                


                StringBuilder sb = new StringBuilder();


                for (int i = 0; i < MessageIndexTable.Rows.Count; i++)
                {
                    DataRow row = MessageIndexTable.Rows[i];

                    // Column 0 is SeqNo, a UInt32, so the unboxing cast matches the column type.
                    uiMsg = (uint)row.ItemArray[0];

                    // Zero entries are skipped and the others are joined by pipes, so rows 3, 0
                    // and 7 give 3|7.
                    if (uiMsg != 0)
                    {

                        if (sb.Length > 0)
                        {
                            sb.Append('|');
                        }

                        sb.Append(uiMsg);
                    }
               }

               // MoveMessage turns commas into pipes, so this already pipe-joined list passes
               // through unchanged.
               this.MoveMessage("Deleted", sb.ToString());

                
                
            }
            return bRet;


        }


        public void DeleteMessage(string messageSequenceList)
        {
            // Commas become pipes, so 3,7 is passed as 3|7.
            this._mailbox.DeleteMessages(messageSequenceList.Replace(',', '|'), true);
        }
        


        //Pass in Flags supporting;  "\Seen,\Answered,\Flagged,\Deleted,\Answered,\Draft,\Recent,NoFlags"
        public void AppendMessage(string flags, string date, byte[] messageArray)
        {
            // The raw bytes are kept one char a byte, as GetMessageFromServer reads them back.
            uint newMessageId = this._mailbox.AddMessage(Encoding.GetEncoding(28591).GetString(messageArray));
            // The flags are set on the id that AddMessage returns. flags must be non-null, since
            // UpdateMessage upper-cases it.
            this.UpdateMessage(newMessageId, null, flags);
        }

            
        //Pass in Flags supporting;  "\Seen,\Answered,\Flagged,\Deleted,\Answered,\Draft,\Recent,NoFlags"
        public void UpdateMessage(uint messageIndex, string name, string flags)
        {
            // Handle setting of message flags using NMU message flag setting code.
            // This API will accept a comma seperated list of flags to be set/unset for the message;
            // the leading backslash of "\Seen" and the like and the spaces around a name are dropped
            // before the names are compared.
            string[] messageFlags = flags.ToUpper().Replace("\\", "").Split(',');
            // Only five names act. SEEN, ANSWERED, FLAGGED and DRAFT set their flag, and UNREAD
            // clears the read flag. Any other name, such as DELETED or NOFLAGS, changes nothing,
            // and no flag is cleared except through UNREAD. For example, "\Seen, \Flagged" becomes
            // SEEN and FLAGGED after the trim.
            foreach (string s in messageFlags)
            {
                switch (s.Trim())
                {
                    case "SEEN":
                        this._mailbox.SetMessageRead(messageIndex, true);
                        break;
                    case "ANSWERED":
                        this._mailbox.SetMessageAnswered(messageIndex, true);
                        break;
                    case "FLAGGED":
                        this._mailbox.SetMessageFlagged(messageIndex, true);
                        break;
                    case "DRAFT":
                        this._mailbox.SetMessageDraft(messageIndex, true);
                        break;
                    case "UNREAD":
                        this._mailbox.SetMessageRead(messageIndex, false);
                        break;
                }
            }
        }


        #endregion


        private string Base64Encode(string str)
        {
            // Assemble our UTF-16 values into a byte array
            byte[] utf16Bytes = new byte[str.Length * 2];

            // Please use: for..= to handle cf.exe and csc.exe differences
            int k = 0;
            int j = 0;
            for (;k < str.Length;k++)
            {
                j = 2 * k; // move two bytes each iteration
                // High bits of our UTF-16 value
                utf16Bytes[j] = (byte)(str[k] >> 8);

                // Low bits of our UTF-16 value
                utf16Bytes[j + 1] = (byte)(str[k] & 0xFF);
            }

            string base64 = Convert.ToBase64String(utf16Bytes);
            int paddingStart = base64.IndexOf('=');
            if (paddingStart == -1)
                return "&" + base64 + "-"; // No padding chars, just return the base64 string
            else
                return "&" + base64.Substring(0, paddingStart) + "-";
        }




        /// <summary>
        /// Has one UInt32 column named UidNext. With IgnoreSchema reads, only XML data that matches
        /// this table's name and column is loaded into it.
        /// </summary>
        private System.Data.DataTable CreateMessageIndexTable()
        {
            DataTable messageIndexTable = new DataTable("MsgIndex");
            DataColumn dc = new DataColumn();

            // Create Column #.1
            dc.DataType = System.Type.GetType("System.UInt32");
            dc.ColumnName = "UidNext";
            dc.ReadOnly = false;
            messageIndexTable.Columns.Add(dc);

            return messageIndexTable;
        }

        /// <summary>
        /// Other code relies on the column positions: 0 SeqNo, 1 Flags, 2 Attachments, 3 To, 4
        /// From, 5 Subject, 6 Date, 7 Size. TranslateForDisplay, the search filter,
        /// DeleteAllMessages and the sort index all use them.
        /// </summary>
        private System.Data.DataTable CreateMessageListDataTable()
        {
            DataTable messageListTable = new DataTable("MsgList");
            DataColumn dc = new DataColumn();

            // Create Column #.1
            dc.DataType = System.Type.GetType("System.UInt32");
            dc.ColumnName = "SeqNo";
            dc.Caption = ResourceText.GetString("MsgListSequenceNumber");
            dc.ReadOnly = true;
            dc.Unique = true;
            messageListTable.Columns.Add(dc);

            // Make the ID column the primary key column.
            DataColumn[] PrimaryKeyColumns = new DataColumn[1];
            PrimaryKeyColumns[0] = dc;
            // SeqNo is unique and the primary key, so an index file with a repeated sequence
            // number fails once constraints are checked.
            messageListTable.PrimaryKey = PrimaryKeyColumns;

            //Flags
            dc = new DataColumn();
            dc.DataType = System.Type.GetType("System.String");
            dc.ColumnName = "Flags";
            // The flag and attachment columns get a non-breaking space as their caption, so their
            // headers render blank above the icons.
            dc.Caption = "&nbsp;";
            dc.ReadOnly = false;
            messageListTable.Columns.Add(dc);

            //Attachments
            dc = new DataColumn();
            dc.DataType = System.Type.GetType("System.String");
            dc.ColumnName = "Attachments";
            dc.Caption = "&nbsp;";
            dc.ReadOnly = false;
            messageListTable.Columns.Add(dc);

            // Create To Column
            dc = new DataColumn();
            dc.DataType = System.Type.GetType("System.String");
            dc.ColumnName = "To";
            dc.Caption = ResourceText.GetString("MsgListTo");
            dc.ReadOnly = false;
            messageListTable.Columns.Add(dc);

            // Create From Column
            dc = new DataColumn();
            dc.DataType = System.Type.GetType("System.String");
            dc.ColumnName = "From";
            dc.Caption = ResourceText.GetString("MsgListFrom");
            dc.ReadOnly = false;
            messageListTable.Columns.Add(dc);

            // Create Subject Column
            dc = new DataColumn();
            dc.DataType = System.Type.GetType("System.String");
            dc.ColumnName = "Subject";
            dc.Caption = ResourceText.GetString("MsgListSubject");
            dc.ReadOnly = false;
            messageListTable.Columns.Add(dc);

            // Create Date Column
            dc = new DataColumn();
            dc.DataType = System.Type.GetType("System.DateTime");
            dc.ColumnName = "Date";
            dc.Caption = ResourceText.GetString("MsgListReceived");
            dc.ReadOnly = false;
            messageListTable.Columns.Add(dc);

            // Create Size Column
            dc = new DataColumn();
            dc.DataType = System.Type.GetType("System.Int32");
            dc.ColumnName = "Size";
            dc.Caption = ResourceText.GetString("MsgListSize");
            dc.ReadOnly = false;
            messageListTable.Columns.Add(dc);

            return messageListTable;
        }




        //Session Dataset Management


        private System.Data.DataSet CheckSessionForDS(string sMailboxName)
        {
            // While the session's SearchInProgress value is yes, a stored list is kept even when
            // its row count differs from the mailbox count.
            bool bIsSearch = false;
            if (HttpContext.Current.Session["SearchInProgress"] != null)
            {
                if (HttpContext.Current.Session["SearchInProgress"].ToString() == "yes")
                {
                    bIsSearch = true;
                }
            }



            System.Data.DataSet dsSes = null;
            // Returns null when no list is stored. A stored list is returned only for the same
            // mailbox name, compared case-sensitively. Outside a search, its first table must also
            // have as many rows as the mailbox has messages; for example, 12 messages against 11
            // stored rows clears the entry. A different name also clears the stored list. The
            // count check reads Mailbox, so Mailbox must be set.
            if ((HttpContext.Current.Session["MailboxName"] == null) || (HttpContext.Current.Session["MessageList"] == null))
            {
            }
            else
            {
                if (string.Compare(HttpContext.Current.Session["MailboxName"].ToString(), sMailboxName) == 0)
                {                
                    dsSes = (System.Data.DataSet)HttpContext.Current.Session["MessageList"];
                    if (!bIsSearch)
                    {
                        if (this.Count != dsSes.Tables[0].Rows.Count)
                        {
                            HttpContext.Current.Session["MessageList"] = null;
                            dsSes = null;
                        }
                    }
                }
                else
                {
                    HttpContext.Current.Session["MessageList"] = null;
                    dsSes = null;
                }
            }
            return dsSes;
        }


        private void AddDSToSession(string sMailboxName)
        {
            // Stores a copy, so later translation or deletion on _messageDs does not change what
            // the session holds. The name stored here is what CheckSessionForDS compares against.
            HttpContext.Current.Session["MailboxName"] = sMailboxName;
            HttpContext.Current.Session["MessageList"] = _messageDs.Copy();
        }

        public System.Data.DataSet GetMessagesAsDataSet(string sMailboxName)
        {
            // On a hit, the session's own instance becomes _messageDs and is not stored again, so
            // edits to it change the session entry directly. On a miss, the index is rebuilt and a
            // copy is stored.
            System.Data.DataSet dsSes = CheckSessionForDS(sMailboxName);
            if (dsSes == null)
            {
                GetIndexDataSet();
            }
            else
            {
                _messageDs = dsSes;
                return _messageDs;
            }
            AddDSToSession(sMailboxName);
            return _messageDs;
        }





        public System.Data.DataSet ParseXMLToDS()
        {
            try
            {
                // The sliding cache lifetime in minutes comes from UserFoldersCacheTime, with "10"
                // passed as the default. A non-numeric value, or one outside the Int16 range,
                // makes the whole call return null.
                int iMinutes = Convert.ToInt16(AppSettings.GetSetting("UserFoldersCacheTime", "10"));

                // Uses the same path rule as the constructor, for a folder whose index path was
                // never set.
                if (_messageIndexFile == null || _messageIndexFile.Length == 0)
                {
                    string tmp = _name;
                    if (tmp.ToLower() == "inbox")
                    {
                        tmp = "main";
                    }
                    _messageIndexFile = string.Format("{0}\\{1}.xml", _user.TopDirectory, tmp);
                }

                // The field is replaced before reading. After a failure it therefore holds the
                // new, possibly partly filled set, even though null is returned.
                _messageDs = new System.Data.DataSet();
                DataTable messageListTable = CreateMessageListDataTable();
                DataTable messageIndexTable = CreateMessageIndexTable();

                _messageDs.Tables.Add(messageListTable);
                _messageDs.Tables.Add(messageIndexTable);


                // Load/Reload the Index Data
                FileStream fileHandle = new FileStream(_messageIndexFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                XmlTextReader xmlFile = new XmlTextReader(fileHandle);
                // With no resolver, DTDs and external entities are not fetched.
                xmlFile.XmlResolver = null;
                try
                {
                    // Load mode suspends notifications, index upkeep and constraints. EndLoadData
                    // checks constraints again and can throw, for example on a repeated SeqNo.
                    foreach (DataTable dt in _messageDs.Tables)
                    {
                        dt.BeginLoadData();
                    }

                    // IgnoreSchema keeps the tables built above; any inline schema is skipped and
                    // data that does not match them is dropped.
                    _messageDs.ReadXml(xmlFile, XmlReadMode.IgnoreSchema);

                    foreach (DataTable dt in _messageDs.Tables)
                    {
                        dt.EndLoadData();
                    }
                }
                catch (Exception)
                {
                    // Both readers are closed on failure as well, before the error reaches the
                    // outer catch, which turns it into a null result.
                    xmlFile.Close();
                    fileHandle.Close();
                    throw;
                }
                xmlFile.Close();
                fileHandle.Close();


                // The cache key is the user name and the folder name joined by a slash, for
                // example u1/INBOX. Rows are left untranslated here, unlike in GetIndexDataSet.
                string cacheEntryKey = _user.Name + "/" + _name;
                // A copy is cached, so later changes to _messageDs don't reach it. There is no
                // absolute expiry; the entry is dropped after iMinutes without access.
                HttpContext.Current.Cache.Insert(cacheEntryKey, _messageDs.Copy(), null, System.Web.Caching.Cache.NoAbsoluteExpiration, TimeSpan.FromMinutes(iMinutes));

            }
            catch (Exception)
            {
                //we just fall through
                return null;
            }

            return _messageDs;
        }

        public System.Data.DataSet ParseSearchXMLToDS(string sSearchFileName)
        {
            try
            {
                // Follows the same load steps as ParseXMLToDS, but into a local set from the given
                // file. The field, the session and the cache are untouched, and any failure,
                // including a missing file, gives null.
                System.Data.DataSet messageDs = new DataSet();



                DataTable messageListTable = CreateMessageListDataTable();
                DataTable messageIndexTable = CreateMessageIndexTable();

                messageDs.Tables.Add(messageListTable);
                messageDs.Tables.Add(messageIndexTable);

                // Load/Reload the Index Data
                FileStream fileHandle = new FileStream(sSearchFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                XmlTextReader xmlFile = new XmlTextReader(fileHandle);
                xmlFile.XmlResolver = null;
                try
                {
                    foreach (DataTable dt in messageDs.Tables)
                    {
                        dt.BeginLoadData();
                    }

                    messageDs.ReadXml(xmlFile, XmlReadMode.IgnoreSchema);

                    foreach (DataTable dt in messageDs.Tables)
                    {
                        dt.EndLoadData();
                    }
                }
                catch (Exception)
                {
                    xmlFile.Close();
                    fileHandle.Close();
                    throw;
                }
                xmlFile.Close();
                fileHandle.Close();



                

                return messageDs;

            }
            catch (Exception)
            {
                return null;
            }
        }

        public bool CheckForNewMessages()
        {
            return true;
        }


        private void GetIndexDataSet()
        {
            // Derives the index path the same way as the constructor when it is unset.
            if (_messageIndexFile == null || _messageIndexFile.Length == 0)
            {
                string tmp = _name;
                if (tmp.ToLower() == "inbox")
                {
                    tmp = "main";
                }
                _messageIndexFile = string.Format("{0}\\{1}.xml", _user.TopDirectory, tmp);
            }
            
            // The previous set is emptied and disposed before a fresh one with both tables
            // replaces it.
            if (_messageDs != null) { _messageDs.Clear(); _messageDs.Dispose(); _messageDs = null; }

            _messageDs = new System.Data.DataSet();
            DataTable messageListTable = CreateMessageListDataTable();
            DataTable messageIndexTable = CreateMessageIndexTable();

            _messageDs.Tables.Add(messageListTable);
            _messageDs.Tables.Add(messageIndexTable);


            // Load the index file for this mailbox if it exists.
            if (File.Exists(_messageIndexFile))
            {
                // A missing index file is not an error; the folder then shows an empty list with
                // the usual columns.
                try
                {
                    // Load/Reload the Index Data
                    FileStream fileHandle = new FileStream(_messageIndexFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    XmlTextReader xmlFile = new XmlTextReader(fileHandle);
                    xmlFile.XmlResolver = null;
                    try
                    {
                        // Uses the default read mode and no load mode, unlike the IgnoreSchema
                        // reads in ParseXMLToDS and ParseSearchXMLToDS.
                        _messageDs.ReadXml(xmlFile);
                    }
                    catch
                    {
                        xmlFile.Close();
                        fileHandle.Close();
                        throw;
                    }
                    xmlFile.Close();
                    fileHandle.Close();


                    //Do some translations for display
                    DataView dv = new DataView(_messageDs.Tables[0]);
                    // Each MsgList row is rewritten through an editable view. With no sort or
                    // filter set, the view's positions match the table's row order.
                    dv.AllowEdit = true;
                    for (int i = 0; i < _messageDs.Tables[0].Rows.Count; i++)
                    {
                        this.TranslateForDisplay(dv[i]);
                    }

                }
                catch (Exception e)
                {
                    e.ToString();
                    // Failures in opening or reading the file reach the caller after both readers
                    // are closed.
                    throw;
                }
            }


        }
        /// <summary>
        /// Decodes encoded header words, HTML encodes To, From and the subject, and replaces the flag
        /// and attachment text with icon markup. Any failure leaves the row partly edited without
        /// raising an error.
        /// </summary>
        private void TranslateForDisplay(DataRowView drv)
        {
            try
            {
                // Column positions follow CreateMessageListDataTable: 1 Flags, 2 Attachments, 3
                // To, 4 From, 5 Subject.
                drv.BeginEdit();

                // Try to decode To (if needed)
                if (drv[3].ToString().IndexOf("=?") >= 0)
                {
                    // Only text containing =?, which starts a MIME encoded word, is decoded; a
                    // decode failure keeps the raw text.
                    try
                    {
                        drv[3] = Utility.DecodeText(drv[3].ToString());
                    }
                    catch
                    {
                    }
                }

                // Try to decode From (if needed)
                if (drv[4].ToString().IndexOf("=?") >= 0)
                {
                    try
                    {
                        drv[4] = Utility.DecodeText(drv[4].ToString());
                    }
                    catch
                    {
                    }
                }

                // Try to decode Subject (if needed)
                if (drv[5].ToString().IndexOf("=?") >= 0)
                {
                    try
                    {
                        drv[5] = Utility.DecodeText(drv[5].ToString());
                    }
                    catch
                    {
                    }
                }

                // To, From and the subject are rendered as HTML, so they are encoded after decoding.
                drv[3] = HttpUtility.HtmlEncode(drv[3].ToString());
                // Encoding after decoding also covers markup characters that appear only once
                // decoded, such as < in a decoded name.
                drv[4] = HttpUtility.HtmlEncode(drv[4].ToString());
                drv[5] = HttpUtility.HtmlEncode(drv[5].ToString());
                
                // Convert IMAP flags into descriptive <IMG/> tags
                string flags = drv[1].ToString().ToLower();

                string sFlag = string.Empty;
                string sPaperclip = string.Empty;

                // Matching is by substring of the lower-cased flag text, and icons are appended in
                // a fixed order whatever the input order. For example, flagged,unread gives the
                // unread icon, then the flag icon. Text with none of the five words, such as seen
                // alone, leaves the column empty.
                if (flags.IndexOf("unread") != -1)
                    sFlag = "<img src='images/msglistflagicons/unread.gif' border=0>";
                if (flags.IndexOf("answered") != -1)
                    sFlag += "<img src='images/msglistflagicons/answered.gif' border=0>";
                if (flags.IndexOf("deleted") != -1)
                    sFlag += "<img src='images/msglistflagicons/deleted.gif' border=0>";
                if (flags.IndexOf("draft") != -1)
                    sFlag += "<img src='images/msglistflagicons/draft.gif' border=0>";
                if (flags.IndexOf("flagged") != -1)
                    sFlag += "<img src='images/msglistflagicons/flag.gif' border=0>";
                drv[1] = sFlag;

                // Any value containing attachment gets the paperclip; every other value is
                // replaced by an empty string.
                if (drv[2].ToString().ToLower().IndexOf("attachment") != -1)
                {
                        sPaperclip = "<img src='images/msglistflagicons/paperclip.gif' border=0>";
                }
                // Convert Content-Type into paperclip icons
                drv[2] = sPaperclip;
                
                drv.EndEdit();
            }
            catch
            {
            }

        } // End of translate

        public System.Data.DataSet GetSearchedMessagesAsDataSet(UserData udUser, string mailbox, string charset, string criteria, string sSearchFileName, bool bHasAttachment)
        {
                                    // Verify needed data
            if (udUser == null)
                throw new CustomException("Invalid User");
            // Blank arguments fall back to INBOX, US-ASCII and an empty criteria string. Only a
            // null user is refused.
            if (mailbox == null || mailbox.Length == 0)
                mailbox = "INBOX";
            if (charset == null || charset.Length == 0)
                charset = "US-ASCII";
            if (criteria == null || criteria.Length == 0)
                criteria = string.Empty;



            // The old set is disposed up front, so if a later step throws, the field no longer
            // holds the previous list.
            if (_messageDs != null) { _messageDs.Clear(); _messageDs.Dispose(); _messageDs = null; }


            MbxSearch searcher = new MbxSearch();
            StringBuilder mbxPath = new StringBuilder("");
            // Only the exact text INBOX maps to main.mbx. For example, mailbox Work gives
            // {TopDirectory}\Work.mbx.
            mbxPath.AppendFormat("{0}\\{1}.mbx", udUser.TopDirectory, (mailbox.CompareTo("INBOX") == 0 ? "main" : mailbox));

            
            _messageDs = new System.Data.DataSet();

            string sSearchFile = udUser.TopDirectory + "\\" + sSearchFileName;

            // Both the mailbox file and the result file must resolve inside the top directory. A
            // name such as ..\x fails here with CustomException before any search runs.
            if (!IsWithinDirectory(udUser.TopDirectory, mbxPath.ToString()) || !IsWithinDirectory(udUser.TopDirectory, sSearchFile))
                throw new CustomException("Invalid Mailbox");

            // The result file is read back only when SearchMbx returns a positive value.
            int i = searcher.SearchMbx(mbxPath.ToString(), criteria, sSearchFile,0,0);

            
             
            if (i > 0)
            {
                IMailSource gotMailsource;
                // Reuses the mail source from the session when there is one; otherwise it is
                // created and stored there for later requests.
                gotMailsource = (IMailSource)HttpContext.Current.Session["mailSource"];
                if (gotMailsource == null)
                {
                    gotMailsource = MailSourceHelper.GetMailSource(udUser);
                    HttpContext.Current.Session["mailSource"] = gotMailsource;
                }

                // The session value folder must be set, since ToString is called on it.
                IMailFolder gotFolder = gotMailsource.GetFolder(HttpContext.Current.Session["folder"].ToString());
                _messageDs = gotFolder.ParseSearchXMLToDS(sSearchFile);
                if (_messageDs != null)
                {
                    DataView dv = new DataView(_messageDs.Tables[0]);
                    dv.AllowEdit = true;
                    // Stays true unless the attachment filter is on, so without the filter every
                    // row is kept and translated.
                    bool bKeepThis = true;
                    int iRows = _messageDs.Tables[0].Rows.Count;

                    //step backwards and delete the rows we dont get
                    for (int j = iRows - 1; j > -1; j--)
                    {
                        // Walking backwards means every row deleted so far lies after j, so view
                        // position j still names table row j. With the filter on, a row with an
                        // empty Attachments value is deleted. For example, the values empty,
                        // attachment, empty leave only the middle row, which is then shown with
                        // the paperclip.
                        if (bHasAttachment)
                        {

                            if (_messageDs.Tables[0].Rows[j].ItemArray[2].ToString().Length == 0)
                            {
                                bKeepThis = false;
                            }
                            else
                            {
                                bKeepThis = true;
                            }
                        }
                        if (bKeepThis)
                        {
                            this.TranslateForDisplay(dv[j]);
                        }
                        else
                        {
                            _messageDs.Tables[0].Rows[j].Delete();
                        }
                    }

                    
                }

            }
            else
            {
                //we had no matches we need to add table definitions.
                DataTable messageListTable = CreateMessageListDataTable();
                // Even with no matches, the result carries both tables, so callers can bind to it
                // and read its columns as usual.
                DataTable messageIndexTable = CreateMessageIndexTable();

                _messageDs.Tables.Add(messageListTable);
                _messageDs.Tables.Add(messageIndexTable);
            }
            
            // Stored under the user name and the mailbox joined by a slash, for example u1/INBOX.
            // A later CheckSessionForDS call must match this exactly to reuse it.
            string sMailboxName = udUser.Name + "/" + mailbox;
            AddDSToSession(sMailboxName);
            return _messageDs;
        }


        #region IDisposable Members

        public void Dispose()
        {
            // There is no finalizer, so this cleanup runs only when Dispose is called.
            Dispose(true);
        }

        /// <summary>
        /// Afterwards the name, the index path and the mailbox are null, so later calls that build
        /// paths or read counts fail.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_messageDs != null) { _messageDs.Dispose(); } _messageDs = null;
                // Clearing also empties the list held by any caller that took it from SubFolders,
                // since it is the same instance.
                _subFolders.Clear();

                _name = null;
                _messageIndexFile = null;            
                _sortDirection = null;
                _mailbox = null;
            }
        }

        #endregion

    }
}
