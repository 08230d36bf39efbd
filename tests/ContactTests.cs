/*
 * These xUnit tests drive the contact store against a live ODBC database and the web session. They
 * cover saving, reading, changing and deleting contacts and groups, sorting by display name,
 * working out access to shared folders, a public address book read from a text file, and turning
 * message recipients into contacts. Each test starts a web context with Web.Begin and creates a
 * user with a random login, so tests never see each other's contacts. The Sql helper goes straight
 * to the database to set up rows the source API cannot create and to check what deletion removed.
 */
using System;
using System.Collections;
using System.Data.Odbc;
using System.IO;
using System.Web;
using IMailAPI_NET;
using Priveren.Web.Common;
using Xunit;

namespace Priveren.Web.Mail.Tests
{
    public class ContactTests
    {
        /// <summary>
        /// Holds the user made by the latest NewSource call. Each call overwrites it, so a test
        /// that builds several sources must read it right after each one, as the shared-folder test
        /// does.
        /// </summary>
        private UserData _user;

        /// <summary>A signed-in user new to the contact database, and its contact source.</summary>
        private WgsContactSource NewSource()
        {
            Web.Begin();
            // The login is "c" plus the first 10 hex digits of a new GUID, 11 characters in all,
            // so each call gets a user the contact database has not seen.
            _user = Web.User("c" + Guid.NewGuid().ToString("N").Substring(0, 10));
            return new WgsContactSource(_user);
        }

        /// <summary>
        /// Opens a new connection for each call and binds the values to the ? placeholders in
        /// order. It returns the first column of the first row as an int, or null when there is no
        /// row. For SQL starting with lowercase "insert" it returns LAST_INSERT_ID instead, read on
        /// the same connection before it closes. StartsWith is case-sensitive, so "INSERT" would
        /// return the plain scalar result.
        /// </summary>
        private static object Sql(string sql, params object[] values)
        {
            using (OdbcConnection connection = new OdbcConnection("DSN=WorkgroupShare"))
            {
                connection.Open();
                OdbcCommand command = new OdbcCommand(sql, connection);
                foreach (object value in values) command.Parameters.Add(new OdbcParameter { Value = value });
                object result = command.ExecuteScalar();
                if (sql.StartsWith("insert"))
                    result = new OdbcCommand("select LAST_INSERT_ID()", connection).ExecuteScalar();
                return result == null ? null : (object)Convert.ToInt32(result);
            }
        }

        private static int UserId(UserData user)
        {
            // The Users table stores the login as name@domain, so the id is looked up under that
            // combined form.
            return (int)Sql("select ID from Users where LoginName = ?", user.Name + "@" + user.Domain);
        }

        private static int OwnFolder(IContactSource source)
        {
            // Assumes the user's own folder comes first from getFolders; the shared-folder test
            // asserts that order.
            return ((IContactFolder)source.getFolders()[0]).Id;
        }

        [Fact]
        public void SaveReadChangeAndDeleteContacts()
        {
            WgsContactSource source = NewSource();
            // A new user has exactly one folder, named Contacts, with the full access level.
            IContactFolder own = (IContactFolder)Assert.Single(source.getFolders());
            Assert.Equal("Contacts", own.Name);
            Assert.Equal(WgsContactSource.wgReadCreateEditDelete, own.AccessLevel);

            IContact zoe = source.createNewContact();
            zoe.FirstName = "Zoë";
            zoe.LastName = "Müller";
            zoe.DisplayName = "Müller, Zoë";
            zoe.JobTitle = "Engineer";
            zoe.CompanyName = "Ünited";
            zoe.Department = "R&D";
            // Non-ASCII values in names, streets and cities check that text survives the database
            // round trip unchanged.
            zoe.setAddress("Home", "Hauptstraße 1", "Köln", "NRW", "Germany", "50667");
            zoe.setAddress("Work", "1 Main St", "Springfield", "IL", "USA", "62701");
            zoe.setPhoneNumber("Mobile", "+49 170 1234567");
            zoe.setPhoneNumber("Office", "+1 555 0100");
            zoe.EmailAddress = "zoe@example.com";
            source.saveContact(zoe, own.Id);
            // saveContact writes the new row's id back into the contact object.
            Assert.True(zoe.Id > 0);

            IContact team = source.createNewGroup();
            team.DisplayName = "Team";
            team.addRecipient("Bob", "bob@example.com");
            team.addRecipient("Carol", "carol@example.com");
            source.saveContact(team, own.Id);

            IContact back = source.getContact(zoe.Id, own.Id);
            Assert.Equal(new[] { "Zoë", "Müller", "Müller, Zoë", "Engineer", "Ünited", "R&D", "zoe@example.com" },
                new[] { back.FirstName, back.LastName, back.DisplayName, back.JobTitle, back.CompanyName, back.Department, back.EmailAddress });
            Assert.Equal(new[] { "Home", "Work" }, back.getAddressNames());
            IPostalAddress home = back.getAddress("Home");
            Assert.Equal(new[] { "Hauptstraße 1", "Köln", "NRW", "Germany", "50667" }, new[] { home.Street, home.City, home.State, home.Country, home.PostalCode });
            Assert.Equal("+1 555 0100", back.getPhoneNumber("Office").Number);
            // A group reads back with its recipients' addresses joined by commas, in the order
            // they were added.
            Assert.Equal("bob@example.com,carol@example.com", source.getContact(team.Id, own.Id).EmailAddress);
            ArrayList all = source.getContacts(own.Id);
            // The test pins the group before the contact in getContacts. Listed contacts also
            // carry their addresses, as the next check on the Work address shows.
            Assert.Equal(new[] { team.Id, zoe.Id }, new[] { ((IContact)all[0]).Id, ((IContact)all[1]).Id });
            Assert.Equal("Springfield", ((IContact)all[1]).getAddress("Work").City);

            // This updates the contact read back, keeping its Id. It replaces the Home address,
            // changes the Mobile number and adds a Fax number that did not exist before.
            back.JobTitle = "CTO";
            back.setAddress("Home", "Ringstraße 9", "Köln", "NRW", "Germany", "50668");
            back.setPhoneNumber("Mobile", "+49 170 7654321");
            back.setPhoneNumber("Fax", "+49 221 1");
            back.EmailAddress = "zoe@new.example.com";
            source.saveContact(back, own.Id);
            IContact changed = source.getContact(zoe.Id, own.Id);
            Assert.Equal("CTO", changed.JobTitle);
            Assert.Equal("Ringstraße 9", changed.getAddress("Home").Street);
            Assert.Equal("50668", changed.getAddress("Home").PostalCode);
            Assert.Equal("+49 170 7654321", changed.getPhoneNumber("Mobile").Number);
            Assert.Equal("+49 221 1", changed.getPhoneNumber("Fax").Number);
            // CheckEmailAddress only finds the current address; the replaced one no longer
            // matches.
            Assert.True(source.CheckEmailAddress(own.Id, "zoe@new.example.com"));
            Assert.False(source.CheckEmailAddress(own.Id, "zoe@example.com"));

            IContact group = source.getContact(team.Id, own.Id);
            // The address is given in a different case from the one stored, so removal matches it
            // case-insensitively.
            group.removeRecipient("BOB@example.com");
            group.addRecipient("Dave", "dave@example.com");
            source.saveContact(group, own.Id);
            Assert.Equal(new[] { "carol@example.com", "dave@example.com" }, source.getContact(team.Id, own.Id).getRecipientEmailAddresses());
            group = source.getContact(team.Id, own.Id);
            group.removeAllRecipients();
            source.saveContact(group, own.Id);
            // A group with every recipient removed reads back with Recipients null, not an empty
            // list.
            Assert.Null(source.getContact(team.Id, own.Id).Recipients);

            // getContact with a probe contact returns the id of the contact whose first and last
            // names match, as long as the probe has no email address.
            IContact probe = source.createNewContact();
            probe.FirstName = changed.FirstName;
            probe.LastName = changed.LastName;
            Assert.Equal(zoe.Id, source.getContact(probe, own.Id));
            // This is the id of the contact's first email row, which is a different id from the
            // contact's own.
            int emailRow = (int)Sql("select ID from EmailAddresses where OwnerID = ? and Name = 'Email-1'", zoe.Id);
            probe.EmailAddress = "zoe@new.example.com";
            // Once the probe has an email address, the lookup returns the matching email row id.
            // It still does so after the probe's name no longer matches (123), and returns -1 when
            // nothing matches (125).
            Assert.Equal(emailRow, source.getContact(probe, own.Id));
            probe.FirstName = "Nobody";
            Assert.Equal(emailRow, source.getContact(probe, own.Id));
            probe.EmailAddress = "nobody@example.com";
            Assert.Equal(-1, source.getContact(probe, own.Id));

            source.deleteContact(changed, own.Id);
            Assert.Null(source.getContact(zoe.Id, own.Id));
            Assert.False(source.CheckEmailAddress(own.Id, "zoe@new.example.com"));
            // Deleting a contact also removes its phone rows, so the scalar query finds no row and
            // Sql returns null.
            Assert.Null(Sql("select ID from PhoneNumbers where OwnerID = ?", zoe.Id));
        }

        [Fact]
        public void ContactsSortByDisplayName()
        {
            ArrayList list = new ArrayList();
            foreach (string name in new[] { "beta", "Alpha", "gamma" })
            {
                WgsContact c = new WgsContact();
                c.DisplayName = name;
                list.Add(c);
            }
            // The comparison ignores case, so "Alpha" sorts before "beta". Reverse = true turns
            // the whole order around.
            list.Sort(new WgsContactSortDisplay());
            Assert.Equal("Alpha beta gamma", string.Join(" ", Array.ConvertAll(list.ToArray(), c => ((IContact)c).DisplayName)));
            list.Sort(new WgsContactSortDisplay { Reverse = true });
            Assert.Equal("gamma beta Alpha", string.Join(" ", Array.ConvertAll(list.ToArray(), c => ((IContact)c).DisplayName)));
        }

        [Fact]
        public void SharedFoldersComeAtTheirHighestAccess()
        {
            // Users B, C and D are made first and A, the viewer, last. Their ids are read right
            // after each NewSource call because _user is overwritten.
            WgsContactSource b = NewSource();
            int bId = UserId(_user), fb = OwnFolder(b);
            WgsContactSource c = NewSource();
            int cId = UserId(_user), fc = OwnFolder(c);
            WgsContactSource d = NewSource();
            int dId = UserId(_user), fd = OwnFolder(d);
            WgsContactSource a = NewSource();
            // The two group ids are offset from A's id by a million and two million so they don't
            // clash with user ids. They exist only through the GroupLinks and ACL rows inserted
            // below.
            int aId = UserId(_user), group = aId + 1000000, groupOfD = aId + 2000000;

            // This creates a subfolder of B's folder that inherits its parent's access, so A
            // should see it at the same level as fb.
            int fbSub = (int)Sql("insert into Folders (Name, Owner, Parent, ItemTable, InheritParentAccess) values ('B sub', ?, ?, 'Contacts', 1)", bId, fb);
            int fp = (int)Sql("insert into Folders (Name, Owner, ItemTable) values ('Public', 0, 'Contacts')");
            Sql("update Folders set Parent = ? where ID = ?", fp + 1000000, fc);
            Sql("insert into GroupLinks (`Group`, `User`) values (?, ?)", group, aId);
            Sql("insert into ACL (Src, SrcType, Dst, DstType, AccessLevel) values (?, 1, ?, 2, 1)", aId, fb);
            Sql("insert into ACL (Src, SrcType, Dst, DstType, AccessLevel) values (?, 0, ?, 2, 3)", group, fb);
            Sql("insert into ACL (Src, SrcType, Dst, DstType, AccessLevel) values (?, 0, ?, 1, 1)", group, cId);
            Sql("insert into ACL (Src, SrcType, Dst, DstType, AccessLevel) values (?, 1, ?, 2, 4)", aId, fp);
            Sql("insert into GroupLinks (`Group`, `User`) values (?, ?)", groupOfD, dId);
            Sql("insert into ACL (Src, SrcType, Dst, DstType, AccessLevel) values (?, 1, ?, 0, 2)", aId, groupOfD);

            ArrayList folders = a.getFolders();
            // The expected list shows what A reaches by each path. Own folder. fb through a direct
            // grant and a grant to A's group. fd through a grant on a group that contains D. fc
            // through a group grant on C's user id. fp, the public folder owned by id 0, through a
            // direct grant. Last, fb's inheriting subfolder.
            Assert.Equal(new[] { OwnFolder(a), fb, fd, fc, fp, fbSub }, Array.ConvertAll(folders.ToArray(), f => ((IContactFolder)f).Id));
            // fb is granted at 1 directly and at 3 through the group, and comes back at 3, the
            // higher level. fbSub inherits that 3. The own folder shows 4, the same constant
            // asserted for a new user's folder.
            Assert.Equal(new[] { 4, 3, 2, 1, 4, 3 }, Array.ConvertAll(folders.ToArray(), f => ((IContactFolder)f).AccessLevel));
            Assert.Equal(new[] { 0, 0, 0, 0, 0, fb }, Array.ConvertAll(folders.ToArray(), f => ((IContactFolder)f).Parent));
            IContactFolder shared = (IContactFolder)folders[1];
            Assert.True(shared.Shared);
            Assert.Equal(((IContactFolder)folders[5]).Owner, shared.Owner);
            // The public folder has owner id 0 and reports an empty owner string.
            Assert.Equal("", ((IContactFolder)folders[4]).Owner);

            ArrayList writeable = a.getWriteableFolders();
            // fc, at level 1, is the only folder left out, so the writeable list keeps folders at
            // level 2 and above.
            Assert.Equal(new[] { OwnFolder(a), fb, fd, fp, fbSub }, Array.ConvertAll(writeable.ToArray(), f => ((IContactFolder)f).Id));
            // getWriteableFolders stores the list it returns in the session under
            // "contactFolders".
            Assert.Same(writeable, HttpContext.Current.Session["contactFolders"]);
        }

        [Fact]
        public void PublicAddressBook()
        {
            Web.Begin();
            // The address book file is written under the mail system's top directory in a Web
            // subfolder. The session's "addressbook" value names the file.
            string web = Path.Combine(IMailSystem.TopDir, "Web");
            Directory.CreateDirectory(web);
            // Each line holds "name - address" entries separated by commas. An entry with an empty
            // name uses the address as its display name, and a leading HTML comment is dropped
            // from the name.
            File.WriteAllLines(Path.Combine(web, "book.txt"), new[] { "Jane Doe - jane@example.com, - bob@example.com", "<!-- staff -->Adam Ant - adam@example.com" });
            _user = Web.User("c" + Guid.NewGuid().ToString("N").Substring(0, 10));
            HttpContext.Current.Session["addressbook"] = "book.txt";

            WgsContactSource source = new WgsContactSource(_user);
            ArrayList contacts = source.getPublicContacts();
            // The contacts come back sorted by display name, mixing entries from both lines.
            Assert.Equal(new[] { "Adam Ant", "bob@example.com", "Jane Doe" }, Array.ConvertAll(contacts.ToArray(), x => ((IContact)x).DisplayName));
            Assert.Equal("jane@example.com", ((IContact)contacts[2]).EmailAddress);
            Assert.True(source.publicContactsExist());

            HttpContext.Current.Session["addressbook"] = "missing.txt";
            source = new WgsContactSource(_user);
            // A missing file gives an empty list and publicContactsExist false, with no exception.
            Assert.Empty(source.getPublicContacts());
            Assert.False(source.publicContactsExist());
        }

        [Fact]
        public void RecipientIsSavedAsContactOnce()
        {
            // Declared as IContactSource because AddRecipientToContact takes the source by ref.
            IContactSource source = NewSource();
            int folder = OwnFolder(source);
            NimHelper.AddRecipientToContact(ref source, new NimAddress("Jane Doe <jane@example.com>"), folder);
            NimHelper.AddRecipientToContact(ref source, new NimAddress(Utility.EncodeWord("Zoë Müller", "utf-8"), "zoe@example.com"), folder);
            // With no display name, the contact is named after the part of the address before the
            // @.
            NimHelper.AddRecipientToContact(ref source, new NimAddress("", "sam@example.com"), folder);
            // The address is already saved under another name, so no second contact is made and
            // the first name stays.
            NimHelper.AddRecipientToContact(ref source, new NimAddress("Someone Else", "jane@example.com"), folder);

            ArrayList contacts = source.getContacts(folder);
            // Display names are built as "Last, First" from the split name. The test pins the
            // newest recipient first.
            Assert.Equal(new[] { "sam", "Müller, Zoë", "Doe, Jane" }, Array.ConvertAll(contacts.ToArray(), x => ((IContact)x).DisplayName));
            IContact jane = (IContact)contacts[2];
            Assert.Equal(new[] { "Jane", "Doe", "jane@example.com" }, new[] { jane.FirstName, jane.LastName, jane.EmailAddress });
            Assert.Equal("Zoë", ((IContact)contacts[1]).FirstName);
        }
    }
}
