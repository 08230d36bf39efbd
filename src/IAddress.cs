/*
 * Declares a mail address as a settable display name and email address.
 */
namespace Priveren.Web.Mail
{
    public interface IAddress
    {
        string DisplayName { get; set; }
        string EmailAddress { get; set; }
    }
}
