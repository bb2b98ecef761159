// Stand-in for Exchange Server's transport agent API (Microsoft.Exchange.Data.Transport.Routing): only the members the agents call.
using System;
using Microsoft.Exchange.Data.Transport.Host;

namespace Microsoft.Exchange.Data.Transport.Routing
{
    public abstract class RoutingAgentFactory : AgentFactory { public abstract RoutingAgent CreateAgent(SmtpServer server); }

    public abstract class RoutingAgent : Agent
    {
        protected event SubmittedMessageEventHandler OnSubmittedMessage;

        // Non-public on purpose: XmonDKIMRoutingAgent finds it by reflection (Instance | NonPublic) from its own type,
        // which returns a base class's protected members but never its private ones.
        protected event CategorizedMessageEventHandler OnCategorizedMessage;

        // Host side: raise one event on this agent.
        internal void Raise(SubmittedMessageEventSource s, QueuedMessageEventArgs e) => OnSubmittedMessage?.Invoke(s, e);
        internal void Raise(CategorizedMessageEventSource s, QueuedMessageEventArgs e) => OnCategorizedMessage?.Invoke(s, e);
    }

    public delegate void SubmittedMessageEventHandler(SubmittedMessageEventSource source, QueuedMessageEventArgs e);
    public delegate void CategorizedMessageEventHandler(CategorizedMessageEventSource source, QueuedMessageEventArgs e);

    /// <summary>Records an agent's decision to delete the message, for the host to act on.</summary>
    public abstract class QueuedMessageEventSource
    {
        private readonly AgentResult m_cResult;

        internal QueuedMessageEventSource(AgentResult cResult) => m_cResult = cResult;
        public void Delete() => m_cResult.Delete();
    }

    public class SubmittedMessageEventSource : QueuedMessageEventSource { internal SubmittedMessageEventSource(AgentResult cResult) : base(cResult) { } }
    public class CategorizedMessageEventSource : QueuedMessageEventSource { internal CategorizedMessageEventSource(AgentResult cResult) : base(cResult) { } }

    public class QueuedMessageEventArgs : EventArgs
    {
        internal QueuedMessageEventArgs(MailItem cMailItem) => MailItem = cMailItem;
        public MailItem MailItem { get; }
    }
}
