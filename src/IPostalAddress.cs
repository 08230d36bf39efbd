/*
 * Describes a named postal address with a read-only id, plus street, city, state, country and
 * postal code.
 */
namespace Priveren.Web.Mail
{
    public interface IPostalAddress
    {
        int Id { get; }
        string Name { get; set; }
        string Street { get; set; }
        string City { get; set; }
        string State { get; set; }
        string Country { get; set; }
        string PostalCode { get; set; }
    }

}
