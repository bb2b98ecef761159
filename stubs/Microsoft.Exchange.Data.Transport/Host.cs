// Stand-in for Exchange Server's transport agent API: the stand-in HOST's part, not Exchange API. It lets a program
// (examples/TransportHost, the tests) play Exchange: build the server, the SMTP session and the mail item, raise each
// event on an agent, wait for its async completion and read what the agent decided.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport.Email;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport.Smtp;

namespace Microsoft.Exchange.Data.Transport.Host
{
    /// <summary>What an agent decided during one event.</summary>
    public sealed class AgentResult
    {
        /// <summary>RejectCommand or RejectMessage was called (with a 2xx response the message is dropped silently).</summary>
        public bool Rejected { get; private set; }
        public SmtpResponse Response { get; private set; }
        public bool Quarantined { get; private set; }
        public string QuarantineText { get; private set; }
        public string[] QuarantineRecipients { get; private set; }
        public bool Deleted { get; private set; }

        internal void Reject(SmtpResponse cResponse) { Response = cResponse; Rejected = true; }
        internal void Quarantine(string[] arrRecipients, string sText) { QuarantineRecipients = arrRecipients; QuarantineText = sText; Quarantined = true; }
        internal void Delete() { Deleted = true; }
    }

    public static class AgentHost
    {
        /// <summary>How long an event may stay pending on its async context.</summary>
        public static TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(30);

        public static AgentResult RaiseMailCommand(SmtpReceiveAgent agent, SmtpSession session, string fromAddress) =>
            Run(agent, "MAIL FROM", r => agent.Raise(new ReceiveCommandEventSource(r), new MailCommandEventArgs(session, ToAddress(fromAddress))));

        public static AgentResult RaiseRcptCommand(SmtpReceiveAgent agent, SmtpSession session, MailItem mailItem, string recipient) =>
            Run(agent, "RCPT TO", r => agent.Raise(new ReceiveCommandEventSource(r), new RcptCommandEventArgs(session, mailItem, ToAddress(recipient))));

        public static AgentResult RaiseEndOfHeaders(SmtpReceiveAgent agent, SmtpSession session, MailItem mailItem) =>
            Run(agent, "end of headers", r => agent.Raise(new ReceiveMessageEventSource(r), new EndOfHeadersEventArgs(session, mailItem)));

        public static AgentResult RaiseEndOfData(SmtpReceiveAgent agent, SmtpSession session, MailItem mailItem) =>
            Run(agent, "end of data", r => agent.Raise(new ReceiveMessageEventSource(r), new EndOfDataEventArgs(session, mailItem)));

        public static AgentResult RaiseSubmitted(RoutingAgent agent, MailItem mailItem) =>
            Run(agent, "submitted message", r => agent.Raise(new SubmittedMessageEventSource(r), new QueuedMessageEventArgs(mailItem)));

        public static AgentResult RaiseCategorized(RoutingAgent agent, MailItem mailItem) =>
            Run(agent, "categorized message", r => agent.Raise(new CategorizedMessageEventSource(r), new QueuedMessageEventArgs(mailItem)));

        // Raises the event; when the handler took the async context, the event ends only once the context is completed
        // (the agents complete it from the scanner's callback, on another thread).
        private static AgentResult Run(Agent cAgent, string sEvent, Action<AgentResult> fnRaise)
        {
            var cResult = new AgentResult();
            cAgent.TakeAsyncContext();
            fnRaise(cResult);
            AgentAsyncContext cContext = cAgent.TakeAsyncContext();
            if (cContext != null && !cContext.Wait(Timeout))
                throw new TimeoutException(string.Format("{0}: the {1} event was not completed within {2} s", cAgent.GetType().Name, sEvent, Timeout.TotalSeconds));
            return cResult;
        }

        /// <summary>An envelope address: "" or "&lt;&gt;" is the null reverse path, enclosing angle brackets are dropped.</summary>
        internal static RoutingAddress ToAddress(string sAddress)
        {
            string s = (sAddress ?? string.Empty).Trim();
            if (s.StartsWith("<") && s.EndsWith(">"))
                s = s.Substring(1, s.Length - 2);
            return s.Length == 0 ? RoutingAddress.NullReversePath : new RoutingAddress(s);
        }
    }

    /// <summary>The server: IP addresses allowed by IPPermission, local recipients' safe lists for AddressBook.</summary>
    public sealed class HostSmtpServer : SmtpServer
    {
        private readonly Permission m_cPermission;
        private readonly Book m_cBook = new Book();

        public HostSmtpServer(IEnumerable<string> allowedIPs = null)
        {
            m_cPermission = new Permission { m_lstAllowed = (allowedIPs ?? new string[0]).Select(IPAddress.Parse).ToList() };
        }

        /// <summary>Adds a local recipient with its safe senders / safe recipients (addresses, or domains as "x.com" or "@x.com").</summary>
        public void AddRecipient(string address, IEnumerable<string> safeSenders, IEnumerable<string> safeRecipients = null)
        {
            m_cBook.m_dicEntries[address] = new Entry { m_lstSenders = (safeSenders ?? new string[0]).ToList(), m_lstRecipients = (safeRecipients ?? new string[0]).ToList() };
        }

        public override IPPermission IPPermission => m_cPermission;
        public override AddressBook AddressBook => m_cBook;

        private sealed class Permission : IPPermission
        {
            internal List<IPAddress> m_lstAllowed;
            public override PermissionCheckResults Check(IPAddress ipAddress) => m_lstAllowed.Contains(ipAddress) ? PermissionCheckResults.Allow : PermissionCheckResults.None;
        }

        private sealed class Book : AddressBook
        {
            internal readonly Dictionary<string, AddressBookEntry> m_dicEntries = new Dictionary<string, AddressBookEntry>(StringComparer.OrdinalIgnoreCase);
            public override AddressBookEntry Find(RoutingAddress address) => m_dicEntries.TryGetValue(address.ToString(), out AddressBookEntry cEntry) ? cEntry : null;
        }

        private sealed class Entry : AddressBookEntry
        {
            internal List<string> m_lstSenders, m_lstRecipients;
            public override bool IsSafeSender(RoutingAddress sender) => Matches(m_lstSenders, sender);
            public override bool IsSafeRecipient(RoutingAddress recipient) => Matches(m_lstRecipients, recipient);

            private static bool Matches(List<string> lstEntries, RoutingAddress cAddress) => lstEntries.Any(s =>
                string.Equals(s, cAddress.ToString(), StringComparison.OrdinalIgnoreCase) || string.Equals(s.TrimStart('@'), cAddress.DomainPart, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>One SMTP session as the receive connector saw it.</summary>
    public sealed class HostSmtpSession : SmtpSession
    {
        /// <param name="lastExternalIp">null: the client's address on an external connection, none on an internal one.</param>
        public HostSmtpSession(string remoteIp, string helloDomain, bool authenticated = false, bool isExternal = true, bool antispamBypass = false, string lastExternalIp = null)
        {
            RemoteEndPoint = new IPEndPoint(IPAddress.Parse(remoteIp), 0);
            LastExternalIPAddress = lastExternalIp != null ? IPAddress.Parse(lastExternalIp) : isExternal ? RemoteEndPoint.Address : null;
            HelloDomain = helloDomain;
            AuthenticationSource = authenticated ? AuthenticationSource.Organization : AuthenticationSource.Anonymous;
            IsExternalConnection = isExternal;
            AntispamBypass = antispamBypass;
        }

        public override string HelloDomain { get; }
        public override IPEndPoint RemoteEndPoint { get; }
        public override IPAddress LastExternalIPAddress { get; }
        public override AuthenticationSource AuthenticationSource { get; }
        public override bool AntispamBypass { get; }
        public override bool IsExternalConnection { get; }
    }

    /// <summary>A mail item: the envelope and the message, whose MimeDocument is the one source of truth.</summary>
    public sealed class HostMailItem : MailItem
    {
        private readonly MimeDocument m_cDocument = new MimeDocument();

        /// <param name="sender">The MAIL FROM address; "" or "&lt;&gt;" for the null reverse path.</param>
        public HostMailItem(string sender, IEnumerable<string> recipients = null, DeliveryMethod inboundDeliveryMethod = DeliveryMethod.Smtp, string originatingDomain = "")
        {
            FromAddress = AgentHost.ToAddress(sender);
            InboundDeliveryMethod = inboundDeliveryMethod;
            OriginatingDomain = originatingDomain ?? string.Empty;
            Message = EmailMessage.Create(m_cDocument);
            foreach (string sRecipient in recipients ?? new string[0])
                AddRecipient(sRecipient);
        }

        public void AddRecipient(string address) => Recipients.m_lstRecipients.Add(new EnvelopeRecipient(AgentHost.ToAddress(address)));

        /// <summary>Loads the message (the DATA); MimeKit parses it.</summary>
        public void Load(Stream mime)
        {
            using (Stream cLoad = m_cDocument.GetLoadStream())
                mime.CopyTo(cLoad);
        }

        public void Load(byte[] mime) => Load(new MemoryStream(mime));

        public override RoutingAddress FromAddress { get; }
        public override string OriginatingDomain { get; }
        public override EmailMessage Message { get; }
        public override EnvelopeRecipientCollection Recipients { get; } = new EnvelopeRecipientCollection();
        public override DeliveryMethod InboundDeliveryMethod { get; }
        public override Stream GetMimeWriteStream() => m_cDocument.GetLoadStream();

        public override Stream GetMimeReadStream()
        {
            var cStream = new MemoryStream();
            m_cDocument.WriteTo(cStream);
            cStream.Position = 0;
            return cStream;
        }
    }
}
