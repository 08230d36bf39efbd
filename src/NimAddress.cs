using System;
using System.Collections;
using System.Data;
using System.Text.RegularExpressions;
using System.Runtime.Serialization;
using System.Security;
using IMailAPI_NET;
using Hunny.Mime;
using Hunny.Mail;
using Hunny.Base;

namespace Priveren.Web.Mail
{
	[Serializable()]
	public class NimAddress
		: IAddress, ISerializable, IDisposable
	{
		private String _displayname=null;
		private String _emailaddress=null;

		public NimAddress()
		{
			_displayname = String.Empty;
			_emailaddress = String.Empty;
		}

		public NimAddress(string address)
		{
            Hunny.Mime.Mailbox mbox = new Hunny.Mime.Mailbox(new Hunny.Base.ByteString(address));
            mbox.Parse();
            _displayname = mbox.DisplayName;
            // The address is rebuilt as local part, '@' and domain, so any display name or comment
            // in the input is kept only in the display name.
            System.Text.StringBuilder sb = new System.Text.StringBuilder(mbox.LocalPart);
            sb.Append("@");
            sb.Append(mbox.Domain);
            _emailaddress = sb.ToString();
            
		}

		public NimAddress(String displayname, String emailaddress)
		{
			_displayname = displayname;
			_emailaddress = emailaddress;
		}

		public NimAddress(SerializationInfo info, StreamingContext ctxt)
		{
			// The keys must match those written in GetObjectData.
			_displayname = info.GetString("DisplayName");
			_emailaddress = info.GetString("EmailAddress");
		}

		/// <summary>
		/// Validates the local part and domain. 
		/// </summary>
		/// <param name="sAddress">Address spec. The string is trimmed before matching.</param>
		/// <returns>True if valid; false otherwise.</returns>
		
		public static bool ValidateAddressSpec(String sAddress)
		{
			// Trimming first means surrounding spaces never cause a rejection.
			sAddress = sAddress.Trim();
            // A run of address characters is matched once, as a whole (atomic group), so a string
            // that fails does not retry every way of splitting the run.
            Regex re = new Regex("((\"+.+\")|(?>[\\w!#\\$%&'\\*\\+\\-\\/=\\?\\^_`\\{\\}\\|~]([\\.\\w!#\\$%&'\\*\\+\\-\\/=\\?\\^_`\\{\\}\\|~]*[\\w!#\\$%&'\\*\\+\\-\\/=\\?\\^_`\\{\\}\\|~])?))+@+[\\w!#\\$%&'\\*\\+\\-\\/=\\?\\^_`\\{\\}\\|~]+([\\.\\w!#\\$%&'\\*\\+\\-\\/=\\?\\^_`\\{\\}\\|~]*)[\\w!#\\$%&'\\*\\+\\-\\/=\\?\\^_`\\{\\}\\|~]");
            System.Text.RegularExpressions.Match m = re.Match(sAddress);
            // Valid only when the first match covers the whole trimmed string; a partial match
            // inside a longer string is rejected.
            if (m.ToString() == sAddress)
            {
                return true;
            }
			return false;
		}

        /// <summary>
        /// break the addresslist into members and add them to the arraylist that was passed as argument
        /// </summary>
        /// <param name="strFullAddress">the string containing one or more comma separated addresses</param>
        /// <param name="charset">if non null, that is used as the charset for encoding the display name</param>
        /// <param name="arrList">reference to the arraylist of NimAddress that the parsed addresses need to be added to</param>
        public static void processAddress(string strFullAddress, string charset, ArrayList arrList)
        {
            string strName = null;
            string strEmail = null;
            int index = -1;
            // Blank or whitespace-only segments add nothing, so "a@x,,b@y" yields two addresses.
            if (strFullAddress.Trim().Length > 0)
            {
                if ((index = strFullAddress.IndexOf('<')) > -1)
                {
                    // The closing '>' is searched only after '<'; "<>" or a missing '>' leaves the
                    // address empty rather than throwing.
                    int i = strFullAddress.IndexOf('>', index + 1);
                    if (i > index + 1)
                    {
                        strEmail = strFullAddress.Substring(index + 1, i - (index + 1));
                        // A bare name inside the angle brackets gets the signed-in user's domain,
                        // e.g. "<bob>" becomes "bob@" plus the session user's Domain.
                        if (strEmail.IndexOf('@') == -1)
                        {
                            UserData ud = (UserData)System.Web.HttpContext.Current.Session["User"];
                            System.Text.StringBuilder sb = new System.Text.StringBuilder(strEmail);
                            sb.Append("@");
                            sb.Append(ud.Domain);
                            strEmail = sb.ToString();
                        }
                    }
                    else
                        strEmail = "";
                    // The display name is everything before '<'; its double quotes are turned into
                    // spaces and trimmed, then encoded with the given charset.
                    string sDisplayname = strFullAddress.Substring(0, index);
                    if (sDisplayname.IndexOf('"') > -1)
                        sDisplayname = sDisplayname.Replace('"', ' ');
                    strName = Common.Utility.EncodeWordEx(sDisplayname.Trim(), charset);
                }
                else
                {
                    strName = "";
                    // Without angle brackets the whole segment is the address, untrimmed, and the
                    // display name is empty.
                    strEmail = strFullAddress;
                    if (strEmail.IndexOf('@') == -1)
                    {
                        UserData ud = (UserData)System.Web.HttpContext.Current.Session["User"];
                        System.Text.StringBuilder sb = new System.Text.StringBuilder(strEmail);
                        sb.Append("@");
                        sb.Append(ud.Domain);
                        strEmail = sb.ToString();
                    }
                }
                arrList.Add(new NimAddress(strName, strEmail));
            }
        }

        /// <summary>
        /// when a string contains comma separated values, this method breaks the given
        /// compond address into individual addresses and returns them as an arraylist
        /// </summary>
        /// <param name="addressList">the string containing one or more comma separated addresses</param>
        /// <param name="charset">if non null, that is used as the charset for encoding the display name</param>
        /// <returns>the ArrayList object populated with each address</returns>
        public static ArrayList ParseAddressList(string addressList, string charset)
        {
            ArrayList arr = new ArrayList();
            int segmentStart = 0;
            char ch;
            bool inQuotes = false;
            for (int i = 0; i < addressList.Length; i++)
            {
                ch = addressList[i];
                // Quote tracking keeps separators inside a quoted display name, e.g. "\"Doe,
                // Jane\" <jd@x>" stays one address; an unbalanced quote makes every later
                // separator ignored.
                if (ch == '\"')
                {
                    inQuotes = !inQuotes;
                }
                else if (ch == ',' || ch == ';')
                {
                    if (!inQuotes)
                    {
                        processAddress(addressList.Substring(segmentStart, i - segmentStart),
                                       charset, arr);
                        segmentStart = i + 1;
                    }
                }
            }
            // The text after the last separator is always processed, which also covers a list with
            // no separators at all.
            processAddress(addressList.Substring(segmentStart, addressList.Length - segmentStart), charset, arr);
            return arr;
        }

        public static NimAddress BuildFromAddress(IMailAPI_NET.UserData udUser, string charset)
        {
            string strLogin;
            // The sender address comes from MailAddress if set, else from a Name that already
            // holds '@', else from Name plus the user's Domain.
            if(udUser.MailAddress.Length > 0)
            {
                strLogin = udUser.MailAddress;
            }
            else if(-1 != udUser.Name.IndexOf("@"))
            {
                strLogin = udUser.Name;
            }
            else
            {
                strLogin = $"{udUser.Name}@{udUser.Domain}";
            }
            string strFullName = udUser.FullName;
            if (strFullName.Length > 0)
            { 
                strFullName = Common.Utility.EncodeWord(udUser.FullName, charset);
                // The full name is encoded and wrapped in quotes, then reparsed through the string
                // constructor so display name and address are split by the Mailbox parser.
                return new NimAddress($"\"{strFullName}\" <{strLogin}>");
            }
            return new NimAddress(strLogin);
        }

		public void GetObjectData(SerializationInfo info,
			StreamingContext ctxt)
		{
			info.AddValue("DisplayName", _displayname);
			info.AddValue("EmailAddress", _emailaddress);
		}

		public override String ToString()
		{
			if(_displayname.Length>0)
			{
				// An encoded word ("=?...?=") is written bare because quoting it would stop header
				// decoders from recognising it; other names are quoted.
				if(_displayname.StartsWith("=?")&&_displayname.EndsWith("?="))
					return String.Format("{0} <{1}>", _displayname, _emailaddress);
				else
					return String.Format("\"{0}\" <{1}>", _displayname, _emailaddress);
			}
			else
				return String.Format("<{0}>", _emailaddress);

		}

		public String DisplayName
		{
			get
			{
				return _displayname;
			}
			set
			{
				_displayname = value;
			}
		}

		public String EmailAddress
		{
			get
			{
				return _emailaddress;
			}
			set
			{
				_emailaddress = value;
			}
		}

		public void Dispose()
		{
			Dispose( true );
		}

		protected void Dispose( bool disposing )
		{
			if ( disposing )
			{
				// Disposing only drops the two strings; using the object afterwards makes ToString
				// throw on the null display name.
				_displayname=null;
				_emailaddress=null;
			}
		}

	}
}
