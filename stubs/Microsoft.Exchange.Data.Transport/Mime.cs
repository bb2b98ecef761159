// Stand-in for Exchange Server's transport agent API (Microsoft.Exchange.Data.Mime): only the members the agents call.
// MimeKit parses and writes the MIME; these classes are views over MimeKit's objects, so a change made through them is a
// change of the document itself.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using MK = MimeKit;

namespace Microsoft.Exchange.Data.Mime
{
    /// <summary>
    /// This stub has only Received and From, while Exchange's HeaderId names many more headers;
    /// FindFirst(HeaderId) and FindAll(HeaderId) here look a header up by the enum member's name.
    /// </summary>
    public enum HeaderId { Received, From }

    public class MimeDocument
    {
        // Written with CRLF line ends, as SMTP carries a message, whatever the platform.
        private static readonly MK.FormatOptions s_cFormat = new MK.FormatOptions { NewLineFormat = MK.NewLineFormat.Dos };

        internal MK.MimeEntity Root { get; private set; }

        public MimePart RootPart => Root == null ? null : new MimePart(Root, null, 0);

        /// <summary>A stream whose content, once the stream is closed, becomes this document.</summary>
        public Stream GetLoadStream() => new LoadStream(Load);

        public long WriteTo(Stream stream)
        {
            if (Root == null)
                return 0;
            var cBuffer = new MemoryStream();
            Root.WriteTo(s_cFormat, cBuffer);
            cBuffer.WriteTo(stream);
            return cBuffer.Length;
        }

        internal void Load(Stream cSource) => Root = cSource.Length == 0 ? null : MK.MimeEntity.Load(cSource);

        private sealed class LoadStream : MemoryStream
        {
            private Action<Stream> m_fnOnClose;

            public LoadStream(Action<Stream> fnOnClose) => m_fnOnClose = fnOnClose;

            protected override void Dispose(bool disposing)
            {
                Action<Stream> fnOnClose = m_fnOnClose;
                m_fnOnClose = null;
                if (disposing)
                    fnOnClose?.Invoke(new MemoryStream(ToArray()));
                base.Dispose(disposing);
            }
        }
    }

    public abstract class MimeNode
    {
        public virtual MimeNode FirstChild => null;
        public virtual MimeNode NextSibling => null;

        public virtual MimeNode AppendChild(MimeNode newChild) => throw new InvalidOperationException(GetType().Name + " does not take children");
    }

    public class MimePart : MimeNode
    {
        private readonly MK.MimeEntity m_cEntity;
        private readonly MK.Multipart m_cParent;
        private readonly int m_nIndex;

        internal MimePart(MK.MimeEntity cEntity, MK.Multipart cParent, int nIndex) { m_cEntity = cEntity; m_cParent = cParent; m_nIndex = nIndex; }

        public HeaderList Headers => new HeaderList(m_cEntity.Headers);

        public string ContentType => m_cEntity.ContentType.MimeType.ToLowerInvariant();

        public override MimeNode FirstChild => m_cEntity is MK.Multipart cMultipart && cMultipart.Count > 0 ? new MimePart(cMultipart[0], cMultipart, 0) : null;

        public override MimeNode NextSibling => m_cParent != null && m_nIndex + 1 < m_cParent.Count ? new MimePart(m_cParent[m_nIndex + 1], m_cParent, m_nIndex + 1) : null;

        /// <summary>The decoded content of a leaf part (an attached message: the message itself).</summary>
        public Stream GetContentReadStream()
        {
            var cStream = new MemoryStream();
            if (m_cEntity is MK.MimePart cLeaf && cLeaf.Content != null)
                cLeaf.Content.DecodeTo(cStream);
            else if (m_cEntity is MK.MessagePart cMessage && cMessage.Message != null)
                cMessage.Message.WriteTo(cStream);
            cStream.Position = 0;
            return cStream;
        }
    }

    public class HeaderList : MimeNode, IEnumerable<Header>
    {
        private readonly MK.HeaderList m_cList;

        internal HeaderList(MK.HeaderList cList) => m_cList = cList;

        public Header FindFirst(string name) => FindAll(name).FirstOrDefault();
        public Header FindFirst(HeaderId headerId) => FindFirst(headerId.ToString());
        public Header[] FindAll(HeaderId headerId) => FindAll(headerId.ToString());

        public Header[] FindAll(string name) => this.Where(h => h.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).ToArray();
        public void RemoveAll(string name) => m_cList.RemoveAll(name);

        public override MimeNode AppendChild(MimeNode newChild)
        {
            Header cHeader = newChild as Header ?? throw new ArgumentException("only a Header can be appended to a HeaderList", nameof(newChild));
            m_cList.Add(cHeader.m_cHeader);
            return newChild;
        }

        public IEnumerator<Header> GetEnumerator() => m_cList.ToList().Select(Header.Wrap).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class Header : MimeNode
    {
        private static readonly string[] s_arrAddressHeaders = { "From", "Sender", "Reply-To", "To", "Cc", "Bcc" };

        internal readonly MK.Header m_cHeader;

        internal Header(MK.Header cHeader) => m_cHeader = cHeader;

        public string Name => m_cHeader.Field;

        public string Value => m_cHeader.Value;

        internal static Header Wrap(MK.Header cHeader)
        {
            if (cHeader.Field.Equals("Received", StringComparison.OrdinalIgnoreCase))
                return new ReceivedHeader(cHeader);
            if (s_arrAddressHeaders.Contains(cHeader.Field, StringComparer.OrdinalIgnoreCase))
                return new AddressHeader(cHeader);
            return new TextHeader(cHeader);
        }
    }

    public class TextHeader : Header
    {
        /// <summary>A new header, kept exactly as given (not refolded) until it is appended to a HeaderList.</summary>
        public TextHeader(string name, string value) : base(CreateHeader(name, value)) { }
        internal TextHeader(MK.Header cHeader) : base(cHeader) { }

        private static MK.Header CreateHeader(string sName, string sValue)
        {
            var cHeader = new MK.Header(sName, string.Empty);
            cHeader.SetRawValue(Encoding.UTF8.GetBytes(" " + (sValue ?? string.Empty).TrimEnd('\r', '\n') + "\r\n"));
            return cHeader;
        }
    }

    /// <summary>An address header; its children are the MimeRecipients it names.</summary>
    internal sealed class AddressHeader : Header
    {
        internal AddressHeader(MK.Header cHeader) : base(cHeader) { }
        public override MimeNode FirstChild => MimeRecipient.Parse(m_cHeader).FirstOrDefault();
    }

    public class ReceivedHeader : Header
    {
        internal ReceivedHeader(MK.Header cHeader) : base(cHeader) { }

        /// <summary>The host name after "from" ("from helo (host [1.2.3.4]) by ..." gives "helo").</summary>
        public string From => Parse().Groups[1].Value is string s && s.Length > 0 ? s : null;

        /// <summary>The comment after the "from" host ("from helo (host [1.2.3.4]) by ..." gives "host [1.2.3.4]").</summary>
        public string FromTcpInfo => Parse().Groups[2] is Group g && g.Success ? g.Value.Trim() : null;

        // "from" host, then its (possibly nested) comment.
        private Match Parse() => Regex.Match(Value ?? string.Empty, @"^\s*from\s+([^\s();]+)\s*(?:\(((?>[^()]+|\((?<d>)|\)(?<-d>))*(?(d)(?!)))\))?", RegexOptions.IgnoreCase);
    }

    public abstract class AddressItem : MimeNode
    {
        internal AddressItem(string sDisplayName) => DisplayName = sDisplayName;
        public string DisplayName { get; }
    }

    public class MimeRecipient : AddressItem
    {
        private MimeRecipient m_cNext;

        private MimeRecipient(string sEmail, string sDisplayName) : base(sDisplayName) => Email = sEmail;
        public string Email { get; }

        public override MimeNode NextSibling => m_cNext;

        /// <summary>The mailboxes of an address header (those of groups included), each linked to the next.</summary>
        internal static List<MimeRecipient> Parse(MK.Header cHeader)
        {
            var lstRecipients = new List<MimeRecipient>();
            if (MK.InternetAddressList.TryParse(MK.ParserOptions.Default, cHeader.RawValue, out MK.InternetAddressList cList))
            {
                foreach (MK.MailboxAddress cMailbox in cList.Mailboxes)
                {
                    var cRecipient = new MimeRecipient(cMailbox.Address, cMailbox.Name ?? string.Empty);
                    if (lstRecipients.Count > 0)
                        lstRecipients[lstRecipients.Count - 1].m_cNext = cRecipient;
                    lstRecipients.Add(cRecipient);
                }
            }
            return lstRecipients;
        }
    }
}
