/*
 * In-memory contact records that note in a changed bit set which fields were given a different
 * value. WgsContact holds the contact fields plus three lazily created lists of WgsPostalAddress,
 * WgsPhoneNumber and WgsRecipient entries, which are looked up by name or by address. Every string
 * setter except Note stores at most 255 characters and ORs its bit into the owner's flags only
 * when the value differs. The list helpers set one contact-level bit for the whole list.
 * Recipients with a nonzero id are marked deleted rather than removed.
 */
using System;
using System.Runtime.Serialization;
using System.Collections;
using System.Text;

namespace Priveren.Web.Mail
{
	public class WgsPostalAddress : IPostalAddress, ISerializable
	{
		internal	int				id;
		/// <summary>
		/// Each setter ORs in its own bit, so edits accumulate: changing Name and then City leaves
		/// 0x05. Nothing in this class clears the bits.
		/// </summary>
		internal enum ChangedFlags
		{
			NothingChanged		= 0x00,
			NameChanged			= 0x01,
			AddressChanged		= 0x02,
			CityChanged			= 0x04,
			CountyChanged		= 0x08,
			CountryChanged		= 0x10,
			PostalCodeChanged	= 0x20,
		}
		internal	ChangedFlags	changed;
		internal	string			name = string.Empty;
		internal	string			address = string.Empty;
		internal	string			city = string.Empty;
		internal	string			state = string.Empty;
		internal	string			country = string.Empty;
		internal	string			postalCode = string.Empty;

		public WgsPostalAddress(int id)
		{
			this.id = id;
		}
		public WgsPostalAddress() : this(0) {}

		#region IPostalAddress Members
		public int Id
		{
			get { return id; }
		}
		public string Name
		{
			get { return name; }
			set
			{
				// The comparison is made against the untruncated value. Assigning the same
				// 300-character string twice therefore compares unequal to the stored
				// 255-character prefix, and it is cut and flagged again. A null value throws,
				// because its Length is read.
				if (name.CompareTo(value) != 0)
				{
					name = value.Length <= 255 ? value : value.Substring(0, 255);
					changed |= ChangedFlags.NameChanged;
				}
			}
		}
		public string Street
		{
			get { return address; }
			set
			{
				if (address.CompareTo(value) != 0)
				{
					address = value.Length <= 255 ? value : value.Substring(0, 255);
					changed |= ChangedFlags.AddressChanged;
				}
			}
		}
		public string City
		{
			get { return city; }
			set
			{
				if (city.CompareTo(value) != 0)
				{
					city = value.Length <= 255 ? value : value.Substring(0, 255);
					changed |= ChangedFlags.CityChanged;
				}
			}
		}
		public string State
		{
			get { return state; }
			set
			{
				if (state.CompareTo(value) != 0)
				{
					state = value.Length <= 255 ? value : value.Substring(0, 255);
					changed |= ChangedFlags.CountyChanged;
				}
			}
		}
		public string Country
		{
			get { return country; }
			set
			{
				if (country.CompareTo(value) != 0)
				{
					country = value.Length <= 255 ? value : value.Substring(0, 255);
					changed |= ChangedFlags.CountryChanged;
				}
			}
		}
		public string PostalCode
		{
			get { return postalCode; }
			set
			{
				if (postalCode.CompareTo(value) != 0)
				{
					postalCode = value.Length <= 255 ? value : value.Substring(0, 255);
					changed |= ChangedFlags.PostalCodeChanged;
				}
			}
		}
		#endregion

		/// <summary>
		/// Adds no values to info.
		/// </summary>
		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{}
	}

	public class WgsPhoneNumber : IPhoneNumber, ISerializable
	{
		internal	int				id;
		internal enum ChangedFlags
		{
			NothingChanged		= 0x00,
			NameChanged			= 0x01,
			NumberChanged		= 0x02,
		}
		internal	ChangedFlags	changed;
		internal	string			name = string.Empty;
		internal	string			number = string.Empty;

		public WgsPhoneNumber(int id)
		{
			this.id = id;
		}
		public WgsPhoneNumber() : this(0) {}

		#region IPhoneNumber Members
		public int Id
		{
			get { return id; }
		}
		public string Name
		{
			get { return name; }
			set
			{
				if (name.CompareTo(value) != 0)
				{
					name = value.Length <= 255 ? value : value.Substring(0, 255);
					changed |= ChangedFlags.NameChanged;
				}
			}
		}
		public string Number
		{
			get { return number; }
			set
			{
				if (number.CompareTo(value) != 0)
				{
					number = value.Length <= 255 ? value : value.Substring(0, 255);
					changed |= ChangedFlags.NumberChanged;
				}
			}
		}
		#endregion

		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{}
	}

	public class WgsRecipient : IRecipient, ISerializable
	{
		internal	int				id;
		internal enum ChangedFlags
		{
			NothingChanged		= 0x00,
			NameChanged			= 0x01,
			AddressChanged		= 0x02,
		}
		internal	ChangedFlags	changed;
		/// <summary>
		/// Set by removeRecipient and removeAllRecipients for recipients with a nonzero id. Such
		/// entries stay in the list but are skipped by the address getters, and addRecipient clears
		/// the flag again.
		/// </summary>
		internal	bool			delete;
		internal	string			name = string.Empty;
		internal	string			address = string.Empty;

		public WgsRecipient(int id)
		{
			this.id = id;
		}
		public WgsRecipient() : this(0) {}

		#region IRecipient Members
		public int Id
		{
			get { return id; }
		}
		public string Name
		{
			get { return name; }
			set
			{
				if (name.CompareTo(value) != 0)
				{
					name = value.Length <= 255 ? value : value.Substring(0, 255);
					changed |= ChangedFlags.NameChanged;
				}
			}
		}
		public string Address
		{
			get { return address; }
			set
			{
				if (address.CompareTo(value) != 0)
				{
					address = value.Length <= 255 ? value : value.Substring(0, 255);
					changed |= ChangedFlags.AddressChanged;
				}
			}
		}	
		#endregion

		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{}
	}

	[Serializable]
	public class WgsContact : IContact, IAddress, ISerializable
	{
		internal	int				id;
		internal	bool			distributionList;
		/// <summary>
		/// Stays null until the first setAddress call; getAddressCount treats null as 0.
		/// </summary>
		internal	ArrayList		addresses;
		internal	ArrayList		phoneNumbers;
		internal	ArrayList		recipients;
		internal    int             emailAddressId;

		[Flags]
		public enum ChangedFlags
		{
			NothingChanged				= 0x00000000,
			NameChanged					= 0x00000001,
			EmailAddressChanged			= 0x00000002,
			FirstNameChanged			= 0x00000004,
			LastNameChanged				= 0x00000008,
			JobTitleChanged				= 0x00000010,
			DepartmentChanged			= 0x00000020,
			CompanyChanged				= 0x00000040,
			NoteChanged					= 0x00000080,
			AddressesChanged			= 0x00000100,
			PhoneNumbersChanged			= 0x00000200,
			DistributionListChanged		= 0x00000400,
			RecipientsChanged			= 0x00000800,
			/// <summary>
			/// 0x7d is 0x01+0x04+0x08+0x10+0x20+0x40, so it covers Name, FirstName, LastName,
			/// JobTitle, Department and Company; EmailAddress and Note are not in it.
			/// </summary>
			ContactChangedMask			= 0x0000007d,
			AddressesChangedMask		= AddressesChanged,
			EmailAddressChangedMask		= EmailAddressChanged,
			PhoneNumbersChangedMask		= PhoneNumbersChanged,
			RecipientsChangedMask		= RecipientsChanged,
		}
		public ChangedFlags Changed
		{
			get { return changed; }
		}
		internal	ChangedFlags	changed;
		internal	string			name = string.Empty;
		internal	string			emailAddress = string.Empty;
		internal	string			firstName = string.Empty;
		internal	string			lastName = string.Empty;
		internal	string			jobTitle = string.Empty;
		internal	string			department = string.Empty;
		internal	string			company = string.Empty;
		internal	string			fileAs = string.Empty;
		internal	string			note = string.Empty;

		public WgsContact(int id)
		{
			this.id = id;
		}
		public WgsContact() : this(0) {}

		#region IContact Members
		public string DisplayName
		{
			// Falls back in order to the explicit name, then fileAs, then first and last name
			// joined by a space. For example, "Ann" and "Lee" give "Ann Lee", and an empty first
			// name gives just "Lee".
			get
			{
				if (this.name.Length != 0) return name;
				if (this.fileAs.Length != 0) return fileAs;
				StringBuilder sb = new StringBuilder();
				sb.Append(this.firstName);
				if (this.lastName.Length > 0)
				{
					if (sb.Length > 0) sb.Append(' ');
					sb.Append(this.lastName);
				}
				return sb.ToString();
			}
			// Writes the name field, so afterwards the getter returns it instead of the composed
			// fallback. While name is empty, assigning the composed text itself still counts as a
			// change.
			set { if (this.name.CompareTo(value) != 0)
				  {
					this.name = value.Length <= 255 ? value : value.Substring(0, 255);
					this.changed |= ChangedFlags.NameChanged;
				  }
				}
		}
		public string EmailAddress
		{
			// For a distribution list this ignores the stored emailAddress and returns the
			// comma-joined addresses of the recipients that are not deleted.
			get { return distributionList ? getDistributionListAddresses() : emailAddress; }
			set { if (emailAddress.CompareTo(value) != 0)
				  {
					emailAddress = value.Length <= 255 ? value : value.Substring(0, 255);
					changed |= ChangedFlags.EmailAddressChanged;
				}
			}
		}
		public int Id
		{
			get { return id; }
		}
		public bool DistributionList
		{
			get { return distributionList; }
			set { if (distributionList != value) {distributionList = value; changed |= ChangedFlags.DistributionListChanged;} }
		}
		public string FirstName
		{
			get { return firstName; }
			set { if (firstName.CompareTo(value) != 0)
				  {
					firstName = value.Length <= 255 ? value : value.Substring(0, 255);
					changed |= ChangedFlags.FirstNameChanged;
				}
			}
		}
		public string LastName
		{
			get { return lastName; }
			set { if (lastName.CompareTo(value) != 0)
				  {
					lastName = value.Length <= 255 ? value : value.Substring(0, 255);
					changed |= ChangedFlags.LastNameChanged;
				}
			}
		}
		public string JobTitle
		{
			get { return jobTitle; }
			set { if (jobTitle.CompareTo(value) != 0)
				  {
					jobTitle = value.Length <= 255 ? value : value.Substring(0, 255);
					changed |= ChangedFlags.JobTitleChanged;
				}
			}
		}
		public string Department
		{
			get { return department; }
			set { if (department.CompareTo(value) != 0)
				  {
					department = value.Length <= 255 ? value : value.Substring(0, 255);
					changed |= ChangedFlags.DepartmentChanged;
				}
			}
		}
		public string CompanyName
		{
			get { return company; }
			set { if (company.CompareTo(value) != 0)
				  {
					company = value.Length <= 255 ? value : value.Substring(0, 255);
					changed |= ChangedFlags.CompanyChanged;
				}
			}
		}
		public string Note
		{
			get { return note; }
			set { if (note.CompareTo(value) != 0)
				  {
					// Unlike the other setters, Note is stored at full length.
					note = value;
					changed |= ChangedFlags.NoteChanged;
				}
			}
		}
		public ArrayList Addresses
		{
			get { return addresses; }
		}
		public int getAddressCount()
		{
			return addresses == null ? 0 : addresses.Count;
		}
		/// <summary>
		/// Returns null rather than an empty array when there are no addresses. Each element must
		/// be a WgsPostalAddress, or the foreach cast throws.
		/// </summary>
		public string[] getAddressNames()
		{
			string[]       names = null;
			if (addresses != null && addresses.Count > 0)
			{
				int	 i = 0;
				names = new string[addresses.Count];
				foreach (WgsPostalAddress address in addresses)
				{
					names[i++] = address.name;
				}
			}
			return names;
		}
		public IPostalAddress getAddress(string name)
		{
			if (addresses != null)
			{
				foreach (IPostalAddress address in addresses)
				{
					// String.CompareTo is culture-sensitive and case-sensitive, so "Home" and
					// "home" are separate entries.
					if (address.Name.CompareTo(name) == 0) return address;
				}
			}
			return null;
		}
		/// <summary>
		/// Updates the entry with this name in place, or appends a new one. AddressesChanged is set
		/// even if every value matched, while the entry's own flags record only real differences.
		/// </summary>
		public void setAddress(string name, string street, string city, string state, string country, string postalCode)
		{
			if (addresses == null) addresses = new ArrayList();
			WgsPostalAddress address = this.getAddress(name) as WgsPostalAddress;
			if (address != null)
			{
				address.Street     = street;
				address.City       = city;
				address.State      = state;
				address.Country    = country;
				address.PostalCode = postalCode;
			}
			else
			{
				address = new WgsPostalAddress();
				address.Name       = name;
				address.Street     = street;
				address.City       = city;
				address.State      = state;
				address.Country    = country;
				address.PostalCode = postalCode;
				addresses.Add(address);
			}
			this.changed |= ChangedFlags.AddressesChanged;
		}

		public ArrayList PhoneNumbers
		{
			get { return phoneNumbers; }
		}
		public int getPhoneNumberCount()
		{
			return phoneNumbers == null ? 0 : phoneNumbers.Count;
		}
		public string[] getPhoneNumberNames()
		{
			string[] names = null; 
			if (phoneNumbers != null && phoneNumbers.Count > 0)
			{
				names = new string[phoneNumbers.Count];
				int	 i = 0;
				foreach (WgsPhoneNumber phoneNumber in phoneNumbers)
				{
					names[i++] = phoneNumber.name;
				}
			}
			return names;
		}
		public IPhoneNumber getPhoneNumber(string name)
		{
			if (phoneNumbers != null)
			{
				foreach (IPhoneNumber phoneNumber in phoneNumbers)
				{
					if (phoneNumber.Name.CompareTo(name) == 0) return phoneNumber;
				}
			}
			return null;
		}
		/// <summary>
		/// Follows the same update-or-append rule as setAddress, keyed by phone name.
		/// </summary>
		public void setPhoneNumber(string name, string number)
		{
			if (phoneNumbers == null) phoneNumbers = new ArrayList();
			WgsPhoneNumber phoneNumber = this.getPhoneNumber(name) as WgsPhoneNumber;
			if (phoneNumber != null)
			{
				phoneNumber.Number = number;
			}
			else
			{
				phoneNumber = new WgsPhoneNumber();
				phoneNumber.Name = name;
				phoneNumber.Number = number;
				phoneNumbers.Add(phoneNumber);
			}
			this.changed |= ChangedFlags.PhoneNumbersChanged;
		}

		public ArrayList Recipients
		{
			get { return recipients; }
		}
		public string getDistributionListAddresses()
		{
			return getDistributionListAddresses(',');    // default to comma per RFC2822 
		}
		/// <summary>
		/// Skips deleted recipients and empty addresses: for "a@x", a deleted "b@y" and "c@z" the
		/// result is "a@x,c@z". Returns null when the contact is not a distribution list, and an
		/// empty string when it has no recipients.
		/// </summary>
		public string getDistributionListAddresses(char delimiter)
		{
			if (distributionList)
			{
				StringBuilder sb = new StringBuilder();
				if (recipients != null)
				{
					foreach (WgsRecipient address in recipients)
					{
						if (address.address.Length > 0 && !address.delete)
						{
							if (sb.Length > 0) sb.Append(delimiter);
							sb.Append(address.address);
						}
					}
				}
				return sb.ToString();
			}
			else
			{
				return null;
			}
		}
		/// <summary>
		/// Counts the recipients that are not deleted first, so the array is sized exactly, then
		/// fills it in list order. Unlike getDistributionListAddresses, it keeps empty addresses
		/// and ignores the distributionList flag. Returns null for a missing or empty list, but an
		/// empty array when every recipient is deleted.
		/// </summary>
		public string[] getRecipientEmailAddresses()
		{
			string[] emailAddresses = null;
			if (recipients != null && recipients.Count > 0)
			{
				int	 i = 0;
				foreach (WgsRecipient recipient in recipients)
				{
					if (!recipient.delete) i++;
				}
				emailAddresses = new string[i];
				i = 0;
				foreach (WgsRecipient recipient in recipients)
				{
					if (!recipient.delete) emailAddresses[i++] = recipient.address;
				}
			}
			return emailAddresses;
		}
		/// <summary>
		/// When the address is already listed, the existing entry is returned and RecipientsChanged
		/// is not touched, so undeleting a recipient leaves the contact flag as it was. Only a
		/// newly added recipient, which has id 0, sets the flag.
		/// </summary>
		public IRecipient addRecipient(string name, string emailAddress)
		{
			if (recipients == null) recipients = new ArrayList();
			foreach (WgsRecipient recipient in recipients)
			{
				// Match is case-insensitive; a recipient marked for deletion is kept again.
				if (String.Compare(recipient.address, emailAddress, true) == 0)
				{
					recipient.delete = false;
					return recipient;
				}
			}
			WgsRecipient wgsRecipient = new WgsRecipient();
			wgsRecipient.Name = name;
			wgsRecipient.Address = emailAddress;
			recipients.Add(wgsRecipient);
			this.changed |= ChangedFlags.RecipientsChanged;
			return wgsRecipient;
		}
		public void removeRecipient(string emailAddress)
		{
			if (recipients == null) return;
			foreach (WgsRecipient recipient in recipients)
			{
				if (String.Compare(recipient.address, emailAddress, true) == 0)
				{
					// An id of 0, as on recipients built by addRecipient, lets the entry be
					// dropped from the list outright; other entries are only marked. The break
					// right after Remove keeps foreach from moving on through the modified
					// ArrayList, which would throw.
					if (recipient.id == 0)
					{
						recipients.Remove(recipient);
					}
					else
					{
						recipient.delete = true;
					}
					this.changed |= ChangedFlags.RecipientsChanged;
					break;
				}
			}
		}
		public void removeAllRecipients()
		{
			if (recipients == null) return;
			// Walks backwards so that RemoveAt never shifts an index still to be visited. The flag
			// is set even when the list is empty.
			for (int i = recipients.Count - 1; i >= 0; i--)
			{
				WgsRecipient recipient = (WgsRecipient)recipients[i];
				if (recipient.id == 0)
				{
					recipients.RemoveAt(i);
				}
				else
				{
					recipient.delete = true;
				}
			}
			this.changed |= ChangedFlags.RecipientsChanged;
		}
		#endregion

		/// <summary>
		/// Only the display name and email address round-trip. The field initializers still run, so
		/// the other strings come back empty, the lists null, id 0 and no change bits set.
		/// </summary>
		public WgsContact(SerializationInfo info, StreamingContext ctxt)
		{
			name = info.GetString("DisplayName");
			emailAddress = info.GetString("EmailAddress");
		}

		public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
		{
			info.AddValue("DisplayName", this.name);
			info.AddValue("EmailAddress", this.emailAddress);
		}
	}
}
