using System.Text;

namespace Priveren.Web.Common
{
    /// <summary>
    /// Converts text bytes between a message's charset and the application's own text.
    /// </summary>
    public class EncodingTool
    {
        /// <summary>
        /// Converts bytes written in the given charset to UTF-8; an unknown charset throws.
        /// </summary>
        public static byte[] ConvertTo(byte[] bytes, string charset)
        {
            return Encoding.Convert(Encoding.GetEncoding(charset), Encoding.UTF8, bytes);
        }

        /// <summary>
        /// Gives the text of bytes made by ConvertTo.
        /// </summary>
        public static string GetString(byte[] bytes)
        {
            return Encoding.UTF8.GetString(bytes);
        }
    }
}
