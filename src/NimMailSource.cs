/*
 * Presents one user's mailboxes as a tree of NimFolder objects and finds, creates, deletes and
 * renames folders through that user's MailboxCollection. The tree is built lazily: the Folders
 * property and GetFolder load it when the folder list is empty, by walking the flat mailbox
 * collection and nesting boxes by their backslash-separated relative paths. Each successful
 * create, delete or rename reloads the collection and rebuilds the whole tree, so NimFolder
 * objects fetched earlier are no longer part of it. Callers use '/' in folder names, which is
 * turned into '\' before paths reach the mailbox API.
 */
using System;
using System.Collections;
using System.Data;
using System.Runtime.Serialization;
using System.Text;
using IMailAPI_NET;
using Priveren.Web.Common;

namespace Priveren.Web.Mail
{
    /// <summary>
    /// Summary description for NimMailSource.
    /// </summary>
    [Serializable()]
    public class NimMailSource : Priveren.Web.Mail.IMailSource, ISerializable, IDisposable
    {
        #region Private Variables

        private IMailAPI_NET.UserData _user = null;
        /// <summary>
        /// Top-level NimFolder objects, each holding its children in SubFolders; an empty list
        /// means the tree is not loaded yet.
        /// </summary>
        private ArrayList _folderArray;
        private IMailAPI_NET.MailboxCollection _mbxCollection = null;

        #endregion

        #region Constructors...

        public NimMailSource(IMailAPI_NET.UserData udUser)
        {
            _user = udUser;
            _folderArray = new ArrayList();
            // Only the collection is built here; the folder tree waits for the first Folders or
            // GetFolder call.
            _mbxCollection = new MailboxCollection(udUser.Name, udUser.Domain);
        }

        #endregion

        public long TotalSize()
        {
            return _mbxCollection.TotalSize();
        }

        #region Serialization Constructors

        /// <summary>
        /// GetObjectData writes only User and FolderArray, so the mailbox collection is rebuilt
        /// from the restored user's name and domain.
        /// </summary>
        public NimMailSource(SerializationInfo info, StreamingContext ctxt)
        {
			_user = (UserData)info.GetValue("User", typeof(UserData));
			_folderArray = (ArrayList)info.GetValue("FolderArray", typeof(ArrayList));
			_mbxCollection = new MailboxCollection(_user.Name, _user.Domain);
			// The folders' mailboxes are not serialized, so the tree is loaded again on first use.
			_folderArray.Clear();
        }

        public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
        {
            info.AddValue("User", _user);
            info.AddValue("FolderArray", _folderArray);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Refills the same list instance, so a list already returned by Folders shows the new
        /// tree.
        /// </summary>
        private void GetFolderList()
        {
            if (_user == null)
            {
                throw new CustomException("Invalid User");
            }

            _folderArray.Clear();
            LoadFolders(_mbxCollection, _folderArray, string.Empty);
        }

        /// <summary>
        /// Scans the whole flat collection at every level and keeps only boxes whose parent path
        /// matches parent without regard to case. Each kept folder then recurses with its own name
        /// as the new parent, so a tree with n boxes and depth d costs about n times d visits.
        /// </summary>
        private void LoadFolders(MailboxCollection mailboxes, ArrayList folders, string parent)
        {
            for (int i=0; i<mailboxes.Count; i++)
            {
                Mailbox box = mailboxes[i];

                string rempath = string.Empty;
                // For "Work\Projects.mbx" the parent path is "Work"; a box with no backslash keeps
                // an empty parent and so matches the root call.
                int slashIndex = box.RelativePath.LastIndexOf('\\');
                if (slashIndex > 0)
                {
                    rempath = box.RelativePath.Substring(0, slashIndex).Replace('\\', '/');
                }

                //		then keep going down the folder tree and add to an arraylist
                if (string.Compare(rempath, parent, true) == 0)          // Windows Semantics
                {
                    // Drops a trailing "mbx" extension, compared without case, so
                    // "Work\Projects.mbx" becomes "Work\Projects" and then "Work/Projects".
                    int index = box.RelativePath.LastIndexOf('.');
                    string remotetemp;
                    if (index > 0 && string.Compare(box.RelativePath.Substring(index+1), "mbx", true) == 0)
                        remotetemp = box.RelativePath.Substring(0, index);
                    else
                        remotetemp = box.RelativePath;

                    string remote;
                    // The box named "main", with or without the extension, is shown as "INBOX",
                    // the name FindFolderByName falls back to.
                    if (string.Compare(remotetemp, "main", true) == 0)
                    {
                        remote = "INBOX";
                    }
                    else
                    {
                        remote = remotetemp.Replace('\\', '/');
                    }

                    // The last argument is the negation of IsDirectory, and the folder keeps its
                    // Mailbox so later delete and rename calls can reach the box.
                    NimFolder mf =
                        new NimFolder(_user, remote, decodeResponse(remote), '/',
                                      box.IsDirectory == false ? true : false);
                    mf.Mailbox = box;
                    folders.Add(mf);

                    // The search for children only runs for folders not already marked as having
                    // none; an empty result marks them that way too.
                    if (mf.Noinferiors == false)
                    {
                        // process child folders if they exist
                        LoadFolders(mailboxes, mf.SubFolders, remote);

                        // after processing the folders, sometimes the \NoInferiors flag is specified for some odd reason
                        // even though there are subfolders (bad, never thought this would actually happen), so
                        // better safe than sorry, check for subfolders again....

                        if (mf.SubFolders.Count == 0)
                        {
                            mf.Noinferiors = true;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Depth-first and case-insensitive on Name: it returns the first match in tree order and
        /// does not descend into folders marked Noinferiors.
        /// </summary>
        private IMailFolder FindFolderByName(string folderName, ArrayList folderArray)
        {
            IMailFolder rt = null;

            // A null or empty name means the inbox.
            if ((folderName == null) || (folderName.Length == 0)) folderName = "INBOX";

            for (int i=0; i < folderArray.Count; i++)
            {
                NimFolder folder = (NimFolder)folderArray[i];
                if (string.Compare(folder.Name, folderName, true) == 0)
                {
                    return folder;
                }
                else
                {
                    if (folder.Noinferiors == false)
                    {
                        rt = FindFolderByName(folderName, folder.SubFolders);
                        if (rt != null)
                        {
                            return rt;
                        }
                    }
                }
            }
            return null;
        }

        #endregion

        #region Properties...

        public IMailAPI_NET.UserData User
        {
            get { return _user; }
            set { _user = value; }
        }

        public ArrayList Folders
        {
            get
            {
                // Loading on an empty list means a user with no mailboxes triggers a rebuild on
                // every read.
                if (_folderArray == null || _folderArray.Count == 0)
                {
                    GetFolderList();
                }
                return _folderArray;
            }
        }

        #endregion

        #region Public Methods...

        public bool DoesFolderExist(string folderName)
        {
            return (null == GetFolder(folderName)) ? false : true;
        }

        /// <summary>
        /// Loads the tree when empty, then returns null rather than throwing when no folder
        /// matches.
        /// </summary>
        public IMailFolder GetFolder(string folderName)
        {
            if (_folderArray.Count == 0)
            {
                GetFolderList();
            }

            return FindFolderByName(folderName, _folderArray);
        }


        public void SendMessage(IMessage message)
        {
            message.Send(_user);
        }

        public void DeleteFolder(string folderName)
        {
            if (_user == null)
            {
                throw new CustomException("Invalid User");
            }

            NimFolder folder = (NimFolder)GetFolder(folderName);
            if (folder != null)
            {
                // A missing folder is ignored; a failed delete throws and leaves the tree as it
                // was.
                if (_mbxCollection.DeleteAt(folder.Mailbox.RelativePath)==false)
                {
                    throw new CustomException("Unable to delete folder");
                }

                _mbxCollection.Reload();
                GetFolderList();
            }
        }

        public void CreateFolder(string folderName)
        {
            if (_user == null)
            {
                throw new CustomException("Invalid User");
            }

            NimFolder folder = (NimFolder)GetFolder(folderName);
            if (folder == null)
            {
                // Does nothing if the folder already exists; otherwise "A/B" is created as "A\B".
                if (_mbxCollection.AddNew((folderName.Replace('/', '\\')))==false)
                {
                    throw new CustomException("Unable to create new folder");
                }

                _mbxCollection.Reload();
                GetFolderList();
            }
        }

        public void RenameFolder(string oldFolderName, string newFolderName)
        {
            if (_user == null)
            {
                throw new CustomException("Invalid User");
            }

            NimFolder folder = (NimFolder)GetFolder(oldFolderName);
            if (folder != null)
            {
                // Only the new name is converted to backslashes; the old one is looked up in the
                // loaded tree.
                if (folder.Mailbox.Rename(newFolderName.Replace('/', '\\'))==false)
                {
                    throw new CustomException("Unable to rename folder");
                }

                _mbxCollection.Reload();
                GetFolderList();
            }
        }

        /// <summary>
        /// Copies characters as they are, except that text between '&amp;' and the next '-' is
        /// base64-decoded by base64Decode. With "&amp;-" the '-' sits right after '&amp;', so
        /// IndexOf returns x and the test fails: the '&amp;' is kept and the '-' is then skipped by
        /// the loop, giving "&amp;".
        /// </summary>
        public string decodeResponse( string str )
        {
            char ch;
            string rStr = "";
        
            for( int x=0; x < str.Length; x++ )
            {
                ch = str[x];
                if( ch == '&' )
                {
                    int y;
                    if( ( y = str.IndexOf( '-', ++x ) ) > x )
                    {
                        rStr += base64Decode( str.Substring( x, y - x ) );
                        x = y;
                    }
                    else
                        rStr += ch;
                }
                else
                    rStr += ch;
            }
        
            return rStr;
        }
    
        /// <summary>
        /// Accepts base64 with ',' in place of '/' and with the '=' padding left off.
        /// </summary>
        public string base64Decode( string str )
        {
            str = str.Replace( ',', '/' );
            // Adds the missing padding: a length of 6 leaves remainder 2 and gets "==", a length
            // of 7 gets "=", and a multiple of 4 gets none.
            int x = 4 - str.Length % 4;
            if( x == 1 || x == 2 )
                while( x-- > 0 )
                    str += '=';
        
            byte [] bytes = Convert.FromBase64String( str );
            // The decoded bytes are big-endian UTF-16 and are swapped into little-endian order
            // before being read as a string.
            byte [] trueBytes = Encoding.Convert( Encoding.BigEndianUnicode, Encoding.Unicode, bytes );
            return Encoding.Unicode.GetString( trueBytes );
        }
    
        public void Dispose()
        {
            this.Dispose(true);
        }

        /// <summary>
        /// Drops the folder tree; the mailbox collection and user are left as they are.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _folderArray.Clear();
                _folderArray = null;
            }
        }
        #endregion
    }
}
