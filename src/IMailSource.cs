using IMailAPI_NET;
using System.Collections;

namespace Priveren.Web.Mail
{
    public interface IMailSource
    {
        // User
        UserData User { get; set; }
        // Folders (IMAilFolder[])
        ArrayList Folders { get; }
        // Finds folder by name
        bool DoesFolderExist(string folderName);
        /// <summary>
        /// Folder names are the server names; "INBOX" is mapped to the main mailbox by the folder
        /// code.
        /// </summary>
        IMailFolder GetFolder(string folderName);
        // Calculates/Returns total mail size
        long TotalSize();
        // Sends an Email
        void SendMessage(IMessage message);

        void DeleteFolder(string folderName);
        /// <summary>
        /// May throw if the folder cannot be created; DeleteAllMessages lets that propagate.
        /// </summary>
        void CreateFolder(string folderName);

        void RenameFolder(string oldFolderName, string newFolderName);
    }
}
