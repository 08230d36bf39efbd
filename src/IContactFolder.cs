/*
 * Describes a contact folder by id, name, parent id, access level, owner and shared state, all
 * get-only.
 */
namespace Priveren.Web.Mail
{
    public interface IContactFolder
    {
        int Id { get; }
        string Name { get; } //read-only
        int Parent { get; } //read-only
        int AccessLevel { get; } //read-only
        string Owner { get; } //read-only
        bool Shared { get; } //read-only
    }
}
