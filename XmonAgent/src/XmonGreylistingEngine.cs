using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Smtp;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace XmonAgent
{
    /// <summary>
    /// Greylisting: the first delivery attempt of every (client IP, sender, recipient) triple is
    /// refused with a temporary error. A retry once the initial wait has passed verifies the triple,
    /// which then passes until it stays unused for the checked period; an unverified triple is
    /// forgotten after the unchecked period. The records live in a bounded hash table that is saved
    /// to a file and exchanged between cluster nodes.
    /// </summary>
    internal class XmonGreylistingEngine
    {
        [Flags]
        internal enum DATABASE : uint
        {
            DATABASE_VALUES_UPDATED = 0x00000001,
        }

        private sealed class Record
        {
            public string m_sKey;
            public long m_nFirstSeen;   // UTC ticks of the attempt that created the record
            public long m_nLastSeen;    // UTC ticks of the last change (creation, pass)
            public bool m_bVerified;

            public Record Clone()
            {
                return (Record)MemberwiseClone();
            }
        }

        private const string DATA_FILE_NAME = "XmonGreylisting.dat";

        private static readonly Regex s_reIp = new Regex(@"(?:[\s[(])\b([0-9a-fA-F:.]+)", RegexOptions.Compiled);

        private readonly object m_cLock = new object();
        private readonly object m_cSaveLock = new object();
        private readonly object m_cStatLock = new object();
        private readonly List<Record>[] m_arrBuckets;
        private readonly int m_nItemListSize;

        private long m_nInitialWait;        // ticks
        private long m_nCheckedExpire;      // ticks
        private long m_nUncheckedExpire;    // ticks
        private bool m_bUseSenderDomainOnly;
        private string m_sStatusCode;
        private string m_sEnhancedStatusCode;
        private string m_sStatusDescription;
        private DateTime m_dtLastExport = DateTime.MinValue;

        /// <summary>
        /// The engine's clock (UTC); tests move it instead of waiting.
        /// </summary>
        internal Func<DateTime> m_fnUtcNow = () => DateTime.UtcNow;

        public XmonGreylistingEngine(uint nDataHashMapSize, uint nDataHashMapItemListSize)
        {
            m_arrBuckets = new List<Record>[Math.Max(nDataHashMapSize, 1u)];
            m_nItemListSize = (int)Math.Max(nDataHashMapItemListSize, 1u);
            SetParameters(Constants.DEFAULT_INITIAL_WAITRETRY_TIMEOUT, Constants.DEFAULT_CHECKED_CONNECTIONS_TIMEOUT,
                          Constants.DEFAULT_NONCHECKED_CONNECTIONS_TIMEOUT, Constants.DEFAULT_USE_SENDER_DOMAIN_ONLY);
            SetCustomSmtpResponse(0, null, null);
            StartCounters();
        }

        public DateTime LastExportTime
        {
            get { return m_dtLastExport; }
        }

        public void SetParameters(uint nInitialWaitRetryPeriod_m, uint nCheckedConnectionsExpirePeriod_m, uint nNonCheckedConnectionsExpirePeriod_m, bool bUseSenderDomainOnly)
        {
            lock (m_cLock)
            {
                m_nInitialWait = TimeSpan.TicksPerMinute * nInitialWaitRetryPeriod_m;
                m_nCheckedExpire = TimeSpan.TicksPerMinute * nCheckedConnectionsExpirePeriod_m;
                m_nUncheckedExpire = TimeSpan.TicksPerMinute * nNonCheckedConnectionsExpirePeriod_m;
                m_bUseSenderDomainOnly = bUseSenderDomainOnly;
            }
        }

        /// <summary>
        /// Empty values fall back to the default temporary greylisting response.
        /// </summary>
        public void SetCustomSmtpResponse(uint nSmtpStatusCode, string sSmtpEnhancedStatusCode, string sSmtpStatusDescription)
        {
            lock (m_cLock)
            {
                m_sStatusCode = (nSmtpStatusCode != 0 ? nSmtpStatusCode : Constants.DEFAULT_GL_REJECT_RESPONSE_CODE1).ToString();
                m_sEnhancedStatusCode = string.IsNullOrEmpty(sSmtpEnhancedStatusCode) ? Constants.DEFAULT_GL_REJECT_RESPONSE_CODE2 : sSmtpEnhancedStatusCode;
                m_sStatusDescription = string.IsNullOrEmpty(sSmtpStatusDescription) ? Constants.DEFAULT_GL_REJECT_RESPONSE_CODE3 : sSmtpStatusDescription;
            }
        }

        /// <summary>
        /// RCPT TO check. A client address that is private or loopback is an internal hop, not the
        /// sender: the decision then waits for the Received headers (CheckConnectionWithHeaders).
        /// </summary>
        public GL_RESULT CheckConnection(SmtpServer cServer, ReceiveCommandEventSource cSource, RcptCommandEventArgs cArgs, ref bool bGreylistingWithHeaders, ref int nComputedScore, ref long nSenderReputationIP, XmonSmtpReceiveAgent.SPF_RESULTS eSpfResult)
        {
            nComputedScore = 0;
            nSenderReputationIP = 0;

            IPAddress cIp = GetSessionAddress(cArgs.SmtpSession);
            if (cIp == null || IsPrivateOrLoopback(cIp))
            {
                bGreylistingWithHeaders = true;
                return GL_RESULT.GL_RESULT_WAIT_FOR_HEADERS;
            }

            if (Check(MakeKey(cIp, cArgs.MailItem.FromAddress, cArgs.RecipientAddress)))
            {
                return GL_RESULT.GL_RESULT_NONE;
            }
            cSource.RejectCommand(GetResponse());
            return GL_RESULT.GL_RESULT_REJECT;
        }

        /// <summary>
        /// End-of-headers check with the sender's address taken from the Received headers (the first
        /// public one). Every envelope recipient is checked; one refusal refuses the message.
        /// </summary>
        public GL_RESULT CheckConnectionWithHeaders(SmtpServer cServer, ReceiveMessageEventSource cSource, EndOfHeadersEventArgs cArgs, RoutingAddress cSender, ref int nComputedScore, ref long nSenderReputationIP)
        {
            nComputedScore = 0;
            nSenderReputationIP = 0;

            IPAddress cIp = GetIpFromReceivedHeaders(cArgs.Headers) ?? GetSessionAddress(cArgs.SmtpSession);
            bool bPass = true;

            foreach (EnvelopeRecipient cRecipient in cArgs.MailItem.Recipients)
            {
                // '&' and not '&&': every recipient gets its record.
                bPass &= Check(MakeKey(cIp, cSender, cRecipient.Address));
            }

            if (bPass)
            {
                return GL_RESULT.GL_RESULT_NONE;
            }
            cSource.RejectMessage(GetResponse());
            return GL_RESULT.GL_RESULT_REJECT;
        }

        public void IncrementBypassCounter()
        {
            CountStat(Constants.REGKEY_GL_STAT_COUNT_BYPASS);
        }

        /// <summary>
        /// Writes the records changed since nSince (UTC ticks), or all of them when nFull != 0 or
        /// nSince == 0. Returns false, writing nothing, when there is no record to send.
        /// </summary>
        public bool GetDatabase(long nSince, uint nFull, Stream cStream)
        {
            bool bFull = nFull != 0 || nSince == 0;
            List<Record> lstRecords = Collect(bFull ? 0 : nSince);

            if (lstRecords.Count == 0)
            {
                return false;
            }
            WriteRecords(cStream, lstRecords, bFull);
            return true;
        }

        /// <summary>
        /// Merges records from another node: the newer record wins. nLoaded gets
        /// DATABASE_VALUES_UPDATED when a local record was added or replaced.
        /// </summary>
        public void UpdateDatabase(byte[] arrBuffer, int nOffset, int nSize, ref uint nLoaded)
        {
            using (MemoryStream cStream = new MemoryStream(arrBuffer, nOffset, nSize, false))
            {
                if (Merge(cStream))
                {
                    nLoaded |= (uint)DATABASE.DATABASE_VALUES_UPDATED;
                }
            }
        }

        /// <summary>
        /// Writes the whole table to the data folder through a temporary file. Errors are logged.
        /// </summary>
        public void Save(string sDataDir)
        {
            m_dtLastExport = m_fnUtcNow();
            try
            {
                lock (m_cSaveLock)
                {
                    string sDir = NormaliseDir(sDataDir);
                    string sFile = Path.Combine(sDir, DATA_FILE_NAME);
                    string sTemp = sFile + ".tmp";

                    Directory.CreateDirectory(sDir);
                    using (FileStream cFile = new FileStream(sTemp, FileMode.Create, FileAccess.Write))
                    {
                        WriteRecords(cFile, Collect(0), true);
                    }
                    if (File.Exists(sFile))
                    {
                        File.Replace(sTemp, sFile, null);
                    }
                    else
                    {
                        File.Move(sTemp, sFile);
                    }
                }
            }
            catch (Exception ex)
            {
                XmonShared.LogError("XmonGreylistingEngine: Failed to save data. " + ex.ToString());
            }
        }

        /// <summary>
        /// Merges the saved table from the data folder; a missing file leaves the table as it is.
        /// </summary>
        public void Load(string sDataDir)
        {
            try
            {
                string sFile = Path.Combine(NormaliseDir(sDataDir), DATA_FILE_NAME);

                if (File.Exists(sFile))
                {
                    using (MemoryStream cStream = new MemoryStream(File.ReadAllBytes(sFile)))
                    {
                        Merge(cStream);
                    }
                }
            }
            catch (Exception ex)
            {
                XmonShared.LogError("XmonGreylistingEngine: Failed to load data. " + ex.ToString());
            }
        }

        #region records

        /// <summary>
        /// Decides one attempt and returns true when it passes.
        /// </summary>
        private bool Check(string sKey)
        {
            bool bPass;
            bool bVerified = false;

            lock (m_cLock)
            {
                long nNow = m_fnUtcNow().Ticks;
                List<Record> lstBucket = GetBucket(sKey);
                Record cRecord = lstBucket.Find(r => r.m_sKey == sKey);

                if (cRecord != null && IsExpired(cRecord, nNow))
                {
                    lstBucket.Remove(cRecord);
                    cRecord = null;
                }

                if (cRecord == null)
                {
                    Insert(lstBucket, new Record { m_sKey = sKey, m_nFirstSeen = nNow, m_nLastSeen = nNow });
                    bPass = false;
                }
                else if (!cRecord.m_bVerified && nNow < cRecord.m_nFirstSeen + m_nInitialWait)
                {
                    bPass = false;
                }
                else
                {
                    bVerified = !cRecord.m_bVerified;
                    cRecord.m_bVerified = true;
                    cRecord.m_nLastSeen = nNow;
                    bPass = true;
                }
            }

            CountStat(Constants.REGKEY_GL_STAT_COUNT_RECEIVED);
            CountStat(bPass ? Constants.REGKEY_GL_STAT_COUNT_PASSED : Constants.REGKEY_GL_STAT_COUNT_BLOCKED);
            if (bVerified)
            {
                CountStat(Constants.REGKEY_GL_STAT_COUNT_VERIFIED);
            }
            return bPass;
        }

        private string MakeKey(IPAddress cIp, RoutingAddress cSender, RoutingAddress cRecipient)
        {
            string sSender = m_bUseSenderDomainOnly ? cSender.DomainPart : cSender.ToString();

            return (cIp + "|" + sSender + "|" + cRecipient.ToString()).ToLowerInvariant();
        }

        private List<Record> GetBucket(string sKey)
        {
            int nIndex = (int)((uint)sKey.GetHashCode() % (uint)m_arrBuckets.Length);

            return m_arrBuckets[nIndex] ?? (m_arrBuckets[nIndex] = new List<Record>());
        }

        private bool IsExpired(Record cRecord, long nNow)
        {
            return cRecord.m_bVerified ? nNow > cRecord.m_nLastSeen + m_nCheckedExpire
                                       : nNow > cRecord.m_nFirstSeen + m_nUncheckedExpire;
        }

        /// <summary>
        /// A total order of the versions of one record (the later change wins), so that merging
        /// nodes agree on the same version.
        /// </summary>
        private static int CompareVersions(Record cA, Record cB)
        {
            int nRet = cA.m_nLastSeen.CompareTo(cB.m_nLastSeen);

            if (nRet == 0)
            {
                nRet = cA.m_bVerified.CompareTo(cB.m_bVerified);
            }
            return nRet != 0 ? nRet : cA.m_nFirstSeen.CompareTo(cB.m_nFirstSeen);
        }

        /// <summary>
        /// Adds the record; a full bucket drops its oldest record (which may be the new one).
        /// Returns true when the new record stays.
        /// </summary>
        private bool Insert(List<Record> lstBucket, Record cRecord)
        {
            lstBucket.Add(cRecord);
            if (lstBucket.Count <= m_nItemListSize)
            {
                return true;
            }

            Record cOldest = lstBucket[0];
            foreach (Record cItem in lstBucket)
            {
                if (CompareVersions(cItem, cOldest) < 0)
                {
                    cOldest = cItem;
                }
            }
            lstBucket.Remove(cOldest);
            return cOldest != cRecord;
        }

        /// <summary>
        /// Copies of the live records changed at or after nSince.
        /// </summary>
        private List<Record> Collect(long nSince)
        {
            List<Record> lstRecords = new List<Record>();

            lock (m_cLock)
            {
                long nNow = m_fnUtcNow().Ticks;

                foreach (List<Record> lstBucket in m_arrBuckets)
                {
                    if (lstBucket != null)
                    {
                        foreach (Record cRecord in lstBucket)
                        {
                            if (cRecord.m_nLastSeen >= nSince && !IsExpired(cRecord, nNow))
                            {
                                lstRecords.Add(cRecord.Clone());
                            }
                        }
                    }
                }
            }
            return lstRecords;
        }

        /// <summary>
        /// Format: uint32 flags (GREYLISTING_DATABASE_FLAGS_INIT for a whole table), int32 count,
        /// then per record: key (BinaryWriter string), int64 first seen, int64 last seen, bool verified.
        /// </summary>
        private static void WriteRecords(Stream cStream, List<Record> lstRecords, bool bFull)
        {
            BinaryWriter cWriter = new BinaryWriter(cStream, Encoding.UTF8, true);

            cWriter.Write(bFull ? Constants.GREYLISTING_DATABASE_FLAGS_INIT : 0u);
            cWriter.Write(lstRecords.Count);
            foreach (Record cRecord in lstRecords)
            {
                cWriter.Write(cRecord.m_sKey);
                cWriter.Write(cRecord.m_nFirstSeen);
                cWriter.Write(cRecord.m_nLastSeen);
                cWriter.Write(cRecord.m_bVerified);
            }
            cWriter.Flush();
        }

        /// <summary>
        /// Merges records written by WriteRecords; returns true when a local record changed.
        /// Expired records and versions not newer than the local one are skipped.
        /// </summary>
        private bool Merge(Stream cStream)
        {
            List<Record> lstRecords = new List<Record>();
            bool bUpdated = false;

            using (BinaryReader cReader = new BinaryReader(cStream, Encoding.UTF8, true))
            {
                cReader.ReadUInt32();
                for (int nCount = cReader.ReadInt32(); nCount > 0; nCount--)
                {
                    lstRecords.Add(new Record { m_sKey = cReader.ReadString(), m_nFirstSeen = cReader.ReadInt64(), m_nLastSeen = cReader.ReadInt64(), m_bVerified = cReader.ReadBoolean() });
                }
            }

            lock (m_cLock)
            {
                long nNow = m_fnUtcNow().Ticks;

                foreach (Record cRecord in lstRecords)
                {
                    if (IsExpired(cRecord, nNow))
                    {
                        continue;
                    }

                    List<Record> lstBucket = GetBucket(cRecord.m_sKey);
                    int nIndex = lstBucket.FindIndex(r => r.m_sKey == cRecord.m_sKey);

                    if (nIndex < 0)
                    {
                        bUpdated |= Insert(lstBucket, cRecord);
                    }
                    else if (CompareVersions(cRecord, lstBucket[nIndex]) > 0)
                    {
                        lstBucket[nIndex] = cRecord;
                        bUpdated = true;
                    }
                }
            }
            return bUpdated;
        }

        #endregion

        #region helpers

        private SmtpResponse GetResponse()
        {
            lock (m_cLock)
            {
                return new SmtpResponse(m_sStatusCode, m_sEnhancedStatusCode, m_sStatusDescription);
            }
        }

        private static string NormaliseDir(string sDataDir)
        {
            return sDataDir.Replace('\\', Path.DirectorySeparatorChar);
        }

        private static IPAddress GetSessionAddress(SmtpSession cSession)
        {
            IPAddress cIp = cSession?.LastExternalIPAddress;

            if (cIp == null || cIp.Equals(IPAddress.Any))
            {
                cIp = cSession?.RemoteEndPoint?.Address;
            }
            return cIp;
        }

        /// <summary>
        /// The first public IPv4/IPv6 address in the Received headers (FromTcpInfo before From).
        /// </summary>
        private static IPAddress GetIpFromReceivedHeaders(HeaderList cHeaders)
        {
            if (cHeaders == null)
            {
                return null;
            }

            foreach (Header cHeader in cHeaders.FindAll(HeaderId.Received))
            {
                ReceivedHeader cReceived = cHeader as ReceivedHeader;
                string sText = cReceived?.FromTcpInfo ?? cReceived?.From;

                if (sText == null)
                {
                    continue;
                }

                foreach (Match cMatch in s_reIp.Matches(" " + sText))
                {
                    string sIp = cMatch.Groups[1].Value;

                    if (sIp.IndexOfAny(new[] { '.', ':' }) >= 0 && IPAddress.TryParse(sIp.TrimEnd('.'), out IPAddress cIp) && !IsPrivateOrLoopback(cIp))
                    {
                        return cIp;
                    }
                }
            }
            return null;
        }

        private static bool IsPrivateOrLoopback(IPAddress cIp)
        {
            byte[] arrBytes = cIp.GetAddressBytes();

            if (IPAddress.IsLoopback(cIp))
            {
                return true;
            }
            if (cIp.AddressFamily == AddressFamily.InterNetwork)
            {
                return arrBytes[0] == 10 || (arrBytes[0] == 172 && arrBytes[1] >= 16 && arrBytes[1] < 32) || (arrBytes[0] == 192 && arrBytes[1] == 168);
            }
            return (arrBytes[0] & 0xFC) == 0xFC;
        }

        /// <summary>
        /// The counters start (at zero, with their reset time) when the registry has no reset time yet.
        /// </summary>
        private void StartCounters()
        {
            try
            {
                lock (m_cStatLock)
                {
                    if (Convert.ToInt64(XmonShared.ReadRegistryKey_Safe(Constants.REGPATH_MAILSERVER_STATS, Constants.REGKEY_GL_STAT_LAST_RESET_TIME, 0L)) == 0)
                    {
                        foreach (string sName in new[] { Constants.REGKEY_GL_STAT_COUNT_RECEIVED, Constants.REGKEY_GL_STAT_COUNT_VERIFIED, Constants.REGKEY_GL_STAT_COUNT_BLOCKED,
                                                         Constants.REGKEY_GL_STAT_COUNT_PASSED, Constants.REGKEY_GL_STAT_COUNT_BYPASS })
                        {
                            Registry.SetValue(Constants.REGPATH_MAILSERVER_STATS, sName, 0, RegistryValueKind.DWord);
                        }
                        Registry.SetValue(Constants.REGPATH_MAILSERVER_STATS, Constants.REGKEY_GL_STAT_LAST_RESET_TIME, DateTime.UtcNow.ToFileTimeUtc(), RegistryValueKind.QWord);
                    }
                }
            }
            catch (Exception ex)
            {
                XmonShared.LogError("XmonGreylistingEngine: Failed to start the statistics. " + ex.ToString());
            }
        }

        private void CountStat(string sName)
        {
            try
            {
                lock (m_cStatLock)
                {
                    long nValue = Convert.ToInt64(XmonShared.ReadRegistryKey_Safe(Constants.REGPATH_MAILSERVER_STATS, sName, 0));
                    Registry.SetValue(Constants.REGPATH_MAILSERVER_STATS, sName, unchecked((int)(nValue + 1)), RegistryValueKind.DWord);
                }
            }
            catch (Exception ex)
            {
                XmonShared.LogError("XmonGreylistingEngine: Failed to update the statistics. " + ex.ToString());
            }
        }

        #endregion
    }
}
