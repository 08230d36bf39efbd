using System;
using Hunny.Mime;
using Hunny.Base;
using Priveren.Web.Common;

namespace Priveren.Web.Mail
{
	#region NimHelper
	public class NimHelper
	{
		#region Utility Methods
		/// <summary>
		/// Appends a "+0000" zone so the parser accepts a date string that has none, then subtracts
		/// the parsed zone offset in minutes.
		/// </summary>
		public static System.DateTime ConvertStringToDateTime(string dateTime)
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder(dateTime.Trim());
			sb.Append(" +0000");		// tack on placeholder UTC zone data

			Hunny.Mime.DateTime hdt = new Hunny.Mime.DateTime(new ByteString(sb.ToString()));
			hdt.Parse();
			
			// Convert Hunny.Mime.DateTime to System.DateTime
			System.DateTime dt = new System.DateTime(hdt.Year, hdt.Month, hdt.Day, hdt.Hour, hdt.Minute, hdt.Second);
			// Example: a zone of +0200 gives Zone 120, so 10:00 becomes 08:00.
			dt = dt.AddMinutes(-hdt.Zone);		// account for time zone data in local time

			return dt;
		}

		/// <summary>
		/// Same conversion as above for an already parsed date: subtracting Zone minutes, so -0500
		/// (Zone -300) turns 10:00 into 15:00.
		/// </summary>
		public static System.DateTime ConvertHunnyDateTimeToDateTime(Hunny.Mime.DateTime dt)
		{
			System.DateTime hdt = new System.DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second);
			hdt = hdt.AddMinutes(-dt.Zone);			// account for time zone data in local time
			return hdt;
		}

		// Add the specified recipient to the contact list if they do not already exist
        public static void AddRecipientToContact(ref IContactSource cs, IAddress addr, int nFolderID)
        {
			// Any failure, including a lookup or save error, is swallowed so saving a recipient
			// never interrupts the caller.
			try
			{	// If already in the contact list, skip it
			    if (cs.CheckEmailAddress(nFolderID, addr.EmailAddress))
			        return;
			
				// Add email address to the contact list
				IContact wgsContact = cs.createNewContact();
				string	sDisplayName = addr.DisplayName;

				// Parse the display name if available
				if (sDisplayName.Length > 0)
				{
					// It may contain the encoded name, e.g. =?utf-8?B?....?=
					if (sDisplayName.IndexOf("=?") != -1)
					{
						// Only the first two pieces are used; a single piece leaves LastName
						// unchanged.
						string[] names = Utility.SplitEncodedName(sDisplayName);
						wgsContact.FirstName = names[0];
					    if (names.Length > 1)
					        wgsContact.LastName = names[1];
					}
					else
					{
						string firstName = wgsContact.FirstName;
						string lastName = wgsContact.LastName;
						Utility.SplitName(sDisplayName, ref firstName, ref lastName);
						wgsContact.FirstName = firstName;
						wgsContact.LastName = lastName;
					}
				}
				else
				{	// Can not find the display name, choose the email address
					string s = addr.EmailAddress;
					// With no "@" the whole address becomes the first name; "bob@host" gives
					// "bob".
					string[] parts = s.Split('@');
					wgsContact.FirstName = parts[0];
				}
				wgsContact.EmailAddress = addr.EmailAddress;

				// compose the contact's display name - remove any extra
				// white space in the name
				string first = wgsContact.FirstName;
				string last = wgsContact.LastName;
				// Builds "Last, First"; with only one part present there is no comma, and with
				// neither the default display name is kept.
				System.Text.StringBuilder sbDisplayName = 
					new System.Text.StringBuilder(last);
				if (first.Length > 0)
				{
					if (sbDisplayName.Length > 0)
					{
						sbDisplayName.Append(", ");
					}
					sbDisplayName.Append(first);
				}

				if (sbDisplayName.Length > 0)
				{
					wgsContact.DisplayName = sbDisplayName.ToString();
				}

				cs.saveContact(wgsContact, nFolderID);
			}
			catch(Exception) {}
		}
		#endregion	// Utility Methods
	}
	#endregion	// NimHelper
}
