// Stand-in for the product's scanner service (XmonCom.MailScanner), which is another program of the
// product and not part of this repository. XmonShared.ConnectToMailScanner creates it through
// CreateObject("XmonCom.MailScanner"). It answers from the message and from its settings
// (ScannerSettings): the EICAR test string gets the action the settings name, SPF, ARC, NDR,
// recipient categories and IP range lists come from the settings, log texts go to its log, and the
// greylisting cluster data is relayed between the scanner objects of one process.
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using XmonAgent;
using ArcResults = XmonAgent.XmonSmtpReceiveAgent.ArcResults;
using NDR_RESULTS = XmonAgent.XmonShared.NDR_RESULTS;
using SPF_RESULTS = XmonAgent.XmonSmtpReceiveAgent.SPF_RESULTS;

namespace XmonCom
{
    [ComVisible(true)]
    [ProgId("XmonCom.MailScanner")]
    public class MailScanner : IMailScanner2, IMailScannerServices
    {
        private const int STATUS = (int)SMTPResultNParam.ESEADET_SRNP_NORMALIZED_STATUS, FLAGS = (int)SMTPResultNParam.ESEADET_SRNP_IO_FLAGS;
        private const string EICAR = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";
        private const string GREYLISTING_REGISTRY_KEY = @"HKEY_LOCAL_MACHINE\SOFTWARE\SOLVEREN\SOLVEREN Security\CurrentVersion\Plugins\01004101\Profiles\@My profile";
        private static readonly Encoding m_cLatin1 = Encoding.GetEncoding(28591);
        private static readonly object m_cLogSyncObject = new object();

        /// <summary>
        /// Greylisting cluster nodes of this process: the scanner objects of SMTP agent factories (they
        /// ask for the IP range lists every few seconds, or for cluster data), with the data the other
        /// nodes sent them and the time of their last such request.
        /// </summary>
        private static readonly Dictionary<MailScanner, ClusterNode> m_dictClusterNodes = new Dictionary<MailScanner, ClusterNode>();

        private sealed class ClusterNode
        {
            public readonly Queue<byte[]> m_cQueue = new Queue<byte[]>();
            public DateTime m_dtLastCall;
        }

        #region IMailScanner2

        /// <summary>
        /// Reads the message the agent stored, answers on a pool thread.
        /// </summary>
        public void Scan(string[] arrScanParams, uint[] arrScanNParams, IMailScannerReply2 cReply, int nScanParamsCount, int nScanNParamsCount)
        {
            string sName = arrScanParams[(int)SMTPParam.ESEADET_SP_SHMEM];
            if (string.IsNullOrEmpty(sName))
            {
                sName = arrScanParams[(int)SMTPParam.ESEADET_SP_TEMPFILE_PATH];
            }
            uint nSize = arrScanNParams[(int)SMTPNParam.ESEADET_SNP_STREAM_SIZE];
            string sMessageId = arrScanParams[(int)SMTPParam.ESEADET_SP_MSG_ID];

            ThreadPool.QueueUserWorkItem(o => ScanAndReply(sName, nSize, sMessageId, cReply));
        }

        private void ScanAndReply(string sName, uint nSize, string sMessageId, IMailScannerReply2 cReply)
        {
            int[] arrResultNData = new int[6];
            string[] arrResultData = Enumerable.Repeat(string.Empty, 6).ToArray();
            SOLVEREN.CSharedTempStream cResultStream = null;
            try
            {
                string sMessage;
                using (SOLVEREN.CSharedTempStream cStream = NewTempStream(nSize))
                using (MemoryStream cPlain = new MemoryStream())
                {
                    cStream.Update(sName, nSize);
                    cStream.Read(cPlain);
                    sMessage = m_cLatin1.GetString(cPlain.ToArray());
                }

                if (sMessage.IndexOf(EICAR, StringComparison.Ordinal) >= 0)
                {
                    ScannerSettings cSettings = ScannerSettings.Current;
                    string sAction = cSettings.Get("eicar_action", "clean").ToLowerInvariant();
                    LogText(string.Format("Scan: EICAR test string found in message {0}, action {1}", sMessageId, sAction));
                    switch (sAction)
                    {
                        case "drop":
                            arrResultNData[STATUS] = 3;
                            break;
                        case "reject":
                            arrResultNData[STATUS] = 2;
                            arrResultData[5] = cSettings.Get("reject_text");
                            break;
                        case "tempreject":
                            arrResultNData[STATUS] = 4;
                            break;
                        case "quarantine":
                            arrResultNData[STATUS] = 1;
                            arrResultNData[FLAGS] = (int)IOFlags.IO_FLAG_REASON_AV;
                            break;
                        default:
                            // clean: every line holding the test string is removed
                            for (int nAt; (nAt = sMessage.IndexOf(EICAR, StringComparison.Ordinal)) >= 0;)
                            {
                                int nStart = sMessage.LastIndexOf('\n', nAt) + 1, nEnd = sMessage.IndexOf('\n', nAt);
                                sMessage = sMessage.Remove(nStart, (nEnd < 0 ? sMessage.Length : nEnd + 1) - nStart);
                            }
                            byte[] arrCleaned = m_cLatin1.GetBytes(sMessage);
                            cResultStream = NewTempStream((uint)arrCleaned.Length);
                            uint nWritten = cResultStream.Write(new MemoryStream(arrCleaned));
                            arrResultData[(int)SMTPResultParam.ESEADET_SRP_RESULT_MESSAGE_SHMEM] = cResultStream.ShmemName ?? cResultStream.FilePath;
                            arrResultNData[(int)SMTPResultNParam.ESEADET_SRNP_RESULT_MESSAGE_SIZE] = (int)nWritten;
                            arrResultNData[FLAGS] = (int)IOFlags.IO_FLAG_MESSAGE_MODIFIED;
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // a message that cannot be read cannot be called clean: the sender is to try later
                LogText(string.Format("Scan: message {0} not scanned, temporary reject. {1}: {2}", sMessageId, ex.GetType().Name, ex.Message));
                arrResultNData = new int[6];
                arrResultNData[STATUS] = 4;
            }

            try
            {
                cReply.OnScanFinished(arrResultNData, arrResultData);
            }
            catch (Exception ex)
            {
                LogText("Scan: reply failed. " + ex);
            }
            finally
            {
                cResultStream?.Dispose();
            }
        }

        private static SOLVEREN.CSharedTempStream NewTempStream(uint nSize)
        {
            return new SOLVEREN.CSharedTempStream(Path.GetTempPath(), "SOLVEREN\\XMON\\", "SC", nSize, new CStreamLog(), 1048576u, 1024u, "XmonCom", true);
        }

        #endregion

        #region IMailScannerServices

        public void LogText(string sText)
        {
            string sLine = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}", DateTime.Now, Thread.CurrentThread.ManagedThreadId, sText);
            string sLogFile = ScannerSettings.Current.Get("log_file");
            lock (m_cLogSyncObject)
            {
                if (sLogFile.Length > 0)
                {
                    File.AppendAllText(sLogFile, sLine + Environment.NewLine);
                }
                else
                {
                    Console.Error.WriteLine(sLine);
                }
            }
        }

        /// <summary>
        /// The texts are resources of the service; the log names the id and the agent's constant.
        /// </summary>
        public void LogTextById(uint nTextId)
        {
            string sName = Enum.IsDefined(typeof(MAILSCANNER_LOG_TEXTS), nTextId) ? ((MAILSCANNER_LOG_TEXTS)nTextId).ToString() :
                typeof(XmonAgent.Constants).GetFields(BindingFlags.Static | BindingFlags.NonPublic)
                    .Where(f => f.IsLiteral && f.Name.StartsWith("IDS_") && f.FieldType == typeof(uint) && (uint)f.GetRawConstantValue() == nTextId)
                    .Select(f => f.Name).FirstOrDefault();
            LogText(string.Format("Text {0}{1}", nTextId, sName != null ? " (" + sName + ")" : ""));
        }

        /// <summary>
        /// Requests as XmonShared and the agents send them (_MAILSCANNER_IOCTL_CODE): strings are
        /// UTF-8, each ended by '\0'; an answer that does not fit gives its size as 4 bytes.
        /// </summary>
        public void Ioctl(uint nDomain, uint nCode, IntPtr pInBuffer, uint nInBufferSize, IntPtr pOutBuffer, uint nOutBufferSize, out uint nBytesReturned, out uint nResult)
        {
            nBytesReturned = 0;
            nResult = 0;
            byte[] arrIn = new byte[pInBuffer == IntPtr.Zero ? 0 : nInBufferSize];
            if (arrIn.Length > 0)
            {
                Marshal.Copy(pInBuffer, arrIn, 0, arrIn.Length);
            }
            string[] arrStrings = Encoding.UTF8.GetString(arrIn).Split('\0');
            uint? nAnswer = null;
            byte[] arrOut = null;
            try
            {
                ScannerSettings cSettings = ScannerSettings.Current;
                if (nCode == (uint)_MAILSCANNER_IOCTL_CODE.MAILSCANNER_IOCTL_CODE_IP_RANGE_LIST)
                {
                    RelayClusterData(null, IntPtr.Zero, 0, out nBytesReturned, out nResult);
                }
                switch (nCode)
                {
                    case (uint)_MAILSCANNER_IOCTL_CODE.MAILSCANNER_IOCTL_CODE_SPF_CHECK:
                        nAnswer = (uint)CheckSpf(cSettings, arrStrings);
                        break;
                    case (uint)_MAILSCANNER_IOCTL_CODE.MAILSCANNER_IOCTL_CODE_ARC_CHECK:
                        string[] arrSeals = arrStrings.Select(s => s.TrimStart('\r', '\n')).Where(s => Regex.IsMatch(s, @"^ARC-Seal\s*:", RegexOptions.IgnoreCase)).ToArray();
                        Func<string, string, string> fnTag = (sSeal, sTag) => Regex.Match(sSeal, @"[:;]\s*" + sTag + @"\s*=\s*([^;\s]*)", RegexOptions.IgnoreCase).Groups[1].Value.ToLowerInvariant();
                        // Verified: a seal with cv=pass or cv=none from a trusted sealer, and no seal with cv=fail
                        nAnswer = (uint)(arrSeals.Length == 0 ? ArcResults.NotApplicable :
                            arrSeals.Any(s => (fnTag(s, "cv") == "pass" || fnTag(s, "cv") == "none") && cSettings.ListContains("arc_trusted_sealers", fnTag(s, "d"))) &&
                            !arrSeals.Any(s => fnTag(s, "cv") == "fail") ? ArcResults.Verified : ArcResults.NotVerified);
                        break;
                    case (uint)_MAILSCANNER_IOCTL_CODE.MAILSCANNER_IOCTL_CODE_GREYLISTING_DATABASE_SET:
                    case (uint)_MAILSCANNER_IOCTL_CODE.MAILSCANNER_IOCTL_CODE_GREYLISTING_DATABASE_GET:
                        RelayClusterData(nCode == (uint)_MAILSCANNER_IOCTL_CODE.MAILSCANNER_IOCTL_CODE_GREYLISTING_DATABASE_SET ? arrIn : null,
                            pOutBuffer, nOutBufferSize, out nBytesReturned, out nResult);
                        break;
                    case (uint)_MAILSCANNER_IOCTL_CODE.MAILSCANNER_IOCTL_CODE_NDR_CHECK:
                        // the X-SOLVEREN-NDR value is the hex HMAC-SHA256 of the checksum input keyed with ndr_secret
                        string sSecret = cSettings.Get("ndr_secret");
                        using (HMACSHA256 cHmac = new HMACSHA256(Encoding.UTF8.GetBytes(sSecret)))
                        {
                            string sExpected = string.Concat(cHmac.ComputeHash(Encoding.UTF8.GetBytes(Item(arrStrings, 1))).Select(b => b.ToString("x2")));
                            nAnswer = (uint)(sSecret.Length > 0 && string.Equals(arrStrings[0], sExpected, StringComparison.OrdinalIgnoreCase) ? NDR_RESULTS.NDR_PASS : NDR_RESULTS.NDR_FAIL);
                        }
                        break;
                    case (uint)_MAILSCANNER_IOCTL_CODE.MAILSCANNER_IOCTL_CODE_RECIPIENTS_CATEGORY:
                        AgentRecipientCategory eCategory = 0;
                        foreach (string sRecipient in arrStrings.Select(s => s.Trim(' ', '<', '>')).Where(s => s.Length > 0))
                        {
                            bool bNoQuarantine = cSettings.ListContains("noquarantine_recipients", sRecipient);
                            if (bNoQuarantine || cSettings.ListContains("registered_recipients", sRecipient))
                            {
                                eCategory |= AgentRecipientCategory.kCatFlagRegistered | (bNoQuarantine ? AgentRecipientCategory.kCatFlagRegisteredNoQuarantine : 0);
                            }
                        }
                        nAnswer = (uint)eCategory;
                        break;
                    case (uint)_MAILSCANNER_IOCTL_CODE.MAILSCANNER_IOCTL_CODE_SMTP_PROTECTION_EVENT:
                        LogText(string.Format("SMTP protection event {0}/0x{1:X}: action {2}, sender reputation {3}, result {4}, protection {5}, ip {6}, helo {7}, sender {8}, recipients {9}",
                            Enumerable.Range(0, 6).Select(i => (object)BitConverter.ToUInt32(arrIn, 4 * i))
                                .Concat(Encoding.UTF8.GetString(arrIn, 24, arrIn.Length - 24).Split('\0').Concat(new[] { "", "", "", "" }).Take(4)).ToArray()));
                        break;
                    case (uint)_MAILSCANNER_IOCTL_CODE.MAILSCANNER_IOCTL_CODE_IP_RANGE_LIST:
                        arrOut = BuildIpRangeList(cSettings);
                        break;
                    case (uint)IMailScannerServices.SVCCTRLCMDS.SVC_IOCTRL_STATISTICS:
                        LogText(string.Format("Statistics: command {0}, type {1}, {2} ms",
                            BitConverter.ToUInt32(arrIn, 0), BitConverter.ToUInt32(arrIn, 4), BitConverter.ToUInt32(arrIn, 8)));
                        break;
                    default:
                        throw new ArgumentException("unknown code");
                }
            }
            catch (Exception ex)
            {
                LogText(string.Format("Ioctl {0} failed. {1}: {2}", nCode, ex.GetType().Name, ex.Message));
                nResult = 1;
                return;
            }
            if (nAnswer.HasValue || arrOut != null)
            {
                WriteAnswer(arrOut ?? BitConverter.GetBytes(nAnswer.Value), pOutBuffer, nOutBufferSize, out nBytesReturned, out nResult);
            }
        }

        private static void WriteAnswer(byte[] arrOut, IntPtr pOutBuffer, uint nOutBufferSize, out uint nBytesReturned, out uint nResult)
        {
            nBytesReturned = 0;
            nResult = 0;
            if (pOutBuffer == IntPtr.Zero || nOutBufferSize < sizeof(uint))
            {
                nResult = 1;
            }
            else if (arrOut.Length > nOutBufferSize)
            {
                Marshal.WriteInt32(pOutBuffer, arrOut.Length);
                nBytesReturned = sizeof(uint);
            }
            else
            {
                Marshal.Copy(arrOut, 0, pOutBuffer, arrOut.Length);
                nBytesReturned = (uint)arrOut.Length;
            }
        }

        private static string Item(string[] arrItems, int nIndex)
        {
            return nIndex < arrItems.Length ? arrItems[nIndex] : string.Empty;
        }

        #endregion

        #region Checks

        /// <summary>
        /// In: sender or its domain, HELO, IP, original IP, stage. The record is the setting
        /// "spf.&lt;domain&gt;": ip4, ip6 and all mechanisms with the qualifiers + - ~ ?; the first
        /// one that matches the original IP (else the IP) decides, none matching gives neutral.
        /// </summary>
        private static SPF_RESULTS CheckSpf(ScannerSettings cSettings, string[] arrIn)
        {
            string sSender = arrIn[0].Trim(' ', '<', '>');
            string sDomain = sSender.Substring(sSender.LastIndexOf('@') + 1);
            string sRecord = cSettings.Get("spf." + sDomain);
            IPAddress cAddress;
            if (sSender.Length == 0 || sDomain.Length == 0 || sRecord.Length == 0)
            {
                return sSender.Length == 0 ? SPF_RESULTS.ERR_EMPTY_MAIL_FROM : sDomain.Length == 0 ? SPF_RESULTS.ERR_EMPTY_DOMAIN : SPF_RESULTS.NONE;
            }
            if (!IPAddress.TryParse(Item(arrIn, 3).Length > 0 ? Item(arrIn, 3) : Item(arrIn, 2), out cAddress))
            {
                return SPF_RESULTS.PERMERROR;
            }
            byte[] arrAddress = (cAddress.IsIPv4MappedToIPv6 ? cAddress.MapToIPv4() : cAddress).GetAddressBytes();

            foreach (string sTerm in sRecord.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).Where(s => !s.Equals("v=spf1", StringComparison.OrdinalIgnoreCase)))
            {
                int nQualifier = Math.Max("+-~?".IndexOf(sTerm[0]), 0);
                string sMechanism = sTerm.Substring("+-~?".IndexOf(sTerm[0]) < 0 ? 0 : 1).ToLowerInvariant();
                byte[] arrFrom, arrTo;
                bool bMatch = sMechanism == "all";
                if (!bMatch)
                {
                    if (!(sMechanism.StartsWith("ip4:") || sMechanism.StartsWith("ip6:")) || !ParseRange(sMechanism.Substring(4), out arrFrom, out arrTo) ||
                        (arrFrom.Length == 4) != (sMechanism[2] == '4'))
                    {
                        return SPF_RESULTS.PERMERROR;
                    }
                    bMatch = arrFrom.Length == arrAddress.Length && Compare(arrFrom, arrAddress) <= 0 && Compare(arrAddress, arrTo) <= 0;
                }
                if (bMatch)
                {
                    return new[] { SPF_RESULTS.EQ_PASS, SPF_RESULTS.EQ_FAIL, SPF_RESULTS.EQ_SOFTFAIL, SPF_RESULTS.EQ_NEUTRAL }[nQualifier];
                }
            }
            return SPF_RESULTS.EQ_NEUTRAL;
        }

        /// <summary>
        /// Lists 0-6 from "ip_range_list.&lt;n&gt;": an IP_RANGE_LIST header followed, list by list,
        /// by the list's IP4_RANGE records (host byte order) and IP6_RANGE records.
        /// </summary>
        private static byte[] BuildIpRangeList(ScannerSettings cSettings)
        {
            int nLists = (int)XmonAgent.Constants.IP_RANGE_LIST_COUNT;
            uint[] arrHeader = new uint[1 + 4 * nLists];
            MemoryStream cStream = new MemoryStream();
            BinaryWriter cWriter = new BinaryWriter(cStream);
            cStream.SetLength(Marshal.SizeOf(typeof(XmonSmtpAgentFactory.IP_RANGE_LIST)));
            cStream.Position = cStream.Length;
            for (int i = 0; i < nLists; i++)
            {
                List<byte[][]> lstRanges = new List<byte[][]>();
                foreach (string sRange in cSettings.GetList("ip_range_list." + i))
                {
                    byte[] arrFrom, arrTo;
                    if (!ParseRange(sRange, out arrFrom, out arrTo))
                    {
                        throw new FormatException("invalid range " + sRange + " in ip_range_list." + i);
                    }
                    lstRanges.Add(new[] { arrFrom, arrTo });
                }
                for (int nFamily = 0; nFamily < 2; nFamily++)
                {
                    byte[][][] arrRanges = lstRanges.Where(r => r[0].Length == (nFamily == 0 ? 4 : 16)).ToArray();
                    arrHeader[1 + 2 * nFamily * nLists + i] = (uint)arrRanges.Length;
                    arrHeader[1 + (2 * nFamily + 1) * nLists + i] = (uint)cStream.Position;
                    foreach (byte[] arrAddress in arrRanges.SelectMany(r => r))
                    {
                        cWriter.Write(nFamily == 0 ? BitConverter.GetBytes(IPAddress.NetworkToHostOrder(BitConverter.ToInt32(arrAddress, 0))) : arrAddress);
                    }
                }
            }
            arrHeader[0] = (uint)cStream.Length;
            cStream.Position = 0;
            Array.ForEach(arrHeader, cWriter.Write);
            return cStream.ToArray();
        }

        /// <summary>
        /// "address", "address/prefix" or "from-to", IPv4 or IPv6: first and last address in
        /// network byte order.
        /// </summary>
        private static bool ParseRange(string sRange, out byte[] arrFrom, out byte[] arrTo)
        {
            string[] arrParts = sRange.Split('-', '/');
            IPAddress cFrom, cTo = null;
            int nPrefix = -1;
            arrFrom = arrTo = null;
            if (arrParts.Length > 2 || !IPAddress.TryParse(arrParts[0], out cFrom) || (arrParts.Length == 2 && (sRange.Contains("/") ?
                !int.TryParse(arrParts[1], out nPrefix) || nPrefix > cFrom.GetAddressBytes().Length * 8 :
                !IPAddress.TryParse(arrParts[1], out cTo) || cTo.AddressFamily != cFrom.AddressFamily)))
            {
                return false;
            }
            arrFrom = cFrom.GetAddressBytes();
            arrTo = (cTo ?? cFrom).GetAddressBytes();
            for (int nBit = nPrefix < 0 ? arrFrom.Length * 8 : nPrefix; nBit < arrFrom.Length * 8; nBit++)
            {
                arrFrom[nBit / 8] &= (byte)~(0x80 >> (nBit % 8));
                arrTo[nBit / 8] |= (byte)(0x80 >> (nBit % 8));
            }
            return Compare(arrFrom, arrTo) <= 0;
        }

        private static int Compare(byte[] arrA, byte[] arrB)
        {
            for (int i = 0; i < arrA.Length; i++)
            {
                if (arrA[i] != arrB[i])
                {
                    return arrA[i] < arrB[i] ? -1 : 1;
                }
            }
            return 0;
        }

        #endregion

        #region Greylisting cluster

        /// <summary>
        /// SET (arrData given) queues the data once for each other node; GET hands this node the
        /// oldest data queued for it; a call without output buffer only marks the node alive. Nodes
        /// silent for 30 seconds (their factory has closed) are dropped. The machine-wide registry
        /// value is 1 while some node has data waiting; a GET that finds nothing for its own node
        /// while another one's data waits pauses a second, so that node's poll loop does not spin.
        /// </summary>
        private void RelayClusterData(byte[] arrData, IntPtr pOutBuffer, uint nOutBufferSize, out uint nBytesReturned, out uint nResult)
        {
            nBytesReturned = 0;
            nResult = 0;
            lock (m_dictClusterNodes)
            {
                ClusterNode cOwn;
                if (!m_dictClusterNodes.TryGetValue(this, out cOwn))
                {
                    m_dictClusterNodes[this] = cOwn = new ClusterNode();
                }
                cOwn.m_dtLastCall = DateTime.UtcNow;
                foreach (MailScanner cNode in m_dictClusterNodes.Keys.ToList())
                {
                    if (DateTime.UtcNow - m_dictClusterNodes[cNode].m_dtLastCall > TimeSpan.FromSeconds(30))
                    {
                        m_dictClusterNodes.Remove(cNode);
                    }
                    else if (arrData != null && cNode != this)
                    {
                        m_dictClusterNodes[cNode].m_cQueue.Enqueue(arrData);
                    }
                }
                if (pOutBuffer != IntPtr.Zero && cOwn.m_cQueue.Count == 0 && m_dictClusterNodes.Values.Any(c => c.m_cQueue.Count > 0))
                {
                    Monitor.Wait(m_dictClusterNodes, 1000);
                }
                if (pOutBuffer != IntPtr.Zero && cOwn.m_cQueue.Count > 0)
                {
                    WriteAnswer(cOwn.m_cQueue.Peek(), pOutBuffer, nOutBufferSize, out nBytesReturned, out nResult);
                    if (nResult == 0 && nBytesReturned == cOwn.m_cQueue.Peek().Length)
                    {
                        cOwn.m_cQueue.Dequeue();
                    }
                }
                Monitor.PulseAll(m_dictClusterNodes);
                try
                {
                    Registry.SetValue(GREYLISTING_REGISTRY_KEY, "GreylistingClusterDataAvailable", m_dictClusterNodes.Values.Any(c => c.m_cQueue.Count > 0) ? 1 : 0, RegistryValueKind.DWord);
                }
                catch (Exception ex)
                {
                    LogText("Greylisting cluster: registry value not written. " + ex.Message);
                }
            }
        }

        #endregion
    }
}
