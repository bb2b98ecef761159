// Stand-in for Exchange Server's transport agent API (Microsoft.Exchange.Data.Transport): only the members the agents call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;

namespace Microsoft.Exchange.Data.Transport
{
    /// <summary>Base of every agent; an event handler that takes the async context keeps its event pending until Complete.</summary>
    public abstract class Agent
    {
        private AgentAsyncContext m_cAsyncContext;

        protected AgentAsyncContext GetAgentAsyncContext() => m_cAsyncContext = new AgentAsyncContext();

        // Host side: the context taken during the event just raised (null when the handler finished synchronously).
        internal AgentAsyncContext TakeAsyncContext() => Interlocked.Exchange(ref m_cAsyncContext, null);
    }

    public abstract class AgentFactory { public abstract void Close(); }

    public class AgentAsyncContext
    {
        private readonly ManualResetEvent m_cDone = new ManualResetEvent(false);

        public virtual void Complete() => m_cDone.Set();
        internal bool Wait(TimeSpan tTimeout) => m_cDone.WaitOne(tTimeout);
    }

    public abstract class SmtpServer
    {
        public abstract IPPermission IPPermission { get; }
        public abstract AddressBook AddressBook { get; }
    }

    public abstract class IPPermission { public abstract PermissionCheckResults Check(IPAddress ipAddress); }

    public enum PermissionCheckResults { None, Allow }

    public abstract class AddressBook
    {
        /// <summary>The entry of a local recipient, null when the address is not found.</summary>
        public abstract AddressBookEntry Find(RoutingAddress address);
    }

    public abstract class AddressBookEntry
    {
        public abstract bool IsSafeSender(RoutingAddress sender);
        public abstract bool IsSafeRecipient(RoutingAddress recipient);
    }

    public enum DeliveryMethod { Smtp, Mailbox, File, ConnectorDelivery, DefaultDelivery }

    public struct RoutingAddress
    {
        private readonly string m_sAddress;

        public static readonly RoutingAddress Empty = new RoutingAddress(string.Empty);
        public static readonly RoutingAddress NullReversePath = new RoutingAddress("<>");

        public RoutingAddress(string address) => m_sAddress = address;

        public bool IsValid => ToString() == "<>" || (At > 0 && At < ToString().Length - 1 && ToString().IndexOfAny(new[] { ' ', '\t', '<', '>', ',', ';' }) < 0);
        public string DomainPart => At < 0 ? null : ToString().Substring(At + 1);
        private int At => ToString().LastIndexOf('@');

        public bool Equals(RoutingAddress obj) => string.Equals(ToString(), obj.ToString(), StringComparison.OrdinalIgnoreCase);
        public override bool Equals(object obj) => obj is RoutingAddress cOther && Equals(cOther);
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(ToString());
        public override string ToString() => m_sAddress ?? string.Empty;
    }

    public abstract class MailItem
    {
        public abstract RoutingAddress FromAddress { get; }
        public abstract string OriginatingDomain { get; }
        public abstract Email.EmailMessage Message { get; }
        public abstract EnvelopeRecipientCollection Recipients { get; }
        public abstract DeliveryMethod InboundDeliveryMethod { get; }
        /// <summary>The message as it is now (headers appended or removed included).</summary>
        public abstract Stream GetMimeReadStream();
        /// <summary>A stream whose content replaces the message once it is closed.</summary>
        public abstract Stream GetMimeWriteStream();
    }

    public class EnvelopeRecipient
    {
        internal EnvelopeRecipient(RoutingAddress cAddress) => Address = cAddress;
        public RoutingAddress Address { get; }
    }

    public class EnvelopeRecipientCollection : IEnumerable<EnvelopeRecipient>
    {
        internal readonly List<EnvelopeRecipient> m_lstRecipients = new List<EnvelopeRecipient>();

        public EnvelopeRecipient this[int index] => m_lstRecipients[index];

        public IEnumerator<EnvelopeRecipient> GetEnumerator() => m_lstRecipients.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

// The agent imports these namespaces without using anything from them; a namespace exists only through a type it
// declares, so each gets one internal placeholder type and nothing else.
namespace Microsoft.Exchange.Data.Common { internal static class NamespacePlaceholder { } }
namespace Microsoft.Exchange.Data.ContentTypes.Tnef { internal static class NamespacePlaceholder { } }
