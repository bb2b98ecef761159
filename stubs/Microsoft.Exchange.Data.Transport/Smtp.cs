// Stand-in for Exchange Server's transport agent API (Microsoft.Exchange.Data.Transport.Smtp): only the members the agents call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport.Host;

namespace Microsoft.Exchange.Data.Transport.Smtp
{
    public abstract class SmtpReceiveAgentFactory : AgentFactory { public abstract SmtpReceiveAgent CreateAgent(SmtpServer server); }

    public abstract class SmtpReceiveAgent : Agent
    {
        protected event MailCommandEventHandler OnMailCommand;
        protected event RcptCommandEventHandler OnRcptCommand;
        protected event EndOfHeadersEventHandler OnEndOfHeaders;
        protected event EndOfDataEventHandler OnEndOfData;

        // Host side: raise one event on this agent.
        internal void Raise(ReceiveCommandEventSource s, MailCommandEventArgs e) => OnMailCommand?.Invoke(s, e);
        internal void Raise(ReceiveCommandEventSource s, RcptCommandEventArgs e) => OnRcptCommand?.Invoke(s, e);
        internal void Raise(ReceiveMessageEventSource s, EndOfHeadersEventArgs e) => OnEndOfHeaders?.Invoke(s, e);
        internal void Raise(ReceiveMessageEventSource s, EndOfDataEventArgs e) => OnEndOfData?.Invoke(s, e);
    }

    public delegate void MailCommandEventHandler(ReceiveCommandEventSource source, MailCommandEventArgs e);
    public delegate void RcptCommandEventHandler(ReceiveCommandEventSource source, RcptCommandEventArgs e);
    public delegate void EndOfHeadersEventHandler(ReceiveMessageEventSource source, EndOfHeadersEventArgs e);
    public delegate void EndOfDataEventHandler(ReceiveMessageEventSource source, EndOfDataEventArgs e);

    /// <summary>Records what an agent decided about a command, for the host to act on.</summary>
    public class ReceiveCommandEventSource
    {
        private readonly AgentResult m_cResult;

        internal ReceiveCommandEventSource(AgentResult cResult) => m_cResult = cResult;
        public void RejectCommand(SmtpResponse response) => m_cResult.Reject(response);
    }

    /// <summary>Records what an agent decided about a message, for the host to act on.</summary>
    public class ReceiveMessageEventSource
    {
        private readonly AgentResult m_cResult;

        internal ReceiveMessageEventSource(AgentResult cResult) => m_cResult = cResult;
        public void RejectMessage(SmtpResponse response) => m_cResult.Reject(response);
        /// <summary>
        /// Here the recipients are reduced to their address text and handed with the reason to the
        /// host's recorded result, whereas in Exchange this call redirects the message for those
        /// recipients to the quarantine mailbox set in the content filter configuration.
        /// </summary>
        public void Quarantine(IEnumerable<EnvelopeRecipient> recipients, string quarantineReason) =>
            m_cResult.Quarantine(recipients.Select(r => r.Address.ToString()).ToArray(), quarantineReason);
    }

    public abstract class ReceiveEventArgs : EventArgs
    {
        internal ReceiveEventArgs(SmtpSession cSession) => SmtpSession = cSession;
        public SmtpSession SmtpSession { get; }
    }

    public class MailCommandEventArgs : ReceiveEventArgs
    {
        internal MailCommandEventArgs(SmtpSession cSession, RoutingAddress cFrom) : base(cSession) => FromAddress = cFrom;
        public RoutingAddress FromAddress { get; }
    }

    public class RcptCommandEventArgs : ReceiveEventArgs
    {
        internal RcptCommandEventArgs(SmtpSession cSession, MailItem cMailItem, RoutingAddress cRecipient) : base(cSession) { MailItem = cMailItem; RecipientAddress = cRecipient; }
        public RoutingAddress RecipientAddress { get; }
        public MailItem MailItem { get; }
    }

    public class EndOfHeadersEventArgs : ReceiveEventArgs
    {
        internal EndOfHeadersEventArgs(SmtpSession cSession, MailItem cMailItem) : base(cSession) => MailItem = cMailItem;
        public HeaderList Headers => MailItem.Message.MimeDocument.RootPart?.Headers;
        public MailItem MailItem { get; }
    }

    public class EndOfDataEventArgs : ReceiveEventArgs
    {
        internal EndOfDataEventArgs(SmtpSession cSession, MailItem cMailItem) : base(cSession) => MailItem = cMailItem;
        public MailItem MailItem { get; }
    }

    public abstract class SmtpSession
    {
        public abstract string HelloDomain { get; }
        public abstract IPEndPoint RemoteEndPoint { get; }
        public abstract IPAddress LastExternalIPAddress { get; }
        public abstract AuthenticationSource AuthenticationSource { get; }
        public abstract bool AntispamBypass { get; }
        public abstract bool IsExternalConnection { get; }
    }

    public enum AuthenticationSource { Anonymous, Organization }

    public struct SmtpResponse
    {
        public static readonly SmtpResponse InvalidContent = new SmtpResponse("554", "5.6.0", "Invalid message content");
        public static readonly SmtpResponse NoopOk = new SmtpResponse("250", "2.0.0", "OK");

        public SmtpResponse(string statusCode, string enhancedStatusCode, params string[] statusText) { StatusCode = statusCode; EnhancedStatusCode = enhancedStatusCode; StatusText = statusText; }

        public string StatusCode { get; }
        public string EnhancedStatusCode { get; }
        public string[] StatusText { get; }

        /// <summary>The SMTP reply, e.g. "550 5.7.1 text"; several text lines give a multi-line reply.</summary>
        public override string ToString()
        {
            string[] arrText = StatusText == null || StatusText.Length == 0 ? new[] { string.Empty } : StatusText;
            string sEnhanced = string.IsNullOrEmpty(EnhancedStatusCode) ? string.Empty : EnhancedStatusCode + " ";
            string sCode = StatusCode;
            return string.Join("\r\n", arrText.Select((s, i) => sCode + (i < arrText.Length - 1 ? "-" : " ") + sEnhanced + s));
        }
    }
}
