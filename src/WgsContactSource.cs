/*
 * Reads and writes a user's contacts, distribution lists and contact folders in a database reached
 * through an ODBC data source, and reads extra entries from a plain-text public address book file.
 * The constructor picks the SQL dialect from a registry setting, finds or creates the user's row
 * in Users and makes sure the user owns at least one contact folder, keeping only that user ID,
 * the connection string, the dialect flag and the address book path. Every other method opens its
 * own connection from the stored string and closes it in a finally block, so no connection
 * outlives a call. Writes run inside one transaction per call, and text columns pass through
 * Utility.EncodeWord on write and Utility.DecodeWord on read. getWriteableFolders caches its
 * result in the web session.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.Odbc;
using System.Runtime.Serialization;
using System.Text;
using System.Web;
using Microsoft.Win32;
using IMailAPI_NET;
using Priveren.Web.Common;

namespace Priveren.Web.Mail
{
	/// <summary>
	/// access WGS Contacts
	/// </summary>
	[ Serializable ]
	public class WgsContactSource : IContactSource, ISerializable
	{
		// access rights constants
		public const int wgNone = 0;
		/// <summary>
		/// The access levels form an ordered scale from wgNone (0) to wgReadCreateEditDelete (4);
		/// the folder code compares them with &lt; and &gt;, so a higher number always means more
		/// rights and a new level must keep that order.
		/// </summary>
		public const int wgRead = 1;
		public const int wgReadCreate = 2;
		public const int wgReadCreateEdit = 3;
		public const int wgReadCreateEditDelete = 4;

		/// <summary>
		/// Returns TRUE if connected using an Access database.
		/// </summary>
		private bool IsUsingAccess()
		{
			// Any value other than 0 is treated as the SQL Server dialect, so each query that
			// branches on this uses getdate() and 1 instead of Now() and true.
			return dbType == 0;		// 0 = MS Access; 1 = SQL Server
		} // IsUsingAccess

		/// <summary>
		/// Dialect flag read once in the constructor; it defaults to 0 (Access) when the registry
		/// key or value is absent.
		/// </summary>
		private int dbType;
		/// <summary>
		/// ODBC connection string of the form "DSN=&lt;name&gt;", from which every method opens a
		/// fresh connection.
		/// </summary>
		private string connectionString;
		/// <summary>
		/// Users.[ID] of the current user, found or created by the constructor; getFolders uses it
		/// to choose owned and shared folders.
		/// </summary>
		private int userId;
		/// <summary>
		/// Full path of the public address book file, an empty string when the file does not exist,
		/// or null or the raw session value when building it threw.
		/// </summary>
		private string addressBook;

		/// <summary>
		/// Initializes a new instance of the <see cref="T:Priveren.Web.Mail.WgsContactSource"/> class.
		/// </summary>
		public WgsContactSource(IMailAPI_NET.UserData udUser)
		{
			// Get the database type.
			dbType = 0;
			// The key is closed in the finally block even when GetValue or the cast throws.
			RegistryKey key = null;
			object okey;
			try
			{
				// A machine-wide registry key; opening it read-only returns null when it does not
				// exist, which leaves the Access dialect in place.
				key = Registry.LocalMachine.OpenSubKey("Software\\Softalk\\WorkgroupShare\\Setup");
				if (key != null)
				{
					okey = key.GetValue("DBType");
					if (okey != null)
					{
						// The direct cast needs a DWORD registry value, which comes back as a
						// boxed int; a value of any other type throws InvalidCastException out of
						// the constructor.
						dbType = (int)okey;
					}
				}
			}
			finally
			{
				if (key != null)
				{
					// Closing the key here, inside its own try/finally, keeps it from staying open
					// if the database work below fails.
					key.Close();
				}
			}

			// get connection dsn from web.config
			string dsn = AppSettings.GetSetting("WorkgroupShareDSN", "WorkgroupShare");
			// For a setting value of "Wgs" this yields the connection string "DSN=Wgs".
			connectionString = string.Format("DSN={0}", dsn);
			OdbcConnection connection = null;
			OdbcCommand cmd = null;
			try
			{
				connection = new OdbcConnection(connectionString);
				// The connection opens before the login name is built, so an unreachable data
				// source fails the constructor before any user lookup.
				connection.Open();

				// see if user is in WGS user table
				StringBuilder loginName = new StringBuilder();
				if (udUser.EnableAltWGSID == 0)
				{
					loginName.Append(udUser.Name);
					loginName.Append('@');
					loginName.Append(udUser.Domain);
				}
				else
				{
					// The alternate ID is used as the whole login name, with nothing appended.
					loginName.Append(udUser.AltWGSID);
				}

				cmd = new OdbcCommand("select [ID] from Users where LoginName = ?", connection);
				cmd.Parameters.Add("LoginName", loginName.ToString());
				// ExecuteScalar returns null when no row matches, which is what sends control to
				// the insert branch below.
				object objectValue = cmd.ExecuteScalar();
				if (objectValue != null)
				{
					// The direct cast requires the [ID] column to come back as a 32-bit integer.
					userId = (int)objectValue;
				}
				else
				{
					// add user to WGS user table
					if (IsUsingAccess())
					{
						// The new user is flagged as a WorkgroupShareUser; the two dialects differ
						// only in how the boolean literal is written.
						cmd.CommandText = "insert into Users ([Name], LoginName, WorkgroupShareUser) values (?, ?, true)";
					}
					else
					{
						cmd.CommandText = "insert into Users ([Name], LoginName, WorkgroupShareUser) values (?, ?, 1)";
					}
					cmd.Parameters.Clear();
					// The Name column gets the full name when one is set; a null or empty full
					// name falls back to the login name, so the row never has an empty display
					// name.
					if (udUser.FullName != null && udUser.FullName.Length > 0)
					{
						cmd.Parameters.Add("Name", udUser.FullName);
					}
					else
					{
						cmd.Parameters.Add("Name", loginName.ToString());
					}
					cmd.Parameters.Add("LoginName", loginName.ToString());
					cmd.ExecuteNonQuery();
					// The new row's ID is read back by matching the same name, login name and user
					// flag, with the two parameters still bound in that order; the cast throws if
					// that select finds nothing.
					cmd.CommandText = "select [ID] from Users where [Name] = ? and LoginName = ? and WorkgroupShareUser <> 0";
					userId = (int)cmd.ExecuteScalar();
				}
				// Counts the contact folders this user owns; when there are none, a default folder
				// is created so the user always has at least one folder to save contacts into.
				cmd.CommandText = "select count(*) from Folders where Owner = ? and ItemTable = 'Contacts'";
				cmd.Parameters.Clear();
				cmd.Parameters.Add("Owner", userId);
				// Convert.ToInt32 accepts whichever numeric type the driver returns for count(*),
				// unlike the direct casts used for [ID] columns.
				if (Convert.ToInt32(cmd.ExecuteScalar()) == 0)
				{
					// user has no contact folders, add a default contact folder
					if (IsUsingAccess())
					{
						// The default folder is named Contacts, marked as a system folder and gets
						// the database's current time as LastItemUpdate; only the Owner
						// placeholder remains bound from above.
						cmd.CommandText = "insert into Folders ([Name], Owner, ItemTable, SystemFolder, LastItemUpdate) values ('Contacts', ?, 'Contacts', true, Now())";
					}
					else
					{
						cmd.CommandText = "insert into Folders ([Name], Owner, ItemTable, SystemFolder, LastItemUpdate) values ('Contacts', ?, 'Contacts', 1, getdate())";
					}
					cmd.ExecuteNonQuery();
				}

				// see if a public contact book exists
				try
				{
					// The session value names a file under the mail system's Web directory; if the
					// session or the value is missing, ToString throws, the catch below swallows
					// it and addressBook keeps its current value.
					addressBook = HttpContext.Current.Session["addressbook"].ToString();
					StringBuilder tmp = new StringBuilder(IMailSystem.TopDir);
					// Adds a backslash only when TopDir lacks one, so a TopDir ending in "Mail" or
					// in "Mail\" both give "Mail\Web\<book>"; an empty TopDir makes the index -1
					// and throws into the catch, leaving addressBook as the raw session value.
					if (tmp[tmp.Length - 1] != '\\')
					{
						tmp.Append('\\');
					}
					tmp.Append("Web\\");
					tmp.Append(addressBook);

					// A path that does not exist is replaced by an empty string, so the
					// public-contact methods find no file and return nothing.
					if (System.IO.File.Exists(tmp.ToString()))
					{
						addressBook = tmp.ToString();
					}
					else
					{
						addressBook = String.Empty;
					}
				}
				catch
				{
					// let this fail
				}
			}
			finally
			{
				// The command is disposed before the connection closes, and this cleanup runs
				// whether the lookups succeeded or threw.
				if (cmd != null)
				{
					cmd.Dispose();
				}
				if (connection != null)
				{
					connection.Close();
				}
			}
		}

      /// <summary>
      /// Deserialization constructor that sets no fields, so a rebuilt instance has dbType 0
      /// (Access dialect), a null connection string and address book, and userId 0.
      /// </summary>
      public WgsContactSource(SerializationInfo info, StreamingContext ctxt)
      {
      }

		/// <summary>
		/// Creates a new contact.
		/// </summary>
		/// <returns>The new contact.</returns>
		public IContact createNewContact()
		{
			// The new contact has no database row yet; saveContact inserts it rather than
			// updating, because it only updates when Id is greater than 0.
			return new WgsContact();
		}

		/// <summary>
		/// Creates a new group.
		/// </summary>
		/// <returns>The new group.</returns>
		public IContact createNewGroup()
		{
			WgsContact group = new WgsContact();
			// Marking it as a distribution list makes saveContact write it with DistList set and
			// store Recipients instead of addresses, phone numbers and e-mail.
			group.distributionList = true;
			return group;
		}

		/// <summary>
		/// Gets a contact.
		/// </summary>
		/// <param name="contactId">The contact's ID.</param>
		/// <param name="folderId">The ID of the folder which holds the contact.</param>
		public IContact getContact(int contactId, int folderId)
		{
			OdbcConnection connection = null;
			OdbcCommand command = null;
			OdbcDataReader reader = null;
			try
			{
				connection = new OdbcConnection(connectionString);
				connection.Open();
				// Both Folder and [ID] are matched, so a contact ID that lives in another folder
				// returns null; the order by clause has no effect on a single-row result.
				command = new OdbcCommand("select [Name], JobTitle, Company, FileAs, Department, DistList, FirstName, LastName from Contacts where Folder = ? and [ID] = ? order by LastName, FirstName, [Name]", connection);
				command.Parameters.Add("Folder", folderId);
				command.Parameters.Add("ID", contactId);
				reader = command.ExecuteReader();
				// When no row matches, control falls through the finally block to the null return
				// at the end.
				if (reader.Read())
				{
					// The contact is built with the requested ID, and each text column is decoded
					// only when it is not DBNull, so null columns leave the WgsContact defaults
					// untouched.
					WgsContact contact = new WgsContact(contactId);
					int nameIndex = reader.GetOrdinal("Name");
					if (!reader.IsDBNull(nameIndex))
					{
						contact.name = Utility.DecodeWord(reader.GetString(nameIndex));
					}
					// GetBoolean reads DistList; for a distribution list only the name is taken,
					// and the person fields are skipped.
					contact.distributionList = reader.GetBoolean(reader.GetOrdinal("DistList"));
					if (!contact.distributionList)
					{
						int firstNameIndex = reader.GetOrdinal("FirstName");
						if (!reader.IsDBNull(firstNameIndex))
						{
							contact.firstName = Utility.DecodeWord(reader.GetString(firstNameIndex));
						}
						int lastNameIndex = reader.GetOrdinal("LastName");
						if (!reader.IsDBNull(lastNameIndex))
						{
							contact.lastName = Utility.DecodeWord(reader.GetString(lastNameIndex));
						}
						int jobTitleIndex = reader.GetOrdinal("JobTitle");
						if (!reader.IsDBNull(jobTitleIndex))
						{
							contact.jobTitle = Utility.DecodeWord(reader.GetString(jobTitleIndex));
						}
						int departmentIndex = reader.GetOrdinal("Department");
						if (!reader.IsDBNull(departmentIndex))
						{
							contact.department = Utility.DecodeWord(reader.GetString(departmentIndex));
						}
						int companyIndex = reader.GetOrdinal("Company");
						if (!reader.IsDBNull(companyIndex))
						{
							contact.company = Utility.DecodeWord(reader.GetString(companyIndex));
						}
						int fileAsIndex = reader.GetOrdinal("FileAs");
						if (!reader.IsDBNull(fileAsIndex))
						{
							contact.fileAs = Utility.DecodeWord(reader.GetString(fileAsIndex));
						}
					}
					// The main reader must be closed before the same command runs the child
					// queries below, because the connection cannot run another statement while a
					// reader is open on it.
					reader.Close();
					if (!contact.distributionList)
					{
						// The Folders table only checks that the folder ID exists; the child rows
						// themselves are chosen by OwnerTable and OwnerID, so the parameters are
						// Folder first and Owner second, in the order of the placeholders.
						command.CommandText = "select A.[ID], A.[Name], Address1, Town, County, Country, Postcode from Folders F, Addresses A where F.[ID] = ? and OwnerTable = 'Contacts' and OwnerID = ?";
						command.Parameters.Clear();
						command.Parameters.Add("Folder", folderId);
						command.Parameters.Add("Owner", contact.id);
						reader = command.ExecuteReader();
						while (reader.Read())
						{
							// An address row with a null Name is skipped entirely, so its street,
							// town and other columns are never read.
							WgsPostalAddress address = new WgsPostalAddress(reader.GetInt32(reader.GetOrdinal("ID")));
							int index = reader.GetOrdinal("Name");
							// The addresses list is created lazily, so a contact with no named
							// address rows keeps a null list rather than an empty one.
							if (!reader.IsDBNull(index))
							{
								address.name = Utility.DecodeWord(reader.GetString(index));
								int streetIndex = reader.GetOrdinal("Address1");
								if (!reader.IsDBNull(streetIndex))
								{
									address.address = Utility.DecodeWord(reader.GetString(streetIndex));
								}
								int cityIndex = reader.GetOrdinal("Town");
								if (!reader.IsDBNull(cityIndex))
								{
									address.city = Utility.DecodeWord(reader.GetString(cityIndex));
								}
								int stateIndex = reader.GetOrdinal("County");
								if (!reader.IsDBNull(stateIndex))
								{
									address.state = Utility.DecodeWord(reader.GetString(stateIndex));
								}
								int countryIndex = reader.GetOrdinal("Country");
								if (!reader.IsDBNull(countryIndex))
								{
									address.country = Utility.DecodeWord(reader.GetString(countryIndex));
								}
								int postalCodeIndex = reader.GetOrdinal("Postcode");
								if (!reader.IsDBNull(postalCodeIndex))
								{
									address.postalCode = Utility.DecodeWord(reader.GetString(postalCodeIndex));
								}
								if (contact.addresses == null)
								{
									contact.addresses = new ArrayList();
								}
								contact.addresses.Add(address);
							}
						}
						reader.Close();
						// The parameters are not cleared here, so the Folder and Owner values
						// bound for the address query are reused, which works because this query
						// has the same two placeholders in the same order.
						command.CommandText = "select P.[ID], P.[Name], [Number] from Folders F, PhoneNumbers P where F.[ID] = ? and OwnerTable = 'Contacts' and OwnerID = ?";
						reader = command.ExecuteReader();
						while (reader.Read())
						{
							WgsPhoneNumber number = new WgsPhoneNumber(reader.GetInt32(reader.GetOrdinal("ID")));
							int nameIdx = reader.GetOrdinal("Name");
							if (!reader.IsDBNull(nameIdx))
							{
								number.name = Utility.DecodeWord(reader.GetString(nameIdx));
								int numberIndex = reader.GetOrdinal("Number");
								if (!reader.IsDBNull(numberIndex))
								{
									number.number = Utility.DecodeWord(reader.GetString(numberIndex));
								}
								if (contact.phoneNumbers == null)
								{
									contact.phoneNumbers = new ArrayList();
								}
								contact.phoneNumbers.Add(number);
							}
						}
						reader.Close();
						// Only the entry named 'Email-1' is read, and only its first row; its ID
						// is kept in emailAddressId so saveContact can update that row instead of
						// inserting a new one.
						command.CommandText = "select E.[ID], Address from Folders F, EmailAddresses E where F.[ID] = ? and OwnerTable = 'Contacts' and OwnerID = ? and E.[Name] = 'Email-1'";
						reader = command.ExecuteReader();
						if (reader.Read())
						{
							// GetOrdinal is given "Id" while the column is selected as [ID]; the
							// lookup depends on the reader matching names without regard to case.
							contact.emailAddressId = reader.GetInt32(reader.GetOrdinal("Id"));
							int emailAddressIndex = reader.GetOrdinal("Address");
							if (!reader.IsDBNull(emailAddressIndex))
							{
								contact.emailAddress = Utility.DecodeWord(reader.GetString(emailAddressIndex));
							}
						}
						reader.Close();
					}
					else
					{
						// For a distribution list, each Recipients row becomes a WgsRecipient;
						// unlike addresses, a recipient with a null name is still added, with only
						// its address set.
						command.CommandText = "select R.[ID], R.[Name], Address from Folders F, Recipients R where F.[ID] = ? and OwnerTable = 'Contacts' and OwnerID = ?";
						command.Parameters.Clear();
						command.Parameters.Add("Folder", folderId);
						command.Parameters.Add("Owner", contact.id);
						reader = command.ExecuteReader();
						while (reader.Read())
						{
							// Each recipient keeps its row ID, which saveContact later uses to
							// update or delete that row.
							WgsRecipient recipient = new WgsRecipient(reader.GetInt32(reader.GetOrdinal("ID")));
							int nameIdx = reader.GetOrdinal("Name");
							if (!reader.IsDBNull(nameIdx))
							{
								recipient.name = Utility.DecodeWord(reader.GetString(nameIdx));
							}
							int addressIndex = reader.GetOrdinal("Address");
							if (!reader.IsDBNull(addressIndex))
							{
								recipient.address = Utility.DecodeWord(reader.GetString(addressIndex));
							}
							if (contact.recipients == null)
							{
								contact.recipients = new ArrayList();
							}
							contact.recipients.Add(recipient);
						}
						reader.Close();
					}
					// Returning from inside the try still runs the finally block, which closes the
					// reader, disposes the command and closes the connection.
					return contact;
				}
			}
			finally
			{
				if (reader != null)
				{
					reader.Close();
				}
				if (command != null)
				{
					command.Dispose();
				}
				if (connection != null)
				{
					connection.Close();
				}
			}
			// Reached only when the first query found no contact with that ID in that folder.
			return null;
		}

		/// <summary>
		/// Checks the folder for a duplicate e-mail address and returns TRUE if found.
		/// </summary>
		/// <param name="folderID">ID that uniquely identifies the folder in question.</param>
		/// <param name="emailAddress">String to check for in database.</param>
		public bool CheckEmailAddress(int folderID, string emailAddress)
		{
			OdbcConnection connection = null;
			OdbcCommand command = null;
			try
			{
				connection = new OdbcConnection(connectionString);
				connection.Open();
				// The query joins each contact in the folder to its 'Email-1' entry and selects
				// the constant 1, so a match yields 1 and no match yields null.
				command = new OdbcCommand("select 1 from Contacts as C, EmailAddresses as E where C.Folder = ? and E.OwnerId = C.[ID] and E.[Name] = 'Email-1' and E.OwnerTable = 'Contacts' and E.Address = ?", connection);
				command.Parameters.Add("Folder", folderID);
				command.Parameters.Add("Address", emailAddress);
				// The address is compared exactly as passed in, with no encoding applied, and any
				// number of matches gives true.
				return command.ExecuteScalar() != null;
			}
			finally
			{
				if (command != null)
				{
					command.Dispose();
				}
				if (connection != null)
				{
					connection.Close();
				}
			}
		}


		/// <summary>
		/// Gets a contact.
		/// </summary>
		/// <param name="contact">The contact information being sought.</param>
		/// <param name="folderID">The folder to search.</param>
		public int getContact(IContact contact, int folderID)
		{
			OdbcConnection connection = null;
			OdbcCommand command = null;
			// -1 is returned when neither the name search nor the e-mail fallback finds anything.
			int contactID = -1;
			try
			{
				connection = new OdbcConnection(connectionString);
				connection.Open();
				// First and last names are encoded the same way saveContact stores them, so the
				// comparison is against the stored encoded form.
				command = new OdbcCommand("select [ID] from Contacts where Folder = ? and FirstName = ? and LastName = ?", connection);
				command.Parameters.Add("Folder", folderID);
				command.Parameters.Add("FirstName", Utility.EncodeWord(contact.FirstName, "utf-8"));
				command.Parameters.Add("LastName", Utility.EncodeWord(contact.LastName, "utf-8"));
				// When several contacts share the name, ExecuteScalar takes the first row
				// returned.
				object objectValue = command.ExecuteScalar();
				if (objectValue != null)
				{
					contactID = (int)objectValue;
					command.Dispose();
					// The previous command is disposed before a new one replaces it on the same
					// open connection.
					command = new OdbcCommand("select [ID] from EmailAddresses where OwnerID = ? and Address = ? and [Name] = 'Email-1' and OwnerTable = 'Contacts'", connection);
					command.Parameters.Add("OwnerID", contactID);
					command.Parameters.Add("Address", contact.EmailAddress);
					objectValue = command.ExecuteScalar();
					if (objectValue != null)
					{
						// When the named contact also has a matching 'Email-1' entry, the returned
						// value becomes that entry's [ID]; otherwise it stays the contact's [ID].
						contactID = (int)objectValue;
					}
				}
				else
				{
					// ok, found no contact by that first and last name
					// my be a distlist though, so look further
					ArrayList myContacts = getContacts(folderID);

					// The fallback loads every contact in the folder through getContacts, which
					// opens its own second connection and fetches all child rows, then runs one
					// query per contact and stops at the first one whose 'Email-1' address
					// matches.
					for(int i = 0; i < myContacts.Count; i++)
					{
						IContact mycontact = (IContact) myContacts[i];

						// A new command is built for each contact, so the previous one is disposed
						// first.
						command.Dispose();
						command = new OdbcCommand("select [ID] from EmailAddresses where OwnerID = ? and Address = ? and OwnerTable = 'Contacts' and [Name] = 'Email-1'", connection);
						command.Parameters.Add("OwnerID", mycontact.Id);
						command.Parameters.Add("Address", contact.EmailAddress);

						objectValue = command.ExecuteScalar();
						if (objectValue != null)
						{
							contactID = (int)objectValue;
							break;
						}
					}
				}
				// Returning inside the try still runs the finally block, so only the command built
				// last is left for it to dispose.
				return contactID;
			}
			finally
			{
				if (command != null)
				{
					command.Dispose();
				}
				if (connection != null)
				{
					connection.Close();
				}
			}
		}

		/// <summary>
		/// Returns a list of the current user's contact folders.
		/// </summary>
		public ArrayList getFolders()
		{
			OdbcConnection connection = null;
			OdbcCommand command = null;
			OdbcDataReader reader = null;
			try
			{
				// The user's own folders come first in the list with full rights
				// (wgReadCreateEditDelete), a null owner name and the last flag false; every
				// folder added after them comes from sharing or inheritance and is flagged true.
				ArrayList folderList = new ArrayList();
				connection = new OdbcConnection(connectionString);
				connection.Open();
				command = new OdbcCommand("select [ID], [Name], Parent from Folders where Owner = ? and ItemTable = 'Contacts'", connection);
				// Own folders are chosen only by Owner equal to the current user and contact item
				// type.
				command.Parameters.Add("Owner", userId);
				reader = command.ExecuteReader(CommandBehavior.SingleResult);
				while (reader.Read())
				{
					// GetString and GetInt32 are called without null checks, so a folder row with
					// a null Name or Parent makes this throw.
					folderList.Add(new WgsContactFolder(reader.GetInt32(reader.GetOrdinal("ID")), reader.GetString(reader.GetOrdinal("Name")), reader.GetInt32(reader.GetOrdinal("Parent")), WgsContactSource.wgReadCreateEditDelete, null, false));
				}
				reader.Close();
				// keep track of how many folders belong to this user
				int userFolderCount = folderList.Count;

				// Eight sharing queries, each returning the same five columns so the loop below
				// can read them alike: direct shares to the user, shares of whole users or groups,
				// shares through the user's groups, and shares of folders with Owner 0, for which
				// the owner name is an empty string.
				string[] cmdsrc = new string[]{
					// get folders that were shared with user
					"select A.Dst as [ID], F.[Name], F.Parent, A.AccessLevel, U.[Name] as Owner from ACL as A, Folders as F, Users as U where A.SrcType = 1 and A.Src = ? and A.DstType = 2 and F.[ID] = A.Dst and F.Owner <> ? and F.ItemTable = 'Contacts' and U.[ID] = F.Owner",
					// get folders of users shared with user
					"select F.ID as [ID], F.[Name], F.Parent, A.AccessLevel, U.[Name] as Owner from ACL as A, Folders as F, Users as U where A.SrcType = 1 and A.Src = ? and A.DstType = 1 and F.Owner = A.Dst and F.Owner <> ? and F.ItemTable = 'Contacts' and U.[ID] = F.Owner",
					// get folders of groups shared with user
					"select F.ID as [ID], F.[Name], F.Parent, A.AccessLevel, U.[Name] as Owner from ACL as A, Folders as F, GroupLinks as G, Users as U where A.SrcType = 1 and A.Src = ? and A.DstType = 0 and G.[Group] = A.Dst and F.Owner = G.[User] and F.Owner <> ? and F.ItemTable = 'Contacts' and U.[ID] = F.Owner",
					// get folders that were shared with groups belonging to user
					"select A.Dst as [ID], F.[Name], F.Parent, A.AccessLevel, U.[Name] as Owner from ACL as A, Folders as F, GroupLinks as G, Users as U where G.[User] = ? and A.SrcType = 0 and A.Src = G.[Group] and A.DstType = 2 and F.[ID] = A.Dst and F.Owner <> ? and F.ItemTable = 'Contacts' and U.[ID] = F.Owner",
					// get folders of users shared with a group belonging to user
					"select F.ID as [ID], F.[Name], F.Parent, A.AccessLevel, U.[Name] as Owner from ACL as A, GroupLinks as G, Folders as F, Users as U where G.[User] = ? and A.SrcType = 0 and A.Src = G.[Group] and A.DstType = 1 and F.Owner = A.Dst and F.Owner <> ? and F.ItemTable = 'Contacts' and U.[ID] = F.Owner",
					// get folders of groups shared with a group belonging to user
					"select F.ID as [ID], F.[Name], F.Parent, A.AccessLevel, U.[Name] as Owner from ACL as A, GroupLinks as G, Folders as F, GroupLinks as G2, Users as U where G.[User] = ? and A.SrcType = 0 and A.Src = G.[Group] and A.Dsttype = 0 and G2.[Group] = A.Dst and F.Owner = G2.[User] and F.Owner <> ? and F.ItemTable = 'Contacts' and U.[ID] = F.Owner",
					// get folders with no owners that were shared with user
					"select A.Dst as [ID], F.[Name], F.Parent, A.AccessLevel, '' as Owner from ACL as A, Folders as F where A.SrcType = 1 and A.Src = ? and A.DstType = 2 and F.[ID] = A.Dst and F.Owner = 0 and F.ItemTable = 'Contacts'",
					// get folders with no owners that were shared with groups belonging to user
					"select A.Dst as [ID], F.[Name], F.Parent, A.AccessLevel, '' as Owner from ACL as A, Folders as F, GroupLinks as G where G.[User] = ? and A.SrcType = 0 and A.Src = G.[Group] and A.DstType = 2 and F.[ID] = A.Dst and F.Owner = 0 and F.ItemTable = 'Contacts'"
				};

				// Both parameters carry the user ID: the first fills the user placeholder and the
				// second the "F.Owner <> ?" test that keeps the user's own folders out of the
				// shared results.
				command.Parameters.Clear();
				command.Parameters.Add("ID", userId);
				command.Parameters.Add("Owner", userId);

				// The six two-placeholder queries come before the two one-placeholder ones, so the
				// second parameter is removed once, at the seventh query; counting '?' by Split
				// gives 3 pieces minus 1 = 2 for the first six and 1 for the last two, and at the
				// eighth the count already matches.
				foreach( string cmd in cmdsrc)
				{
					command.CommandText = cmd;
					// The last two queries take the user only: bind no more parameters than the text has.
					if (command.Parameters.Count > cmd.Split('?').Length - 1) command.Parameters.RemoveAt(1);
					reader = command.ExecuteReader(CommandBehavior.SingleResult);
					while (reader.Read())
					{
						// Rows with level wgNone are dropped, so an ACL entry at 0 hides nothing
						// but also adds nothing.
						int accessLevel = reader.GetInt32(reader.GetOrdinal("AccessLevel"));
						if ( accessLevel > WgsContactSource.wgNone ) // folder with some rights
						{
							//	check that this folder is not already in our Folderlist from a different "ownership" query
							int ID = reader.GetInt32(reader.GetOrdinal("ID"));
							// A folder reached through several shares appears once, keeping the
							// highest level found: shared directly at level 1 and through a group
							// at level 3, it ends up at 3.
							bool isFound = false;
							foreach(WgsContactFolder folder in folderList)
							{
								if (folder.Id == ID )
								{
									// Raising the level in place changes the WgsContactFolder
									// object already in the list; no second entry is added.
									if (folder.AccessLevel < accessLevel ) folder.AccessLevel = accessLevel;
									isFound = true;
									break;
								}
							}

							if (!isFound) {
								// Shared folders carry the owner's user name from the query, or an
								// empty string for folders with no owner.
								folderList.Add(new WgsContactFolder(ID, reader.GetString(reader.GetOrdinal("Name")), reader.GetInt32(reader.GetOrdinal("Parent")), accessLevel, reader.GetString(reader.GetOrdinal("Owner")), true));
							}
						}
					}
					reader.Close();
				}
				// Subfolders marked InheritParentAccess are added under the shared folders with
				// their parent's access level and owner name; a new command is assigned without
				// disposing the previous one.
				command = new OdbcCommand("select [ID], [Name] from Folders where Parent = ? and InheritParentAccess <> 0 and ItemTable = 'Contacts'", connection);
				// The loop starts at the first shared folder, so the user's own folders are not
				// expanded; folderList.Count is read again on each pass, so subfolders added here
				// are expanded in turn, walking down the whole shared tree.
				for (int i = userFolderCount; i < folderList.Count; i++)
				{
					WgsContactFolder folder = folderList[i] as WgsContactFolder;
					command.Parameters.Clear();
					command.Parameters.Add("Parent", folder.Id);
					reader = command.ExecuteReader(CommandBehavior.SingleResult);
					while (reader.Read())
					{
						int id = reader.GetInt32(reader.GetOrdinal("ID"));
						bool isFound = false;
						foreach(WgsContactFolder folder2 in folderList)
						{
							if (folder2.Id == id )
							{
								// A subfolder that is already listed, for instance shared on its
								// own at a lower level, is raised to the parent's level but never
								// lowered.
								if (folder2.AccessLevel < folder.AccessLevel)
								{
									folder2.AccessLevel = folder.AccessLevel;
								}
								isFound = true;
								break;
							}
						}
						if (!isFound) {
							// The new entry's parent is the folder being expanded, so it nests
							// under that folder in the tree.
							folderList.Add(new WgsContactFolder(id, reader.GetString(reader.GetOrdinal("Name")), folder.Id, folder.AccessLevel, folder.Owner, true));
						}
					}
					reader.Close();
				}

				// Fix-up the parent folder IDs. Ensure all parent folder IDs exist or set parent folder to ZERO (root folder)
				foreach(WgsContactFolder folder in folderList)
				{
					// A folder whose Parent is not in the list gets Parent 0, so a shared
					// subfolder whose real parent the user cannot see appears at the root: folder
					// 12 with Parent 5, where 5 is not listed, gets Parent 0.
					if ( folder.Id != 0 )	// root folder is always shown
					{
						bool isParent = false;
						foreach(WgsContactFolder folder2 in folderList)
						{
							if ( folder2.Id == folder.Parent )
							{
								isParent = true;
								break;
							}
						}
						// Only Parent is changed; the folder stays in the list with its ID and
						// access level.
						if ( !isParent ) folder.Parent = 0;
					}
				}

				return folderList;
			}
			finally
			{
				if (reader != null)
				{
					reader.Close();
				}
				if (command != null)
				{
					command.Dispose();
				}
				if (connection != null)
				{
					connection.Close();
				}
			}
		}

		/// <summary>
		/// Returns a list of the current user's contact folders to which the user has write access.
		/// </summary>
		public ArrayList getWriteableFolders()
		{
			// The first call in a session builds the list and stores it under "contactFolders";
			// later calls return that same list, so folders shared or created afterwards are not
			// seen until the session entry is cleared.
			ArrayList folderList = (ArrayList)HttpContext.Current.Session["contactFolders"];
			if (folderList == null)
			{
				// getFolders returns a new list on each call, so removing entries here does not
				// affect callers of getFolders.
				folderList = getFolders();
				// The loop runs backwards so RemoveAt does not shift the entries still to be
				// checked; folders below wgReadCreate (that is, read-only or none) are removed.
				for (int i = folderList.Count - 1; i >= 0; i--)
				{
					WgsContactFolder folder = folderList[i] as WgsContactFolder;
					if (folder.AccessLevel < WgsContactSource.wgReadCreate)
					{
						folderList.RemoveAt(i);
					}
				}

				// Fix-up the parent folder IDs. Ensure all parent folder IDs exist or set parent folder to ZERO (root folder)
				foreach(WgsContactFolder folder in folderList)
				{
					if ( folder.Id != 0 )	// root folder is always shown
					{
						bool isParent = false;
						foreach(WgsContactFolder folder2 in folderList)
						{
							if ( folder2.Id == folder.Parent )
							{
								isParent = true;
								break;
							}
						}
						if ( !isParent ) folder.Parent = 0;
					}
				}

				// The filtered and re-parented list is what the session keeps, and the same object
				// is handed to every later caller.
				HttpContext.Current.Session["contactFolders"] = folderList;
			}
			return folderList;
		}

		/// <summary>
		/// Gets a list of contacts in a folder.
		/// </summary>
		/// <param name="folderId">The ID of the folder.</param>
		public ArrayList getContacts(int folderId)
		{
			OdbcConnection connection = null;
			OdbcCommand command = null;
			OdbcDataReader reader = null;
			try
			{
				connection = new OdbcConnection(connectionString);
				connection.Open();
				// All contact rows in the folder are read first, sorted by last name, first name
				// and then name; the child rows are fetched afterwards because the command cannot
				// run another query while this reader is open.
				command = new OdbcCommand("select [ID], [Name], JobTitle, Company, FileAs, Department, DistList, FirstName, LastName from Contacts where Folder = ? order by LastName, FirstName, [Name]", connection);
				command.Parameters.Add("Folder", folderId);
				reader = command.ExecuteReader();
				// The list is empty when the folder has no contacts, and then the loop below runs
				// no queries at all.
				ArrayList contacts = new ArrayList();
				while (reader.Read())
				{
					WgsContact contact = new WgsContact(reader.GetInt32(reader.GetOrdinal("ID")));
					int nameIndex = reader.GetOrdinal("Name");
					if (!reader.IsDBNull(nameIndex))
					{
						contact.name = Utility.DecodeWord(reader.GetString(nameIndex));
					}
					contact.distributionList = reader.GetBoolean(reader.GetOrdinal("DistList"));
					if (!contact.distributionList)
					{
						int firstNameIndex = reader.GetOrdinal("FirstName");
						if (!reader.IsDBNull(firstNameIndex))
						{
							contact.firstName = Utility.DecodeWord(reader.GetString(firstNameIndex));
						}
						int lastNameIndex = reader.GetOrdinal("LastName");
						if (!reader.IsDBNull(lastNameIndex))
						{
							contact.lastName = Utility.DecodeWord(reader.GetString(lastNameIndex));
						}
						int jobTitleIndex = reader.GetOrdinal("JobTitle");
						if (!reader.IsDBNull(jobTitleIndex))
						{
							contact.jobTitle = Utility.DecodeWord(reader.GetString(jobTitleIndex));
						}
						int departmentIndex = reader.GetOrdinal("Department");
						if (!reader.IsDBNull(departmentIndex))
						{
							contact.department = Utility.DecodeWord(reader.GetString(departmentIndex));
						}
						int companyIndex = reader.GetOrdinal("Company");
						if (!reader.IsDBNull(companyIndex))
						{
							contact.company = Utility.DecodeWord(reader.GetString(companyIndex));
						}
						int fileAsIndex = reader.GetOrdinal("FileAs");
						if (!reader.IsDBNull(fileAsIndex))
						{
							contact.fileAs = Utility.DecodeWord(reader.GetString(fileAsIndex));
						}
					}
					contacts.Add(contact);
				}
				// Each contact costs up to three extra queries (addresses, phone numbers, e-mail),
				// or one for a distribution list (recipients), so a folder with 100 ordinary
				// contacts runs 301 statements on one connection.
				foreach (WgsContact contact in contacts)
				{
					// On the first pass this closes the main reader; on later passes the reader
					// from the previous contact is already closed and closing it again has no
					// effect.
					reader.Close();
					if (!contact.distributionList)
					{
						// The same child queries and null rules as the single-contact getContact:
						// address and phone rows with a null Name are skipped, and only the first
						// 'Email-1' entry is kept.
						command.CommandText = "select A.[ID], A.[Name], Address1, Town, County, Country, Postcode from Folders F, Addresses A where F.[ID] = ? and OwnerTable = 'Contacts' and OwnerID = ?";
						command.Parameters.Clear();
						command.Parameters.Add("Folder", folderId);
						command.Parameters.Add("Owner", contact.id);
						reader = command.ExecuteReader();
						while (reader.Read())
						{
							WgsPostalAddress address = new WgsPostalAddress(reader.GetInt32(reader.GetOrdinal("ID")));
							int index = reader.GetOrdinal("Name");
							if (!reader.IsDBNull(index))
							{
								address.name = Utility.DecodeWord(reader.GetString(index));
								int streetIndex = reader.GetOrdinal("Address1");
								if (!reader.IsDBNull(streetIndex))
								{
									address.address = Utility.DecodeWord(reader.GetString(streetIndex));
								}
								int cityIndex = reader.GetOrdinal("Town");
								if (!reader.IsDBNull(cityIndex))
								{
									address.city = Utility.DecodeWord(reader.GetString(cityIndex));
								}
								int stateIndex = reader.GetOrdinal("County");
								if (!reader.IsDBNull(stateIndex))
								{
									address.state = Utility.DecodeWord(reader.GetString(stateIndex));
								}
								int countryIndex = reader.GetOrdinal("Country");
								if (!reader.IsDBNull(countryIndex))
								{
									address.country = Utility.DecodeWord(reader.GetString(countryIndex));
								}
								int postalCodeIndex = reader.GetOrdinal("Postcode");
								if (!reader.IsDBNull(postalCodeIndex))
								{
									address.postalCode = Utility.DecodeWord(reader.GetString(postalCodeIndex));
								}
								if (contact.addresses == null)
								{
									contact.addresses = new ArrayList();
								}
								contact.addresses.Add(address);
							}
						}
						reader.Close();
						command.CommandText = "select P.[ID], P.[Name], [Number] from Folders F, PhoneNumbers P where F.[ID] = ? and OwnerTable = 'Contacts' and OwnerID = ?";
						reader = command.ExecuteReader();
						while (reader.Read())
						{
							WgsPhoneNumber number = new WgsPhoneNumber(reader.GetInt32(reader.GetOrdinal("ID")));
							int nameIndex = reader.GetOrdinal("Name");
							if (!reader.IsDBNull(nameIndex))
							{
								number.name = Utility.DecodeWord(reader.GetString(nameIndex));
								int numberIndex = reader.GetOrdinal("Number");
								if (!reader.IsDBNull(numberIndex))
								{
									number.number = Utility.DecodeWord(reader.GetString(numberIndex));
								}
								if (contact.phoneNumbers == null)
								{
									contact.phoneNumbers = new ArrayList();
								}
								contact.phoneNumbers.Add(number);
							}
						}
						reader.Close();
						command.CommandText = "select E.[ID], Address from Folders F, EmailAddresses E where F.[ID] = ? and OwnerTable = 'Contacts' and OwnerID = ? and E.[Name] = 'Email-1'";
						reader = command.ExecuteReader();
						if (reader.Read())
						{
							contact.emailAddressId = reader.GetInt32(reader.GetOrdinal("Id"));
							int emailAddressIndex = reader.GetOrdinal("Address");
							if (!reader.IsDBNull(emailAddressIndex))
							{
								contact.emailAddress = Utility.DecodeWord(reader.GetString(emailAddressIndex));
							}
						}
						reader.Close();
					}
					else
					{
						command.CommandText = "select R.[ID], R.[Name], Address from Folders F, Recipients R where F.[ID] = ? and OwnerTable = 'Contacts' and OwnerID = ?";
						command.Parameters.Clear();
						command.Parameters.Add("Folder", folderId);
						command.Parameters.Add("Owner", contact.id);
						reader = command.ExecuteReader();
						while (reader.Read())
						{
							WgsRecipient recipient = new WgsRecipient(reader.GetInt32(reader.GetOrdinal("ID")));
							int nameIndex = reader.GetOrdinal("Name");
							if (!reader.IsDBNull(nameIndex))
							{
								recipient.name = Utility.DecodeWord(reader.GetString(nameIndex));
							}
							int addressIndex = reader.GetOrdinal("Address");
							if (!reader.IsDBNull(addressIndex))
							{
								recipient.address = Utility.DecodeWord(reader.GetString(addressIndex));
							}
							if (contact.recipients == null)
							{
								contact.recipients = new ArrayList();
							}
							contact.recipients.Add(recipient);
						}
						reader.Close();
					}
				}
				return contacts;
			}
			finally
			{
				if (reader != null)
				{
					reader.Close();
				}
				if (command != null)
				{
					command.Dispose();
				}
				if (connection != null)
				{
					connection.Close();
				}
			}
		}

		/// <summary>
		/// Saves a contact.
		/// </summary>
		/// <param name="contact">The contact.</param>
		/// <param name="folderId">The ID of the folder in which to save the contact.</param>
		public void saveContact(IContact contact, int folderId)
		{
			// Saves only WgsContact objects with at least one changed flag; any other IContact, or
			// an unchanged one, returns without opening a connection.
			if (contact is WgsContact && ((WgsContact)contact).changed != WgsContact.ChangedFlags.NothingChanged)
			{
				WgsContact.ChangedFlags changed = ((WgsContact)contact).changed;
				OdbcConnection connection = null;
				OdbcCommand command = null;
				try
				{
					connection = new OdbcConnection(connectionString);
					connection.Open();
					// The folder's owner is read before the transaction starts and becomes the
					// Owner of new contacts, so a contact saved into a shared folder belongs to
					// that folder's owner; an unknown folder ID gives owner 0.
					command = new OdbcCommand("select Owner from Folders where [ID] = ?", connection);
					command.Parameters.Add("ID", folderId);
					int folderOwner = 0;
					object objectValue = command.ExecuteScalar();
					if (objectValue != null)
					{
						folderOwner = (int)objectValue;
					}

					// Every insert, update and delete below runs in this one transaction and is
					// committed only after the folder's LastItemUpdate is touched.
					OdbcTransaction transaction = connection.BeginTransaction();
					command.Transaction = transaction;
					try
					{
						command.Parameters.Clear();
						// A positive Id means the contact already has a row and is updated in
						// place; otherwise the else branch inserts it and reads back its new ID.
						if (contact.Id > 0)
						{
							if ((changed & WgsContact.ChangedFlags.ContactChangedMask) != 0)
							{
								// The SET list always starts with Modified and its trailing ", ",
								// so the first changed column needs no delimiter; addDelimiter
								// records whether one has been written since.
								StringBuilder query = new StringBuilder();
								if (IsUsingAccess())
								{
									query.Append("update Contacts set Modified = Now(), ");
								}
								else
								{
									query.Append("update Contacts set Modified = getdate(), ");
								}
								// For example, Name and Company changed on an ordinary contact
								// build "update Contacts set Modified = Now(), Name = ?, FileAs =
								// ?, Company = ? where [ID] = ?", and the parameters are added in
								// that same order because ODBC binds them by position.
								bool addDelimiter = false;
								if ((changed & WgsContact.ChangedFlags.NameChanged) != 0)
								{
									//	Encode 'display name'
									string strDisplayName = Utility.EncodeWord(contact.DisplayName, "utf-8");
									// The encoded display name is written to Name, and for
									// ordinary contacts also to FileAs, so the two columns stay
									// equal after a rename.
									query.Append("Name = ?");
									command.Parameters.Add("Name", strDisplayName);
									// Distribution lists have no FileAs or person columns, so only
									// Name is written for them.
									if (contact.DistributionList == false)
									{
										query.Append(", ");
										query.Append("FileAs = ?");
										command.Parameters.Add("FileAs", strDisplayName);
									}
									addDelimiter = true;
								}
								if (contact.DistributionList == false)
								{
									if ((changed & WgsContact.ChangedFlags.FirstNameChanged) != 0)
									{
										if (addDelimiter)
										{
											query.Append(", ");
										}
										query.Append("FirstName = ?");
										command.Parameters.Add("FirstName", Utility.EncodeWord(contact.FirstName, "utf-8"));
										addDelimiter = true;
									}
									if ((changed & WgsContact.ChangedFlags.LastNameChanged) != 0)
									{
										if (addDelimiter)
										{
											query.Append(", ");
										}
										query.Append("LastName = ?");
										command.Parameters.Add("LastName", Utility.EncodeWord(contact.LastName, "utf-8"));
										addDelimiter = true;
									}
									if ((changed & WgsContact.ChangedFlags.JobTitleChanged) != 0)
									{
										if (addDelimiter)
										{
											query.Append(", ");
										}
										query.Append("JobTitle = ?");
										command.Parameters.Add("JobTitle", Utility.EncodeWord(contact.JobTitle, "utf-8"));
										addDelimiter = true;
									}
									if ((changed & WgsContact.ChangedFlags.DepartmentChanged) != 0)
									{
										if (addDelimiter)
										{
											query.Append(", ");
										}
										query.Append("Department = ?");
										command.Parameters.Add("Department", Utility.EncodeWord(contact.Department, "utf-8"));
										addDelimiter = true;
									}
									if ((changed & WgsContact.ChangedFlags.CompanyChanged) != 0)
									{
										if (addDelimiter)
										{
											query.Append(", ");
										}
										query.Append("Company = ?");
										command.Parameters.Add("Company", Utility.EncodeWord(contact.CompanyName, "utf-8"));
									}
								}
								// The WHERE parameter is added last to match the final
								// placeholder.
								query.Append(" where [ID] = ?");
								command.Parameters.Add("ID", contact.Id);
								command.CommandText = query.ToString();
								command.ExecuteNonQuery();
								command.Parameters.Clear();
							}
							if (contact.DistributionList == false)
							{
								if ((changed & WgsContact.ChangedFlags.AddressesChanged) != 0)
								{
									// Only addresses whose own changed flags are set are written:
									// a positive Id updates that row's changed columns, otherwise
									// a new row is inserted for this contact.
									ArrayList addresses = ((WgsContact) contact).Addresses;
									foreach (WgsPostalAddress address in addresses)
									{
										if (address.changed != WgsPostalAddress.ChangedFlags.NothingChanged)
										{
											// The update statement is built like the contact
											// update, but without a leading fixed column, so the
											// first changed column follows "set " directly.
											if (address.Id > 0)
											{
												StringBuilder query = new StringBuilder();
												query.Append("update Addresses set ");
												bool addDelimiter = false;
												if ((address.changed & WgsPostalAddress.ChangedFlags.NameChanged) != 0)
												{
													query.Append("[Name] = ?");
													command.Parameters.Add("Name", Utility.EncodeWord(address.Name, "utf-8"));
													addDelimiter = true;
												}
												if ((address.changed & WgsPostalAddress.ChangedFlags.AddressChanged) != 0)
												{
													if (addDelimiter)
													{
														query.Append(", ");
													}
													query.Append("Address1 = ?");
													command.Parameters.Add("Address1", Utility.EncodeWord(address.Street, "utf-8"));
													addDelimiter = true;
												}
												if ((address.changed & WgsPostalAddress.ChangedFlags.CityChanged) != 0)
												{
													if (addDelimiter)
													{
														query.Append(", ");
													}
													query.Append("Town = ?");
													command.Parameters.Add("Town", Utility.EncodeWord(address.City, "utf-8"));
													addDelimiter = true;
												}
												if ((address.changed & WgsPostalAddress.ChangedFlags.CountyChanged) != 0)
												{
													if (addDelimiter)
													{
														query.Append(", ");
													}
													query.Append("County = ?");
													command.Parameters.Add("County", Utility.EncodeWord(address.State, "utf-8"));
													addDelimiter = true;
												}
												if ((address.changed & WgsPostalAddress.ChangedFlags.CountryChanged) != 0)
												{
													if (addDelimiter)
													{
														query.Append(", ");
													}
													query.Append("Country = ?");
													command.Parameters.Add("Country", Utility.EncodeWord(address.Country, "utf-8"));
													addDelimiter = true;
												}
												if ((address.changed & WgsPostalAddress.ChangedFlags.PostalCodeChanged) != 0)
												{
													if (addDelimiter)
													{
														query.Append(", ");
													}
													query.Append("PostCode = ?");
													command.Parameters.Add("PostCode", Utility.EncodeWord(address.PostalCode, "utf-8"));
												}
												query.Append(" where [ID] = ?");
												command.Parameters.Add("ID", address.Id);
												command.CommandText = query.ToString();
												command.ExecuteNonQuery();
												command.Parameters.Clear();
											}
											else
											{
												// A new address gets every column written, so all
												// seven parameters are added in placeholder order.
												command.CommandText = "insert into Addresses ([Name], OwnerTable, OwnerID, Address1, Town, County, Country, PostCode) values (?, 'Contacts', ?, ?, ?, ?, ?, ?)";
												command.Parameters.Add("Name", Utility.EncodeWord(address.Name, "utf-8"));
												command.Parameters.Add("OwnerID", contact.Id);
												command.Parameters.Add("Address1", Utility.EncodeWord(address.Street, "utf-8"));
												command.Parameters.Add("Town", Utility.EncodeWord(address.City, "utf-8"));
												command.Parameters.Add("County", Utility.EncodeWord(address.State, "utf-8"));
												command.Parameters.Add("Country", Utility.EncodeWord(address.Country, "utf-8"));
												command.Parameters.Add("PostCode", Utility.EncodeWord(address.PostalCode, "utf-8"));
												command.ExecuteNonQuery();
												// The new row's ID is found by matching every value
												// just inserted, reusing the same bound parameters;
												// with two identical addresses on one contact, the
												// first matching row is returned.
												command.CommandText = "select [ID] from Addresses where [Name] = ? and OwnerTable = 'Contacts' and OwnerID = ? and Address1 = ? and Town = ? and County = ? and Country = ? and PostCode = ?";
												int contactId = (int)command.ExecuteScalar();
												address.id = contactId;
												command.Parameters.Clear();
											}
											// Clearing the flag stops the address from being
											// written again on the next save.
											address.changed = WgsPostalAddress.ChangedFlags.NothingChanged;
										}
									}
								}
								if ((changed & WgsContact.ChangedFlags.EmailAddressChanged) != 0)
								{
									// An existing 'Email-1' row, whose ID getContact or
									// getContacts loaded, is updated; with no such row a new one
									// is inserted and its ID read back the same way as for
									// addresses.
									if (((WgsContact)contact).emailAddressId > 0)
									{
										command.CommandText = "update EmailAddresses set Address = ? where [ID] = ?";
										command.Parameters.Add("Address", Utility.EncodeWord(contact.EmailAddress, "utf-8"));
										command.Parameters.Add("ID", ((WgsContact)contact).emailAddressId);
										command.ExecuteNonQuery();
										command.Parameters.Clear();
									}
									else
									{
										// The entry is always named 'Email-1', which is the only
										// name the read and lookup methods look for.
										command.CommandText = "insert into EmailAddresses ([Name], OwnerTable, OwnerID, Address) values ('Email-1', 'Contacts', ?, ?)";
										command.Parameters.Add("OwnerID", contact.Id);
										command.Parameters.Add("Address", Utility.EncodeWord(contact.EmailAddress, "utf-8"));
										command.ExecuteNonQuery();
										command.CommandText = "select [ID] from EmailAddresses where [Name] = 'Email-1' and OwnerTable = 'Contacts' and OwnerID = ? and Address = ?";
										int emailAddressId = (int)command.ExecuteScalar();
										((WgsContact)contact).emailAddressId = emailAddressId;
										command.Parameters.Clear();
									}
								}
								if ((changed & WgsContact.ChangedFlags.PhoneNumbersChanged) != 0)
								{
									ArrayList numbers = ((WgsContact) contact).PhoneNumbers;
									foreach (WgsPhoneNumber number in numbers)
									{
										if (number.changed != WgsPhoneNumber.ChangedFlags.NothingChanged)
										{
											// Phone numbers follow the same rule as addresses:
											// positive Id updates only the changed columns,
											// otherwise the row is inserted and its ID read back
											// by matching name, owner and number.
											if (number.Id > 0)
											{
												StringBuilder query = new StringBuilder();
												query.Append("update PhoneNumbers set ");
												bool addDelimiter = false;
												if ((number.changed & WgsPhoneNumber.ChangedFlags.NameChanged) != 0)
												{
													query.Append("[Name] = ?");
													command.Parameters.Add("Name", Utility.EncodeWord(number.Name, "utf-8"));
													addDelimiter = true;
												}
												if ((number.changed & WgsPhoneNumber.ChangedFlags.NumberChanged) != 0)
												{
													if (addDelimiter)
													{
														query.Append(", ");
													}
													query.Append("[Number] = ?");
													command.Parameters.Add("Number", Utility.EncodeWord(number.Number, "utf-8"));
												}
												query.Append(" where [ID] = ?");
												command.Parameters.Add("ID", number.Id);
												command.CommandText = query.ToString();
												command.ExecuteNonQuery();
												command.Parameters.Clear();
											}
											else
											{
												command.CommandText = "insert into PhoneNumbers ([Name], OwnerTable, OwnerID, [Number]) values (?, 'Contacts', ?, ?)";
												command.Parameters.Add("Name", Utility.EncodeWord(number.Name, "utf-8"));
												command.Parameters.Add("OwnerID", contact.Id);
												command.Parameters.Add("Number", Utility.EncodeWord(number.Number, "utf-8"));
												command.ExecuteNonQuery();
												command.CommandText = "select [ID] from PhoneNumbers where [Name] = ? and OwnerTable = 'Contacts' and OwnerID = ? and [Number] = ?";
												int numberId = (int)command.ExecuteScalar();
												number.id = numberId;
												command.Parameters.Clear();
											}
											number.changed = WgsPhoneNumber.ChangedFlags.NothingChanged;
										}
									}
								}
							}
							else if ((changed & WgsContact.ChangedFlags.RecipientsChanged) != 0)
							{
								ArrayList recipients = ((WgsContact) contact).Recipients;
								foreach (WgsRecipient recipient in recipients)
								{
									// A recipient flagged for deletion has its row removed by its
									// ID; it is not updated, even if its other flags are set.
									if (recipient.delete)
									{
										// recipient's contact is deleted, so delete just this recipient
										command.CommandText = "delete from Recipients where [ID] = ?";
										command.Parameters.Add("ID", recipient.id);
										command.ExecuteNonQuery();
										command.Parameters.Clear();
									}
									else if (recipient.changed != WgsRecipient.ChangedFlags.NothingChanged)
									{
										// Existing recipients update only their changed columns;
										// new ones are inserted with a database creation time and
										// their ID read back by matching name, address and owner.
										if (recipient.Id > 0)
										{
											StringBuilder query = new StringBuilder();
											query.Append("update Recipients set ");
											bool addDelimiter = false;
											if ((recipient.changed & WgsRecipient.ChangedFlags.NameChanged) != 0)
											{
												query.Append("[Name] = ?");
												command.Parameters.Add("Name", Utility.EncodeWord(recipient.Name, "utf-8"));
												addDelimiter = true;
											}
											if ((recipient.changed & WgsRecipient.ChangedFlags.AddressChanged) != 0)
											{
												if (addDelimiter)
												{
													query.Append(", ");
												}
												query.Append("Address = ?");
												command.Parameters.Add("Address", Utility.EncodeWord(recipient.Address, "utf-8"));
											}
											query.Append(" where [ID] = ?");
											command.Parameters.Add("ID", recipient.Id);
											command.CommandText = query.ToString();
											command.ExecuteNonQuery();
											command.Parameters.Clear();
										}
										else
										{
											if (IsUsingAccess())
											{
												command.CommandText = "insert into Recipients (Created, [Name], Address, OwnerTable, OwnerID) values (Now(), ?, ?, 'Contacts', ?)";
											}
											else
											{
												command.CommandText = "insert into Recipients (Created, [Name], Address, OwnerTable, OwnerID) values (getdate(), ?, ?, 'Contacts', ?)";
											}
											command.Parameters.Add("Name", Utility.EncodeWord(recipient.Name, "utf-8"));
											command.Parameters.Add("Address", Utility.EncodeWord(recipient.Address, "utf-8"));
											command.Parameters.Add("OwnerID", contact.Id);
											command.ExecuteNonQuery();
											command.CommandText = "select [ID] from Recipients where [Name] = ? and Address = ? and OwnerTable = 'Contacts' and OwnerID = ?";
											int recipientId = (int)command.ExecuteScalar();
											recipient.id = recipientId;
											command.Parameters.Clear();
										}
										recipient.changed = WgsRecipient.ChangedFlags.NothingChanged;
									}
								}
								// remove recipients flagged for delete
								for (int i = recipients.Count - 1; i >= 0; i--)
								{
									// The flagged recipients are removed in a separate backwards
									// pass, because removing from an ArrayList inside a foreach
									// over it throws.
									WgsRecipient recipient = recipients[i] as WgsRecipient;
									if (recipient.delete)
									{
										recipients.Remove(recipient);
									}
								}
							}
						}
						else
						{
							// A new contact or list row is inserted only when some contact-level
							// field changed; the child inserts below use contact.Id, which that
							// insert sets.
							if ((changed & WgsContact.ChangedFlags.ContactChangedMask) != 0)
							{
								if (contact.DistributionList == false)
								{
									// Created is taken from the web server's clock and bound as a
									// parameter so the follow-up select can find the new row by
									// it, while Modified uses the database's own clock.
									DateTime created = DateTime.Now;
									if (IsUsingAccess())
									{
										command.CommandText = "insert into Contacts (Owner, Folder, Created, Modified, [Name], JobTitle, Company, Department, DistList, FirstName, LastName, MessageClass) values (?, ?, ?, Now(), ?, ?, ?, ?, 0, ?, ?, 'IPM.Contact')";
									}
									else
									{
										command.CommandText = "insert into Contacts (Owner, Folder, Created, Modified, [Name], JobTitle, Company, Department, DistList, FirstName, LastName, MessageClass) values (?, ?, ?, getdate(), ?, ?, ?, ?, 0, ?, ?, 'IPM.Contact')";
									}
									command.Parameters.Add("Owner", folderOwner);
									command.Parameters.Add("Folder", folderId);
									command.Parameters.Add("Created", created);
									command.Parameters.Add("Name", Utility.EncodeWord(contact.DisplayName, "utf-8"));
									command.Parameters.Add("JobTitle", Utility.EncodeWord(contact.JobTitle, "utf-8"));
									command.Parameters.Add("Company", Utility.EncodeWord(contact.CompanyName, "utf-8"));
									command.Parameters.Add("Department", Utility.EncodeWord(contact.Department, "utf-8"));
									command.Parameters.Add("FirstName", Utility.EncodeWord(contact.FirstName, "utf-8"));
									command.Parameters.Add("LastName", Utility.EncodeWord(contact.LastName, "utf-8"));
									command.ExecuteNonQuery();
									// The new row is found by owner, folder, creation time and
									// every inserted text value, with the same nine parameters
									// still bound in the insert's order.
									command.CommandText = "select [ID] from Contacts where Owner = ? and Folder = ? and Created = ? and [Name] = ? and JobTitle = ? and Company = ? and Department = ? and FirstName = ? and LastName = ? and DistList = 0";
									int contactId = (int)command.ExecuteScalar();
									((WgsContact)contact).id = contactId;
									command.Parameters.Clear();
								}
								else
								{
									// A new distribution list stores only its name and the list
									// flag, and is read back by owner, folder, creation time and
									// name.
									DateTime created = DateTime.Now;
									if (IsUsingAccess())
									{
										command.CommandText = "insert into Contacts (Owner, Folder, Created, Modified, [Name], DistList, MessageClass) values (?, ?, ?, Now(), ?, true, 'IPM.DistList')";
									}
									else
									{
										command.CommandText = "insert into Contacts (Owner, Folder, Created, Modified, [Name], DistList, MessageClass) values (?, ?, ?, getdate(), ?, 1, 'IPM.DistList')";
									}
									command.Parameters.Add("Owner", folderOwner);
									command.Parameters.Add("Folder", folderId);
									command.Parameters.Add("Created", created);
									command.Parameters.Add("Name", Utility.EncodeWord(contact.DisplayName, "utf-8"));
									command.ExecuteNonQuery();
									if (IsUsingAccess())
									{
										// The list flag is tested as true or 1 to match how the
										// insert above wrote it in each dialect.
										command.CommandText = "select [ID] from Contacts where Owner = ? and Folder = ? and Created = ? and [Name] = ? and DistList = true";
									}
									else
									{
										command.CommandText = "select [ID] from Contacts where Owner = ? and Folder = ? and Created = ? and [Name] = ? and DistList = 1";
									}
									int contactId = (int)command.ExecuteScalar();
									((WgsContact)contact).id = contactId;
									command.Parameters.Clear();
								}
							}
							if (contact.DistributionList == false)
							{
								// For a new contact every address in the list is inserted,
								// whatever its own changed flags, and each gets its new ID and a
								// cleared flag.
								if ((changed & WgsContact.ChangedFlags.AddressesChanged) != 0)
								{
									ArrayList addresses = ((WgsContact) contact).Addresses;
									foreach (WgsPostalAddress address in addresses)
									{
										// Child rows are inserted with OwnerTable 'Contacts' and
										// the contact's new ID, which is how the read methods find
										// them.
										command.CommandText = "insert into Addresses ([Name], OwnerTable, OwnerID, Address1, Town, County, Country, PostCode) values (?, 'Contacts', ?, ?, ?, ?, ?, ?)";
										command.Parameters.Add("Name", Utility.EncodeWord(address.Name, "utf-8"));
										command.Parameters.Add("OwnerID", contact.Id);
										command.Parameters.Add("Address1", Utility.EncodeWord(address.Street, "utf-8"));
										command.Parameters.Add("Town", Utility.EncodeWord(address.City, "utf-8"));
										command.Parameters.Add("County", Utility.EncodeWord(address.State, "utf-8"));
										command.Parameters.Add("Country", Utility.EncodeWord(address.Country, "utf-8"));
										command.Parameters.Add("PostCode", Utility.EncodeWord(address.PostalCode, "utf-8"));
										command.ExecuteNonQuery();
										command.CommandText = "select [ID] from Addresses where [Name] = ? and OwnerTable = 'Contacts' and OwnerID = ? and Address1 = ? and Town = ? and County = ? and Country = ? and PostCode = ?";
										int addressId = (int)command.ExecuteScalar();
										address.id = addressId;
										command.Parameters.Clear();
										address.changed = WgsPostalAddress.ChangedFlags.NothingChanged;
									}
								}
								// A new contact's e-mail is always inserted as a fresh 'Email-1'
								// row, and its ID stored so a later save updates it.
								if ((changed & WgsContact.ChangedFlags.EmailAddressChanged) != 0)
								{
									command.CommandText = "insert into EmailAddresses ([Name], OwnerTable, OwnerID, Address) values ('Email-1', 'Contacts', ?, ?)";
									command.Parameters.Add("OwnerID", contact.Id);
									command.Parameters.Add("Address", Utility.EncodeWord(contact.EmailAddress, "utf-8"));
									command.ExecuteNonQuery();
									command.CommandText = "select [ID] from EmailAddresses where [Name] = 'Email-1' and OwnerTable = 'Contacts' and OwnerID = ? and Address = ?";
									int emailAddressId = (int)command.ExecuteScalar();
									((WgsContact)contact).emailAddressId = emailAddressId;
									command.Parameters.Clear();
								}
								// As with addresses, every phone number of a new contact is
								// inserted and its ID read back.
								if ((changed & WgsContact.ChangedFlags.PhoneNumbersChanged) != 0)
								{
									ArrayList numbers = ((WgsContact) contact).PhoneNumbers;
									foreach (WgsPhoneNumber number in numbers)
									{
										command.CommandText = "insert into PhoneNumbers ([Name], OwnerTable, OwnerID, [Number]) values (?, 'Contacts', ?, ?)";
										command.Parameters.Add("Name", Utility.EncodeWord(number.Name, "utf-8"));
										command.Parameters.Add("OwnerID", contact.Id);
										command.Parameters.Add("Number", Utility.EncodeWord(number.Number, "utf-8"));
										command.ExecuteNonQuery();
										command.CommandText = "select [ID] from PhoneNumbers where [Name] = ? and OwnerTable = 'Contacts' and OwnerID = ? and [Number] = ?";
										int numberId = (int)command.ExecuteScalar();
										number.id = numberId;
										command.Parameters.Clear();
										number.changed = WgsPhoneNumber.ChangedFlags.NothingChanged;
									}
								}
							}
							else if ((changed & WgsContact.ChangedFlags.RecipientsChanged) != 0)
							{
								// For a new distribution list every recipient is inserted; the
								// delete flag is not checked here, since none of them has a row
								// yet.
								ArrayList recipients = ((WgsContact) contact).Recipients;
								foreach (WgsRecipient recipient in recipients)
								{
									if (IsUsingAccess())
									{
										command.CommandText = "insert into Recipients (Created, [Name], Address, OwnerTable, OwnerID) values (Now(), ?, ?, 'Contacts', ?)";
									}
									else
									{
										command.CommandText = "insert into Recipients (Created, [Name], Address, OwnerTable, OwnerID) values (getdate(), ?, ?, 'Contacts', ?)";
									}
									command.Parameters.Add("Name", Utility.EncodeWord(recipient.Name, "utf-8"));
									command.Parameters.Add("Address", Utility.EncodeWord(recipient.Address, "utf-8"));
									command.Parameters.Add("OwnerID", contact.Id);
									command.ExecuteNonQuery();
									command.CommandText = "select [ID] from Recipients where [Name] = ? and Address = ? and OwnerTable = 'Contacts' and OwnerID = ?";
									int recipientId = (int)command.ExecuteScalar();
									recipient.id = recipientId;
									command.Parameters.Clear();
									recipient.changed = WgsRecipient.ChangedFlags.NothingChanged;
								}
							}
						}
						((WgsContact)contact).changed = WgsContact.ChangedFlags.NothingChanged;
						// Touching LastItemUpdate on the target folder is part of the same
						// transaction, so it moves only when the contact's changes commit.
						if (IsUsingAccess())
						{
							command.CommandText = "update Folders set LastItemUpdate = Now() where [ID] = ?";
						}
						else
						{
							command.CommandText = "update Folders set LastItemUpdate = getdate() where [ID] = ?";
						}
						command.Parameters.Clear();
						command.Parameters.Add("ID", folderId);
						command.ExecuteNonQuery();
						// Commit happens only after every statement above succeeded; the IDs and
						// cleared flags set on the in-memory objects are not reset by a rollback.
						transaction.Commit();
					}
					catch (Exception)
					{
						// Any failure undoes all database changes from this call and rethrows the
						// original exception to the caller.
						transaction.Rollback();
						throw;
					}
			}
				finally
				{
					if (command != null)
					{
						command.Dispose();
					}
					if (connection != null)
					{
						connection.Close();
					}
				}
			}
		}

		/// <summary>
		/// Deletes a contact.
		/// </summary>
		/// <param name="contact">The contact to delete.</param>
		/// <param name="folderId">The ID of the folder from which to delete the contact.</param>
		public void deleteContact(IContact contact, int folderId)
		{
			// Only WgsContact objects with a positive Id are deleted; anything else returns
			// without touching the database.
			if (contact is WgsContact)
			{
				if (contact.Id > 0)
				{
					OdbcConnection connection = null;
					OdbcCommand command = null;
					try
					{
						connection = new OdbcConnection(connectionString);
						connection.Open();
						command = new OdbcCommand();
						command.Connection = connection;
						// Child rows and the contact row are deleted together in one transaction,
						// so a failure part way leaves every row in place.
						OdbcTransaction transaction = connection.BeginTransaction();
						command.Transaction = transaction;
						try
						{
							// One OwnerID parameter serves all the child deletes that follow,
							// since each has a single placeholder.
							command.Parameters.Add("OwnerID", contact.Id);
							if (contact.DistributionList == false)
							{
								command.CommandText = "delete from PhoneNumbers where OwnerTable = 'Contacts' and OwnerID = ?";
								command.ExecuteNonQuery();
								command.CommandText = "delete from EmailAddresses where OwnerTable = 'Contacts' and OwnerID = ?";
								command.ExecuteNonQuery();
								command.CommandText = "delete from Addresses where OwnerTable = 'Contacts' and OwnerID = ?";
								command.ExecuteNonQuery();
							}
							else
							{
								command.CommandText = "delete from Recipients where OwnerTable = 'Contacts' and OwnerID = ?";
								command.ExecuteNonQuery();
							}
							// The contact row goes last, after its child rows, and the parameter
							// is swapped for the contact's ID.
							command.CommandText = "delete from Contacts where [ID] = ?";
							command.Parameters.Clear();
							command.Parameters.Add("ID", contact.Id);
							command.ExecuteNonQuery();
							if (IsUsingAccess())
							{
								command.CommandText = "update Folders set LastItemUpdate = Now() where [ID] = ?";
							}
							else
							{
								command.CommandText = "update Folders set LastItemUpdate = getdate() where [ID] = ?";
							}
							command.Parameters.Clear();
							command.Parameters.Add("ID", folderId);
							command.ExecuteNonQuery();
							transaction.Commit();
						}
						catch (Exception)
						{
							transaction.Rollback();
							throw;
						}
					}
					finally
					{
						if (command != null)
						{
							command.Dispose();
						}
						if (connection != null)
						{
							connection.Close();
						}
					}
				}
			}
		}

		/// <summary>
		/// Retrieves public contact book entries for display with the Wgs contact book entries.
		/// </summary>
		public ArrayList getPublicContacts()
		{
			// Returns an empty list when the file does not exist, including when addressBook is
			// empty or null.
			ArrayList contacts = new ArrayList();
			if (System.IO.File.Exists(addressBook))
			{
				string strLine;
				// The file is read in the system's default ANSI code page, not as UTF-8.
				using (System.IO.StreamReader stream = new System.IO.StreamReader(addressBook, System.Text.Encoding.Default))
				{
					// Very crude xml parser.
					while ((strLine = stream.ReadLine()) != null)
					{
						int i;
						// Skips leading whitespace so an indented comment marker is still
						// recognised.
						for (i = 0; i < strLine.Length && Char.IsWhiteSpace(strLine[i]); ++i);
						// A line that starts with "<!--" is parsed only after its "-->"; when the
						// line has no "-->", parsing resumes just after "<!--".
						if (strLine.IndexOf("<!--", i) == i)
						{
							i += 4;
							int endIdx = strLine.IndexOf("-->", i);
							// endIdx is -1 when "-->" is absent; it cannot be 0 here because the
							// search starts after the opening marker.
							if (endIdx > 0)
							{
								i = endIdx + 3;
							}
						}
						StringBuilder stringBuilder = new StringBuilder();
						// Each pass reads one "name - address," pair, so the line "Sales - s1,
						// Help - h1" gives the entries ("Sales", "s1") and ("Help", "h1").
						while (i < strLine.Length)
						{
							stringBuilder.Remove(0, stringBuilder.Length);
							// The name ends at the first '-', so a name containing a hyphen is cut
							// there and the rest of it becomes part of the address.
							while (i < strLine.Length && strLine[i] != '-')
							{
								stringBuilder.Append(strLine[i++]);
							}
							// Steps over the '-'; if none was found, i goes past the end, the
							// address below is empty and the text read is dropped.
							++i;
							string contactName = stringBuilder.ToString().Trim();
							stringBuilder.Remove(0, stringBuilder.Length);
							// The address runs to the next ',' or to the end of the line, and is
							// trimmed like the name.
							while (i < strLine.Length && strLine[i] != ',')
							{
								stringBuilder.Append(strLine[i++]);
							}
							++i;
							string emailAddress = stringBuilder.ToString().Trim();
							// Pairs with an empty address are ignored, so blank segments and lines
							// without '-' add nothing.
							if (emailAddress.Length != 0)
							{
								// An entry with no name shows its address as the name.
								if (contactName.Length == 0)
								{
									contactName = emailAddress;
								}
								// Public entries have Id -1, so saveContact would treat them as
								// new and deleteContact ignores them.
								WgsContact contact = new WgsContact(-1);
								contact.name = contactName;
								contact.emailAddress = emailAddress;
								contact.distributionList = false;
								// No need to normalize since the public contact file is "normalized".
								int j;
								// Insertion sort by name: each entry goes before the first
								// existing one with a greater name, so equal names keep their file
								// order and the list stays sorted by culture-aware string
								// comparison.
								for (j = 0; j < contacts.Count; ++j)
								{
									WgsContact testContact = (WgsContact)contacts[j];
									if (testContact.name.CompareTo(contact.name) > 0)
									{
										break;
									}
								}
								// When no greater name is found, j equals Count and the entry is
								// appended.
								contacts.Insert(j, contact);
							}
						}
					}
				}
			}

			return contacts;
		}

		/// <summary>
		/// Returns true or false if any public contact book entries exist.
		/// </summary>
		public bool publicContactsExist()
		{
			// Uses the same line parsing as getPublicContacts but stops at the first non-empty
			// address instead of building the list.
			if (System.IO.File.Exists(addressBook))
			{
				string strLine;
				using (System.IO.StreamReader stream = new System.IO.StreamReader(addressBook, System.Text.Encoding.Default))
				{
					// Very crude xml parser.
					while ((strLine = stream.ReadLine()) != null)
					{
						int i;
						for (i = 0; i < strLine.Length && Char.IsWhiteSpace(strLine[i]); ++i);
						if (strLine.IndexOf("<!--", i) == i)
						{
							i += 4;
							int endIdx = strLine.IndexOf("-->", i);
							if (endIdx > 0)
							{
								i = endIdx + 3;
							}
						}
						StringBuilder stringBuilder = new StringBuilder();
						while (i < strLine.Length)
						{
							stringBuilder.Remove(0, stringBuilder.Length);
							while (i < strLine.Length && strLine[i] != '-')
							{
								stringBuilder.Append(strLine[i++]);
							}
							++i;
							stringBuilder.Remove(0, stringBuilder.Length);
							while (i < strLine.Length && strLine[i] != ',')
							{
								stringBuilder.Append(strLine[i++]);
							}
							++i;
							string emailAddress = stringBuilder.ToString().Trim();
							// A name with no address does not count; only a non-empty address
							// makes entries exist.
							if (emailAddress.Length != 0)
							{
								return true;
							}
						}
					}
				}
			}

			// Reached when the file is absent or no line holds a pair with an address.
			return false;
		}

		#region ISerializable Members
		/// <summary>
		/// Writes nothing into the serialization info, so none of the fields travel with a
		/// serialized instance.
		/// </summary>
		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
		}
		#endregion
	}
}
