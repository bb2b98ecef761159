/*
 * Builds DKIM signing agents and holds the scanner connection they share. The constructor connects
 * to the scanner, loads and refreshes the configuration, and creates the temp folder, logging each
 * failure except the connection result. GetMailScannerAndServices reconnects lazily under a lock
 * when the cached scanner is null. CreateAgent refreshes the configuration before building each
 * agent, and Close clears the cached references.
 */
namespace XmonAgent
{
    public sealed class XmonDKIMRoutingAgentFactory : Microsoft.Exchange.Data.Transport.Routing.RoutingAgentFactory
    {
        public XmonDKIMRoutingAgentFactory()
        {
            string errorString = "";
            // The return value is not checked here. GetMailScannerAndServices tries again whenever
            // the scanner is still null.
            XmonShared.ConnectToMailScanner(ref m_cMailScanner, ref m_cMailScannerServices, ref errorString);

            try
            {
                // If loading throws, m_cConfiguration stays null. CreateAgent then passes null to
                // each new agent.
                m_cConfiguration = new XmonAgentConfiguration();
            }
            catch (System.Exception e)
            {
                m_cConfiguration = null;
                XmonShared.LogError("XmonDkimAgent: Error loading configuration. " + e.ToString());
            }

            if (m_cConfiguration != null)
            {
                try
                {
                    m_cConfiguration.Update();
                }
                catch (System.Exception e)
                {
                    XmonShared.LogError("XmonDkimAgent: Error updating configuration. " + e.ToString());
                }
            }

            try
            {
                // Unlike the connection attempt, a failure to create the temp folder is logged.
                System.IO.DirectoryInfo cDirectory = new System.IO.DirectoryInfo(System.IO.Path.GetTempPath() + "SOLVEREN\\XMON\\");
                XmonShared.EnsureDirectoryExists(cDirectory);
            }
            catch (System.Exception e)
            {
                XmonShared.LogError("XmonDkimAgent: Temp directory error. " + e.ToString());
            }
        }

        public void GetMailScannerAndServices(ref IMailScanner2 cMailScanner, ref IMailScannerServices cMailScannerServices)
        {
            // Serializes the lazy reconnect, so agents calling at the same time do not race on the
            // two cached fields.
            lock (m_cMailScannerSyncObject)
            {
                if (m_cMailScanner == null)
                {
                    string errorString = "";
                    if (!XmonShared.ConnectToMailScanner(ref m_cMailScanner, ref m_cMailScannerServices, ref errorString))
                    {
                        XmonShared.LogError("XmonDkimAgent: Unable to connect to scanner. " + errorString);
                    }
                }

                cMailScanner = m_cMailScanner;
                cMailScannerServices = m_cMailScannerServices;
            }
        }

        public override Microsoft.Exchange.Data.Transport.Routing.RoutingAgent CreateAgent(
            Microsoft.Exchange.Data.Transport.SmtpServer server)
        {
            Microsoft.Exchange.Data.Transport.Routing.RoutingAgent cRet = null;

            try
            {
                if (m_cConfiguration != null)
                {
                    // Refreshes the configuration for each new agent. EnableEventLog is a static
                    // switch, so the latest value applies to all agents.
                    m_cConfiguration.Update();
                    XmonShared.EnableEventLog = m_cConfiguration.LogExceptions;
                }

                // On any exception, the error is logged and null is returned instead of an agent.
                cRet = new XmonDKIMRoutingAgent(this, server, m_cConfiguration);
            }
            catch (System.Exception e)
            {
                XmonShared.LogError("XmonDkimAgent: Creation of transport agent failed." + e.ToString());
            }

            return cRet;
        }
        public override void Close()
        {
            // Clears the cached scanner references. A later call to GetMailScannerAndServices
            // connects again.
            m_cMailScanner = null;
            m_cMailScannerServices = null;
        }

        private XmonAgentConfiguration m_cConfiguration;
        private IMailScanner2 m_cMailScanner;
        private IMailScannerServices m_cMailScannerServices;
        private object m_cMailScannerSyncObject = new object();
    }
}
