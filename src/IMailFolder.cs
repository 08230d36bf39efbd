using System.Collections;
using IMailAPI_NET;

namespace Priveren.Web.Mail
{
    public interface IMailFolder
    {
        // Name
        string Name { get; set; }
        // DisplayName
        string DisplayName { get; }
        // Count
        int Count { get; }
        // UnreadCount
        int UnreadCount { get; }
        // Size
        uint Size { get; }
        // Delimiter
        char Delimiter { get; set; }
        // SortColumn
        int SortColumn { get; set; }
        // SortDirection
        string SortDirection { get; set; }
        // Sort
        void SortDataSet();
        // SubFolders
        ArrayList SubFolders { get; }
        // Messages
        System.Data.DataSet Messages { get; }


        IMessage GetMessage(uint messageIndex);

        /// <summary>
        /// ds must hold a MsgList table whose first column is a UInt32 sequence number.
        /// </summary>
        bool DeleteAllMessages(string sFolder, bool bPurgeMessages, IMailSource ms, System.Data.DataSet ds);

        // Deletes the given (comma separated string) of messages
        void DeleteMessage(string messageSequenceList);

        // Copies message(s) to another folder
        void CopyMessage(string ToFolderName, string messageSequenceList);

        // Moves message(s) to another folder
        void MoveMessage(string ToFolderName, string messageSequenceList);
        
        // Used to add/update a message
        void AppendMessage(string flags, string date, byte[] messageArray);
        void UpdateMessage(uint messageIndex, string name, string flags);
        /// <summary>
        /// The name is the session key; a cached list is reused only when the same name was stored
        /// before.
        /// </summary>
        System.Data.DataSet GetMessagesAsDataSet(string sCacheName);
        System.Data.DataSet GetSearchedMessagesAsDataSet(UserData udUser, string mailbox, string charset, string criteria, string sSearchFileName, bool bHasAttachment);
        /// <summary>
        /// Returns null on any failure rather than throwing.
        /// </summary>
        System.Data.DataSet ParseXMLToDS();
        /// <summary>
        /// Returns null if the file cannot be read or parsed.
        /// </summary>
        System.Data.DataSet ParseSearchXMLToDS(string sSearchFileName);

    }

}
