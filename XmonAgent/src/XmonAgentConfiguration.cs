/*
 * Holds the mail agent's runtime settings and refreshes them from JSON blobs stored in the
 * registry, one blob per configuration id. Each property starts with a built-in default. Update
 * locks the instance and calls DoUpdateXmonAgentConfiguration, which asks ReadSettingsAndTimestamp
 * for each section in turn. A section's dictionary comes back only when its registry timestamp is
 * newer than the one kept in the matching timeStamp_ field, so sections that have not changed keep
 * their earlier values. Diagnostic logging is only on when both the agent flag and the server flag
 * are set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;

namespace XmonAgent
{
    /// <summary>
    /// Fields are overwritten in place by Update, so readers see values from the last successful
    /// read of each section, or the initializer defaults when a section has never been read.
    /// </summary>
    class XmonAgentConfiguration
    {
        /// <summary>
        /// Empty until the mail-server section supplies TempFolder, which is then passed through
        /// environment-variable expansion.
        /// </summary>
        public string TempDir { get; set; } = "";
        public uint AgentScanSecureZone { get; set; } = 1;
        public bool AgentASEnabled { get; set; } = true;

        /// <summary>
        /// Each reject reply is held as three parts, filled from the keys ending in Code1, Code2
        /// and Code3: numeric status code, enhanced status code string and reply text.
        /// </summary>
        public uint SmtpRejectResponseStatusCode { get; set; } = Constants.DEFAULT_REJECT_RESPONSE_CODE1;
        public string SmtpRejectResponseEnhancedStatusCode { get; set; } = "";
        public string SmtpRejectResponse { get; set; } = "";

        public uint SmtpTemporaryRejectResponseStatusCode { get; set; } = Constants.DEFAULT_TEMPORARY_REJECT_RESPONSE_CODE1;
        public string SmtpTemporaryRejectResponseEnhancedStatusCode { get; set; } = "";
        public string SmtpTemporaryRejectResponse { get; set; } = "";

        public string HeaderOriginalIP { get; set; } = "";
        public bool UseExchangeWhitelists { get; set; } = true;
        public bool UseSmtpSessionASBypassFlag { get; set; } = true;
        public bool ASBypassLocalHealthMessages { get; set; } = true;
        public string ReplaceEmptySender { get; set; } = "";
        public bool LogExceptions { get; set; } = true;
        public bool RemoveSCLHeaderBeforeScan { get; set; } = true;

        public string QuarantineMailbox { get; set; } = "";
        public string QuarantineSystem { get; set; } = "";

        public uint SmtpSpfRejectResponseStatusCode { get; set; } = Constants.DEFAULT_SPF_REJECT_RESPONSE_CODE1;
        public string SmtpSpfRejectResponseEnhancedStatusCode { get; set; } = "";
        public string SmtpSpfRejectResponse { get; set; } = "";

        public bool AsNdrDrop { get; set; } = true;
        /// <summary>
        /// The _m suffix matches the registry keys these come from, which end in "Minutes".
        /// </summary>
        public uint InitialWaitRetryPeriod_m { get; set; } = Constants.DEFAULT_INITIAL_WAITRETRY_TIMEOUT;
        public uint CheckedConnectionsExpirePeriod_m { get; set; } = Constants.DEFAULT_CHECKED_CONNECTIONS_TIMEOUT;
        public uint NonCheckedConnectionsExpirePeriod_m { get; set; } = Constants.DEFAULT_NONCHECKED_CONNECTIONS_TIMEOUT;
        /// <summary>
        /// Defaults used until the agent section supplies ASGreylistingDataTableSize and
        /// ASGreylistingDataTableItemListSize.
        /// </summary>
        public uint DataHashMapSize { get; set; } = 10000;
        public uint DataHashMapItemListSize { get; set; } = 100;

        public uint SmtpStatusCode { get; set; } = Constants.DEFAULT_GL_REJECT_RESPONSE_CODE1;
        public string SmtpEnhancedStatusCode { get; set; } = "";
        public string SmtpStatusDescription { get; set; } = "";
        public bool UseSenderDomainOnly { get; set; } = Constants.DEFAULT_USE_SENDER_DOMAIN_ONLY;

        public string GreylistingEngineDataDir { get; set; } = "";
        public uint GreylistingClusterPeriod { get; set; } = Constants.DEFAULT_GREYLISTING_CLUSTER_PERIOD;
        public string ReplayDirectoryPath { get; set; } = "";

        public bool UseArc { get; set; } = true;
        /// <summary>
        /// Replaced as a whole, never appended to, whenever the AS section changes.
        /// </summary>
        public List<string> ArcTrustedSealersList { get; set; } = new List<string>();

        /// <summary>
        /// Array of IP range lists, one list per slot up to IP_RANGE_LIST_COUNT. The constructor
        /// gives every slot an empty list, so indexing a slot never returns null.
        /// </summary>
        public List<IP4_RANGE>[] m_lstIP4 = new List<IP4_RANGE>[Constants.IP_RANGE_LIST_COUNT];
        public List<IP6_RANGE>[] m_lstIP6 = new List<IP6_RANGE>[Constants.IP_RANGE_LIST_COUNT];

        public XmonAgentConfiguration()
        {
            // Fills both arrays with the same count of empty lists.
            for (uint c = 0; c < Constants.IP_RANGE_LIST_COUNT; c++)
            {
                m_lstIP4[c] = new List<IP4_RANGE>();
                m_lstIP6[c] = new List<IP6_RANGE>();
            }
        }

        /// <summary>
        /// Properties without initializers stay false or 0 until their section is read.
        /// </summary>
        public bool LogPerformance { get; set; }
        public bool LogDiagnostic { get; set; }
        public bool UseHeaderOriginalIP { get; set; }
        public bool UseExchangeBlacklists { get; set; }
        public bool QuarantineInternalMessages { get; set; }
        public uint QuarantineType { get; set; }
        public bool QuarantineSkipRulesMultiServer { get; set; }

        public bool AgentSpfReject { get; set; }
        public bool AgentSpfUseHelo { get; set; }
        public bool AgentSpfUseFrom { get; set; }
        public bool AgentSpfSkipGL { get; set; }

        public bool AsNdrSet { get; set; }
        public bool LogAllMessages { get; set; }

        public bool DkimSign { get; set; }
        /// <summary>
        /// Stays null until the DKIM section has been read once, so callers can see null as well as
        /// an empty list.
        /// </summary>
        public List<string> DkimDomainsToSign { get; set; }

        public bool AvUseCustomReplacementText { get; set; }

        public bool GreylistingEnabled { get; set; }
        public bool GreylistingClusterEnabled { get; set; }

        public bool ClusterEnabled { get; set; }

        /// <summary>
        /// The two halves of LogDiagnostic come from different sections, which can change at
        /// different times, so each half is kept separately.
        /// </summary>
        private bool LogDiagnostic_agent { get; set; }
        private bool LogDiagnostic_server { get; set; }

        /// <summary>
        /// Each field holds the last registry timestamp applied for one configuration id. The
        /// starting value 0 means any positive stored timestamp counts as newer and triggers the
        /// first load.
        /// </summary>
        public uint timeStamp_MAILSERVER = 0;
        public uint timeStamp_MAILSERVER_AV = 0;
        public uint timeStamp_MAILSERVER_AS = 0;
        public uint timeStamp_MAILSERVER_GL = 0;
        public uint timeStamp_MAILSERVER_AP = 0;
        public uint timeStamp_MAILSERVER_SSP = 0;
        public uint timeStamp_XMON_AGENT = 0;
        public uint timeStamp_XMON_ONDEMAND = 0;
        public uint timeStamp_XMON_QUARANTINE = 0;
        public uint timeStamp_XMON = 0;
        public uint timeStamp_XMON_DKIM = 0;
        public uint timeStamp_XMON_RUNTIME = 0;
        public uint timeStamp_SERVER = 0;
        public uint timeStamp_CLUSTER = 0;

        /// <summary>
        /// Read from the registry on every access, not cached. 0 is passed as the default, and any
        /// nonzero value gives true.
        /// </summary>
        public bool GreylistingClusterDataAvailable
        {
            get
            {
                return (0 != Convert.ToUInt32(XmonShared.ReadRegistryKey_Safe("HKEY_LOCAL_MACHINE\\SOFTWARE\\SOLVEREN\\SOLVEREN Security\\CurrentVersion\\Plugins\\01004101\\Profiles\\@My profile",
                    "GreylistingClusterDataAvailable", 0)));
            }
        }

        /// <summary>
        /// Reads the uint value named configId under registryPath and compares it with
        /// lastTimeStampRef. Only a strictly greater value counts. For example, with ref 5 and
        /// stored 7, ref becomes 7 and the JSON in the value named configId + ".settings" is
        /// parsed. A second call with 7 stored returns null. It also returns null when the JSON
        /// string is empty or its top level is not an object.
        /// </summary>
        internal static Dictionary<string, object> ReadSettingsAndTimestamp(string registryPath, string configId, ref uint lastTimeStampRef)
        {
            UInt32 timeStamp = XmonShared.ReadRegistryUInt32(registryPath, configId, 0);

            if (timeStamp > lastTimeStampRef)
            {
                // The ref is advanced before parsing. If the blob is empty or not an object, or a
                // later step throws, the section is not read again until its timestamp rises.
                lastTimeStampRef = timeStamp;

                string json = XmonShared.ReadRegistryString(registryPath, configId + ".settings", string.Empty);

                if (!string.IsNullOrEmpty(json))
                {
                    JavaScriptReader JsonReader = new JavaScriptReader(new StringReader(json), false);
                    var obj = JsonReader.Read();

                    // Exact type match, so a top-level JSON array or scalar gives null rather than
                    // a cast failure.
                    if ((null != obj) && (typeof(Dictionary<string, object>) == obj.GetType()))
                    {
                        return (Dictionary<string, object>)obj;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Applies each section in a fixed order. Every key read through dict[...] must exist and
        /// Convert.ToUInt32 must accept its value. Otherwise the exception stops the remaining
        /// sections for this call, and Update catches it. The section that threw has already had
        /// its timestamp advanced.
        /// </summary>
        protected void DoUpdateXmonAgentConfiguration()
        {
            // Expects a sequence of JSON objects that each have a "Domain" string. A value that is
            // not a sequence makes the as-cast null and the loop throws. An element without that
            // key throws KeyNotFoundException.
            List<string> ParseDomains(object obj)
            {
                List<string> result = new List<string>();

                foreach (Dictionary<string, object> dict in obj as IEnumerable<object>)
                {
                    result.Add((string)dict["Domain"]);
                }

                return result;
            }

            // Accepts only a JSON array. Anything else, including null, gives an empty list. Array
            // items must be strings or the cast throws.
            List<string> GetArcTrustedSealers(object obj)
            {
                if (obj is object[] a)
                {
                    var result = new List<string>(a.Length);

                    foreach (var item in a)
                    {
                        result.Add((string)item);
                    }

                    return result;
                }
                else
                {
                    return new List<string>();
                }
            }

            Dictionary<string, object> dict;
            dict = ReadSettingsAndTimestamp(@"HKEY_LOCAL_MACHINE\SOFTWARE\SOLVEREN\SOLVEREN Security\CurrentVersion\Plugins\01004101\Profiles\@My profile\Configs\",
                ((uint)CONFIG_ID.CONFIG_ID_XMON_AGENT).ToString(), ref timeStamp_XMON_AGENT);
            if (dict != null)
            {
                // JSON numbers arrive as boxed numeric objects, so Convert.ToUInt32 is used
                // instead of a direct cast. A negative or oversized value throws
                // OverflowException.
                SmtpRejectResponseStatusCode = Convert.ToUInt32(dict["RejectCode1"]);
                SmtpRejectResponseEnhancedStatusCode = (string)dict["RejectCode2"];
                SmtpRejectResponse = (string)dict["RejectCode3"];
                AgentScanSecureZone = Convert.ToUInt32(dict["ScanSecureZone"]);
                // Flags are stored as numbers, and any nonzero value means enabled.
                AgentASEnabled = 0 != Convert.ToUInt32(dict["ASEnable"]);
                SmtpTemporaryRejectResponseStatusCode = Convert.ToUInt32(dict["TemporaryRejectCode1"]);
                SmtpTemporaryRejectResponseEnhancedStatusCode = (string)dict["TemporaryRejectCode2"];
                SmtpTemporaryRejectResponse = (string)dict["TemporaryRejectCode3"];
                HeaderOriginalIP = (string)dict["OriginalIPHeader"];
                UseHeaderOriginalIP = 0 != Convert.ToUInt32(dict["UseOriginalIPHeader"]);
                UseExchangeWhitelists = 0 != Convert.ToUInt32(dict["UseExchangeWhitelists"]);
                UseExchangeBlacklists = 0 != Convert.ToUInt32(dict["UseExchangeBlacklists"]);
                UseSmtpSessionASBypassFlag = 0 != Convert.ToUInt32(dict["UseSmtpSessionASBypassFlag"]);
                ASBypassLocalHealthMessages = 0 != Convert.ToUInt32(dict["ASBypassLocalHealthMessages"]);
                ReplaceEmptySender = (string)dict["ReplaceEmptySender"];
                LogExceptions = 0 != Convert.ToUInt32(dict["LogExceptions"]);
                QuarantineInternalMessages = 0 != Convert.ToUInt32(dict["QuarantineInternalMessages"]);
                RemoveSCLHeaderBeforeScan = 0 != Convert.ToUInt32(dict["RemoveSCLHeaderBeforeScan"]);
                AgentSpfReject = 0 != Convert.ToUInt32(dict["SpfReject"]);
                AgentSpfUseHelo = 0 != Convert.ToUInt32(dict["SpfUseHelo"]);
                AgentSpfUseFrom = 0 != Convert.ToUInt32(dict["SpfUseFrom"]);
                AgentSpfSkipGL = 0 != Convert.ToUInt32(dict["SpfSkipGL"]);
                SmtpSpfRejectResponseStatusCode = Convert.ToUInt32(dict["SpfRejectCode1"]);
                SmtpSpfRejectResponseEnhancedStatusCode = (string)dict["SpfRejectCode2"];
                SmtpSpfRejectResponse = (string)dict["SpfRejectCode3"];
                // The agent's half of the combined diagnostic flag, joined with the server half at
                // the end of the update.
                LogDiagnostic_agent = 0 != Convert.ToUInt32(dict["WriteLogDiagnosticAgent"]);

                // Lets the reply text contain %NAME% placeholders, replaced with environment
                // values when the section is read.
                if (SmtpRejectResponse.Length > 0)
                    SmtpRejectResponse = Environment.ExpandEnvironmentVariables(SmtpRejectResponse);

                // Greylisting values live in the same agent blob, so they change only when that
                // section's timestamp rises.
                GreylistingEnabled = (Convert.ToUInt32(dict["ASGreylisting"]) != 0);
                DataHashMapSize = Convert.ToUInt32(dict["ASGreylistingDataTableSize"]);
                DataHashMapItemListSize = Convert.ToUInt32(dict["ASGreylistingDataTableItemListSize"]);
                InitialWaitRetryPeriod_m = Convert.ToUInt32(dict["ASGreylistingInitialWaitRetryPeriodMinutes"]);
                CheckedConnectionsExpirePeriod_m = Convert.ToUInt32(dict["ASGreylistingCheckedConnectionsExpirePeriodMinutes"]);
                NonCheckedConnectionsExpirePeriod_m = Convert.ToUInt32(dict["ASGreylistingNonCheckedConnectionsExpirePeriodMinutes"]);
                SmtpStatusCode = Convert.ToUInt32(dict["ASRejectCode1"]);
                SmtpEnhancedStatusCode = (string)dict["ASRejectCode2"];
                SmtpStatusDescription = (string)dict["ASRejectCode3"];
                UseSenderDomainOnly = (Convert.ToUInt32(dict["ASGreylistingUseOnlySenderDomain"]) != 0);
                GreylistingClusterEnabled = (Convert.ToUInt32(dict["ASGreylistingCluster"]) != 0);
                GreylistingClusterPeriod = Convert.ToUInt32(dict["ASGreylistingClusterPeriod"]);

                // Same placeholder expansion as the reject reply, applied to the greylisting reply
                // text.
                if (SmtpStatusDescription.Length > 0)
                    SmtpStatusDescription = Environment.ExpandEnvironmentVariables(SmtpStatusDescription);

                // Resolved only while still empty. Once set, later updates keep the first value.
                // If AppDataDir is missing, it stays empty and is tried again the next time the
                // agent section changes.
                if (0 == GreylistingEngineDataDir.Length)
                {
                    GreylistingEngineDataDir = XmonShared.ReadRegistryKey_SafeString(
                        @"HKEY_LOCAL_MACHINE\SOFTWARE\SOLVEREN\SOLVEREN Security\CurrentVersion\Info", "AppDataDir", string.Empty);

                    // No separator is added, so AppDataDir must end in one, for example "C:\Data\"
                    // becomes "C:\Data\MailServer\".
                    if (GreylistingEngineDataDir.Length > 0)
                        GreylistingEngineDataDir += "MailServer\\";
                }
            }

            dict = ReadSettingsAndTimestamp(@"HKEY_LOCAL_MACHINE\SOFTWARE\SOLVEREN\SOLVEREN Security\CurrentVersion\Plugins\01004101\Profiles\@My profile\Configs\",
                ((uint)CONFIG_ID.CONFIG_ID_XMON_QUARANTINE).ToString(), ref timeStamp_XMON_QUARANTINE);
            if (dict != null)
            {
                // Quarantine settings come from their own section with their own timestamp.
                QuarantineType = Convert.ToUInt32(dict["Type"]);
                QuarantineMailbox = (string)dict["MailboxQuarantine"];
                QuarantineSystem = (string)dict["SystemQuarantine"];
                // A null or empty ReleaseSkipRulesSeed gives false. Any other text gives true, and
                // the seed itself is not kept.
                QuarantineSkipRulesMultiServer = !string.IsNullOrEmpty((string)dict["ReleaseSkipRulesSeed"]);
            }

            dict = ReadSettingsAndTimestamp(@"HKEY_LOCAL_MACHINE\SOFTWARE\SOLVEREN\SOLVEREN Security\CurrentVersion\Plugins\01004101\Profiles\@My profile\Configs\",
                ((uint)CONFIG_ID.CONFIG_ID_MAILSERVER_AS).ToString(), ref timeStamp_MAILSERVER_AS);
            if (dict != null)
            {
                AsNdrSet = 0 != Convert.ToUInt32(dict["AsNdrSet"]);
                AsNdrDrop = 0 != Convert.ToUInt32(dict["AsNdrDrop"]);
                // ARC settings are read from the AS section, not the agent section, so they follow
                // that section's timestamp.
                UseArc = 0 != Convert.ToUInt32(dict["UseArc"]);
                ArcTrustedSealersList = GetArcTrustedSealers(dict["ArcTrustedSealersList"]);
            }

            dict = ReadSettingsAndTimestamp(@"HKEY_LOCAL_MACHINE\SOFTWARE\SOLVEREN\SOLVEREN Security\CurrentVersion\Plugins\01004101\Profiles\@My profile\Configs\",
                ((uint)CONFIG_ID.CONFIG_ID_XMON_DKIM).ToString(), ref timeStamp_XMON_DKIM);
            if (dict != null)
            {
                DkimSign = 0 != Convert.ToUInt32(dict["UseDkimSigning"]);
                // Rebuilds the domain list from DomainsSettings, replacing any earlier list.
                DkimDomainsToSign = ParseDomains(dict["DomainsSettings"]);
            }

            dict = ReadSettingsAndTimestamp(@"HKEY_LOCAL_MACHINE\SOFTWARE\SOLVEREN\SOLVEREN Security\CurrentVersion\Plugins\01004101\Profiles\@My profile\Configs\",
                ((uint)CONFIG_ID.CONFIG_ID_MAILSERVER_AV).ToString(), ref timeStamp_MAILSERVER_AV);
            if (dict != null)
            {
                // The only value taken from the AV section.
                AvUseCustomReplacementText = 0 != Convert.ToUInt32(dict["AvUseCustomReplacementText"]);
            }


            dict = ReadSettingsAndTimestamp(@"HKEY_LOCAL_MACHINE\SOFTWARE\SOLVEREN\SOLVEREN Security\CurrentVersion\Plugins\01004101\Profiles\@My profile\Configs\",
                ((uint)CONFIG_ID.CONFIG_ID_MAILSERVER).ToString(), ref timeStamp_MAILSERVER);
            if (dict != null)
            {
                // Read raw first, then expanded below only when non-empty.
                TempDir = (string)dict["TempFolder"];
                LogPerformance = (Convert.ToUInt32(dict["WriteLogPerformance"]) != 0);
                LogAllMessages = (Convert.ToUInt32(dict["LogAllMessages"]) != 0);

                if (TempDir.Length > 0)
                    TempDir = Environment.ExpandEnvironmentVariables(TempDir);
            }

            dict = ReadSettingsAndTimestamp(@"HKEY_LOCAL_MACHINE\SOFTWARE\SOLVEREN\SOLVEREN Security\CurrentVersion\Plugins\01004101\Profiles\@My profile\Configs\",
                ((uint)CONFIG_ID.CONFIG_ID_CLUSTER).ToString(), ref timeStamp_CLUSTER);
            if (dict != null)
            {
                // Nonzero Enabled turns the cluster flag on.
                ClusterEnabled = (Convert.ToUInt32(dict["Enabled"]) != 0);
            }

            dict = ReadSettingsAndTimestamp(@"HKEY_LOCAL_MACHINE\SOFTWARE\SOLVEREN\SOLVEREN Security\CurrentVersion\Plugins\01004101\Profiles\@My profile\Configs\",
                ((uint)CONFIG_ID.CONFIG_ID_SERVER).ToString(), ref timeStamp_SERVER);
            if (dict != null)
            {
                // The server's half of the combined diagnostic flag.
                LogDiagnostic_server = (Convert.ToUInt32(dict["WriteLogDiagnostic"]) != 0);
            }

            dict = ReadSettingsAndTimestamp(@"HKEY_LOCAL_MACHINE\SOFTWARE\SOLVEREN\SOLVEREN Security\CurrentVersion\Plugins\01004101\Profiles\@My profile\Configs\",
                ((uint)CONFIG_ID.CONFIG_ID_XMON_RUNTIME).ToString(), ref timeStamp_XMON_RUNTIME);
            if (dict != null)
            {
                // Stored as given, without environment-variable expansion, unlike TempDir and the
                // reply texts.
                ReplayDirectoryPath = (string)dict["ReplayDirectoryPath"];
            }

            // Recomputed on every call, even when no section changed, so it always reflects both
            // halves as they stand now.
            LogDiagnostic = LogDiagnostic_agent && LogDiagnostic_server;
        }

        /// <summary>
        /// Locks the instance so concurrent Update calls do not interleave. Any exception is logged
        /// and swallowed, so sections applied before the failure stay applied and the rest keep
        /// their old values.
        /// </summary>
        public virtual void Update()
        {
            lock (this)
            {
                try
                {
                    DoUpdateXmonAgentConfiguration();
                }
                catch (Exception e)
                {
                    XmonShared.LogError("XmonConfig: Failed to read settings. " + e.ToString());
                }
            }
        }
    }
}
