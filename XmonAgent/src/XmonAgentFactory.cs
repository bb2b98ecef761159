/*
 * Builds the routing agents that scan submitted messages, and holds the one scanner connection
 * that all of those agents share. The constructor tries to connect to the scanner, loads and
 * refreshes the configuration, and makes sure the temp folder exists. Each of these steps only
 * logs or ignores its failure, so the factory is still built when one of them fails. Agents call
 * GetMailScannerAndServices or GetMailScannerServices for every message. Under a lock, these
 * reconnect when the cached scanner is null. Close clears the cached references, so the next
 * getter call connects again.
 */
namespace XmonAgent
{
    public sealed class XmonAgentFactory : Microsoft.Exchange.Data.Transport.Routing.RoutingAgentFactory
    {
        /// <summary>
        /// A failed connection is only logged, because the getters retry whenever the scanner is
        /// still null. A configuration that fails to load leaves m_cConfiguration null, and every
        /// later use of it checks for that.
        /// </summary>
        public XmonAgentFactory()
        {
            string errorString = "";
            if (!XmonShared.ConnectToMailScanner(ref m_cMailScanner, ref m_cMailScannerServices, ref errorString))
            {
                XmonShared.LogError("XmonAgent: Scanner not found. " + errorString);
            }

            try
            {
                m_cConfiguration = new XmonAgentConfiguration();
            }
            catch (System.Exception e)
            {
                m_cConfiguration = null;
                XmonShared.LogError("XmonAgent: Error loading configuration. " + e.ToString());
            }

            if (m_cConfiguration != null)
            {
                try
                {
                    m_cConfiguration.Update();
                }
                catch (System.Exception e)
                {
                    XmonShared.LogError("XmonAgent: Error updating configuration. " + e.ToString());
                }
            }

            try
            {
                // Builds the temp path with a subfolder. Any exception while creating it is
                // swallowed, so a missing folder shows up only later, when the shared temp stream
                // is created.
                System.IO.DirectoryInfo cDirectory = new System.IO.DirectoryInfo(System.IO.Path.GetTempPath() + "SOLVEREN\\XMON\\");
                XmonShared.EnsureDirectoryExists(cDirectory);
            }
            catch (System.Exception)
            {
            }
        }

        public void GetMailScannerAndServices(ref IMailScanner2 cMailScanner, ref IMailScannerServices cMailScannerServices)
        {
            // The lock serializes the lazy reconnect, so agents asking at the same moment do not
            // each connect and overwrite the shared fields.
            lock (m_cMailScannerSyncObject)
            {
                if (m_cMailScanner == null)
                {
                    string errorString = "";
                    if (!XmonShared.ConnectToMailScanner(ref m_cMailScanner, ref m_cMailScannerServices, ref errorString))
                    {
                        XmonShared.LogError("XmonSmtpAgent: Unable to connect to scanner. " + errorString);
                    }
                }

                cMailScanner = m_cMailScanner;
                cMailScannerServices = m_cMailScannerServices;
            }
        }

        public void GetMailScannerServices(ref IMailScannerServices cMailScannerServices)
        {
            lock (m_cMailScannerSyncObject)
            {
                // Whether to reconnect depends only on the scanner reference. If the scanner is
                // set but the services reference is null, the caller gets null.
                if (m_cMailScanner == null)
                {
                    string errorString = "";
                    if (!XmonShared.ConnectToMailScanner(ref m_cMailScanner, ref m_cMailScannerServices, ref errorString))
                    {
                        XmonShared.LogError("XmonSmtpAgent: Unable to connect to scanner. " + errorString);
                    }
                }

                cMailScannerServices = m_cMailScannerServices;
            }
        }

        public override Microsoft.Exchange.Data.Transport.Routing.RoutingAgent CreateAgent(
            Microsoft.Exchange.Data.Transport.SmtpServer server)
        {
            Microsoft.Exchange.Data.Transport.Routing.RoutingAgent cRet = null;

            try
            {
                // The configuration is refreshed for every new agent. EnableEventLog is a static
                // switch on XmonShared, so setting it here affects logging for all agents.
                if (m_cConfiguration != null)
                {
                    m_cConfiguration.Update();
                    XmonShared.EnableEventLog = m_cConfiguration.LogExceptions;
                }                

                // If the configuration or the agent constructor throws, the exception is logged
                // and null is returned instead of an agent.
                cRet = new XmonRoutingAgent(this, server, m_cConfiguration);
            }
            catch (System.Exception e)
            {
                XmonShared.LogError("XmonAgent: Creation of transport agent failed." + e.ToString());
            }

            return cRet;
        }
        public override void Close()
        {
            // Drops the shared scanner references. A later getter call sees a null scanner and
            // connects again.
            m_cMailScanner = null;
            m_cMailScannerServices = null;
        }

        private readonly XmonAgentConfiguration m_cConfiguration;

        private IMailScanner2 m_cMailScanner;
        private IMailScannerServices m_cMailScannerServices;
        private readonly object m_cMailScannerSyncObject = new object();
    }
}
