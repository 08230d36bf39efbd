using System;
using System.Text;
using System.Text.RegularExpressions;

namespace Priveren.Web.Common
{
    /// <summary>
    /// Text helpers shared by the web pages and the mail back end: RFC 2047 encoded words for
    /// header text and for the contact fields kept in the database, and name splitting.
    /// </summary>
    public class Utility
    {
        // One encoded word: =?charset?B|Q?text?=
        private static readonly Regex EncodedWord =
            new Regex(@"=\?([^?\s]+)\?([BbQq])\?([^?\s]*)\?=", RegexOptions.Compiled);

        // Bytes of text that go into one encoded word, so that each word stays under 75 characters.
        private const int MaxWordBytes = 45;

        /// <summary>
        /// Encodes text holding characters outside US-ASCII as one or more RFC 2047 "B" words in
        /// the charset, or in UTF-8 when the charset cannot hold the text. ASCII text is returned
        /// as it is.
        /// </summary>
        public static string EncodeWord(string text, string charset)
        {
            if (text == null || IsAscii(text))
            {
                return text;
            }

            Encoding encoding = Encoding.UTF8;
            try
            {
                Encoding named = Encoding.GetEncoding(charset,
                    EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
                named.GetBytes(text);
                encoding = named;
            }
            catch (ArgumentException)
            {
                charset = "utf-8";
            }

            StringBuilder sb = new StringBuilder();
            int start = 0;
            while (start < text.Length)
            {
                // Take whole characters (never half a surrogate pair) up to the word size.
                int end = start;
                while (end < text.Length)
                {
                    int next = end + (char.IsHighSurrogate(text[end]) && end + 1 < text.Length ? 2 : 1);
                    if (end > start && encoding.GetByteCount(text.Substring(start, next - start)) > MaxWordBytes)
                    {
                        break;
                    }
                    end = next;
                }
                if (sb.Length > 0)
                {
                    sb.Append(' ');
                }
                sb.AppendFormat("=?{0}?B?{1}?=", charset,
                    Convert.ToBase64String(encoding.GetBytes(text.Substring(start, end - start))));
                start = end;
            }
            return sb.ToString();
        }

        /// <summary>
        /// EncodeWord for header text whose charset may be unknown (null), in which case UTF-8
        /// is used.
        /// </summary>
        public static string EncodeWordEx(string text, string charset)
        {
            return EncodeWord(text, (charset == null || charset.Length == 0) ? "utf-8" : charset);
        }

        /// <summary>
        /// Decodes a value written by EncodeWord.
        /// </summary>
        public static string DecodeWord(string text)
        {
            return DecodeText(text);
        }

        /// <summary>
        /// Decodes the RFC 2047 encoded words in header text; white space between two adjacent
        /// encoded words is dropped. A word in an unknown charset is left as it is.
        /// </summary>
        public static string DecodeText(string text)
        {
            if (text == null || text.IndexOf("=?") < 0)
            {
                return text;
            }

            StringBuilder sb = new StringBuilder();
            int last = 0;
            bool lastWasWord = false;
            foreach (Match m in EncodedWord.Matches(text))
            {
                string between = text.Substring(last, m.Index - last);
                if (!(lastWasWord && between.Trim().Length == 0))
                {
                    sb.Append(between);
                }
                string decoded = DecodeOneWord(m);
                sb.Append(decoded ?? m.Value);
                lastWasWord = decoded != null;
                last = m.Index + m.Length;
            }
            sb.Append(text.Substring(last));
            return sb.ToString();
        }

        /// <summary>
        /// True when the text holds an RFC 2047 encoded word.
        /// </summary>
        public static bool IsWordEncoded(string text)
        {
            return text != null && EncodedWord.IsMatch(text);
        }

        /// <summary>
        /// Decodes an encoded display name and splits it into first and last name (see
        /// SplitName); the array holds one piece when there is no last name.
        /// </summary>
        public static string[] SplitEncodedName(string encodedName)
        {
            string first = string.Empty;
            string last = string.Empty;
            SplitName(DecodeText(encodedName), ref first, ref last);
            return last.Length > 0 ? new string[] { first, last } : new string[] { first };
        }

        /// <summary>
        /// Splits "Last, First" at the comma and "First Middle Last" at the last space. A single
        /// word is the first name and leaves the last name as it was.
        /// </summary>
        public static void SplitName(string name, ref string firstName, ref string lastName)
        {
            name = name.Replace('"', ' ').Trim();
            int comma = name.IndexOf(',');
            if (comma >= 0)
            {
                lastName = name.Substring(0, comma).Trim();
                firstName = name.Substring(comma + 1).Trim();
                return;
            }
            int space = name.LastIndexOf(' ');
            if (space < 0)
            {
                firstName = name;
                return;
            }
            firstName = name.Substring(0, space).Trim();
            lastName = name.Substring(space + 1);
        }

        private static bool IsAscii(string text)
        {
            foreach (char ch in text)
            {
                if (ch > 127)
                {
                    return false;
                }
            }
            return true;
        }

        private static string DecodeOneWord(Match m)
        {
            try
            {
                // RFC 2231 allows a language after '*': charset*lang
                string charset = m.Groups[1].Value.Split('*')[0];
                Encoding encoding = Encoding.GetEncoding(charset);
                string data = m.Groups[3].Value;
                byte[] bytes;
                if (m.Groups[2].Value.ToUpperInvariant() == "B")
                {
                    bytes = Convert.FromBase64String(data);
                }
                else
                {
                    bytes = DecodeQ(data);
                }
                return encoding.GetString(bytes);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static byte[] DecodeQ(string data)
        {
            System.IO.MemoryStream ms = new System.IO.MemoryStream();
            for (int i = 0; i < data.Length; i++)
            {
                char ch = data[i];
                if (ch == '_')
                {
                    ms.WriteByte(32);
                }
                else if (ch == '=' && i + 2 < data.Length)
                {
                    ms.WriteByte(Convert.ToByte(data.Substring(i + 1, 2), 16));
                    i += 2;
                }
                else
                {
                    ms.WriteByte((byte)ch);
                }
            }
            return ms.ToArray();
        }
    }
}
