/*
 * Describes a distribution list member by name and address, with a read-only id.
 */
namespace Priveren.Web.Mail
{
   public interface IRecipient
    {
        int Id { get; }
        string Name { get; set; }

        string Address { get; set; }
    }
}
