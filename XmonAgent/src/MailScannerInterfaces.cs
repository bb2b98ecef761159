using System;
using System.Runtime.InteropServices;

namespace XmonAgent
{
    /// <summary>
    /// The product's scanner service, created by XmonShared.ConnectToMailScanner. One object serves as
    /// IMailScanner2 and as IMailScannerServices.
    /// </summary>
    public interface IMailScanner2
    {
        /// <summary>
        /// Scans the message described by the two parameter arrays (indexed by SMTPParam and SMTPNParam)
        /// and answers later, possibly on another thread, through reply.OnScanFinished.
        /// </summary>
        void Scan(string[] arrScanParams, uint[] arrScanNParams, IMailScannerReply2 cReply, int nScanParamsCount, int nScanNParamsCount);
    }

    /// <summary>
    /// Implemented by the agents: the scanner's answer, indexed by SMTPResultNParam and SMTPResultParam.
    /// </summary>
    public interface IMailScannerReply2
    {
        void OnScanFinished(int[] arrResultNData, string[] arrResultData);
    }

    public interface IMailScannerServices
    {
        void LogText(string sText);

        /// <summary>
        /// Logs one of the Constants.IDS_* texts or a MAILSCANNER_LOG_TEXTS value.
        /// </summary>
        void LogTextById(uint nTextId);

        /// <summary>
        /// Sends a request (code: _MAILSCANNER_IOCTL_CODE or SVCCTRLCMDS) with an input buffer and
        /// receives its answer into the output buffer; nResult is 0 on success.
        /// </summary>
        void Ioctl(uint nDomain, uint nCode, IntPtr pInBuffer, uint nInBufferSize, IntPtr pOutBuffer, uint nOutBufferSize, out uint nBytesReturned, out uint nResult);

        enum SVCCTRLCMDS : uint
        {
            SVC_IOCTRL_STATISTICS = 16,
        }
    }

    public interface IStatisticsHandler
    {
        enum SVCSTATSCOMMANDS : uint
        {
            SVCSTAT_IOCTRL_UPDATE_SCANNING_TIME = 1,
        }

        enum SCANNER_STATISTICS_TYPE : uint
        {
            SCAN_TYPE_TRANSPORT_AGENT = 3,
        }
    }

    /// <summary>
    /// Request codes of IMailScannerServices.Ioctl.
    /// </summary>
    public enum _MAILSCANNER_IOCTL_CODE : uint
    {
        MAILSCANNER_IOCTL_CODE_SPF_CHECK = 6,
        MAILSCANNER_IOCTL_CODE_ARC_CHECK = 9,
        MAILSCANNER_IOCTL_CODE_GREYLISTING_DATABASE_SET = 10,
        MAILSCANNER_IOCTL_CODE_GREYLISTING_DATABASE_GET = 11,
        MAILSCANNER_IOCTL_CODE_NDR_CHECK = 12,
        MAILSCANNER_IOCTL_CODE_RECIPIENTS_CATEGORY = 13,
        MAILSCANNER_IOCTL_CODE_SMTP_PROTECTION_EVENT = 14,
        MAILSCANNER_IOCTL_CODE_IP_RANGE_LIST = 15,
    }

    public enum MAILSCANNER_LOG_TEXTS : uint
    {
        MAILSCANNER_TEXT_GREYLISTING_DATA_LOADING = 2230,
        MAILSCANNER_TEXT_GREYLISTING_DATA_LOADED = 2231,
        MAILSCANNER_TEXT_GREYLISTING_DATA_UNLOADED = 2232,
    }

    /// <summary>
    /// Index into the scanner's string parameters.
    /// </summary>
    public enum SMTPParam
    {
        ESEADET_SP_SERVER_ID = 2,
        ESEADET_SP_RECIPIENT = 3,
        ESEADET_SP_SUBJECT = 4,
        ESEADET_SP_SENDER = 5,
        ESEADET_SP_ATTACH_NAMES = 6,
        ESEADET_SP_SHMEM = 7,
        ESEADET_SP_TEMPFILE_PATH = 8,
        ESEADET_SP_MSG_ID = 9,
        REALLY_TO = 13,
        REALLY_CC = 14,
        ESEADET_SP_APOP_USER = 16,
        ESEADET_SP_DISPLAY_NAME = 17,
        REPLAY_DATA = 18,
        ES_SP_BCC = 20,
        ES_SP_REFERENCE_LINKS = 21,
        ESEADET_SP_COUNT = 22,
    }

    /// <summary>
    /// Index into the scanner's number parameters.
    /// </summary>
    public enum SMTPNParam
    {
        ESEADET_SNP_STREAM_SIZE = 0,
        ESEADET_SNP_IO_FLAGS = 1,
        ESEADET_SNP_MSG_SIZE = 3,
        ESEADET_SNP_STREAM_SIZE_OFFSET = 4,
        ESEADET_SNP_NTFY_CLIENT = 5,
        ESEADET_SNP_IO_FLAGS_EXT = 6,
        ESEADET_SNP_SHMEM_OFFSET = 9,
        ESEADET_SNP_COUNT = 11,
    }

    /// <summary>
    /// Index into the scanner's number results. The normalized status is 0 clean, 1 quarantine,
    /// 2 reject, 3 drop, 4 temporary reject.
    /// </summary>
    public enum SMTPResultNParam
    {
        ESEADET_SRNP_NORMALIZED_STATUS = 2,
        ESEADET_SRNP_IO_FLAGS = 4,
        ESEADET_SRNP_RESULT_MESSAGE_SIZE = 5,
    }

    /// <summary>
    /// Index into the scanner's string results; slot 5 holds a custom reject text.
    /// </summary>
    public enum SMTPResultParam
    {
        ESEADET_SRP_RESULT_MESSAGE_SHMEM = 0,
    }

    public enum NotifyClients
    {
        NTFY_CMD = 4,
    }

    /// <summary>
    /// Flags of ESEADET_SNP_IO_FLAGS (to the scanner) and ESEADET_SRNP_IO_FLAGS (from it). The
    /// IO_FLAG_REASON_* bits tell why the scanner asks for quarantine.
    /// </summary>
    [Flags]
    public enum IOFlags
    {
        IO_FLAG_IS_SIGNED = 0x1,
        IO_FLAG_IS_ENCRYPTED = 0x2,
        IO_FLAG_NO_ANTISPAM = 0x4,
        IO_FLAG_IS_INTERNAL_MESSAGE = 0x8,
        IO_FLAG_BWL_MATCH_SENDER = 0x10,
        IO_FLAG_BWL_MATCH_RECIPIENT = 0x20,
        IO_FLAG_MESSAGE_MODIFIED = 0x200,
        IO_FLAG_REASON_AV = 0x10000,
        IO_FLAG_REASON_AS = 0x20000,
        IO_FLAG_REASON_RULE = 0x40000,
        IO_FLAG_REASON_AP = 0x80000,
        IO_FLAG_REASON_SSP = 0x100000,
    }

    [Flags]
    public enum XmonAgentSpamFlag : uint
    {
        SPAM_FLAG_SAFESEND = IOFlags.IO_FLAG_BWL_MATCH_SENDER,
        SPAM_FLAG_SAFERECIP = IOFlags.IO_FLAG_BWL_MATCH_RECIPIENT,
        SPAM_FLAG_AUTH = 0x1000,
        SPAM_FLAG_BYPASS = 0x2000,
        SPAM_FLAG_WHITE = 0x4000,
        SPAM_FLAG_WHITELIST = 0x8000,
    }

    /// <summary>
    /// Flags of the recipients' categories answered by MAILSCANNER_IOCTL_CODE_RECIPIENTS_CATEGORY.
    /// </summary>
    [Flags]
    public enum AgentRecipientCategory : uint
    {
        kCatFlagRegistered = 0x1,
        kCatFlagRegisteredNoQuarantine = 0x2,
    }

    public enum GL_RESULT
    {
        GL_RESULT_NONE = 0,
        GL_RESULT_PASS = 1,
        GL_RESULT_PASS_SCORE = 2,
        GL_RESULT_REJECT = 3,
        GL_RESULT_REJECT_SCORE = 4,
        GL_RESULT_WAIT_FOR_HEADERS = 5,
        GL_RESULT_BYPASS_ANTISPAM = 6,
        GL_RESULT_BYPASS_INTERNAL_CONNECTION = 7,
    }

    /// <summary>
    /// Settings groups; the number is the registry value name under Constants.REGPATH_XMON_CONFIGS.
    /// </summary>
    public enum CONFIG_ID : uint
    {
        CONFIG_ID_MAILSERVER = Constants.CONFIG_ID_MAILSERVER,
        CONFIG_ID_MAILSERVER_AV = Constants.CONFIG_ID_MAILSERVER_AV,
        CONFIG_ID_MAILSERVER_AS = Constants.CONFIG_ID_MAILSERVER_AS,
        CONFIG_ID_XMON_AGENT = Constants.CONFIG_ID_XMON_AGENT,
        CONFIG_ID_XMON_QUARANTINE = Constants.CONFIG_ID_XMON_QUARANTINE,
        CONFIG_ID_XMON_DKIM = Constants.CONFIG_ID_XMON_DKIM,
        CONFIG_ID_SERVER = Constants.CONFIG_ID_SERVER,
        CONFIG_ID_CLUSTER = Constants.CONFIG_ID_CLUSTER,
        CONFIG_ID_XMON_RUNTIME = Constants.CONFIG_ID_XMON_RUNTIME,
    }

    public enum EXCHANGE_VERSION
    {
        EXCHANGE_UNKNOWN_VERSION = 0,
        EXCHANGE_2007 = 8,
        EXCHANGE_2010 = 14,
        EXCHANGE_2013 = 15,
        EXCHANGE_2016 = 16,
    }

    /// <summary>
    /// Ids of the strings read from Constants.LANG_DLL_ENU's resources.
    /// </summary>
    public enum EStringResource : uint
    {
        IDS_AGENT_MESSAGE_QUARANTINE_HEADING = 2050,
    }

    /// <summary>
    /// An IPv4 range, first and last address in host byte order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct IP4_RANGE
    {
        public uint m_dwFrom;
        public uint m_dwTo;
    }

    /// <summary>
    /// An IPv6 range, first and last address as 16 bytes each in network byte order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct IP6_RANGE
    {
        public fixed byte m_bFrom[16];
        public fixed byte m_bTo[16];
    }

    /// <summary>
    /// Header of a greylisting cluster message: the engine's database follows at m_dwDataOffset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct GREYLISTING_CLUSTER_DATA
    {
        public uint m_dwEndpointOffsetW;
        public uint m_dwDataOffset;
        public uint m_dwDataSize;
    }
}
