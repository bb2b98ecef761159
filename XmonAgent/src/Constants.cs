/*
 * Gathers the agent's shared settings in one static class: registry key paths and value names to
 * read configuration from, numeric config IDs, default SMTP reject replies, resource string IDs,
 * quarantine notice texts, greylisting timing defaults and command codes. Nearly every member is a
 * compile-time const, so its value is copied into each place that uses it. HEADER_GUID is the one
 * value computed at run time. CreateSUID builds it once, when the class is first used, and it
 * keeps that value for the rest of the process.
 */
#region Imports

using System;
using Microsoft.Exchange.Data;

#endregion Imports

namespace XmonAgent
{
    using XMONCOM_RESULT = System.UInt32;

    /// <summary>
    /// Static, so it is never instantiated; the type initializer runs CreateSUID before HEADER_GUID
    /// can be read for the first time.
    /// </summary>
    internal static class Constants
    {
        #region Private methods

        /// <summary>
        /// Returns a 16-character uppercase hex string made of two random halves. For example,
        /// draws of 255 and 305419896 give "000000FF" + "12345678" = "000000FF12345678".
        /// </summary>
        private static string CreateSUID()
        {
            // A single Random instance serves both draws, so the two halves are successive values
            // from one sequence.
            Random r = new Random();
            // Random.Next() returns a non-negative int, and "X8" pads it to exactly eight hex
            // digits. The first digit of each half therefore falls between 0 and 7, and the total
            // length stays fixed at 16.
            string uid = r.Next().ToString("X8");
            uid += r.Next().ToString("X8");
            return uid;
        }

        #endregion Private methods

        /// <summary>
        /// Set by the static initializer and readonly afterwards, so every reader in the process
        /// sees the same 16-hex-digit string.
        /// </summary>
        internal static readonly string HEADER_GUID = CreateSUID();

        // Default length of recipient address
        internal const int DEFAULT_RECIPIENT_ADDRESS_LENGTH = 32;

        // Microsoft specific header constants
        internal const string MS_SCL_X_HEADER = "X-MS-Exchange-Organization-SCL";

        // Temp file folder
        internal const string TEMPFILE_SUBFOLDER = "SOLVEREN\\XMON\\";

        internal const string TEMPFILE_PREFIX = "TA";

        // Null sender address
        internal const string REPLACE_EMPTY_SENDER = "null-reverse-path@address.invalid";

        // Registry config Ids
        internal const uint CONFIG_ID_MAILSERVER = 100;

        /// <summary>
        /// The mail server IDs take the 100s, the agent IDs the 200s, server and cluster the 300s,
        /// and runtime 700. Each value must stay distinct because each one identifies a separate
        /// configuration. The agent range is not contiguous and skips 202.
        /// </summary>
        internal const uint CONFIG_ID_MAILSERVER_AV = 101;

        internal const uint CONFIG_ID_MAILSERVER_AS = 102;

        internal const uint CONFIG_ID_MAILSERVER_GL = 103;

        internal const uint CONFIG_ID_MAILSERVER_AP = 104;

        internal const uint CONFIG_ID_MAILSERVER_SSP = 105;

        internal const uint CONFIG_ID_XMON_AGENT = 201;

        internal const uint CONFIG_ID_XMON_ONDEMAND = 203;

        internal const uint CONFIG_ID_XMON_QUARANTINE = 204;

        internal const uint CONFIG_ID_XMON = 205;

        internal const uint CONFIG_ID_XMON_DKIM = 206;

        internal const uint CONFIG_ID_SERVER = 300;

        internal const uint CONFIG_ID_CLUSTER = 301;

        internal const uint CONFIG_ID_XMON_RUNTIME = 700;

        // Registry config IDs end

        // Registry settings paths
        internal const string REGPATH_XMON_CONFIGS = @"HKEY_LOCAL_MACHINE\SOFTWARE\SOLVEREN\SOLVEREN Security\CurrentVersion\Plugins\01004101\Profiles\@My profile\Configs\";

        /// <summary>
        /// Names the same key that REGPATH_XMON_CONFIGS extends, without the trailing "\Configs\".
        /// The configs path ends in a backslash so that a subkey name can be appended directly,
        /// while this path has no trailing separator.
        /// </summary>
        internal const string REGPATH_XMON = @"HKEY_LOCAL_MACHINE\SOFTWARE\SOLVEREN\SOLVEREN Security\CurrentVersion\Plugins\01004101\Profiles\@My profile";

        /// <summary>
        /// Like the other paths, it starts with the full hive name "HKEY_LOCAL_MACHINE" rather than
        /// a short form.
        /// </summary>
        internal const string REGPATH_SOLVEREN_INFO = @"HKEY_LOCAL_MACHINE\SOFTWARE\SOLVEREN\SOLVEREN Security\CurrentVersion\Info";

        // Mailserver statistics path
        internal const string REGPATH_MAILSERVER_STATS = @"HKEY_LOCAL_MACHINE\SOFTWARE\SOLVEREN\SOLVEREN Security\CurrentVersion\Plugins\01004100\Profiles\@My profile\Statistics";

        // Registry settings paths end

        // Request registry settings
        internal const string REGKEY_REJECT_RESPONSE_CODE1 = "RejectCode1";

        /// <summary>
        /// The three RejectCode values form one reply: the numeric SMTP code, the enhanced status
        /// code and the text. Their fallbacks are DEFAULT_REJECT_RESPONSE_CODE1 to CODE3.
        /// </summary>
        internal const string REGKEY_REJECT_RESPONSE_CODE2 = "RejectCode2";

        internal const string REGKEY_REJECT_RESPONSE_CODE3 = "RejectCode3";

        internal const string REGKEY_AGENT_SCAN_SECURE_ZONE = "ScanSecureZone";

        internal const string REGKEY_AGENT_AS_ENABLE = "ASEnable";

        internal const string REGKEY_AS_GREYLISTING = "ASGreylisting";

        /// <summary>
        /// Greylisting counterpart of the RejectCode trio; DEFAULT_GL_REJECT_RESPONSE_CODE1 to
        /// CODE3 hold its fallbacks.
        /// </summary>
        internal const string REGKEY_GL_REJECT_RESPONSE_CODE1 = "ASRejectCode1";

        internal const string REGKEY_GL_REJECT_RESPONSE_CODE2 = "ASRejectCode2";

        internal const string REGKEY_GL_REJECT_RESPONSE_CODE3 = "ASRejectCode3";

        internal const string REGKEY_GL_DATA_TABLE_SIZE = "ASGreylistingDataTableSize";

        internal const string REGKEY_GL_DATA_TABLE_ITEM_LIST_SIZE = "ASGreylistingDataTableItemListSize";

        /// <summary>
        /// The value names state minutes. The matching defaults are
        /// DEFAULT_INITIAL_WAITRETRY_TIMEOUT (10), DEFAULT_CHECKED_CONNECTIONS_TIMEOUT (51840) and
        /// DEFAULT_NONCHECKED_CONNECTIONS_TIMEOUT (360).
        /// </summary>
        internal const string REGKEY_GL_INITIAL_WAIT_RETRY_PERIOD = "ASGreylistingInitialWaitRetryPeriodMinutes";

        internal const string REGKEY_GL_CHECKED_CONS_EXPIRE_PERIOD = "ASGreylistingCheckedConnectionsExpirePeriodMinutes";

        internal const string REGKEY_GL_NONCHECKED_CONS_EXPIRE_PERIOD = "ASGreylistingNonCheckedConnectionsExpirePeriodMinutes";

        /// <summary>
        /// Its default, DEFAULT_USE_SENDER_DOMAIN_ONLY, is true.
        /// </summary>
        internal const string REGKEY_GL_USE_SENDER_DOMAIN_ONLY = "ASGreylistingUseOnlySenderDomain";

        internal const string REGKEY_HEADER_ORIGINAL_IP = "OriginalIPHeader";

        internal const string REGKEY_USE_HEADER_ORIGINAL_IP = "UseOriginalIPHeader";

        internal const string REGKEY_AGENT_AS_USE_EXCHANGE_WHITELIST = "UseExchangeWhitelists";

        internal const string REGKEY_AGENT_AS_USE_EXCHANGE_BLACKLIST = "UseExchangeBlacklists";

        internal const string REGKEY_AGENT_AS_USE_SMTP_BYPASS_FLAG = "UseSmtpSessionASBypassFlag";

        internal const string REGKEY_AGENT_AS_BYPASS_LOCAL_HEALTH_MAIL = "ASBypassLocalHealthMessages";

        internal const string REGKEY_AGENT_REPLACE_EMPTY_SENDER = "ReplaceEmptySender";

        internal const string REGKEY_AGENT_LOG_EXCEPTIONS = "LogExceptions";

        internal const string REGKEY_AGENT_QUARANTINE_INTERNAL_MESSAGES = "QuarantineInternalMessages";

        internal const string REGKEY_AGENT_REMOVE_SCL_HEADER = "RemoveSCLHeaderBeforeScan";

        internal const string REGKEY_LOG_DIAGNOSTIC_AGENT = "WriteLogDiagnosticAgent";

        /// <summary>
        /// Transient-reject trio whose defaults are 471, "4.7.0" and "Please try again later".
        /// </summary>
        internal const string REGKEY_TEMPORARY_REJECT_RESPONSE_CODE1 = "TemporaryRejectCode1";

        internal const string REGKEY_TEMPORARY_REJECT_RESPONSE_CODE2 = "TemporaryRejectCode2";

        internal const string REGKEY_TEMPORARY_REJECT_RESPONSE_CODE3 = "TemporaryRejectCode3";

        internal const string REGKEY_AS_GREYLISTING_CLUSTER = "ASGreylistingCluster";

        /// <summary>
        /// Its default, DEFAULT_GREYLISTING_CLUSTER_PERIOD, is 5 minutes.
        /// </summary>
        internal const string REGKEY_AS_GREYLISTING_CLUSTER_PERIOD = "ASGreylistingClusterPeriod";

        internal const string REGKEY_SPF_REJECT = "SpfReject";

        internal const string REGKEY_SPF_USE_HELO = "SpfUseHelo";

        internal const string REGKEY_SPF_USE_FROM = "SpfUseFrom";

        internal const string REGKEY_SPF_SKIP_GREYLISTING = "SpfSkipGL";

        /// <summary>
        /// SPF reject trio whose defaults are 550, "5.7.1" and "SPF check failed".
        /// </summary>
        internal const string REGKEY_SPF_REJECT_RESPONSE_CODE1 = "SpfRejectCode1";

        internal const string REGKEY_SPF_REJECT_RESPONSE_CODE2 = "SpfRejectCode2";

        internal const string REGKEY_SPF_REJECT_RESPONSE_CODE3 = "SpfRejectCode3";

        internal const string REGKEY_TEMPDIR = "TempFolder";

        internal const string REGKEY_LOG_PERFORMANCE = "WriteLogPerformance";

        internal const string REGKEY_MAILSERVER_AS_LOGALLMSG = "LogAllMessages";

        internal const string REGKEY_LOG_DIAGNOSTIC = "WriteLogDiagnostic";

        internal const string REGKEY_APPDATA_DIR = "AppDataDir";

        // Greylisting statistics for /g command
        internal const string REGKEY_GL_STAT_LAST_RESET_TIME = "GLStatLastResetTime";

        /// <summary>
        /// The counters in this group share the "GLStat" prefix. GLStatLastResetTime marks the
        /// point from which they count.
        /// </summary>
        internal const string REGKEY_GL_STAT_COUNT_RECEIVED = "GLStatCountReceived";

        internal const string REGKEY_GL_STAT_COUNT_VERIFIED = "GLStatCountVerified";

        internal const string REGKEY_GL_STAT_COUNT_BLOCKED = "GLStatCountBlocked";

        internal const string REGKEY_GL_STAT_COUNT_PASSED = "GLStatCountPassed";

        internal const string REGKEY_GL_STAT_COUNT_BYPASS = "GLStatBypass";

        // Quarantine folder destination
        internal const string REGKEY_AGENT_QUARANTINE_TYPE = "Type";

        /// <summary>
        /// MailboxQuarantine and SystemQuarantine sit next to the generic "Type" value name of the
        /// quarantine group.
        /// </summary>
        internal const string REGKEY_AGENT_QUARANTINE_MAILBOX = "MailboxQuarantine";

        internal const string REGKEY_AGENT_QUARANTINE_SYSTEM = "SystemQuarantine";

        // Agent client cluster
        internal const string REGKEY_AGENT_QUARANTINE_RELEASE_SKIP_RULES_SEED = "ReleaseSkipRulesSeed";

        internal const string REGKEY_CLUSTER_ENABLED = "Enabled";

        // Antispoofing NDR behaviour
        internal const string REGKEY_MAILSERVER_AS_NDRSET = "AsNdrSet";

        internal const string REGKEY_MAILSERVER_AS_NDRDROP = "AsNdrDrop";

        // ARC parameters
        internal const string REGKEY_MAILSERVER_AS_USEARC = "UseArc";

        /// <summary>
        /// Plural value name for a list of trusted ARC sealers, paired with the UseArc switch
        /// above.
        /// </summary>
        internal const string REGKEY_MAILSERVER_AS_ARCTRUSTEDSEALERLIST = "ArcTrustedSealersList";

        // Antivirus custom response
        internal const string REGKEY_MAILSERVER_AV_USE_CUSTOM_REPL_TEXT = "AvUseCustomReplacementText";

        internal const string REGKEY_DKIM_USE_SIGNING = "UseDkimSigning";

        /// <summary>
        /// Paired with UseDkimSigning, which enables signing; this value holds the per-domain
        /// settings.
        /// </summary>
        internal const string REGKEY_DKIM_DOMAINS_TO_SIGN = "DomainsSettings";

        internal const string REGKEY_RUNTIME_REPLAY_DIR = "ReplayDirectoryPath";

        internal const string REGKEY_GREYLISTING_CLUSTER_DATA_AVAILABLE = "GreylistingClusterDataAvailable";

        // Request registry settings end

        // Greylisting Database flags
        internal const uint GREYLISTING_DATABASE_FLAGS_INIT = 0x00000001;

        // Default reject response codes
        internal const uint DEFAULT_REJECT_RESPONSE_CODE1 = 554;

        /// <summary>
        /// Under the enhanced status code scheme, a leading 5 marks a permanent failure and subject
        /// 6 covers message content. It pairs with the 554 reply code.
        /// </summary>
        internal const string DEFAULT_REJECT_RESPONSE_CODE2 = "5.6.0";

        internal const string DEFAULT_REJECT_RESPONSE_CODE3 = "Invalid content";

        // Default greylisting reject response codes
        internal const uint DEFAULT_GL_REJECT_RESPONSE_CODE1 = 451;

        /// <summary>
        /// A first digit of 4 marks a transient failure, which tells the sending server to retry
        /// later. That retry is what a greylisting deferral depends on.
        /// </summary>
        internal const string DEFAULT_GL_REJECT_RESPONSE_CODE2 = "4.7.1";

        internal const string DEFAULT_GL_REJECT_RESPONSE_CODE3 = "Please try again later";

        // Default temporary reject response codes
        internal const uint DEFAULT_TEMPORARY_REJECT_RESPONSE_CODE1 = 471;

        /// <summary>
        /// Also transient (leading 4) but with subject 7, security or policy. It shares its text
        /// with the greylisting default.
        /// </summary>
        internal const string DEFAULT_TEMPORARY_REJECT_RESPONSE_CODE2 = "4.7.0";

        internal const string DEFAULT_TEMPORARY_REJECT_RESPONSE_CODE3 = "Please try again later";

        // Default spf reject response codes
        internal const uint DEFAULT_SPF_REJECT_RESPONSE_CODE1 = 550;

        /// <summary>
        /// Permanent (leading 5) with subject 7, security or policy, matching the permanent 550
        /// reply.
        /// </summary>
        internal const string DEFAULT_SPF_REJECT_RESPONSE_CODE2 = "5.7.1";

        internal const string DEFAULT_SPF_REJECT_RESPONSE_CODE3 = "SPF check failed";

        // IMPORTANT !!! - ENG Language version resource string ID's !!!
        internal const uint IDS_AGENT_LOG_DROPPING_MESSAGE = 2010;

        /// <summary>
        /// Each ID selects a string from the English resource DLL named in LANG_DLL_ENU. Changing a
        /// number changes which text is loaded, so the values must match that DLL's string table.
        /// </summary>
        internal const uint IDS_AGENT_LOG_REJECTING_MESSAGE = 2011;

        internal const uint IDS_AGENT_LOG_REJECTING_MESSAGE_WITH_CUSTOM_RESPONSE = 2012;

        internal const uint IDS_AGENT_LOG_RELOADING_MESSAGE_FROM_FILE = 2015;

        internal const uint IDS_AGENT_LOG_QUARANTINING_MESSAGE = 2016;

        internal const uint IDS_AGENT_LOG_INVALID_QUARANTINE_DATA = 2020;

        internal const uint IDS_AGENT_LOG_TEMPORARILY_REJECTING_MESSAGE = 2021;

        internal const uint IDS_AGENT_LOG_TEMPORARILY_REJECTING_MESSAGE_WITH_CUSTOM_RESPONSE = 2022;

        internal const uint IDS_AGENT_ERROR_MOVING_MESSAGE_TO_QUARANTINE = 2029;

        internal const uint IDS_AGENT_ERROR_PROCESS_CLEANUP = 2035;

        /// <summary>
        /// This ID is 2320 and breaks the 2000s ordering of this group; the IDs are neither sorted
        /// nor contiguous.
        /// </summary>
        internal const uint IDS_AGENT_ERROR_CREATING_TEMPFILE = 2320;

        internal const uint IDS_AGENT_PERFORMANCE_REPORT = 2041;

        internal const uint IDS_AGENT_ON_EOD = 2045;

        internal const uint IDS_AGENT_ON_SUBMISSION = 2046;

        // Greylisting Engine

        internal const uint IDS_GL_ENGINE_CREATED = 2200;

        internal const uint IDS_GL_SERVICE_STARTED = 2201;

        internal const uint IDS_GL_SERVICE_STOPPED = 2202;

        internal const uint IDS_GL_ENGINE_DESTROYED = 2203;

        internal const uint IDS_GL_RCPT_COMMAND = 2204;

        internal const uint IDS_GL_EOD_COMMAND = 2205;

        internal const uint IDS_GL_INVALID_COMMAND = 2206;

        internal const uint IDS_GL_AUTHORIZED_CONNECTION_1 = 2207;

        internal const uint IDS_GL_ACTION_REJECT = 2208;

        internal const uint IDS_GL_ACTION_WAIT_FOR_EOD = 2209;

        internal const uint IDS_GL_ACTION_NONE = 2210;

        internal const uint IDS_GL_SMTP_IN_COMMAND = 2211;

        internal const uint IDS_GL_CHECKING_CONNECTION = 2212;

        internal const uint IDS_GL_CHECKING_CONNECTION_WITH_HEADERS = 2213;

        internal const uint IDS_GL_IGNORED_EOD_COMMAND = 2214;

        internal const uint IDS_GL_ERROR_INVALID_PARAMETER = 2220;

        internal const uint IDS_GL_ERROR_UNHANDLED_EXCEPTION = 2222;

        internal const uint IDS_GL_ERROR_ENGINE_ALREADY_CREATED = 2223;

        internal const uint IDS_GL_ERROR_ENGINE_ALREADY_DESTROYED = 2224;

        internal const uint IDS_GL_IP_ADDRESSES = 2225;

        internal const uint IDS_GL_WHITELISTED_IP = 2226;

        /// <summary>
        /// File name of the English resource module that the IDS_ values above index into.
        /// </summary>
        internal const string LANG_DLL_ENU = "XmonCom.dll";

        /// <summary>
        /// Same value as the Win32 LoadLibraryEx flag that maps a module only to read its
        /// resources, without running its code.
        /// </summary>
        internal const uint LOAD_LIBRARY_AS_DATAFILE = 0x00000002;

        // /IMPORTANT !!! - ENG Language version resource string ID's !!!

        // Default texts

        internal const string DEFAULT_AGENT_MESSAGE_QUARANTINE_HEADING = "SOLVEREN Filtering Agent: The message was rejected and quarantined. The original version is attached. ";

        /// <summary>
        /// MIME header lines for the notice body. They declare UTF-8 plain text sent as
        /// quoted-printable, so the body must be encoded to match.
        /// </summary>
        internal const string DEFAULT_AGENT_MESSAGE_QUARANTINE_FORMAT = "Content-Type: text/plain; charset=\"utf-8\"";

        internal const string DEFAULT_AGENT_MESSAGE_QUARANTINE_ENCODING = "Content-Transfer-Encoding: quoted-printable";

        internal const string DEFAULT_AGENT_MESSAGE_QUARANTINE_SUBJECT_PREFIX = "Quarantined mail: ";

        /// <summary>
        /// Label texts such as this one end in ": " so that a value can be appended directly.
        /// </summary>
        internal const string DEFAULT_AGENT_MESSAGE_QUARANTINE_RECIPIENTS = "Original recipients: ";

        internal const string DEFAULT_AGENT_MESSAGE_QUARANTINE_REASON = "Reason: ";

        /// <summary>
        /// Readable reason words for the notice. The short tags QUARANTINE_REASON_AV, AS, RULE, AP
        /// and SSP further down pair with them by suffix.
        /// </summary>
        internal const string DEFAULT_AGENT_MESSAGE_QUARANTINE_REASON_AV = "antimalware";

        internal const string DEFAULT_AGENT_MESSAGE_QUARANTINE_REASON_AS = "antispam";

        internal const string DEFAULT_AGENT_MESSAGE_QUARANTINE_REASON_RULE = "rule";

        internal const string DEFAULT_AGENT_MESSAGE_QUARANTINE_HELO = "HELO domain: ";

        internal const string DEFAULT_AGENT_MESSAGE_QUARANTINE_IP = "Sender's IP address: ";

        /// <summary>
        /// The AP and SSP reason words come after HELO and IP in the list, so declaration order
        /// does not group the reasons.
        /// </summary>
        internal const string DEFAULT_AGENT_MESSAGE_QUARANTINE_REASON_AP = "anti-phishing";

        internal const string DEFAULT_AGENT_MESSAGE_QUARANTINE_REASON_SSP = "sender spoofed";

        /// <summary>
        /// Name given to the attached original message; the .eml extension marks it as a stored
        /// mail message.
        /// </summary>
        internal const string QUARANTINE_MESSAGE_FILENAME = "original_mail.eml";

        /// <summary>
        /// Uppercase tags matching the readable DEFAULT_AGENT_MESSAGE_QUARANTINE_REASON_* texts.
        /// "SENDER SPOOFED" contains a space, unlike the other tags.
        /// </summary>
        internal const string QUARANTINE_REASON_AV = "VIRUS";

        internal const string QUARANTINE_REASON_AS = "SPAM";

        internal const string QUARANTINE_REASON_RULE = "RULE";

        internal const string QUARANTINE_REASON_AP = "PHISHING";

        internal const string QUARANTINE_REASON_SSP = "SENDER SPOOFED";

        // Default greylisting database setting
        internal const uint DEFAULT_INITIAL_WAITRETRY_TIMEOUT = 10; // minutes

        /// <summary>
        /// 60 minutes times 24 hours times 36 days gives 51840 minutes.
        /// </summary>
        internal const uint DEFAULT_CHECKED_CONNECTIONS_TIMEOUT = 60 * 24 * 36;  // minutes - 36 days

        /// <summary>
        /// 360 minutes is six hours, far shorter than the 36-day lifetime of checked connections.
        /// </summary>
        internal const uint DEFAULT_NONCHECKED_CONNECTIONS_TIMEOUT = 360; // minutes

        internal const bool DEFAULT_USE_SENDER_DOMAIN_ONLY = true;

        internal const uint DEFAULT_GREYLISTING_CLUSTER_PERIOD = 5; // minutes

        // Used by XMON Agent Class instance to pause its thread execution until settings are reloaded
        internal const int THREAD_LOAD_SETTINGS_WAIT_INTERVAL = 10000; // miliseconds

        /// <summary>
        /// Caps the settings data at 4096 bytes, next to the 10000 ms (10 s) wait interval above.
        /// </summary>
        internal const int THREAD_LOAD_SETTINGS_MAX_DATA_SIZE = 4096; // bytes

        // Mailserver event types
        internal const uint MAILSERVER_DLT_SMTP_PROTECTION = 21; // SMTPProtection.dll Event reports about maiil processing

        /// <summary>
        /// Written in hex, unlike the plain decimal 21 of the related DLT constant.
        /// </summary>
        internal const uint MAILSERVER_DRT_SMTP_PROTECTION = 0x00010011; // SMTPProtection.dll Event reports about mail processing

        // Check if XMON is enabled
        internal const uint COMMUNICATION_CODE_0 = 0;

        // Initialize XMON
        internal const uint COMMUNICATION_CODE_1 = 1;

        //Release encryption info
        internal const uint COMMUNICATION_CODE_2 = 2;

        // Scan file from TA
        internal const uint COMMUNICATION_CODE_3 = 3;

        // Get xmon configurations from Mailserver
        internal const uint COMMUNICATION_CODE_4 = 4;

        // Update xmon configurations from Mailserver
        internal const uint COMMUNICATION_CODE_5 = 5;

        // Get quarantine specific data
        internal const uint COMMUNICATION_CODE_6 = 6;

        // Check if the License email persists from e.g. antivirus
        internal const uint COMMUNICATION_CODE_7 = 7;

        // Scan file in encrypted form using external Pass
        internal const uint COMMUNICATION_CODE_8 = 8;

        // Enable greylisting
        internal const uint COMMUNICATION_CODE_9 = 9;

        // XMON statistics IDs
        internal const uint XMON_STATISTICS_PERFORMANCE_TA = 5;

        // Performance statistics series IDs
        internal const uint PERFORMANCE_STATS_TIME_TOTAL = 3;

        // Secure Seon record
        internal const uint SCAN_SECURE_AV = 0x1;

        /// <summary>
        /// The two scan flags are separate bits, so they can be combined. A value of 0x3 sets both
        /// AV and AS, and each bit can be tested with a bitwise AND.
        /// </summary>
        internal const uint SCAN_SECURE_AS = 0x2;

        /// <summary>
        /// Source name under which entries are written to the Windows event log.
        /// </summary>
        internal const string EVENT_LOG_SOURCE = "SOLVEREN Reporting Service";

        /// <summary>
        /// Equals the number of labels in IP_RANGE_LIST_TYPES_STR (7), so valid list indexes run
        /// from 0 to 6.
        /// </summary>
        internal const uint IP_RANGE_LIST_COUNT = 7;

        /// <summary>
        /// The position of each label is its list type number: 0 is "Approved IP", 3 is "Approved
        /// Domain" and 6 is "Infrastructure IP". Reordering the labels changes what each number
        /// means. The array is static but not readonly, and its elements can be changed.
        /// </summary>
        internal static string[] IP_RANGE_LIST_TYPES_STR =
        {
            "Approved IP",
            "Ignored IP",
            "GL Approved IP",
            "Approved Domain",
            "Ignored Domain",
            "GL Approved Domain",
            "Infrastructure IP"
        };

        /// <summary>
        /// Index of the last label, "Infrastructure IP", in IP_RANGE_LIST_TYPES_STR. It must be
        /// updated together with that array and IP_RANGE_LIST_COUNT.
        /// </summary>
        internal const int INFRASTRUCTURE_IP_LIST = 6;
    }
}
