using System;
using Microsoft.Win32;

namespace Priveren.Web.Mail
{
	/// <summary>
	/// Utility class containing methods to read IMail registry values.
	/// </summary>
	public class RegSettings
	{
		/// <summary>
		/// Returns false and an empty string when the key or value is missing or unreadable; a
		/// value of another type throws on the cast.
		/// </summary>
		public static bool GetRegValue(string sSubKey, string sName, ref string sValue)
		{
			bool bRet = true;

			sValue = string.Empty;
			object objValue = _GetValue(sSubKey, sName);
			if (objValue == null)
			{
				// Failure to get value -- not available?
				bRet = false;
			}
			else
			{
				sValue = (string) objValue;
			}
			return bRet;
		}

		public static bool GetRegValue(string sSubKey, string sName, ref int iValue)
		{
			bool bRet = true;

			iValue = 0;
			object objValue = _GetValue(sSubKey, sName);
			if (objValue == null)
			{
				// Failure to get value -- not available?
				bRet = false;
			}
			else
			{
				iValue = (int) objValue;
			}
			return bRet;
		}

		/// <summary>
		/// A missing value is replaced by the default, which is written back to the registry; the
		/// result reflects whether that write worked.
		/// </summary>
		public static bool GetRegValue(string sKey, string sName, ref string sValue, string sDefault)
		{
			bool bRet = true;

			sValue = string.Empty;
			object objValue = _GetValue(sKey, sName);
			if (objValue == null)
			{
				// Set the default
				bRet   = _SetValue(sKey, sName, sDefault, true);
				sValue = sDefault;
			}
			else
			{
				sValue = (string) objValue;
			}
			return bRet;
		}
		public static bool GetRegValue(string sSubKey, string sName, ref int iValue, int iDefault)
		{
			bool bRet = true;
			iValue = 0;
			object objValue = _GetValue(sSubKey, sName);
			if (objValue == null)
			{
				// Set the default, and return that default
				bRet   = _SetValue(sSubKey, sName, iDefault, true);
				iValue = iDefault;
			}
			else
			{
				iValue = (int) objValue;
			}
			return bRet;
		}

		/// <summary>
		/// Reads from HKEY_LOCAL_MACHINE; any error gives null.
		/// </summary>
		private static object _GetValue(string sSubKey, string sName)
		{
			object		objRet = null;
			RegistryKey objKey = null;

			try 
			{
				// Acquire a read only lock on the key
				objKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(sSubKey);
				if (objKey != null)
				{
					// Get a registry value
					objRet = objKey.GetValue(sName);
				}
			}
			catch(Exception)
			{
				objRet = null;
			}
			finally
			{
				// Close the key
				if (objKey != null)
				{
					objKey.Close();
				}
			}
			return objRet;
		}

		/// <summary>
		/// Opens for writing, and if the key does not exist, creates it; errors are rethrown only
		/// when bIgnoreError is false.
		/// </summary>
		private static bool _SetValue(string sSubKey, string sName, object oValue, bool bIgnoreError)
		{
			RegistryKey objKey = null;
			try 
			{
				// Try to get a write lock on the key
				objKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(sSubKey, true);
				if (objKey != null)
				{
					objKey.SetValue(sName, oValue);
					return true;
				}

                // Problem opening the key - attempt to create
				objKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(sSubKey);
				if (objKey != null)
				{
					objKey.SetValue(sName, oValue);
					return true;
				}
                return false;
			}
			catch(Exception e)
			{
                if (!bIgnoreError)
				{
					throw e;
				}
				return false;
			}
			finally
			{
				// Close the key
				if (objKey != null)
				{
					objKey.Close();
				}
			}
		}
	}
}
