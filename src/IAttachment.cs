/*
 * Describes an attachment by its file name, raw content bytes, content type, encoding and part
 * reference.
 */
namespace Priveren.Web.Mail
{
    public interface IAttachment
    {
        string FileName { get; set; }
        byte[] Content { get; set; }
        string ContentType { get; set; }
        string Encoding { get; set; }
        string PartReference { get; set; }
    }
}
