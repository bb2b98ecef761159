/*
 * Adds a DKIM-Signature header to routed messages whose sender domain appears in the configured
 * signing list. The constructor attaches SignMessage to the categorized-message event through
 * reflection. For each message, SignMessage gets the scanner services from the factory and
 * refreshes the configuration. It finds the sender domain and checks it against DkimDomainsToSign.
 * It then copies the MIME content into a shared temp stream and passes the stream's name, size,
 * offset and temp-file path to the native DkimSignPInvoke. A non-empty string returned by the
 * native call becomes the header value. The agent async context is taken before signing and
 * completed afterwards, and the shared stream is disposed at the end.
 */
using System.Runtime.InteropServices;

namespace XmonAgent
{
    internal sealed class XmonDKIMRoutingAgent : Microsoft.Exchange.Data.Transport.Routing.RoutingAgent
    {
        public XmonDKIMRoutingAgent(XmonDKIMRoutingAgentFactory pAgentFactory,
                                Microsoft.Exchange.Data.Transport.SmtpServer pServer,
                                XmonAgentConfiguration pConfiguration)
        {
            try
            {
                m_cAgentFactory = pAgentFactory;
                m_cConfiguration = pConfiguration;

                // The event is looked up by name on the runtime type, including non-public
                // members. If the lookup returns null, no handler is attached and this agent never
                // signs. The delegate binds the shared static m_cMethod to this instance and is
                // added through the event's add accessor.
                System.Reflection.EventInfo cEventInfo = this.GetType().GetEvent("OnCategorizedMessage", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                if (cEventInfo != null)
                {
                    System.Delegate cEventDelegate = System.Delegate.CreateDelegate(cEventInfo.EventHandlerType, this, m_cMethod);
                    cEventInfo.GetAddMethod(true).Invoke(this, new object[] { cEventDelegate });
                }               
            }
            catch (System.Exception e)
            {                
                XmonShared.LogError("XmonDkimAgent: Construction of DKIM agent failed. " + e.ToString());
            }

            // This is only logged. SignMessage checks the factory again and returns early when it
            // is null.
            if (m_cAgentFactory == null)
            {
                XmonShared.LogError("XmonDkimAgent: Invalid data in constructor");
            }
        }
        
        void SignMessage(object source, Microsoft.Exchange.Data.Transport.Routing.QueuedMessageEventArgs args)
        {
            // When signing is switched off, the method returns before doing any other work.
            if (!m_cConfiguration.DkimSign)
                return;

            if (source == null || args == null)
                return;

            if (m_cAgentFactory == null)
            {
                XmonShared.LogError("XmonDkimAgent: Invalid factory handle. ");
                return;
            }

            IMailScanner2 cMailScanner = null;
            IMailScannerServices cMailScannerServices = null;
            // The factory may hand back null references, so every use of cMailScannerServices
            // below goes through ?. or an explicit null check.
            m_cAgentFactory.GetMailScannerAndServices(ref cMailScanner, ref cMailScannerServices);

            try
            {
                if (m_cConfiguration != null)
                {
                    m_cConfiguration.Update();
                }
            }
            catch (System.Exception)
            {
            }

            System.Collections.Generic.List<string> domainsToSign = m_cConfiguration.DkimDomainsToSign;

            string sMailSource = string.Empty;
            bool bDomainFound = false;

            // The envelope sender's domain comes first. Only a valid address with a non-null
            // domain part sets bDomainFound.
            if (args.MailItem != null)
            {
                if (args.MailItem.FromAddress.IsValid)
                {
                    if (args.MailItem.FromAddress.DomainPart != null)
                    {
                        sMailSource = args.MailItem.FromAddress.DomainPart;
                        bDomainFound = true;
                    }                        
                }
            }

            if (!bDomainFound)
            {
                // Fallback when the envelope gives no domain: the SMTP address of the header From,
                // or empty if any link in the chain is null.
                sMailSource = args.MailItem?.Message?.From?.SmtpAddress ?? string.Empty;

                if (!string.IsNullOrEmpty(sMailSource))
                {
                    try
                    {
                        // Extracts the domain from the header address. If parsing throws,
                        // sMailSource keeps the whole address, which will not equal a plain domain
                        // entry in the check below.
                        Microsoft.Exchange.Data.Transport.RoutingAddress cAddr = new Microsoft.Exchange.Data.Transport.RoutingAddress(sMailSource);
                        sMailSource = cAddr.DomainPart;
                    }
                    catch(System.Exception)
                    {
                    }
                }
            }

            if (string.IsNullOrEmpty(sMailSource))
            {
                cMailScannerServices?.LogText("XmonDkimAgent: From domain address was not found");
                return;
            }

            bool bSignIt = false;
            // The comparison is exact but ignores case. For example, a sender at Example.COM
            // matches the list entry "example.com" and signing goes ahead, while a sender at
            // mail.example.com does not match. A null or empty list means nothing is signed.
            if (domainsToSign != null && domainsToSign.Count > 0)
            {
                foreach (string domain in domainsToSign)
                {
                    if (string.Equals(domain, sMailSource, System.StringComparison.OrdinalIgnoreCase))
                    {
                        bSignIt = true;
                        break;
                    }
                }
            }

            if (!bSignIt)
            {
                cMailScannerServices?.LogText(string.Format("XmonDkimAgent: Not possible to sign domain: " + sMailSource));
                return;
            }

            string sTempDir = "";
            bool bDiagnostic = false;

            if (m_cConfiguration != null)
            {
                sTempDir = m_cConfiguration.TempDir;
                bDiagnostic = m_cConfiguration.LogDiagnostic;
            }

            if (bDiagnostic && cMailScannerServices != null)
            {
                cMailScannerServices.LogText(
                    string.Format("XmonDkimAgent: invoked (tid: {0})",
                    System.Threading.Thread.CurrentThread.ManagedThreadId));
            }

            string sTempFilePath = null;
            string sShmemName = null;
            uint uiShmemDataOffset = 0;
            uint uiShmemDataSize = 0;


            // Copies the whole MIME content into a shared temp stream sized from the stream length
            // cast to uint. The stream is stored in a field so the error path and the normal path
            // can both dispose it.
            using (System.IO.Stream cMimeReadStream = args.MailItem.GetMimeReadStream())
            {
                m_cShmemStream = new SOLVEREN.CSharedTempStream(
                    sTempDir,
                    "SOLVEREN\\XMON\\",
                    "TA",
                    (uint)cMimeReadStream.Length,
                    new CStreamLog(),
                    1048576u,
                    1024u,
                    "XmonDkimAgent",
                    false);

                // The helper fills in the shared-memory name, offset, size and temp-file path by
                // reference. These values tell the native signer where to read the message.
                XmonShared.SaveEncryptedMIMEStreamToMemoryMappedFile(
                    m_cShmemStream,
                    cMimeReadStream,
                    ref sShmemName,
                    ref uiShmemDataOffset,
                    ref uiShmemDataSize,
                    ref sTempFilePath);

                cMimeReadStream.Close();
            }

            m_cMailItem = args.MailItem;
            // The agent async context holds the transport's processing of this event until
            // Complete is called. The catch block and the normal path below both complete it and
            // then dispose the shared stream.
            m_cAsyncContext = GetAgentAsyncContext();

            string sRet = string.Empty;
            try
            {
                string recipientsList = XmonShared.GetRecipients(args.MailItem);

                uint uiRecipientCategory = XmonShared.GetRecipientsCategoryFlags(args.MailItem.Recipients,cMailScannerServices,bDiagnostic);

                // The domain is lowercased before crossing to native code. With the example above,
                // "example.com" is passed.
                sRet = DkimSignPInvoke(
                    sMailSource.ToLower(),
                    sShmemName,
                    uiShmemDataSize,
                    uiShmemDataOffset,
                    sTempFilePath,
                    uiRecipientCategory,
                    recipientsList);
            }
            catch (System.Exception e)
            {
                XmonShared.LogError("XmonDkimAgent: Error signing mail. " + e.ToString());
                m_cAsyncContext.Complete();
                m_cAsyncContext = null;
                m_cShmemStream.Dispose();
                m_cShmemStream = null;
                return;
            }

            // An empty or null result adds no header, so the message goes on unsigned.
            if (!string.IsNullOrEmpty(sRet))
            {
                Microsoft.Exchange.Data.Mime.Header header = new Microsoft.Exchange.Data.Mime.TextHeader("Dkim-Signature", sRet);
                m_cMailItem.Message.MimeDocument.RootPart.Headers.AppendChild(header);
            }

            m_cAsyncContext.Complete();
            m_cAsyncContext = null;

            if (m_cShmemStream != null)
            {
                m_cShmemStream.Dispose();
                m_cShmemStream = null;
            }            
        }


        /// <summary>
        /// The domain is passed as an ANSI string and the other strings as wide strings. For the
        /// ANSI string return value, the runtime copies the returned buffer and releases it with
        /// CoTaskMemFree.
        /// </summary>
        [DllImport("XmonCom.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "DkimSignPInvoke")]
        [return: MarshalAs(UnmanagedType.LPStr)]
        static extern string DkimSignPInvoke(
            [MarshalAs(UnmanagedType.LPStr)] string domain,
            [MarshalAs(UnmanagedType.LPWStr)] string strShmemName,
            uint nShmemDataSize,
            uint nSharedLengthOffset,
            [MarshalAs(UnmanagedType.LPWStr)] string strFileName,
            uint uiRecipientCategory,
            [MarshalAs(UnmanagedType.LPWStr)] string strRecipients);

        private XmonDKIMRoutingAgentFactory m_cAgentFactory = null;
        private Microsoft.Exchange.Data.Transport.MailItem m_cMailItem = null;
        private Microsoft.Exchange.Data.Transport.AgentAsyncContext m_cAsyncContext = null;
        private XmonAgentConfiguration m_cConfiguration = null;
        private SOLVEREN.CSharedTempStream m_cShmemStream = null;

        /// <summary>
        /// Looked up once for the type. The constructor binds it to each new instance when it
        /// attaches the event handler.
        /// </summary>
        static System.Reflection.MethodInfo m_cMethod = typeof(XmonDKIMRoutingAgent).GetMethod("SignMessage", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
    }    
}
