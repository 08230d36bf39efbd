/*
 * Holds a piece of mail text with the names of its charset and encoding, set only through the
 * constructors and read through read-only properties.
 */
using System;

namespace Priveren.Web.Mail
{
    /// <summary>
    /// Summary description for MailText.
    /// </summary>
    public class MailText
    {
        private string mText;
        private string mEncoding;
        private string mCharset;

        /// <summary>
        /// With no arguments the text and encoding are empty and the charset is "US-ASCII".
        /// </summary>
        public MailText()
        {
            mText = String.Empty;
            mCharset = "US-ASCII";
            mEncoding = String.Empty;
        }

        /// <summary>
        /// Leaves the encoding empty, as the default constructor does.
        /// </summary>
        public MailText(string text, string charset)
        {
            mText = text;
            mCharset = charset;
            mEncoding = String.Empty;
        }

        public MailText(string text, string encoding, string charset)
        {
            mText = text;
            mEncoding = encoding;
            mCharset = charset;
        }

        public string Value
        {
            get { return mText; }
        }
        public string Charset
        {
            get { return mCharset; }
        }
        public string Encoding
        {
            get { return mEncoding; }
        }
    }
}
