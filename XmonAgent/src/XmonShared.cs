/*
 * Static helpers shared by the Exchange transport agents. They read registry values and strings
 * from a resource DLL, write errors to the event log, and inspect a message: headers, recipients,
 * attachments, links, and the headers of a bounced message inside an NDR. They also match an
 * address against IP ranges and send requests to the scanner COM object through Ioctl, packing
 * inputs as NUL-terminated UTF-8 strings. A quarantine notice is written in three steps on one
 * stream: BeginQuarantineMail, then the caller writes the original message, then EndQuarantineMail
 * with the same quarantine id. EnableEventLog is the only shared state; it decides whether
 * LogError writes anything.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Email;
using AgentConstants = XmonAgent.Constants;

namespace XmonAgent
{
    /// <summary>
    /// Helpers shared by the agents.
    /// </summary>
    internal static class XmonShared
    {
        #region Nested types

        /// <summary>
        /// Result of IoctlNdrCheck, cast straight from the scanner's 4-byte reply, so these numbers
        /// have to match what the scanner returns. NDR_NOT_EVALUATED is also returned when there is
        /// no scanner, the request throws, or the reply is short.
        /// </summary>
        public enum NDR_RESULTS
        {
            NDR_PROTECTION_OFF = 0,
            NDR_IS_NOT_NDR = 1,
            NDR_NOT_EVALUATED = 2,
            NDR_NO_HEADER = 3,
            NDR_PASS = 4,
            NDR_FAIL = 5,
        }

        /// <summary>
        /// Bit flags combined with OR. Four members reuse IOFlags bits.
        /// ON_DATA__ORIGINAL_IP_FROM_HEADER takes its own bit, 0x400, which has to stay clear of
        /// those IOFlags bits or the two could not be told apart.
        /// </summary>
        [Flags]
        public enum XmonFlags : uint
        {
            XMON_FLAGS_NONE = 0,
            ON_DATA__MESSAGE_IS_SIGNED = IOFlags.IO_FLAG_IS_SIGNED,
            ON_DATA__MESSAGE_IS_ENCRYPTED = IOFlags.IO_FLAG_IS_ENCRYPTED,
            ON_DATA__ANTISPAM_BYPASS_REQUESTED = IOFlags.IO_FLAG_NO_ANTISPAM,
            ON_DATA__MESSAGE_IS_INTERNAL = IOFlags.IO_FLAG_IS_INTERNAL_MESSAGE,
            ON_DATA__ORIGINAL_IP_FROM_HEADER = 0x400,
        }

        public enum XmonEvents : uint
        {
            ON_DATA = NotifyClients.NTFY_CMD,
        }

        public enum QuarantineType : uint
        {
            MessageAsAttachment = 1,
            MessageAsAttachmentAndZip = 2,
        }

        public enum XMON_CUSTOM_DATA_SUPPLIERS
        {
            PID_CUSTOM_SUPP__MESSAGE_ID = SMTPParam.ESEADET_SP_MSG_ID,
        }

        public enum XmonStatisticData : uint
        {
            XMON_STATISTICS_TIME_SPENT_IN_CALLBACK = IStatisticsHandler.SVCSTATSCOMMANDS.SVCSTAT_IOCTRL_UPDATE_SCANNING_TIME,
        }

        /// <summary>
        /// Inside XmonShared the bare name Constants resolves to this nested class, which is why
        /// the agent-wide constants are reached through the AgentConstants alias instead.
        /// </summary>
        public static class Constants
        {
            public const uint EVS_DOMAIN_IOCTL_STATISTICS = (uint)IMailScannerServices.SVCCTRLCMDS.SVC_IOCTRL_STATISTICS;
        }

        #endregion Nested types

        #region Event log, scanner, registry, resources

        // Follows the LogExceptions setting; on until the settings are loaded.
        public static bool EnableEventLog { get; set; } = true;

        /// <summary>
        /// Writes nothing while EnableEventLog is false. Any exception from the event log is
        /// swallowed, so a call from an agent callback cannot throw.
        /// </summary>
        public static void LogError(string sMessage)
        {
            if (!EnableEventLog)
                return;
            try
            {
                EventLog.WriteEntry(AgentConstants.EVENT_LOG_SOURCE, sMessage, EventLogEntryType.Error);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The COM object is created from its ProgID; if it is not registered, CreateObject throws
        /// and the message lands in sError. Both interfaces must come from the same object. The ref
        /// outputs are assigned only when true is returned, and sError only when false is returned.
        /// </summary>
        public static bool ConnectToMailScanner(ref IMailScanner2 cMailScanner, ref IMailScannerServices cMailScannerServices, ref string sError)
        {
            try
            {
                object cScanner = Microsoft.VisualBasic.Interaction.CreateObject("XmonCom.MailScanner");
                IMailScanner2 cScanner2 = cScanner as IMailScanner2;
                IMailScannerServices cServices = cScanner as IMailScannerServices;
                if (cScanner2 == null || cServices == null)
                {
                    sError = "XmonCom.MailScanner does not provide the scanner interfaces.";
                    return false;
                }
                cMailScanner = cScanner2;
                cMailScannerServices = cServices;
                return true;
            }
            catch (Exception e)
            {
                sError = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Registry.GetValue returns null when the key does not exist and cDefault when the value
        /// is missing; the ?? covers the first case. Any exception, such as a bad root name or
        /// denied access, also yields cDefault.
        /// </summary>
        public static object ReadRegistryKey_Safe(string sKeyName, string sValueName, object cDefault)
        {
            try
            {
                return Microsoft.Win32.Registry.GetValue(sKeyName, sValueName, cDefault) ?? cDefault;
            }
            catch (Exception)
            {
                return cDefault;
            }
        }

        /// <summary>
        /// Whatever type the value has is turned into text with ToString; a null result falls back
        /// to sDefault.
        /// </summary>
        public static string ReadRegistryKey_SafeString(string sKeyName, string sValueName, string sDefault)
        {
            return ReadRegistryKey_Safe(sKeyName, sValueName, sDefault)?.ToString() ?? sDefault;
        }

        public static string ReadRegistryString(string sKeyName, string sValueName, string sDefault)
        {
            return ReadRegistryKey_SafeString(sKeyName, sValueName, sDefault);
        }

        /// <summary>
        /// A REG_DWORD of 0xFFFFFFFF arrives as int -1 and becomes 4294967295, where
        /// Convert.ToUInt32 would throw and fall back to nDefault. A REG_SZ such as "42" is parsed
        /// with the invariant culture. Text that is not a number, or a negative string, returns
        /// nDefault.
        /// </summary>
        public static uint ReadRegistryUInt32(string sKeyName, string sValueName, uint nDefault)
        {
            object cValue = ReadRegistryKey_Safe(sKeyName, sValueName, nDefault);
            try
            {
                // A REG_DWORD comes back as int: keep its bits.
                return cValue is int nValue ? unchecked((uint)nValue) : Convert.ToUInt32(cValue, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return nDefault;
            }
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibraryEx(string lpFileName, IntPtr hFile, uint dwFlags);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FreeLibrary(IntPtr hModule);

        /// <summary>
        /// LoadString returns the number of characters it copied, or 0 when the id is not in the
        /// module.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern int LoadString(IntPtr hModule, uint uID, StringBuilder lpBuffer, int nBufferMax);

        // String resource nId of Constants.LANG_DLL_ENU beside this assembly, else sDefault.
        private static string LoadResourceString(uint nId, string sDefault)
        {
            try
            {
                // The DLL is looked for in the directory of the executing assembly, not the
                // process's working directory.
                string sPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + Path.DirectorySeparatorChar + AgentConstants.LANG_DLL_ENU;
                // It is loaded and freed again on every call; nothing is cached between calls. A
                // failed load returns sDefault.
                IntPtr hDll = LoadLibraryEx(sPath, IntPtr.Zero, AgentConstants.LOAD_LIBRARY_AS_DATAFILE);
                if (hDll == IntPtr.Zero)
                    return sDefault;
                StringBuilder cBuffer = new StringBuilder(1024);
                int nLength = LoadString(hDll, nId, cBuffer, cBuffer.Capacity + 1);
                FreeLibrary(hDll);
                // A result of 0 means the string id was not found, so the default is used.
                return nLength > 0 ? cBuffer.ToString() : sDefault;
            }
            catch (Exception)
            {
                return sDefault;
            }
        }

        /// <summary>
        /// Returns the resource text or sDefaultFormat unchanged; no formatting is applied here.
        /// </summary>
        public static string GetResourceDbgString(uint nId, string sDefaultFormat)
        {
            return LoadResourceString(nId, sDefaultFormat);
        }

        /// <summary>
        /// The enum value is used directly as the string resource id.
        /// </summary>
        public static string GetResourceString(EStringResource eId, string sDefault)
        {
            return LoadResourceString((uint)eId, sDefault);
        }

        #endregion

        #region Small helpers

        public static void AppendExpandedStringToStringBuilder(ref StringBuilder cBuilder, string sText)
        {
            // %NAME% references are replaced by environment values, and unknown names stay as
            // written. A null sText appends nothing.
            cBuilder.Append(Environment.ExpandEnvironmentVariables(sText ?? string.Empty));
        }

        // Drops the characters that mean something in the HTML log (a Message-ID's angle brackets).
        public static string RemoveHtmlChars(string sText)
        {
            // For example, "<abc@host>" becomes "abc@host". A null input gives an empty string
            // rather than null.
            return sText == null ? string.Empty : Regex.Replace(sText, "[<>&\"']", string.Empty);
        }

        /// <summary>
        /// Elapsed seconds are (end - start) / frequency; for example, 30000 ticks at a frequency
        /// of 10000000 is 3 ms.
        /// </summary>
        public static void QueryPerformanceCounterSafe(out long nCount)
        {
            nCount = Stopwatch.GetTimestamp();
        }

        public static void QueryPerformanceFrequencySafe(out long nFrequency)
        {
            nFrequency = Stopwatch.Frequency;
        }

        /// <summary>
        /// Backslashes are converted only where the platform separator differs. CreateDirectory
        /// creates every missing parent and does nothing if the directory already exists.
        /// </summary>
        public static void EnsureDirectoryExists(DirectoryInfo cDirectory)
        {
            string sPath = cDirectory.ToString();
            if (Path.DirectorySeparatorChar != '\\')
                sPath = sPath.Replace('\\', Path.DirectorySeparatorChar);
            Directory.CreateDirectory(sPath);
        }

        /// <summary>
        /// The array is sized to the unmanaged layout of T, not its managed size, and is pinned
        /// only while the structure is marshalled. The handle is freed in finally even if
        /// marshalling throws.
        /// </summary>
        public static byte[] StructureToByteArray<T>(T cStructure) where T : struct
        {
            byte[] arrBytes = new byte[Marshal.SizeOf(typeof(T))];
            GCHandle hBytes = GCHandle.Alloc(arrBytes, GCHandleType.Pinned);
            try
            {
                Marshal.StructureToPtr(cStructure, hBytes.AddrOfPinnedObject(), false);
            }
            finally
            {
                hBytes.Free();
            }
            return arrBytes;
        }

        /// <summary>
        /// arrBytes must hold at least Marshal.SizeOf(T) bytes, because PtrToStructure reads that
        /// many from its start.
        /// </summary>
        public static void ByteArrayToStructure<T>(byte[] arrBytes, ref T cStructure) where T : struct
        {
            GCHandle hBytes = GCHandle.Alloc(arrBytes, GCHandleType.Pinned);
            try
            {
                cStructure = (T)Marshal.PtrToStructure(hBytes.AddrOfPinnedObject(), typeof(T));
            }
            finally
            {
                hBytes.Free();
            }
        }

        public static void CopyStream(Stream cSource, Stream cDestination)
        {
            // Copies from the source's current position to its end; neither stream is rewound or
            // closed.
            cSource.CopyTo(cDestination);
        }

        /// <summary>
        /// The ref outputs are read from cStream after Write, so they describe what that write left
        /// in it. The return value is whatever Write returned.
        /// </summary>
        public static uint SaveEncryptedMIMEStreamToMemoryMappedFile(SOLVEREN.CSharedTempStream cStream, Stream cSource, ref string sShmemName,
                                                                     ref uint nDataOffset, ref uint nDataSize, ref string sTempFilePath)
        {
            uint nSize = cStream.Write(cSource);
            sShmemName = cStream.ShmemName;
            nDataOffset = cStream.DataOffset;
            nDataSize = cStream.DataSize;
            sTempFilePath = cStream.FilePath;
            return nSize;
        }

        public static void LoadMIMEStreamFromMemoryMappedFile(SOLVEREN.CSharedTempStream cStream, Stream cDestination)
        {
            cStream.Read(cDestination);
        }

        #endregion

        #region Message inspection

        // First top-level header sName, "" when absent; bRawValue: the whole value with its parameters.
        public static string GetHeaderValue(MimeDocument cDocument, string sName, bool bRawValue)
        {
            // Returns "" when the document, root part, header list or header is missing; only the
            // first header with that name counts.
            Header cHeader = cDocument?.RootPart?.Headers?.FindFirst(sName);
            if (cHeader == null)
                return string.Empty;
            string sValue = cHeader.Value ?? string.Empty;
            // A value that already contains ';' still carries its parameters and is returned as
            // is. Only a raw request for a value without ';' takes the slower path below.
            if (!bRawValue || sValue.IndexOf(';') >= 0)
                return sValue;

            // Exchange gives a structured header's value without its parameters: read it as written.
            using (MemoryStream cBuffer = new MemoryStream())
            {
                // The whole message is serialized into memory, but ReadHeaderBlock stops at the
                // first empty line, so only the root part's headers are matched. If no raw match
                // is found, the parsed value is returned.
                cDocument.WriteTo(cBuffer);
                cBuffer.Position = 0;
                foreach (KeyValuePair<string, string> cRaw in ReadHeaderBlock(cBuffer))
                {
                    if (string.Equals(cRaw.Key, sName, StringComparison.OrdinalIgnoreCase))
                        return cRaw.Value;
                }
            }
            return sValue;
        }

        public static void RemoveHeader(MimeDocument cDocument, string sName)
        {
            cDocument?.RootPart?.Headers?.RemoveAll(sName);
        }

        /// <summary>
        /// Envelope addresses joined with ';'; no recipients gives "".
        /// </summary>
        public static string GetRecipients(MailItem cMailItem)
        {
            List<string> lstAddresses = new List<string>();
            if (cMailItem?.Recipients != null)
            {
                foreach (EnvelopeRecipient cRecipient in cMailItem.Recipients)
                    lstAddresses.Add(cRecipient.Address.ToString());
            }
            return string.Join(";", lstAddresses);
        }

        /// <summary>
        /// Recipients with an empty SmtpAddress are left out of the joined list.
        /// </summary>
        public static string GetRecipients(EmailRecipientCollection cRecipients)
        {
            List<string> lstAddresses = new List<string>();
            if (cRecipients != null)
            {
                foreach (EmailRecipient cRecipient in cRecipients)
                {
                    if (!string.IsNullOrEmpty(cRecipient.SmtpAddress))
                        lstAddresses.Add(cRecipient.SmtpAddress);
                }
            }
            return string.Join(";", lstAddresses);
        }

        /// <summary>
        /// Attachments without a file name are skipped; the names are joined with ';' in collection
        /// order.
        /// </summary>
        public static string GetAttachmentNames(AttachmentCollection cAttachments)
        {
            List<string> lstNames = new List<string>();
            if (cAttachments != null)
            {
                foreach (Attachment cAttachment in cAttachments)
                {
                    if (!string.IsNullOrEmpty(cAttachment.FileName))
                        lstNames.Add(cAttachment.FileName);
                }
            }
            return string.Join(";", lstNames);
        }

        /// <summary>
        /// Group u captures either an href or src value (double-quoted, single-quoted, or unquoted
        /// up to whitespace or '&gt;') or a bare http, https or ftp URL that ends at whitespace, a
        /// quote or an angle bracket. Matching ignores case.
        /// </summary>
        private static readonly Regex s_cLinkRegex = new Regex(
            @"\b(?:href|src)\s*=\s*(?:""(?<u>[^""]*)""|'(?<u>[^']*)'|(?<u>[^\s>]+))|(?<u>\b(?:https?|ftp)://[^\s""'<>]+)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // Link targets of the text and HTML parts: href/src values and plain URLs.
        public static string GetDocumentReferenceLinks(MimeDocument cDocument)
        {
            List<string> lstLinks = new List<string>();
            foreach (MimePart cPart in EnumerateParts(cDocument?.RootPart))
            {
                string sType = cPart.ContentType ?? string.Empty;
                // Only leaf parts whose content type is exactly text/plain or text/html are
                // searched; containers are skipped because their children are visited on their
                // own.
                if (cPart.FirstChild != null ||
                    !(sType.Equals("text/plain", StringComparison.OrdinalIgnoreCase) || sType.Equals("text/html", StringComparison.OrdinalIgnoreCase)))
                    continue;

                string sText;
                try
                {
                    // The decoded content is read as UTF-8 whatever charset the part declares. A
                    // part that cannot be read is skipped instead of ending the search.
                    using (StreamReader cReader = new StreamReader(cPart.GetContentReadStream(), Encoding.UTF8))
                        sText = cReader.ReadToEnd();
                }
                catch (Exception)
                {
                    continue;
                }

                foreach (Match cMatch in s_cLinkRegex.Matches(sText))
                {
                    // HTML entities are decoded, so &amp; becomes &, and trailing punctuation
                    // picked up from prose, such as a final '.' or ')', is dropped. Duplicates are
                    // removed with a case-sensitive comparison, and the order of first appearance
                    // is kept.
                    string sLink = WebUtility.HtmlDecode(cMatch.Groups["u"].Value).Trim().TrimEnd('.', ',', ';', ':', '!', '?', ')');
                    if (sLink.Length > 0 && !lstLinks.Contains(sLink))
                        lstLinks.Add(sLink);
                }
            }
            return string.Join(";", lstLinks);
        }

        /// <summary>
        /// One "Name: value" string per header, in list order; a null list gives an empty list.
        /// </summary>
        public static List<string> GetMailHeaders(HeaderList cHeaders)
        {
            List<string> lstHeaders = new List<string>();
            if (cHeaders != null)
            {
                foreach (Header cHeader in cHeaders)
                    lstHeaders.Add(cHeader.Name + ": " + cHeader.Value);
            }
            return lstHeaders;
        }

        // Header sName of the bounced message inside an NDR (message/rfc822 or text/rfc822-headers part).
        public static string GetNdrValue(MailItem cMailItem, string sName)
        {
            // Parts are searched depth first, and the first part that supplies the header wins. A
            // message/rfc822 part that Exchange parsed into a child is looked up through that
            // child. Otherwise the part content, for example a text/rfc822-headers body, is read
            // as a raw header block.
            foreach (MimePart cPart in EnumerateParts(cMailItem?.Message?.MimeDocument?.RootPart))
            {
                string sType = cPart.ContentType ?? string.Empty;
                if (!sType.Equals("message/rfc822", StringComparison.OrdinalIgnoreCase) &&
                    !sType.Equals("text/rfc822-headers", StringComparison.OrdinalIgnoreCase))
                    continue;

                // When the parsed child has headers but not this one, the search moves on to the
                // next part without reading this part's raw content.
                if (cPart.FirstChild is MimePart cInner && cInner.Headers != null)
                {
                    Header cHeader = cInner.Headers.FindFirst(sName);
                    if (cHeader != null)
                        return cHeader.Value ?? string.Empty;
                    continue;
                }

                using (Stream cContent = cPart.GetContentReadStream())
                {
                    foreach (KeyValuePair<string, string> cRaw in ReadHeaderBlock(cContent))
                    {
                        if (string.Equals(cRaw.Key, sName, StringComparison.OrdinalIgnoreCase))
                            return cRaw.Value;
                    }
                }
            }
            return string.Empty;
        }

        // The recipient (without one: every envelope recipient) is an Exchange HealthMailbox.
        public static bool IsHealthMailboxRecipient(MailItem cMailItem, RoutingAddress? cRecipient)
        {
            // A given recipient is checked alone. Otherwise every envelope recipient must match,
            // and an empty recipient list gives false through bAny.
            if (cRecipient.HasValue)
                return IsHealthMailbox(cRecipient.Value.ToString());
            if (cMailItem?.Recipients == null)
                return false;

            bool bAny = false;
            foreach (EnvelopeRecipient cEnvelope in cMailItem.Recipients)
            {
                if (!IsHealthMailbox(cEnvelope.Address.ToString()))
                    return false;
                bAny = true;
            }
            return bAny;
        }

        /// <summary>
        /// A leading '&lt;' is ignored, so "&lt;HealthMailbox..." matches; the comparison ignores
        /// case.
        /// </summary>
        private static bool IsHealthMailbox(string sAddress) => sAddress.TrimStart('<').StartsWith("HealthMailbox", StringComparison.OrdinalIgnoreCase);

        // The recipient's address book entry: sender on its safe senders, recipient on its safe recipients.
        public static bool CheckSafeAddresses(SmtpServer cServer, RoutingAddress cSender, RoutingAddress cRecipient, ref bool bIsSafeSender, ref bool bIsSafeRecipient)
        {
            try
            {
                // The lookup uses the recipient's entry. With no entry, false is returned and both
                // refs keep their values. An exception is logged and gives false.
                AddressBookEntry cEntry = cServer?.AddressBook?.Find(cRecipient);
                if (cEntry == null)
                    return false;
                bIsSafeSender = cEntry.IsSafeSender(cSender);
                bIsSafeRecipient = cEntry.IsSafeRecipient(cRecipient);
                return bIsSafeSender || bIsSafeRecipient;
            }
            catch (Exception e)
            {
                LogError("XmonAgent: Safe list check failed. " + e.ToString());
                return false;
            }
        }

        public static unsafe bool CheckIPAddresses(IPAddress cAddress, ref List<IP4_RANGE> lstIP4, ref List<IP6_RANGE> lstIP6)
        {
            if (cAddress == null)
                return false;
            if (cAddress.IsIPv4MappedToIPv6)
                cAddress = cAddress.MapToIPv4();

            byte[] arrAddress = cAddress.GetAddressBytes();
            if (arrAddress.Length == 4)
            {
                uint nAddress = (uint)arrAddress[0] << 24 | (uint)arrAddress[1] << 16 | (uint)arrAddress[2] << 8 | arrAddress[3];
                if (lstIP4 != null)
                {
                    foreach (IP4_RANGE cRange in lstIP4)
                    {
                        if (nAddress >= cRange.m_dwFrom && nAddress <= cRange.m_dwTo)
                            return true;
                    }
                }
                return false;
            }

            if (lstIP6 != null && arrAddress.Length == 16)
            {
                foreach (IP6_RANGE cItem in lstIP6)
                {
                    IP6_RANGE cRange = cItem;
                    // An IPv6 address matches when it lies between From and To inclusive, using
                    // the 128-bit comparison in CompareIP6.
                    if (CompareIP6(arrAddress, cRange.m_bFrom) >= 0 && CompareIP6(arrAddress, cRange.m_bTo) <= 0)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The first differing byte decides, most significant first, which orders addresses as
        /// 128-bit numbers. For example, 2001:db8::1 is below 2001:db8::2 because they first differ
        /// at byte 15. Exactly 16 bytes are read from pBound.
        /// </summary>
        private static unsafe int CompareIP6(byte[] arrAddress, byte* pBound)
        {
            for (int i = 0; i < 16; i++)
            {
                if (arrAddress[i] != pBound[i])
                    return arrAddress[i] < pBound[i] ? -1 : 1;
            }
            return 0;
        }

        /// <summary>
        /// Yields parts in pre-order: a part, then each child subtree in sibling order. A child
        /// that is not a MimePart contributes nothing, because EnumerateParts(null) yields no
        /// items.
        /// </summary>
        private static IEnumerable<MimePart> EnumerateParts(MimePart cPart)
        {
            if (cPart == null)
                yield break;
            yield return cPart;
            for (MimeNode cChild = cPart.FirstChild; cChild != null; cChild = cChild.NextSibling)
            {
                foreach (MimePart cInner in EnumerateParts(cChild as MimePart))
                    yield return cInner;
            }
        }

        // The header fields (name, unfolded value) before the first empty line.
        private static List<KeyValuePair<string, string>> ReadHeaderBlock(Stream cStream)
        {
            // A line starting with a space or tab continues the current field, and its leading
            // whitespace is kept, so "Subject: a" followed by " b" gives ("Subject", "a b"). A
            // line without a colon after its first character is dropped together with its
            // continuation lines. Reading stops at the first empty line or at the end of the
            // stream.
            List<KeyValuePair<string, string>> lstHeaders = new List<KeyValuePair<string, string>>();
            // The reader is not disposed, which leaves the caller's stream open. Because the
            // reader buffers ahead, the stream position afterwards lies somewhere past the header
            // block.
            StreamReader cReader = new StreamReader(cStream, Encoding.UTF8);
            string sName = null;
            StringBuilder cValue = new StringBuilder();
            // The loop runs once more after ReadLine returns null, so the pending last field is
            // added before the break.
            for (string sLine = cReader.ReadLine(); ; sLine = cReader.ReadLine())
            {
                if (sLine != null && sLine.Length > 0 && (sLine[0] == ' ' || sLine[0] == '\t'))
                {
                    cValue.Append(sLine);
                    continue;
                }
                if (sName != null)
                    lstHeaders.Add(new KeyValuePair<string, string>(sName, cValue.ToString().Trim()));
                sName = null;
                if (string.IsNullOrEmpty(sLine))
                    break;
                int nColon = sLine.IndexOf(':');
                if (nColon > 0)
                {
                    sName = sLine.Substring(0, nColon).Trim();
                    cValue.Clear().Append(sLine.Substring(nColon + 1));
                }
            }
            return lstHeaders;
        }

        #endregion

        #region Scanner requests

        /// <summary>
        /// Fixing a null array gives a null pointer and its length is passed as 0. The buffers stay
        /// pinned only for the call. nResult starts at uint.MaxValue, so only a reported status of
        /// 0 counts as success.
        /// </summary>
        private static unsafe bool Ioctl(IMailScannerServices cServices, _MAILSCANNER_IOCTL_CODE eCode, byte[] arrIn, byte[] arrOut, out uint nReturned)
        {
            uint nResult = uint.MaxValue;
            fixed (byte* pIn = arrIn)
            fixed (byte* pOut = arrOut)
            {
                cServices.Ioctl(0, (uint)eCode, (IntPtr)pIn, (uint)(arrIn?.Length ?? 0), (IntPtr)pOut, (uint)(arrOut?.Length ?? 0), out nReturned, out nResult);
            }
            return nResult == 0;
        }

        /// <summary>
        /// Each string becomes its UTF-8 bytes followed by one 0 byte; a null becomes just the 0.
        /// Strings written one after another form the packed input that the Ioctl requests send.
        /// </summary>
        private static void WriteZ(MemoryStream cStream, string sText)
        {
            byte[] arrBytes = Encoding.UTF8.GetBytes(sText ?? string.Empty);
            cStream.Write(arrBytes, 0, arrBytes.Length);
            cStream.WriteByte(0);
        }

        /// <summary>
        /// The input is every recipient address, each NUL-terminated, back to back; with no
        /// recipients no request is sent. The 4-byte reply is read in machine byte order. A failed
        /// request or a reply shorter than 4 bytes gives 0, as does any exception.
        /// </summary>
        public static uint GetRecipientsCategoryFlags(EnvelopeRecipientCollection cRecipients, IMailScannerServices cServices, bool bLogDiagnostic)
        {
            if (cServices == null || cRecipients == null)
                return 0;
            try
            {
                MemoryStream cInput = new MemoryStream();
                foreach (EnvelopeRecipient cRecipient in cRecipients)
                    WriteZ(cInput, cRecipient.Address.ToString());
                if (cInput.Length == 0)
                    return 0;

                byte[] arrOut = new byte[4];
                uint nFlags = 0;
                if (Ioctl(cServices, _MAILSCANNER_IOCTL_CODE.MAILSCANNER_IOCTL_CODE_RECIPIENTS_CATEGORY, cInput.ToArray(), arrOut, out uint nReturned) && nReturned >= 4)
                    nFlags = BitConverter.ToUInt32(arrOut, 0);

                if (bLogDiagnostic)
                    cServices.LogText(string.Format("XmonAgent: Recipients category flags 0x{0:X8}", nFlags));
                return nFlags;
            }
            catch (Exception e)
            {
                LogError("XmonAgent: Recipients category request failed. " + e.ToString());
                return 0;
            }
        }

        /// <summary>
        /// The input starts with six 4-byte values in machine byte order, 24 bytes in total: the
        /// two protection constants, then nAction, nSenderReputation, nResult and nProtectionType.
        /// Four NUL-terminated strings follow: IP address, HELO domain, sender and recipients. A
        /// null address sends an empty string. No reply buffer is passed and the result is ignored;
        /// failures are only logged.
        /// </summary>
        public static void LogSmtpProtectionAction(IMailScannerServices cServices, uint nAction, IPAddress cAddress, string sHeloDomain, uint nSenderReputation,
                                                   RoutingAddress cSender, string sRecipients, uint nResult, uint nProtectionType)
        {
            if (cServices == null)
                return;
            try
            {
                MemoryStream cInput = new MemoryStream();
                foreach (uint nValue in new uint[] { AgentConstants.MAILSERVER_DLT_SMTP_PROTECTION, AgentConstants.MAILSERVER_DRT_SMTP_PROTECTION,
                                                     nAction, nSenderReputation, nResult, nProtectionType })
                    cInput.Write(BitConverter.GetBytes(nValue), 0, 4);
                WriteZ(cInput, cAddress?.ToString());
                WriteZ(cInput, sHeloDomain);
                WriteZ(cInput, cSender.ToString());
                WriteZ(cInput, sRecipients);
                Ioctl(cServices, _MAILSCANNER_IOCTL_CODE.MAILSCANNER_IOCTL_CODE_SMTP_PROTECTION_EVENT, cInput.ToArray(), null, out uint nReturned);
            }
            catch (Exception e)
            {
                LogError("XmonSmtpAgent: Protection event not logged. " + e.ToString());
            }
        }

        /// <summary>
        /// Sends the NDR header and the checksum input as two NUL-terminated strings. The reply is
        /// cast to NDR_RESULTS without a range check, so an unknown number passes through
        /// unchanged.
        /// </summary>
        public static NDR_RESULTS IoctlNdrCheck(string sNdrHeader, string sChecksumInput, ref IMailScannerServices cServices)
        {
            if (cServices == null)
                return NDR_RESULTS.NDR_NOT_EVALUATED;
            try
            {
                MemoryStream cInput = new MemoryStream();
                WriteZ(cInput, sNdrHeader);
                WriteZ(cInput, sChecksumInput);
                byte[] arrOut = new byte[4];
                if (Ioctl(cServices, _MAILSCANNER_IOCTL_CODE.MAILSCANNER_IOCTL_CODE_NDR_CHECK, cInput.ToArray(), arrOut, out uint nReturned) && nReturned >= 4)
                    return (NDR_RESULTS)BitConverter.ToUInt32(arrOut, 0);
            }
            catch (Exception e)
            {
                LogError("XmonSmtpAgent: NDR check failed. " + e.ToString());
            }
            return NDR_RESULTS.NDR_NOT_EVALUATED;
        }

        #endregion

        #region Quarantine notice

        /// <summary>
        /// The null reverse path, an empty string and "&lt;&gt;" all count as an empty sender. They
        /// are replaced by the configured ReplaceEmptySender, or by REPLACE_EMPTY_SENDER when the
        /// configuration is null or its value is empty. cMailItem must not be null.
        /// </summary>
        public static string GetSenderAddress(XmonAgentConfiguration cConfiguration, MailItem cMailItem)
        {
            RoutingAddress cFrom = cMailItem.FromAddress;
            string sFrom = cFrom.ToString();
            if (RoutingAddress.NullReversePath.Equals(cFrom) || string.IsNullOrEmpty(sFrom) || sFrom == "<>")
            {
                return string.IsNullOrEmpty(cConfiguration?.ReplaceEmptySender) ? AgentConstants.REPLACE_EMPTY_SENDER : cConfiguration.ReplaceEmptySender;
            }
            return sFrom;
        }

        /// <summary>
        /// The boundary depends only on the id, so Begin and End called with the same id write
        /// matching delimiters. The id goes into the boundary and the Message-ID without escaping.
        /// </summary>
        private static string QuarantineBoundary(string sQuarantineId)
        {
            return "=_SOLVEREN_Quarantine_" + sQuarantineId;
        }

        // The notice's headers, text part and message/rfc822 part headers; the caller then writes
        // the original message and calls EndQuarantineMail.
        public static void BeginQuarantineMail(Stream cStream, MailItem cMailItem, string sSenderAddress, string[] arrScanParams, string sQuarantineId,
                                               string sQuarantineMailbox, int nResultFlags, string[] arrResultData)
        {
            // The Message-ID domain is the text after the first '@' of the quarantine mailbox, or
            // "quarantine.invalid" when there is no '@'. sQuarantineMailbox must not be null.
            string sBoundary = QuarantineBoundary(sQuarantineId);
            int nAt = sQuarantineMailbox.IndexOf('@');
            string sDomain = nAt >= 0 ? sQuarantineMailbox.Substring(nAt + 1) : "quarantine.invalid";
            string sSubject = ScanParam(arrScanParams, SMTPParam.ESEADET_SP_SUBJECT);
            string sRecipients = ScanParam(arrScanParams, SMTPParam.ESEADET_SP_RECIPIENT);
            // When the scan parameters carry no recipients, the envelope recipients are used
            // instead.
            if (sRecipients.Length == 0)
                sRecipients = GetRecipients(cMailItem);
            DateTimeOffset cNow = DateTimeOffset.Now;

            List<string> lstReasons = new List<string>();
            // Each reason flag adds its label in this fixed order; with no reason flag set, the
            // reason line is left out.
            IOFlags eFlags = (IOFlags)nResultFlags;
            if ((eFlags & IOFlags.IO_FLAG_REASON_AV) != 0) lstReasons.Add(AgentConstants.DEFAULT_AGENT_MESSAGE_QUARANTINE_REASON_AV);
            if ((eFlags & IOFlags.IO_FLAG_REASON_AS) != 0) lstReasons.Add(AgentConstants.DEFAULT_AGENT_MESSAGE_QUARANTINE_REASON_AS);
            if ((eFlags & IOFlags.IO_FLAG_REASON_RULE) != 0) lstReasons.Add(AgentConstants.DEFAULT_AGENT_MESSAGE_QUARANTINE_REASON_RULE);
            if ((eFlags & IOFlags.IO_FLAG_REASON_AP) != 0) lstReasons.Add(AgentConstants.DEFAULT_AGENT_MESSAGE_QUARANTINE_REASON_AP);
            if ((eFlags & IOFlags.IO_FLAG_REASON_SSP) != 0) lstReasons.Add(AgentConstants.DEFAULT_AGENT_MESSAGE_QUARANTINE_REASON_SSP);

            StringBuilder cText = new StringBuilder();
            // Only the heading comes from the resource DLL and has environment variables expanded;
            // the other labels are constants.
            AppendExpandedStringToStringBuilder(ref cText, GetResourceString(EStringResource.IDS_AGENT_MESSAGE_QUARANTINE_HEADING, AgentConstants.DEFAULT_AGENT_MESSAGE_QUARANTINE_HEADING));
            cText.Append("\r\n\r\n").Append(AgentConstants.DEFAULT_AGENT_MESSAGE_QUARANTINE_RECIPIENTS).Append(sRecipients).Append("\r\n");
            if (lstReasons.Count > 0)
                cText.Append(AgentConstants.DEFAULT_AGENT_MESSAGE_QUARANTINE_REASON).Append(string.Join(", ", lstReasons)).Append("\r\n");
            // Slot 1 holds the sender's IP address (SRA); no slot carries the HELO domain.
            string sSenderIp = arrScanParams != null && arrScanParams.Length > 1 ? arrScanParams[1] ?? string.Empty : string.Empty;
            if (sSenderIp.Length > 0)
                cText.Append(AgentConstants.DEFAULT_AGENT_MESSAGE_QUARANTINE_IP).Append(sSenderIp).Append("\r\n");

            StringBuilder cMime = new StringBuilder();
            cMime.Append("From: ").Append(sSenderAddress).Append("\r\n");
            cMime.Append("To: ").Append(sQuarantineMailbox).Append("\r\n");
            cMime.Append("Subject: ").Append(EncodeHeaderText(AgentConstants.DEFAULT_AGENT_MESSAGE_QUARANTINE_SUBJECT_PREFIX + sSubject)).Append("\r\n");
            // The offset from "zzz" loses its colon, so "+01:00" becomes "+0100", as the mail Date
            // format requires. Day and month names use the invariant culture.
            cMime.Append("Date: ").Append(cNow.ToString("ddd, dd MMM yyyy HH:mm:ss ", CultureInfo.InvariantCulture)).Append(cNow.ToString("zzz").Replace(":", "")).Append("\r\n");
            cMime.Append("Message-ID: <").Append(sQuarantineId).Append('@').Append(sDomain).Append(">\r\n");
            cMime.Append("X-SOLVEREN-Quarantine: ").Append(AgentConstants.HEADER_GUID).Append("\r\n");
            cMime.Append("MIME-Version: 1.0\r\n");
            // A blank line ends the top headers, and the body opens with the first boundary
            // delimiter. The text part is quoted-printable. The last part's headers end with a
            // blank line, leaving the stream positioned where the caller writes the original
            // message.
            cMime.Append("Content-Type: multipart/mixed; boundary=\"").Append(sBoundary).Append("\"\r\n\r\n");
            cMime.Append("--").Append(sBoundary).Append("\r\n");
            cMime.Append(AgentConstants.DEFAULT_AGENT_MESSAGE_QUARANTINE_FORMAT).Append("\r\n");
            cMime.Append(AgentConstants.DEFAULT_AGENT_MESSAGE_QUARANTINE_ENCODING).Append("\r\n\r\n");
            cMime.Append(EncodeQuotedPrintable(cText.ToString())).Append("\r\n");
            cMime.Append("--").Append(sBoundary).Append("\r\n");
            cMime.Append("Content-Type: message/rfc822; name=\"").Append(AgentConstants.QUARANTINE_MESSAGE_FILENAME).Append("\"\r\n");
            cMime.Append("Content-Disposition: attachment; filename=\"").Append(AgentConstants.QUARANTINE_MESSAGE_FILENAME).Append("\"\r\n\r\n");

            // Only the Subject is encoded with RFC 2047; the sender, mailbox and recipient text
            // are written as given, in UTF-8.
            byte[] arrBytes = Encoding.UTF8.GetBytes(cMime.ToString());
            cStream.Write(arrBytes, 0, arrBytes.Length);
        }

        public static void EndQuarantineMail(Stream cStream, string sQuarantineId)
        {
            // The leading CRLF puts the closing delimiter on its own line after the attached
            // message, and the trailing "--" ends the multipart.
            byte[] arrBytes = Encoding.ASCII.GetBytes("\r\n--" + QuarantineBoundary(sQuarantineId) + "--\r\n");
            cStream.Write(arrBytes, 0, arrBytes.Length);
        }

        // A new .eml in Exchange's Replay directory, with the X-Sender / X-Receiver lines it reads.
        public static void SendMailViaReplayDirectory(string sReplayDirectory, EmailMessage cMessage)
        {
            // A missing directory throws instead of writing the file somewhere else.
            if (string.IsNullOrEmpty(sReplayDirectory))
                throw new InvalidOperationException("The Replay directory is not configured.");
            if (Path.DirectorySeparatorChar != '\\')
                sReplayDirectory = sReplayDirectory.Replace('\\', Path.DirectorySeparatorChar);

            StringBuilder cEnvelope = new StringBuilder();
            // One X-Receiver line is written for each To recipient; Cc and Bcc get none. With a
            // null From, the X-Sender line is left empty.
            cEnvelope.Append("X-Sender: ").Append(cMessage.From?.SmtpAddress).Append("\r\n");
            foreach (EmailRecipient cRecipient in cMessage.To)
                cEnvelope.Append("X-Receiver: ").Append(cRecipient.SmtpAddress).Append("\r\n");

            // The name is a new GUID as 32 hex digits. CreateNew throws rather than overwrite an
            // existing file.
            string sName = Path.Combine(sReplayDirectory, Guid.NewGuid().ToString("N"));
            using (FileStream cFile = new FileStream(sName + ".tmp", FileMode.CreateNew, FileAccess.Write))
            {
                byte[] arrBytes = Encoding.UTF8.GetBytes(cEnvelope.ToString());
                cFile.Write(arrBytes, 0, arrBytes.Length);
                cMessage.MimeDocument.WriteTo(cFile);
            }
            // The file gets its .eml name only after it is complete and closed, so a partly
            // written file never carries that name.
            File.Move(sName + ".tmp", sName + ".eml");
        }

        private static string ScanParam(string[] arrScanParams, SMTPParam eParam)
        {
            // The enum value is the index into the array; a short array or a null slot gives "".
            return arrScanParams != null && arrScanParams.Length > (int)eParam ? arrScanParams[(int)eParam] ?? string.Empty : string.Empty;
        }

        // One header line; RFC 2047 encoded words unless plain ASCII.
        private static string EncodeHeaderText(string sText)
        {
            // CR and LF become spaces so the value stays on one header line. Text made only of
            // characters 32 to 126 is returned unencoded.
            sText = sText.Replace('\r', ' ').Replace('\n', ' ');
            bool bPlain = true;
            foreach (char c in sText)
                bPlain &= c >= ' ' && c < 127;
            if (bPlain)
                return sText;

            StringBuilder cOut = new StringBuilder();
            for (int i = 0; i < sText.Length;)
            {
                // Chunks are 12 UTF-16 characters, one more when the last is a high surrogate with
                // text after it, so a surrogate pair is never split. At worst 11 BMP characters at
                // 3 bytes each plus a 4-byte pair make 37 bytes, or 52 Base64 characters, giving
                // an encoded word of 64 characters. Later words go on folded lines.
                int nCount = Math.Min(12, sText.Length - i);
                if (char.IsHighSurrogate(sText[i + nCount - 1]) && i + nCount < sText.Length)
                    nCount++;
                cOut.Append(i > 0 ? "\r\n " : "").Append("=?utf-8?B?").Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(sText.Substring(i, nCount)))).Append("?=");
                i += nCount;
            }
            return cOut.ToString();
        }

        private static string EncodeQuotedPrintable(string sText)
        {
            StringBuilder cOut = new StringBuilder();
            string[] arrLines = sText.Replace("\r\n", "\n").Split('\n');
            for (int l = 0; l < arrLines.Length; l++)
            {
                byte[] arrBytes = Encoding.UTF8.GetBytes(arrLines[l]);
                int nLineLength = 0;
                for (int i = 0; i < arrBytes.Length; i++)
                {
                    byte b = arrBytes[i];
                    // Printable ASCII other than '=' is written literally; a space or tab is
                    // literal only when it is not last on the line. Any other byte becomes =XX, so
                    // "é" (UTF-8 C3 A9) becomes "=C3=A9".
                    bool bLiteral = (b > 32 && b < 127 && b != '=') || ((b == ' ' || b == '\t') && i < arrBytes.Length - 1);
                    string sChunk = bLiteral ? ((char)b).ToString() : "=" + b.ToString("X2");
                    // A soft break "=" plus CRLF comes before any chunk that would push the line
                    // past 75 characters, so an output line, counting the '=', stays within 76.
                    // Line breaks in the input become hard CRLFs.
                    if (nLineLength + sChunk.Length > 75)
                    {
                        cOut.Append("=\r\n");
                        nLineLength = 0;
                    }
                    cOut.Append(sChunk);
                    nLineLength += sChunk.Length;
                }
                if (l < arrLines.Length - 1)
                    cOut.Append("\r\n");
            }
            return cOut.ToString();
        }

        #endregion
    }
}
