/*
 * Describes a named phone number with a read-only id.
 */
namespace Priveren.Web.Mail
{
    public interface IPhoneNumber
    {
        int Id { get; }
        string Name { get; set; }
        string Number { get; set; }
    }
}
