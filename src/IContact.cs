/*
 * Describes a contact, or a group when DistributionList is set. It carries personal and company
 * fields, named postal addresses and phone numbers, and a list of recipients. The display name and
 * email address come from IAddress. Addresses and phone numbers are read and written by name,
 * using a pair of get and set methods for each.
 */
using System.Collections;

namespace Priveren.Web.Mail
{
    public interface IContact:IAddress
    {
        int Id { get; } //read-only
        bool DistributionList { get; set; }
        // Contact information
        string FirstName { get; set; }
        string LastName { get; set; }
        string JobTitle { get; set; }
        string Department { get; set; }
        string CompanyName { get; set; }
        string Note { get; set; }

        // Addresses
        string[] getAddressNames();
        IPostalAddress getAddress(string name);
        void setAddress(string name, string street, string city, string state, string country, string postalCode);

        // Phone Numbers
        string[] getPhoneNumberNames();
        IPhoneNumber getPhoneNumber(string name);
        void setPhoneNumber(string name, string number);

        // Distribution Lists
        ArrayList Recipients { get; }
        string[] getRecipientEmailAddresses();
        /// <summary>
        /// Adds a member from a name and an email address and returns the recipient entry that goes
        /// with it.
        /// </summary>
        IRecipient addRecipient(string name, string emailAddress);
        /// <summary>
        /// Members are removed by email address, not by name or id.
        /// </summary>
        void removeRecipient(string emailAddress);
        void removeAllRecipients();
    }

}
