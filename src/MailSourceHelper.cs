using IMailAPI_NET;

namespace Priveren.Web.Mail 
{	
	/// <summary>
	/// MailSourceHelper returns the IMailSource for a user.
	/// </summary>
	public class MailSourceHelper
	{
		private MailSourceHelper()
		{
		}

		/// <summary>
		/// Always returns a new NimMailSource for the user.
		/// </summary>
		public static IMailSource GetMailSource(IMailAPI_NET.UserData udUser)
		{		
			return new NimMailSource(udUser);						
		}
	}
}
