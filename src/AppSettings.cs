using System;
using System.Xml;
using System.Web;
using Priveren.Web.Common;
using System.Text;

namespace Priveren.Web.Mail
{
    /// <summary>
    /// Summary description for AppSettings.
    /// </summary>
    public class AppSettings
    {
        /// <summary>
        /// A read error or an empty value both give the default. An empty result also writes the
        /// default back to the file, even when the default itself is empty.
        /// </summary>
        public static string GetSetting(string sKey, string sDefault)
        {
            string sValue = String.Empty;

            try
            {
                sValue = GetSetting(sKey);
            }
            catch
            {
                sValue = sDefault;
            }

            // If not found in the config file, then initialize the key to the default value
            if (sValue == String.Empty)
            {
                sValue = sDefault;
                SaveSetting(sKey, sDefault);
            }

            return sValue;
        }
        /// <summary>
        /// Reads IClient.config from the application root on every call. A missing key and an empty
        /// value both return an empty string. Errors are rethrown as CustomException.
        /// </summary>
        public static string GetSetting(string sKey)
        {
            try
            {
                // Initialize a new XmlDocument and load the IClient.config file
                XmlDocument oXmlDoc = new XmlDocument();
                // With no resolver, no external entities or DTDs are fetched while loading.
                oXmlDoc.XmlResolver = null;

                StringBuilder oPath;

                oPath = new StringBuilder(HttpContext.Current.Request.PhysicalApplicationPath.ToString());
                oPath.Append("IClient.config");

                oXmlDoc.Load(oPath.ToString());

                // Retrieve the key from Config file
                StringBuilder sbPath = new StringBuilder();
                // The key is placed inside a double-quoted XPath literal.
                sbPath.AppendFormat("/appSettings/add[@key=\"{0}\"]", sKey);
                XmlNode x = oXmlDoc.DocumentElement.SelectSingleNode(sbPath.ToString());

                // If we found the node then return the Value
                if (x != null)
                {
                    return x.Attributes.GetNamedItem("value").Value;
                }
                else
                    return string.Empty;
            }
            catch (Exception ex)
            {
                string sMessage = "Error reading IClient.Config: " + ex.Message;
                throw new CustomException(sMessage);
            }
        }

        /// <summary>
        /// Updates the key, or adds it under the appSettings root, then saves the file. Any error
        /// is caught and dropped, so callers cannot tell whether the save worked.
        /// </summary>
        public static void SaveSetting(string sKey, string sValue)
        {
            try
            {
                // Initialize a new XmlDocument and load the IClient.config file
                XmlDocument oXmlDoc = new XmlDocument();
                oXmlDoc.XmlResolver = null;

                StringBuilder oPath;

                oPath = new StringBuilder(HttpContext.Current.Request.PhysicalApplicationPath.ToString());
                oPath.Append("IClient.config");

                oXmlDoc.Load(oPath.ToString());

                StringBuilder sbPath = new StringBuilder();
                sbPath.AppendFormat("/appSettings/add[@key=\"{0}\"]", sKey);

                XmlElement x = (XmlElement)oXmlDoc.DocumentElement.SelectSingleNode(sbPath.ToString());
                // If we found the key then change its value
                if (x != null)
                {
                    x.Attributes.GetNamedItem("value").Value = sValue;
                }
                else	// otherwise add a new key
                {
                    x = oXmlDoc.CreateElement("add");
                    x.SetAttribute("key", sKey);
                    x.SetAttribute("value", sValue);

                    // Selected from the document node, so this matches only when appSettings is
                    // the root element; otherwise the new element is never attached.
                    XmlNode node = oXmlDoc.SelectSingleNode("appSettings");
                    if (node != null)
                    {
                        node.AppendChild(x);
                    }
                }

                // Save the document
                oXmlDoc.Save(oPath.ToString());
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
            }
        }

        /// <summary>
        /// Removes the key if present and saves the file. Errors are ignored.
        /// </summary>
        public static void DeleteSetting(string sKey)
        {
            try
            {
                // Initialize a new XmlDocument and load the IClient.config file
                XmlDocument oXmlDoc = new XmlDocument();
                oXmlDoc.XmlResolver = null;
                StringBuilder oPath;

                oPath = new StringBuilder(HttpContext.Current.Request.PhysicalApplicationPath.ToString());
                oPath.Append("IClient.config");

                oXmlDoc.Load(oPath.ToString());

                StringBuilder sbPath = new StringBuilder();
                sbPath.AppendFormat("/appSettings/add[@key=\"{0}\"]", sKey);

                XmlElement x = (XmlElement)oXmlDoc.DocumentElement.SelectSingleNode(sbPath.ToString());
                // If we found the key then remove it
                if (x != null)
                {
                    XmlNode node = oXmlDoc.SelectSingleNode("/appSettings");

                    if (node != null)
                    {
                        node.RemoveChild(x);
                    }
                }

                // Save the document
                oXmlDoc.Save(oPath.ToString());
            }
            catch
            {
            }
        }
    }
}
