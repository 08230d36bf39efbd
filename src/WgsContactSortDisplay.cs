/*
 * Orders WgsContact objects by their composed DisplayName for Array.Sort, ignoring case; setting
 * Reverse swaps the operands to sort in descending order.
 */
using System;
using System.Collections;

namespace Priveren.Web.Mail
{
	/// this is the class to data sort DisplayName
	/// to be called from Array.Sort( )
	public class WgsContactSortDisplay:IComparer
	{
		#region IComparer Members
		
		private bool mbReverse = false;
		public bool Reverse
		{
			get{
				return mbReverse;
			}
			set{
				mbReverse = value;			
			}
		}

		int IComparer.Compare( Object x, Object y )
		{
			try
			{
				if(mbReverse==true)
	                return((new CaseInsensitiveComparer()).Compare(((WgsContact)y).DisplayName, ((WgsContact)x).DisplayName));
				else
					return((new CaseInsensitiveComparer()).Compare(((WgsContact)x).DisplayName, ((WgsContact)y).DisplayName));
			}
			catch
			{
				// Any failure, such as an element that is not a WgsContact, makes the pair compare
				// as equal instead of stopping the sort.
				return 0;
			}
		}

		#endregion
	}
}
