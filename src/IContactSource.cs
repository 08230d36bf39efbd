/*
 * Declares the operations on a contact store: creating contacts and groups, looking them up,
 * listing folders and contacts, saving, deleting and reading public contacts. Most calls take a
 * folder id as well as the contact.
 */
using System.Collections;

namespace Priveren.Web.Mail
{
    public interface IContactSource
    {
        IContact createNewContact();
        IContact createNewGroup();
        IContact getContact(int contactId,int folderId);

        bool CheckEmailAddress(int folderID, string emailAddress);
        /// <summary>
        /// This overload takes a contact and returns an int, unlike the one above, which returns a
        /// contact.
        /// </summary>
        int  getContact(IContact contact, int folderID);
        ArrayList getFolders();
        ArrayList getWriteableFolders();
        ArrayList getContacts(int folderId);
        void saveContact(IContact contact,int folderId);
        void deleteContact(IContact contact,int folderId);
        ArrayList getPublicContacts();
        bool publicContactsExist();
    }
}
