/*
 * Registers, removes, enables and queries Exchange transport agents, reads and sets the content
 * filter's quarantine mailbox, and grants an account impersonation, mailbox and throttling rights,
 * all by running Exchange PowerShell cmdlets from managed code. Each public member forwards to a
 * private worker that catches any exception, writes it to the Windows event log with a
 * per-operation message id, and reports the outcome as a bool. Workers get a runspace from
 * InitRunspace (local Exchange snap-in) or InitRunspaceRemote (imported remote session), run one
 * or more pipelines on it, optionally restart the transport service, then close it. The Exchange
 * major version is detected once by the constructor and kept in static state. It then selects the
 * snap-in order, the runspace kind and the cmdlet parameters used later.
 */
namespace XmonRegister
{
    using System;
    using System.Collections.ObjectModel;
    using System.Diagnostics;
    using System.IO;
    using System.Management.Automation;
    using System.Management.Automation.Runspaces;
    using System.Reflection;
    using System.Text;
    using Microsoft.Win32;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Agent names, factory type names and the Exchange version are static fields. Constructing any
    /// instance therefore rewrites them for every instance in the process.
    /// </summary>
    public class XmonAgentRegister : IXmonRegister2, IXmonSettings5
    {
        /// <summary>
        /// These native imports are used only by GetResourceStrings and GetResourceString. They
        /// read string resources from a DLL that is loaded as a data file, so none of its code
        /// runs.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern IntPtr LoadLibraryEx(string lpFileName, IntPtr hFile, uint dwFlags);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool FreeLibrary(IntPtr hModule);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern int LoadString(IntPtr hModule, uint uID, StringBuilder lpBuffer, int nBufferMax);
        
        /// <summary>
        /// Default display name of the main transport agent. The constructor replaces it with a
        /// resource string when one loads and is non-empty. The same name is used to install,
        /// enable, query and uninstall the agent, so it must equal the Identity that
        /// Get-TransportAgent reports.
        /// </summary>
        private static string m_strXmonAgentName = "SOLVEREN Filtering Agent";
        /// <summary>
        /// Name of the second agent, installed only by the two-agent path and removed together with
        /// the main agent. The constructor can also replace it with a resource string.
        /// </summary>
        private static string m_strXmonAVAgentName = "SOLVEREN Filtering AV Agent";
        /// <summary>
        /// DKIM agent name. Unlike the two names above, the constructor never replaces it.
        /// </summary>
        private static string m_strXmonDkimAgentName = "SOLVEREN DKIM Agent";
        /// <summary>
        /// Factory type names passed to Install-TransportAgent. Each must resolve inside the
        /// assembly at the path given to the install methods.
        /// </summary>
        private static string m_strXmonRoutingAgentFactoryName = "XmonAgent.XmonAgentFactory";
        private static string m_strXmonSMTPAgentFactoryName = "XmonAgent.XmonSmtpAgentFactory";
        private static string m_strXmonDkimRoutingAgentFactoryName = "XmonAgent.XmonDKIMRoutingAgentFactory";
        /// <summary>
        /// Detected Exchange major version. The default of 7 stays when neither registry read
        /// succeeds. Being below 14, it selects the Admin snap-in first and the local, pre-14
        /// permission path.
        /// </summary>
        private static uint m_nExchangeMajorVersion = 7;

        /// <summary>
        /// Both keys hold the same value name. The constructor reads the v15 key first and falls
        /// back to the v14 key.
        /// </summary>
        private const string c_strExchange2010RegPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\ExchangeServer\v14\Setup";
        private const string c_strExchange2013RegPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\ExchangeServer\v15\Setup";
        private const string c_strExchangeProductMajorRegKey = "MsiProductMajor";

        /// <summary>
        /// Sets the product names from resources, then detects the Exchange major version. Each
        /// step has its own try, so a failure in one keeps the other's result and the defaults.
        /// </summary>
        public XmonAgentRegister()
        {
            try
            {
                // An empty or null result keeps the default name declared above. A DLL that cannot
                // be loaded yields an empty string here, not an exception.
                string strTmp = GetResourceString(2042);
                if ((strTmp != null) && (strTmp.Length > 0))
                {
                    m_strXmonAgentName = strTmp;
                }
                strTmp = GetResourceString(2048);
                if ((strTmp != null) && (strTmp.Length > 0))
                {
                    m_strXmonAVAgentName = strTmp;
                }
            }
            catch (Exception)
            {
                // string for product name not found, use default                
            }

            try
            {
                // Registry.GetValue returns null when the key itself is absent, and that null
                // drives the fallback to the v14 key. When the key exists but the value does not,
                // the supplied default 0 is returned and stored as the version.
                Object oMsiProductMajor = Registry.GetValue(c_strExchange2013RegPath, c_strExchangeProductMajorRegKey, 0);
                if (oMsiProductMajor != null)
                {
                    // Convert.ToUInt32 throws on a non-numeric or negative value. The catch below
                    // then leaves the version as it was before this assignment.
                    m_nExchangeMajorVersion = Convert.ToUInt32(oMsiProductMajor);
                }
                else
                {
                    oMsiProductMajor = Registry.GetValue(c_strExchange2010RegPath, c_strExchangeProductMajorRegKey, 0);
                    if (oMsiProductMajor != null)
                    {
                        m_nExchangeMajorVersion = Convert.ToUInt32(oMsiProductMajor);
                    }
                }
            }
            catch (Exception)
            {
                // problem with getting Exchange version, use default
            }
        }

        /// <summary>
        /// Loads two resource strings in one DLL load: nEventId gives the message prefix and id
        /// 2100 gives the event log source name. It then writes the prefix followed by strErrorMsg
        /// as an Error entry. Any failure while loading or writing is swallowed, so reporting never
        /// throws out of the callers' catch blocks.
        /// </summary>
        private void ReportEventLogError(uint nEventId, String strErrorMsg)
        {
            try
            {
                string sText;
                string sEventLogName;
                GetResourceStrings(nEventId, out sText, 2100, out sEventLogName);

                EventLog.WriteEntry(sEventLogName, sText + strErrorMsg, EventLogEntryType.Error);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Chooses which agents to install from the two flags. With both set, the main name is
        /// installed with the SMTP factory at nAgentPriority1 and the second name with the routing
        /// factory at nAgentPriority2, in one shared runspace. With only one set, just the main
        /// name is installed with that flag's factory at nAgentPriority1, and nAgentPriority2 is
        /// not used. A priority of -1 or less keeps whatever priority Exchange assigns on install.
        /// </summary>
        private bool _InstallXmonAgent(String strAssemblyPath, bool bSMTPAgent, bool bRoutingAgent, int nAgentPriority1, int nAgentPriority2, bool bRestartService)
        {           
            // With neither flag set, returns false without opening a runspace or writing a log
            // entry.
            if( !bSMTPAgent && !bRoutingAgent )
            {
                return false;
            }

            try
            {
                if ( bSMTPAgent && bRoutingAgent )
                {
                    InstallAgents(m_strXmonAgentName, m_strXmonSMTPAgentFactoryName, m_strXmonAVAgentName, m_strXmonRoutingAgentFactoryName, strAssemblyPath, nAgentPriority1, nAgentPriority2, bRestartService);
                }
                else if ( bRoutingAgent )
                {
                    InstallAgent(m_strXmonAgentName, m_strXmonRoutingAgentFactoryName, strAssemblyPath, nAgentPriority1, bRestartService);
                }
                else
                {
                    InstallAgent(m_strXmonAgentName, m_strXmonSMTPAgentFactoryName, strAssemblyPath, nAgentPriority1, bRestartService);
                }
            }
            catch (System.Exception e)
            {
                // Install failures are logged under the same message id here and in the DKIM
                // install path.
                ReportEventLogError(2105, e.Message);
                return false;
            }

            return true;
        }        

        /// <summary>
        /// Public members in this class only forward to the underscored workers, which own the
        /// error handling and logging.
        /// </summary>
        public bool InstallXmonAgent(string strAssemblyPath, bool bSMTPAgent, bool bRoutingAgent, int nAgentPriority1, int nAgentPriority2, bool bRestartService)
        {
            return _InstallXmonAgent(strAssemblyPath, bSMTPAgent, bRoutingAgent, nAgentPriority1, nAgentPriority2, bRestartService);
        }

        /// <summary>
        /// Removes both the main and the second agent in one runspace. UninstallAgents ignores a
        /// failure on either agent, so this returns false only when opening the runspace,
        /// restarting the service or closing fails.
        /// </summary>
        private bool _UninstallXmonAgent(bool bRestartService)
        {
            try
            {
                UninstallAgents(m_strXmonAgentName, m_strXmonAVAgentName, bRestartService);
            }
            catch (System.Exception e)
            {
                ReportEventLogError(2106, e.Message);
                return false;
            }

            return true;
        }

        public bool UninstallXmonAgent(bool bRestartService)
        {
            return _UninstallXmonAgent(bRestartService);
        }

        /// <summary>
        /// Enables or disables only the main agent. The second agent installed by the two-agent
        /// path keeps its current state.
        /// </summary>
        private bool _EnableXmonAgent(bool bEnable, bool bRestartService)
        {
            try
            {
                EnableAgent(m_strXmonAgentName, bEnable, bRestartService);
            }
            catch (System.Exception e)
            {
                ReportEventLogError(2107, e.Message);
                return false;
            }

            return true;
        }

        public bool EnableXmonAgent(bool bEnable, bool bRestartService)
        {
            return _EnableXmonAgent(bEnable, bRestartService);
        }

        /// <summary>
        /// IsAgentInstalled writes bIsInstalled only after its runspace opens. If setup throws, the
        /// flag keeps the caller's value and this returns false.
        /// </summary>
        private bool _IsXmonAgentInstalled(ref bool bIsInstalled)
        {
            try
            {
                IsAgentInstalled(m_strXmonAgentName, ref bIsInstalled);
            }
            catch (System.Exception e)
            {
                ReportEventLogError(2108, e.Message);
                return false;
            }

            return true;
        }

        public bool IsXmonAgentInstalled(ref bool bIsInstalled)
        {
            return _IsXmonAgentInstalled(ref bIsInstalled);
        }

        /// <summary>
        /// Returns true even when the agent query yields no object. In that case bIsEnabled keeps
        /// whatever the caller passed in, so the caller's preset value is what comes back.
        /// </summary>
        private bool _IsXmonAgentEnabled(ref bool bIsEnabled)
        {
            try
            {
                IsAgentEnabled(m_strXmonAgentName, ref bIsEnabled);
            }
            catch (System.Exception e)
            {
                ReportEventLogError(2109, e.Message);
                return false;
            }

            return true;
        }

        public bool IsXmonAgentEnabled(ref bool bIsEnabled)
        {
            return _IsXmonAgentEnabled(ref bIsEnabled);
        }

        /// <summary>
        /// Opens a local Exchange runspace only to run the service restart, and closes it after the
        /// restart returns.
        /// </summary>
        private bool _RestartExchangeTransportService()
        {
            try
            {
                Runspace shellRunspace = null;
                InitRunspace(ref shellRunspace);

                DoRestartExchangeTransportService(shellRunspace);

                shellRunspace.Close();            
            }
            catch (System.Exception e)
            {
                ReportEventLogError(2115, e.Message);
                return false;
            }

            return true;
        }

        public bool RestartExchangeTransportService()
        {
            return _RestartExchangeTransportService();
        }

        public bool InstallDkimAgent(String strAssemblyPath, int nAgentPriority, bool bRestartService)
        {
            return _InstallDkimAgent(strAssemblyPath, nAgentPriority, bRestartService);
        }

        /// <summary>
        /// Installs the DKIM agent with the DKIM routing factory in its own runspace. A priority of
        /// -1 or less keeps the priority Exchange assigns on install.
        /// </summary>
        private bool _InstallDkimAgent(String strAssemblyPath, int nAgentPriority, bool bRestartService)
        {
            try
            {
                InstallAgent(m_strXmonDkimAgentName, m_strXmonDkimRoutingAgentFactoryName, strAssemblyPath, nAgentPriority, bRestartService);                
            }
            catch (System.Exception e)
            {
                ReportEventLogError(2105, e.Message);
                return false;
            }

            return true;
        }

        public bool UninstallDkimAgent(bool bRestartService)
        {
            return _UninstallDkimAgent(bRestartService);
        }

        /// <summary>
        /// Uses the single-agent uninstall, which does not catch errors. Unlike the main pair,
        /// removing a DKIM agent that is already gone makes this log and return false.
        /// </summary>
        private bool _UninstallDkimAgent(bool bRestartService)
        {
            try
            {
                UninstallAgent(m_strXmonDkimAgentName, bRestartService);
            }
            catch (System.Exception e)
            {
                ReportEventLogError(2106, e.Message);
                return false;
            }

            return true;
        }

        public bool EnableDkimAgent(bool bEnable, bool bRestartService)
        {
            return _EnableDkimAgent(bEnable, bRestartService);
        }

        /// <summary>
        /// Same flow as the main agent's enable path, but for the DKIM name. Failures share the
        /// main path's message id.
        /// </summary>
        private bool _EnableDkimAgent(bool bEnable, bool bRestartService)
        {
            try
            {
                EnableAgent(m_strXmonDkimAgentName, bEnable, bRestartService);
            }
            catch (System.Exception e)
            {
                ReportEventLogError(2107, e.Message);
                return false;
            }

            return true;
        }

        public bool IsDkimAgentInstalled(ref bool bIsInstalled)
        {
            return _IsDkimAgentInstalled(ref bIsInstalled);
        }

        /// <summary>
        /// Same membership scan as the main agent's check. It matches the DKIM name against every
        /// listed Identity.
        /// </summary>
        private bool _IsDkimAgentInstalled(ref bool bIsInstalled)
        {
            try
            {
                IsAgentInstalled(m_strXmonDkimAgentName, ref bIsInstalled);
            }
            catch (System.Exception e)
            {
                ReportEventLogError(2108, e.Message);
                return false;
            }

            return true;
        }

        public bool IsDkimAgentEnabled([MarshalAs(UnmanagedType.Bool)] ref bool bIsEnabled)
        {
            return _IsDkimAgentEnabled(ref bIsEnabled);
        }

        private bool _IsDkimAgentEnabled(ref bool bIsEnabled)
        {
            try
            {
                IsAgentEnabled(m_strXmonDkimAgentName, ref bIsEnabled);
            }
            catch (System.Exception e)
            {
                ReportEventLogError(2109, e.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs Get-ContentFilterConfig and returns the QuarantineMailbox property of the first
        /// object it yields. An empty string comes back both when no object is returned and when
        /// anything throws, including a null property value, and the throwing case also writes a
        /// log entry.
        /// </summary>
        private string _GetQuarantineMailbox()
        {
            try
            {
                Runspace shellRunspace = null;
                InitRunspace(ref shellRunspace);

                using (RunspaceInvoke invoker = new RunspaceInvoke(shellRunspace))
                {
                    foreach (PSObject pso in invoker.Invoke("Get-ContentFilterConfig"))
                    {
                        // Returning inside the loop ends the method with the first result; any
                        // later objects are never read.
                        return pso.Members["QuarantineMailbox"].Value.ToString();
                    }
                }

                shellRunspace.Close();
            }
            catch (System.Exception e)
            {
                ReportEventLogError(2110, e.Message);
            }

            return "";
        }

        public string GetQuarantineMailbox()
        {
            return _GetQuarantineMailbox();
        }        

        /// <summary>
        /// Passes the string unchanged to Set-ContentFilterConfig. Any validation of the mailbox is
        /// left to the cmdlet, and its terminating errors land in the catch below.
        /// </summary>
        private bool _SetQuarantineMailbox(String strQuarantineMailbox)
        {
            try
            {
                Runspace shellRunspace = null;
                InitRunspace(ref shellRunspace);

                Command command = new Command("Set-ContentFilterConfig");
                command.Parameters.Add(new CommandParameter("QuarantineMailbox", strQuarantineMailbox));

                Pipeline pipeline = shellRunspace.CreatePipeline();
                pipeline.Commands.Add(command);

                pipeline.Invoke();

                shellRunspace.Close();                
            }
            catch (System.Exception e)
            {
                ReportEventLogError(2111, e.Message);
                return false;
            }

            return true;
        }

        public bool SetQuarantineMailbox(string strQuarantineMailbox)
        {
            return _SetQuarantineMailbox(strQuarantineMailbox);
        }

        /// <summary>
        /// Reads three priorities over one runspace: the main agent into nPriority1, the second
        /// agent into nPriority2 and the DKIM agent into nPriority3. An agent whose read fails
        /// keeps the caller's value, so a preset value shows which priorities were not read.
        /// </summary>
        private bool _GetXmonAgentPriority(ref uint nPriority1, ref uint nPriority2, ref uint nPriority3)
        {
            try
            {
                GetAgentPriorities(m_strXmonAgentName, ref nPriority1, m_strXmonAVAgentName, ref nPriority2, m_strXmonDkimAgentName, ref nPriority3);
            }
            catch (System.Exception e)
            {
                ReportEventLogError(2112, e.Message);
                return false;
            }

            return true;
        }

        public bool GetXmonAgentPriority(ref uint nPriority1, ref uint nPriority2, ref uint nPriority3)
        {
            return _GetXmonAgentPriority(ref nPriority1, ref nPriority2, ref nPriority3);
        }

        /// <summary>
        /// Sets only the main and second agent priorities. A value outside 1 to 65534 is skipped by
        /// SetAgentPriorities rather than rejected, and the call still returns true.
        /// </summary>
        private bool _SetXmonAgentPriority(uint nPriority1, uint nPriority2, bool bRestartService)
        {
            try
            {
                SetAgentPriorities(m_strXmonAgentName, nPriority1, m_strXmonAVAgentName, nPriority2, bRestartService);
            }
            catch (System.Exception e)
            {
                ReportEventLogError(2113, e.Message);
                return false;
            }

            return true;
        }

        public bool SetXmonAgentPriority(uint nPriority1, uint nPriority2, bool bRestartService)
        {
            return _SetXmonAgentPriority(nPriority1, nPriority2, bRestartService);
        }

        /// <summary>
        /// No range check happens on this path; the value goes to Set-TransportAgent as given.
        /// </summary>
        private bool _SetDkimAgentPriority(uint nPriority1, bool bRestartService)
        {
            try
            {
                SetAgentPriority(m_strXmonDkimAgentName, nPriority1, bRestartService);
            }
            catch (System.Exception e)
            {
                ReportEventLogError(2113, e.Message);
                return false;
            }

            return true;
        }

        public bool SetDkimAgentPriority(uint nPriority, bool bRestartService)
        {
            return _SetDkimAgentPriority(nPriority, bRestartService);
        }

        /// <summary>
        /// Builds a delimited list of every transport agent's Identity from Get-TransportAgent and
        /// counts the entries added. A delimiter of two or more characters splits into two roles:
        /// the first separates a name from its priority and the second separates agents. A
        /// one-character delimiter only separates names, and no priority is added. Example: agents
        /// A (priority 3) and B (priority 5) with ":;" give "A:3;B:5" and nCount 2, while ";" gives
        /// "A;B".
        /// </summary>
        private String _GetInstalledAgentNames(String strDelimiter, out uint nCount)
        {
            nCount = 0;
            String strNames = "";
            try
            {
                Runspace shellRunspace = null;
                InitRunspace(ref shellRunspace);

                String strFirstDelim = "";

                // Only the first two characters are used; any further ones are ignored. An empty
                // delimiter joins the names with nothing between them.
                if (strDelimiter.Length >= 2)
                {
                    strFirstDelim = strDelimiter.Substring(0, 1);
                    strDelimiter = strDelimiter.Substring(1, 1);
                }

                using (RunspaceInvoke invoker = new RunspaceInvoke(shellRunspace))
                {
                    foreach (PSObject pso in invoker.Invoke("Get-TransportAgent"))
                    {
                        String strTmp = pso.Members["Identity"].Value.ToString();
                        // An agent whose Identity text is empty is skipped and not counted.
                        if (strTmp.Length > 0)
                        {
                            if (strNames.Length > 0)
                            {
                                strNames += strDelimiter;
                            }
                            strNames += strTmp;
                            if (strFirstDelim.Length > 0)
                            {
                                // The priority is unboxed as int before the conversion, so the
                                // property must hold a boxed int; any other type throws into the
                                // catch.
                                uint nPriority = (uint)(int)pso.Members["Priority"].Value;
                                strNames += strFirstDelim;
                                strNames += nPriority.ToString();
                            }
                            nCount++;
                        }
                    }
                }                
            }
            catch (System.Exception e)
            {
                // On a failure partway through, the names appended so far and their count are
                // still returned, because strNames and nCount are not reset.
                ReportEventLogError(2114, e.Message);
            }

            return strNames;
        }

        public string GetInstalledAgentNames(String strDelimiter, out uint nCount)
        {
            return _GetInstalledAgentNames(strDelimiter, out nCount);
        }

        /// <summary>
        /// Creates a throttling policy named from a fixed prefix plus strUserName and associates it
        /// with that account. The caller must supply a runspace that is already open with Exchange
        /// cmdlets available; this method neither opens nor closes it. Non-terminating cmdlet
        /// errors are appended to strError one per line and still give true. A thrown exception
        /// appends its full text and gives false.
        /// </summary>
        public bool CreateThrottlingPolicy(Runspace shellRunspace, String strUserName, ref String strError)
        {
            try
            {
                // create throttling policy
                String strPolicyName = "SOLVEREN-ThrottlingPolicy-" + strUserName;

                using (Pipeline pipeline = shellRunspace.CreatePipeline())
                {
                    Command commandNewPolicy;

                    commandNewPolicy = new Command("New-ThrottlingPolicy");
                    commandNewPolicy.Parameters.Add(new CommandParameter("Name", strPolicyName));

                    // Version 15 and later pass an explicit Unlimited value for four EWS limits.
                    // Earlier versions pass null for a different set of EWS parameters.
                    if (m_nExchangeMajorVersion >= 15)
                    {
                        commandNewPolicy.Parameters.Add(new CommandParameter("EWSMaxConcurrency", "Unlimited"));
                        commandNewPolicy.Parameters.Add(new CommandParameter("EwsCutoffBalance", "Unlimited"));
                        commandNewPolicy.Parameters.Add(new CommandParameter("EwsMaxBurst", "Unlimited"));
                        commandNewPolicy.Parameters.Add(new CommandParameter("EwsRechargeRate", "Unlimited"));
                    }
                    else
                    {
                        commandNewPolicy.Parameters.Add(new CommandParameter("EWSMaxConcurrency", null));
                        commandNewPolicy.Parameters.Add(new CommandParameter("EWSPercentTimeInAD", null));
                        commandNewPolicy.Parameters.Add(new CommandParameter("EWSPercentTimeInCAS", null));
                        commandNewPolicy.Parameters.Add(new CommandParameter("EWSPercentTimeInMailboxRPC", null));
                        commandNewPolicy.Parameters.Add(new CommandParameter("EWSFastSearchTimeoutInSeconds", null));
                        commandNewPolicy.Parameters.Add(new CommandParameter("EWSFindCountLimit", null));
                    }

                    pipeline.Commands.Add(commandNewPolicy);
                    pipeline.Invoke();

                    // Check for errors in the pipeline.
                    Collection<object> errors = pipeline.Error.ReadToEnd();
                    // These errors come from New-ThrottlingPolicy alone. The association step
                    // below runs whether or not any were reported.
                    foreach (object error in errors)
                    {
                        strError = strError + error.ToString() + "\r\n";
                    }
                }

                // associate throttling policy with app impersonation account
                using (Pipeline pipeline = shellRunspace.CreatePipeline())
                {
                    Command cmdPolicyAssociation;

                    cmdPolicyAssociation = new Command("Set-ThrottlingPolicyAssociation");
                    // The association uses the same strPolicyName as the policy created above, so
                    // the two steps must build the name identically.
                    cmdPolicyAssociation.Parameters.Add(new CommandParameter("Identity", strUserName));
                    cmdPolicyAssociation.Parameters.Add(new CommandParameter("ThrottlingPolicy", strPolicyName));

                    pipeline.Commands.Add(cmdPolicyAssociation);
                    pipeline.Invoke();

                    // Check for errors in the pipeline.
                    Collection<object> errors = pipeline.Error.ReadToEnd();
                    foreach (object error in errors)
                    {
                        strError = strError + error.ToString() + "\r\n";
                    }
                }

                return true;
            }
            catch (System.Exception e)
            {
                strError = strError + e.ToString();
            }
            
            return false;
        }

        /// <summary>
        /// Grants impersonation rights to strUserName. From major version 14 it opens a remote
        /// Exchange session and creates one management role assignment. Below 14 it uses a local
        /// snap-in runspace and grants rights on each Client Access server and each mailbox
        /// database. Version 14 and up then also creates and assigns the throttling policy.
        /// Non-terminating errors build up in strError while the method still returns true; only a
        /// thrown exception returns false.
        /// </summary>
        public bool _SetImpersonationRights(String strUserName, ref String strError)
        {
            try
            {
                Runspace shellRunspace = null;

                if (m_nExchangeMajorVersion >= 14)
                {
                    InitRunspaceRemote(ref shellRunspace);
                }
                else
                {
                    InitRunspace(ref shellRunspace);
                }
                        
                using (Pipeline pipeline = shellRunspace.CreatePipeline())
                {
                    if (m_nExchangeMajorVersion >= 14)
                    {
                        Command cmdApplicationImpersonation = new Command("New-ManagementRoleAssignment");

                        String strName = "SOLVEREN-AppImpersonation-" + strUserName;
                        // The role assignment name is capped at 64 characters. The fixed prefix is
                        // 26 characters long, so user names of up to 38 characters stay whole. A
                        // 50-character name gives 76 characters, which are cut to the prefix plus
                        // the name's first 38.
                        strName = strName.Substring(0, Math.Min(strName.Length, 64));

                        cmdApplicationImpersonation.Parameters.Add(new CommandParameter("Name", strName));
                        cmdApplicationImpersonation.Parameters.Add(new CommandParameter("Role", "ApplicationImpersonation"));
                        cmdApplicationImpersonation.Parameters.Add(new CommandParameter("User", strUserName));

                        pipeline.Commands.Add(cmdApplicationImpersonation);
                    }
                    else
                    {
                        Command cmdSelectDN = new Command("Select-Object");
                        // Only the distinguished name and the Client Access flag are read from
                        // each server object.
                        cmdSelectDN.Parameters.Add("Property", new String[] { "DistinguishedName", "IsClientAccessServer" });

                        Pipeline pipeline1 = shellRunspace.CreatePipeline();
                        pipeline1.Commands.Add(new Command("Get-ExchangeServer"));
                        pipeline1.Commands.Add(cmdSelectDN);
                        foreach (PSObject psObject in pipeline1.Invoke())
                        {
                            String strDN = psObject.Properties["DistinguishedName"].Value.ToString();
                            // The flag is compared through its text form, so a server is selected
                            // only when that text is exactly True.
                            if (psObject.Properties["IsClientAccessServer"].Value.ToString() == "True")
                            {
                                Command cmdAdd = new Command("Add-ADPermission");
                                cmdAdd.Parameters.Add(new CommandParameter("Identity", strDN));
                                cmdAdd.Parameters.Add(new CommandParameter("User", strUserName));
                                // add for Exchange 2007 and 2010
                                cmdAdd.Parameters.Add(new CommandParameter("ExtendedRights", "ms-Exch-EPI-Impersonation"));

                                // Grants are added to the outer pipeline and run by its single
                                // Invoke further down, after the lookup pipelines here have
                                // finished.
                                pipeline.Commands.Add(cmdAdd);
                            }
                        }

                        Command cmdSelectDN1 = new Command("Select-Object");
                        cmdSelectDN1.Parameters.Add("Property", "DistinguishedName");

                        Pipeline pipeline2 = shellRunspace.CreatePipeline();
                        // Each mailbox database gets the May-Impersonate right for the account,
                        // regardless of which servers matched above.
                        pipeline2.Commands.Add(new Command("Get-MailboxDatabase"));
                        pipeline2.Commands.Add(cmdSelectDN1);
                        foreach (PSObject psObject in pipeline2.Invoke())
                        {
                            String strDN = psObject.Properties["DistinguishedName"].Value.ToString();
                            Command cmdAdd = new Command("Add-ADPermission");
                            cmdAdd.Parameters.Add(new CommandParameter("Identity", strDN));
                            cmdAdd.Parameters.Add(new CommandParameter("User", strUserName)); 
                            cmdAdd.Parameters.Add(new CommandParameter("ExtendedRights", "ms-Exch-EPI-May-Impersonate"));

                            pipeline.Commands.Add(cmdAdd);
                        }
                    }

                    // Runs whichever command set was built for the detected version.
                    pipeline.Invoke();

                    // Check for errors in the pipeline.
                    Collection<object> errors = pipeline.Error.ReadToEnd();
                    foreach (object error in errors)
                    {
                        strError = strError + error.ToString() + "\r\n";
                    }
                }

                // has to be done on E15+ because application impersonation rights for standard users are too permissive there
                // in case of E14 SP1 we take login credentials from settings and impersonate as user using System.Net.NetworkCredential object
                // credential object cannot carry adminname\adminpassword but username and password only
                // in all other E14 versions Throttling policy is created only to be compatible with E15+ version without WebServiceImpersonationStatus.CreateThrottlingPolicyStatus
                if (m_nExchangeMajorVersion >= 14)
                {
                    // Any failure in the policy step reaches the caller only as text in strError;
                    // this method still returns true.
                    CreateThrottlingPolicy(shellRunspace, strUserName, ref strError);
                }
                
                shellRunspace.Close();
                return true;
            }
            catch (System.Exception e)
            {
                strError = strError + e.ToString();
            }

            return false;
        }

        public bool SetImpersonationRights(String strUserName, ref String strError)
        {
            return _SetImpersonationRights(strUserName, ref strError);
        }

        /// <summary>
        /// Gives strUserName FullAccess on every user and shared mailbox. The mailbox list is
        /// fetched first with no size limit, then each mailbox gets its own Add-MailboxPermission
        /// pipeline. A non-terminating error on one mailbox is recorded and the loop moves on. A
        /// thrown exception stops the loop, leaves the later mailboxes unchanged and returns false.
        /// Version 14 and up uses the remote session and also sets the throttling policy.
        /// </summary>
        public bool _SetDelegationRights(String strUserName, ref String strError)
        {
            try
            {
                Runspace shellRunspace = null;
                if ( m_nExchangeMajorVersion >= 14 )
                {
                    InitRunspaceRemote(ref shellRunspace);
                }
                else
                {
                    InitRunspace(ref shellRunspace);
                }

                Command getMailboxCommand = new Command("Select-Object");
                getMailboxCommand.Parameters.Add("Property", "DistinguishedName");

                Pipeline pipeline1 = shellRunspace.CreatePipeline();

                Command getMailboxes = new Command("Get-Mailbox");
                getMailboxes.Parameters.Add(new CommandParameter("ResultSize", "unlimited"));                
                // The filter keeps only user and shared mailboxes; every other recipient type is
                // left out.
                getMailboxes.Parameters.Add(new CommandParameter("Filter", "(RecipientTypeDetails -eq \"UserMailbox\") -or (RecipientTypeDetails -eq \"SharedMailbox\")"));
                pipeline1.Commands.Add(getMailboxes);

                pipeline1.Commands.Add(getMailboxCommand);

                // Invoke returns the whole result collection before the loop starts. The
                // per-mailbox pipelines below therefore never run while pipeline1 is still
                // executing on the same runspace.
                foreach (PSObject psObject in pipeline1.Invoke())
                {
                    String strDN = psObject.Properties["DistinguishedName"].Value.ToString();

                    using (Pipeline pipeline = shellRunspace.CreatePipeline())
                    {
                        Command addPermissionsCommand = new Command("Add-MailboxPermission");
                        addPermissionsCommand.Parameters.Add(new CommandParameter("Identity", strDN));
                        addPermissionsCommand.Parameters.Add(new CommandParameter("User", strUserName));
                        addPermissionsCommand.Parameters.Add(new CommandParameter("AccessRights", "fullaccess"));

                        pipeline.Commands.Add(addPermissionsCommand);
                        pipeline.Invoke();

                        // Check for errors in the pipeline.
                        Collection<object> errors = pipeline.Error.ReadToEnd();
                        foreach (object error in errors)
                        {
                            strError = strError + error.ToString() + "\r\n";
                        }
                    }
                }

                // has to be done on E15+ because application impersonation rights for standard users are too permissive there
                // in case of E14 SP1 we take login credentials from settings and impersonate as user using System.Net.NetworkCredential object
                // credential object cannot carry adminname\adminpassword but username and password only
                // in all other E14 versions Throttling policy is created only to be compatible with E15+ version without WebServiceImpersonationStatus.CreateThrottlingPolicyStatus
                if (m_nExchangeMajorVersion >= 14)
                {
                    CreateThrottlingPolicy(shellRunspace, strUserName, ref strError);
                }

                shellRunspace.Close();
                return true;
            }
            catch (System.Exception e)
            {
                strError = strError + e.ToString();
            }

            return false;
        }

        public bool SetDelegationRights(String strUserName, ref String strError)
        {
            return _SetDelegationRights(strUserName, ref strError);
        }

        /// <summary>
        /// Builds and opens a local runspace with an Exchange management snap-in. Below version 14
        /// the Admin snap-in is tried first, otherwise the E2010 snap-in is. If the first attempt
        /// returns null or throws, the other snap-in is tried. A failure on that second attempt is
        /// ignored and the runspace opens anyway, so a snap-in that did not load shows up only when
        /// a later Exchange cmdlet is invoked.
        /// </summary>
        private static void InitRunspace(ref Runspace shellRunspace) {
            // Create a Runspace configuration
            var configurationRunspace = RunspaceConfiguration.Create();
            // Exchange 2007
            // Exchange 2010 install Microsoft.Exchange.Management.PowerShell.E2010 snapin

            PSSnapInException warning;

            // Index 0 holds the preferred snap-in and index 1 the fallback.
            string[] strnames = { "", "" };
            if ( m_nExchangeMajorVersion < 14 )
            {
                strnames[0] = "Microsoft.Exchange.Management.PowerShell.Admin";
                strnames[1] = "Microsoft.Exchange.Management.PowerShell.E2010";
            }
            else
            {
                strnames[0] = "Microsoft.Exchange.Management.PowerShell.E2010";
                strnames[1] = "Microsoft.Exchange.Management.PowerShell.Admin";
            }
            
            bool bReg = true;
            try 
            {
                var pssnapInInfo = configurationRunspace.AddPSSnapIn(strnames[0], out warning);
                
                if(pssnapInInfo != null)
                {
                    // Turns off pipeline execution logging for commands from the loaded snap-in.
                    pssnapInInfo.LogPipelineExecutionDetails = false;
                }
                else
                {
                    bReg = false;
                }
            }
            catch (System.Exception ) {
                bReg = false;
            }
            if(!bReg)
            {
                try
                {
                    var pssnapInInfo = configurationRunspace.AddPSSnapIn(strnames[1], out warning);
                       
                    if (pssnapInInfo != null)
                    {
                        pssnapInInfo.LogPipelineExecutionDetails = false;
                    }                    
                }
                catch (System.Exception )
                {
                    
                }
            }

            // Create a Runspace
            shellRunspace = RunspaceFactory.CreateRunspace(configurationRunspace);
            // The runspace goes back through the ref parameter already open, and the caller is
            // responsible for closing it.
            shellRunspace.Open();
        }

        /// <summary>
        /// Opens a plain runspace, then creates a PowerShell session to the Exchange endpoint on
        /// this machine and imports it. Later pipelines on the same runspace can then call the
        /// Exchange cmdlets as local commands. Only the rights methods use this, and only from
        /// version 14.
        /// </summary>
        private static void InitRunspaceRemote(ref Runspace shellRunspace) {
            // Create a Runspace
            shellRunspace = RunspaceFactory.CreateRunspace();
            shellRunspace.Open();

            using (var pipeline = shellRunspace.CreatePipeline()) {
                // The endpoint host is the local host name joined by a dot to the machine's DNS
                // domain name. For example, host mx1 in domain corp.local gives mx1.corp.local.
                string strLocalHost = Dns.GetHostName() + "." + IPGlobalProperties.GetIPGlobalProperties().DomainName;
                // Both scripts run in this runspace's scope, so the $Session set by the first is
                // visible to Import-PSSession in the second.
                pipeline.Commands.AddScript(String.Format("$Session = New-PSSession -ConfigurationName Microsoft.Exchange -ConnectionUri http://{0}/PowerShell/", strLocalHost));
                pipeline.Commands.AddScript("Import-PSSession $Session");
                pipeline.Invoke();
            }
        }

        /// <summary>
        /// Restarts the MSExchangeTransport service. Force lets the restart go ahead even when
        /// other services depend on it. Install, uninstall, enable and priority paths call this
        /// when bRestartService is set.
        /// </summary>
        private static void DoRestartExchangeTransportService(Runspace shellRunspace)
        {
            Command command = new Command("Restart-Service");
            command.Parameters.Add(new CommandParameter("Name", "MSExchangeTransport"));
            command.Parameters.Add(new CommandParameter("Force"));

            Pipeline pipeline = shellRunspace.CreatePipeline();
            pipeline.Commands.Add(command);

            pipeline.Invoke();
        }

        /// <summary>
        /// Runs three separate pipelines in a fixed order: Install-TransportAgent, then
        /// Enable-TransportAgent, then Set-TransportAgent for the priority. The agent must exist
        /// before it can be enabled or given a priority. A priority of -1 or less skips the last
        /// step and keeps the priority Exchange assigned on install; for example, 5 runs
        /// Set-TransportAgent with Priority 5.
        /// </summary>
        private static void DoInstallAgent(Runspace shellRunspace, String strAgentName, String strFactoryName, String strAssemblyPath, int nAgentPriority)
        {
            Command command = new Command("Install-TransportAgent");
            command.Parameters.Add(new CommandParameter("Name", strAgentName));
            command.Parameters.Add(new CommandParameter("TransportAgentFactory", strFactoryName));
            command.Parameters.Add(new CommandParameter("AssemblyPath", strAssemblyPath));

            Command setcommand = new Command("Set-TransportAgent");
            if( nAgentPriority > -1 )
            {
                setcommand.Parameters.Add(new CommandParameter("Identity", strAgentName));
                setcommand.Parameters.Add(new CommandParameter("Priority", nAgentPriority.ToString()));                
            }

            Command enablecommand = new Command("Enable-TransportAgent");
            enablecommand.Parameters.Add(new CommandParameter("Identity", strAgentName));            

            Pipeline pipeline = shellRunspace.CreatePipeline();
            pipeline.Commands.Add(command);

            pipeline.Invoke();

            Pipeline setenablepipeline = shellRunspace.CreatePipeline();
            setenablepipeline.Commands.Add(enablecommand);
            setenablepipeline.Invoke();

            if( nAgentPriority > -1 )
            {
                Pipeline setpipeline = shellRunspace.CreatePipeline();
                setpipeline.Commands.Add(setcommand);
                setpipeline.Invoke();
            }
        }

        /// <summary>
        /// Installs one agent in its own runspace. An exception from any cmdlet propagates to the
        /// caller's catch and skips the restart.
        /// </summary>
        private static void InstallAgent(String strAgentName, String strFactoryName, String strAssemblyPath, int nAgentPriority, bool bRestartService)
        {
            Runspace shellRunspace = null;
            InitRunspace(ref shellRunspace);

            DoInstallAgent(shellRunspace, strAgentName, strFactoryName, strAssemblyPath, nAgentPriority);

            if (bRestartService)
            {
                DoRestartExchangeTransportService(shellRunspace);
            }

            shellRunspace.Close();
        }

        /// <summary>
        /// Installs two agents from the same assembly in one runspace. If the first install throws,
        /// the second is not attempted and no restart happens.
        /// </summary>
        private static void InstallAgents(String strAgentName1, String strFactoryName1, String strAgentName2, String strFactoryName2, String strAssemblyPath, int nAgentPriority1, int nAgentPriority2, bool bRestartService)
        {
            Runspace shellRunspace = null;
            InitRunspace(ref shellRunspace);

            DoInstallAgent(shellRunspace, strAgentName1, strFactoryName1, strAssemblyPath, nAgentPriority1);
            DoInstallAgent(shellRunspace, strAgentName2, strFactoryName2, strAssemblyPath, nAgentPriority2);

            if (bRestartService)
            {
                DoRestartExchangeTransportService(shellRunspace);
            }

            shellRunspace.Close();
        }

        /// <summary>
        /// Confirm is passed as false so the cmdlet does not stop to ask for confirmation.
        /// </summary>
        private static void DoUninstallAgent(Runspace shellRunspace, String strAgentName)
        {
            Command command = new Command("Uninstall-TransportAgent");
            command.Parameters.Add(new CommandParameter("Identity", strAgentName));
            command.Parameters.Add(new CommandParameter("Confirm", false));

            Pipeline pipeline = shellRunspace.CreatePipeline();
            pipeline.Commands.Add(command);

            pipeline.Invoke();
        }

        /// <summary>
        /// Unlike UninstallAgents, nothing is caught here, so removing an agent that is already
        /// gone fails the whole call.
        /// </summary>
        private static void UninstallAgent(String strAgentName, bool bRestartService)
        {
            Runspace shellRunspace = null;
            InitRunspace(ref shellRunspace);

            DoUninstallAgent(shellRunspace, strAgentName);

            if (bRestartService)
            {
                DoRestartExchangeTransportService(shellRunspace);
            }

            shellRunspace.Close();            
        }

        private static void UninstallAgents(String strAgentName1, String strAgentName2, bool bRestartService)
        {
            Runspace shellRunspace = null;
            InitRunspace(ref shellRunspace);

            // Each agent that is already uninstalled is skipped; the restart below still runs.
            try
            {
                DoUninstallAgent(shellRunspace, strAgentName1);
            }
            catch (System.Exception)
            {
                //already uninstalled
            }
            try
            {
                DoUninstallAgent(shellRunspace, strAgentName2);
            }
            catch (System.Exception)
            {
                //already uninstalled
            }
            
            if (bRestartService)
            {
                DoRestartExchangeTransportService(shellRunspace);
            }

            shellRunspace.Close();
        }

        /// <summary>
        /// Picks Enable-TransportAgent or Disable-TransportAgent from bEnable and runs it without a
        /// confirmation prompt. The service is restarted afterwards when bRestartService is set.
        /// </summary>
        private static void EnableAgent(String strAgentName, bool bEnable, bool bRestartService)
        {
            Runspace shellRunspace = null;
            InitRunspace(ref shellRunspace);

            Command command = new Command( bEnable ? "Enable-TransportAgent" : "Disable-TransportAgent" );
            command.Parameters.Add(new CommandParameter("Identity", strAgentName));
            command.Parameters.Add(new CommandParameter("Confirm", false));

            Pipeline pipeline = shellRunspace.CreatePipeline();
            pipeline.Commands.Add(command);

            pipeline.Invoke();

            if (bRestartService)
            {
                DoRestartExchangeTransportService(shellRunspace);
            }

            shellRunspace.Close();            
        }


        /// <summary>
        /// Scans every agent from Get-TransportAgent and stops at the first whose Identity equals
        /// strAgentName exactly, case included. The flag is cleared before the scan, so no match
        /// yields false.
        /// </summary>
        private static void IsAgentInstalled(String strAgentName, ref bool bIsInstalled)
        {
            Runspace shellRunspace = null;
            InitRunspace(ref shellRunspace);            
            
            using (RunspaceInvoke invoker = new RunspaceInvoke(shellRunspace))
            {
                bIsInstalled = false;
                foreach (PSObject pso in invoker.Invoke("Get-TransportAgent"))
                {
                    String strTmp = pso.Members["Identity"].Value.ToString();
                    if (strAgentName == strTmp)
                    {
                        bIsInstalled = true;
                        break;
                    }
                }
            }            

            shellRunspace.Close();
        }

        /// <summary>
        /// Queries the single named agent and copies the Enabled property of the first object
        /// returned. When no object comes back, bIsEnabled is not written.
        /// </summary>
        private static void IsAgentEnabled(String strAgentName, ref bool bIsEnabled)
        {
            Runspace shellRunspace = null;
            InitRunspace(ref shellRunspace);
            
            using (Pipeline pipeline = shellRunspace.CreatePipeline())
            {
                Command command = new Command("Get-TransportAgent");
                command.Parameters.Add(new CommandParameter("Identity", strAgentName));
                pipeline.Commands.Add(command);

                foreach (PSObject pso in pipeline.Invoke())
                {                    
                    // The Enabled property must hold a boxed bool for this cast to succeed.
                    bIsEnabled = (bool)pso.Members["Enabled"].Value;
                    break;
                }
            }            

            shellRunspace.Close();
        }

        /// <summary>
        /// Writes the priority of the first returned object into nPriority. With no object, the
        /// value is left as passed. The property is unboxed as int, then converted to uint.
        /// </summary>
        private static void DoGetAgentPriority(Runspace shellRunspace, String strAgentName, ref uint nPriority)
        {
            Command command = new Command("Get-TransportAgent");
            command.Parameters.Add(new CommandParameter("Identity", strAgentName));

            Pipeline pipeline = shellRunspace.CreatePipeline();
            pipeline.Commands.Add(command);

            foreach (PSObject pso in pipeline.Invoke())
            {
                nPriority = (uint)(int)pso.Members["Priority"].Value;
                break;
            }
        }

        /// <summary>
        /// One-agent form of the priority read, in its own runspace.
        /// </summary>
        private static void GetAgentPriority(String strAgentName, ref uint nPriority)
        {
            Runspace shellRunspace = null;
            InitRunspace(ref shellRunspace);

            DoGetAgentPriority(shellRunspace, strAgentName, ref nPriority);

            shellRunspace.Close();
        }

        /// <summary>
        /// Reads three priorities over one shared runspace instead of opening one runspace per
        /// agent.
        /// </summary>
        private static void GetAgentPriorities(String strAgentName1, ref uint nPriority1, String strAgentName2, ref uint nPriority2, String strAgentName3, ref uint nPriority3)
        {
            Runspace shellRunspace = null;
            InitRunspace(ref shellRunspace);

            // An agent that is not installed keeps whatever the caller passed in.
            try
            {
                DoGetAgentPriority(shellRunspace, strAgentName1, ref nPriority1);
            }
            catch (System.Exception)
            {
                // not installed
            }
            try
            {
                DoGetAgentPriority(shellRunspace, strAgentName2, ref nPriority2);
            }
            catch (System.Exception)
            {
                // not installed
            }
            try
            {
                DoGetAgentPriority(shellRunspace, strAgentName3, ref nPriority3);
            }
            catch (System.Exception)
            {
                // not installed
            }

            shellRunspace.Close();
        }

        /// <summary>
        /// Passes the priority to the cmdlet as its decimal string.
        /// </summary>
        private static void DoSetAgentPriority(Runspace shellRunspace, String strAgentName, uint nPriority)
        {
            Command command = new Command("Set-TransportAgent");
            command.Parameters.Add(new CommandParameter("Identity", strAgentName));
            command.Parameters.Add(new CommandParameter("Priority", nPriority.ToString()));
            
            Pipeline pipeline = shellRunspace.CreatePipeline();
            pipeline.Commands.Add(command);

            pipeline.Invoke();
        }


        /// <summary>
        /// No range check happens here; the value goes straight to Set-TransportAgent before the
        /// optional restart.
        /// </summary>
        private static void SetAgentPriority(String strAgentName, uint nPriority, bool bRestartService)
        {
            Runspace shellRunspace = null;
            InitRunspace(ref shellRunspace);

            DoSetAgentPriority(shellRunspace, strAgentName, nPriority);

            if (bRestartService)
            {
                DoRestartExchangeTransportService(shellRunspace);
            }

            shellRunspace.Close();
        }

        /// <summary>
        /// Sets priorities for two agents over one runspace. A value is applied only when it lies
        /// between 1 and 65534; 0, or 65535 and above, skips that agent. Example: (0, 7) sets only
        /// the second agent to 7, while (3, 4) sets both and then sets both again. An exception
        /// ends the remaining sets, but the restart still runs.
        /// </summary>
        private static void SetAgentPriorities(String strAgentName1, uint nPriority1, String strAgentName2, uint nPriority2, bool bRestartService)
        {
            Runspace shellRunspace = null;
            InitRunspace(ref shellRunspace);
            
            try
            {
                int nCount = 0;
                if ( nPriority1 > 0 && nPriority1 < 65535 )
                {
                    DoSetAgentPriority(shellRunspace, strAgentName1, nPriority1);
                    nCount++;
                }

                if ( nPriority2 > 0 && nPriority2 < 65535 )
                {
                    DoSetAgentPriority(shellRunspace, strAgentName2, nPriority2);
                    nCount++;
                }
                
                if( nCount > 1 )
                {
                    //because if there are too many same priorities it reports error on set pritority on one agent
                    //therefore re-set priority
                    DoSetAgentPriority(shellRunspace, strAgentName1, nPriority1);
                    DoSetAgentPriority(shellRunspace, strAgentName2, nPriority2);
                }
            }
            catch (System.Exception)
            {
                // one or more not installed - ignore
            }
            

            if (bRestartService)
            {
                DoRestartExchangeTransportService(shellRunspace);
            }

            shellRunspace.Close();
        }

        /// <summary>
        /// Loads the message DLL from the same folder as this assembly as a data-only module and
        /// reads two string resources by id. One 255-character buffer is reused, and each
        /// LoadString overwrites it, so each result is copied out before the next call. Returns
        /// false with both outputs empty when the DLL cannot be loaded.
        /// </summary>
        public static bool GetResourceStrings(uint nTextId1, out string sText1, uint nTextId2, out string sText2)
        {
            // Both outputs are set first so they hold a value on the failure return.
            sText1 = sText2 = "";

            String strMsgDllLoadPath = Path.GetDirectoryName( Assembly.GetExecutingAssembly().Location );

            IntPtr hMsgDll = LoadLibraryEx(strMsgDllLoadPath + Path.DirectorySeparatorChar + "XmonCom.dll", IntPtr.Zero, 0x2 /* LOAD_LIBRARY_AS_DATAFILE */);
			if (hMsgDll != IntPtr.Zero) 
            {
                StringBuilder StrBuf = new StringBuilder(255);
                LoadString(hMsgDll, nTextId1, StrBuf, StrBuf.Capacity + 1);
                sText1 = StrBuf.ToString();                
                LoadString(hMsgDll, nTextId2, StrBuf, StrBuf.Capacity + 1);
                sText2 = StrBuf.ToString();                
                // The module is freed before returning; both strings are already copied into
                // managed strings.
                FreeLibrary(hMsgDll);
                return true;
			}
            return false;            
        }

        /// <summary>
        /// Single-string form of the method above; returns an empty string when the DLL cannot be
        /// loaded. The constructor uses it for the agent display names.
        /// </summary>
        public static string GetResourceString(uint nTextID)
        {            
            String strMsgDllLoadPath = Path.GetDirectoryName( Assembly.GetExecutingAssembly().Location );

            IntPtr hMsgDll = LoadLibraryEx(strMsgDllLoadPath + Path.DirectorySeparatorChar + "XmonCom.dll", IntPtr.Zero, 0x2 /* LOAD_LIBRARY_AS_DATAFILE */);
            if (hMsgDll != IntPtr.Zero)
            {
                StringBuilder StrBuf = new StringBuilder(255);
                LoadString(hMsgDll, nTextID, StrBuf, StrBuf.Capacity + 1);                
                FreeLibrary(hMsgDll);

                return StrBuf.ToString();
            }
            return "";
        }
    }
}
