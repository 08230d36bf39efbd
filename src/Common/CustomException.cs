using System;

namespace Priveren.Web.Common
{
    /// <summary>
    /// An error of the web mail application itself, with a message meant for the user.
    /// </summary>
    [Serializable]
    public class CustomException : Exception
    {
        public CustomException(string message) : base(message)
        {
        }
    }
}
