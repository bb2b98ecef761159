// Stand-in for Exchange Server's transport agent API (Microsoft.Exchange.Data.Transport.Email): only the members the agents
// call. Every property is read from the MimeDocument as it is now; MimeKit parses the MIME.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Exchange.Data.Mime;
using MK = MimeKit;

namespace Microsoft.Exchange.Data.Transport.Email
{
    public class EmailMessage
    {
        private EmailMessage(MimeDocument cDocument) => MimeDocument = cDocument;
        public static EmailMessage Create(MimeDocument mimeDocument) => new EmailMessage(mimeDocument ?? throw new ArgumentNullException(nameof(mimeDocument)));

        public MimeDocument MimeDocument { get; }

        private MK.MimeEntity Root => MimeDocument.Root;

        public string Subject => Root?.Headers[MK.HeaderId.Subject] ?? string.Empty;
        public EmailRecipient From => Recipients("From").FirstOrDefault();
        public EmailRecipientCollection To => new EmailRecipientCollection(Recipients("To"));
        public EmailRecipientCollection Cc => new EmailRecipientCollection(Recipients("Cc"));
        public EmailRecipientCollection Bcc => new EmailRecipientCollection(Recipients("Bcc"));
        public EmailRecipientCollection ReplyTo => new EmailRecipientCollection(Recipients("Reply-To"));

        public AttachmentCollection Attachments
        {
            get
            {
                var lstAttachments = new List<Attachment>();
                if (Root is MK.Multipart cMultipart)
                {
                    CollectAttachments(cMultipart, lstAttachments);
                }
                return new AttachmentCollection(lstAttachments);
            }
        }

        /// <summary>True for a non-delivery report (multipart/report; report-type=delivery-status).</summary>
        public bool IsSystemMessage =>
            Root != null && Root.ContentType.IsMimeType("multipart", "report") &&
            Root.ContentType.Parameters.TryGetValue("report-type", out string sType) &&
            string.Equals(sType, "delivery-status", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// This stub only ever returns these two classes, while Exchange derives the class from the
        /// message itself and can return others, such as a signed S/MIME class for a
        /// multipart/signed message.
        /// </summary>
        public string MapiMessageClass => IsSystemMessage ? "REPORT.IPM.Note.NDR" : "IPM.Note";

        public MessageSecurityType MessageSecurityType
        {
            get
            {
                MK.ContentType cType = Root?.ContentType;
                if (cType == null)
                    return MessageSecurityType.None;
                if (cType.IsMimeType("multipart", "signed"))
                    return MessageSecurityType.ClearSigned;
                if (cType.IsMimeType("multipart", "encrypted"))
                    return MessageSecurityType.Encrypted;
                if (cType.IsMimeType("application", "pkcs7-mime") || cType.IsMimeType("application", "x-pkcs7-mime"))
                {
                    return cType.Parameters.TryGetValue("smime-type", out string sSmime) && string.Equals(sSmime, "signed-data", StringComparison.OrdinalIgnoreCase)
                        ? MessageSecurityType.OpaqueSigned : MessageSecurityType.Encrypted;
                }
                return MessageSecurityType.None;
            }
        }

        private IEnumerable<EmailRecipient> Recipients(string sHeader)
        {
            if (Root == null)
                return Enumerable.Empty<EmailRecipient>();
            return Root.Headers.Where(h => h.Field.Equals(sHeader, StringComparison.OrdinalIgnoreCase))
                .SelectMany(h => MimeRecipient.Parse(h)).Select(r => new EmailRecipient(r.Email, r.DisplayName)).ToList();
        }

        private static void CollectAttachments(MK.Multipart cMultipart, List<Attachment> lstAttachments)
        {
            foreach (MK.MimeEntity cPart in cMultipart)
            {
                if (cPart is MK.Multipart cInner)
                    CollectAttachments(cInner, lstAttachments);
                else if (cPart is MK.MessagePart || cPart.IsAttachment || (cPart is MK.MimePart cLeaf && cLeaf.FileName != null))
                    lstAttachments.Add(new Attachment(cPart.ContentDisposition?.FileName ?? cPart.ContentType.Name ?? (cPart as MK.MessagePart)?.Message?.Subject));
            }
        }
    }

    public class EmailRecipient
    {
        internal EmailRecipient(string sSmtpAddress, string sDisplayName) { SmtpAddress = sSmtpAddress; DisplayName = sDisplayName; }
        public string SmtpAddress { get; }
        public string DisplayName { get; }
    }

    public class EmailRecipientCollection : IEnumerable<EmailRecipient>
    {
        private readonly List<EmailRecipient> m_lstItems;

        internal EmailRecipientCollection(IEnumerable<EmailRecipient> items) => m_lstItems = items.ToList();
        public IEnumerator<EmailRecipient> GetEnumerator() => m_lstItems.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Attachment
    {
        internal Attachment(string sFileName) => FileName = sFileName;
        public string FileName { get; }
    }

    public class AttachmentCollection : IEnumerable<Attachment>
    {
        private readonly List<Attachment> m_lstItems;

        internal AttachmentCollection(List<Attachment> items) => m_lstItems = items;
        public IEnumerator<Attachment> GetEnumerator() => m_lstItems.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum MessageSecurityType { None, ClearSigned, OpaqueSigned, Encrypted }
}
