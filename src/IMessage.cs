using System;
using System.Collections;
using IMailAPI_NET;

namespace Priveren.Web.Mail
{
    public interface IMessage
    {
        // Header
        string Header { get; }

        // Flags
        string Flags { get; set; }

        // IsPlainText
        bool IsPlainText { get; set; }

        // Size
        long Size { get; }

        // Reference
        uint Reference { get;}

        // CharSet
        string CharSet { get; set; }

        // Date
        DateTime Date { get; set; }

        // From
        IAddress From { get; set; }

        // To
        ArrayList To { get; }

        // Cc
        ArrayList Cc { get; }

        // Bcc
        ArrayList Bcc { get; }

        // ReplyTo
        IAddress ReplyTo { get; }

        // Subject
        string Subject { get; set; }
        // Body
        string Body { get; set; }

        // PlainText
        string PlainText { get; set; }

        // Content
        byte[] Content { get; }
        // HasAttachments
        bool HasAttachments { get; }
        // Attachments (IAttachment[])
        ArrayList Attachments { get; }

        // Gets the attachment
        IAttachment GetAttachment(string partReference);

        // To Address
        void AddToAddress(IAddress address);

        // CC Address
        void AddCcAddress(IAddress address);

        // Bcc Address
        void AddBccAddress(IAddress address);

        // Attachement
        void AddAttachment(IAttachment attachment);

        // Message Send
        byte[] Send(UserData user);
    }
}
