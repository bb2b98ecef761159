/*
 * Scans each submitted message with the external mail scanner and acts on the verdict.
 * OnScanMessage collects message metadata into a string array and a numeric array, both indexed by
 * the SMTPParam and SMTPNParam enums. It copies the MIME content into a shared temp stream, takes
 * the agent async context, and calls Scan with this object as the reply target. OnScanFinished
 * hands the verdict to FinishMessage. Depending on the verdict, FinishMessage deletes the message,
 * sends a quarantine copy through the replay directory, or writes the scanner's modified content
 * back. It then completes the context, disposes the stream and reports timing. Per-message state
 * lives in instance fields between the two calls.
 */
namespace XmonAgent
{
    internal sealed class XmonRoutingAgent : Microsoft.Exchange.Data.Transport.Routing.RoutingAgent, IMailScannerReply2
    {
        public XmonRoutingAgent(XmonAgentFactory pAgentFactory,
                                Microsoft.Exchange.Data.Transport.SmtpServer pServer,
                                XmonAgentConfiguration pConfiguration)
        {
            try
            {
                m_cAgentFactory = pAgentFactory;
                m_cSmtpServer = pServer;
                m_cConfiguration = pConfiguration;
                // Subscribes to the submitted-message event. If the constructor throws before this
                // line, the agent is still created but never scans.
                base.OnSubmittedMessage += OnScanMessage;

                // Every string slot starts as an empty string, so slots that are never filled are
                // not passed to the scanner as null.
                for (int i = 0; i < (int)SMTPParam.ESEADET_SP_COUNT; i++)
                {
                    m_arrScanParams[i] = "";
                }
            }
            catch (System.Exception e)
            {                
                XmonShared.LogError("XmonAgent: Construction of transport agent failed. " + e.ToString());
            }

            if (m_cAgentFactory == null)
            {
                XmonShared.LogError("XmonAgent: Invalid data in constructor");
            }
        }        

        void OnScanMessage(Microsoft.Exchange.Data.Transport.Routing.SubmittedMessageEventSource source,
                            Microsoft.Exchange.Data.Transport.Routing.QueuedMessageEventArgs args)
        {
            if (source == null || args == null)
                return;

            if (m_cAgentFactory == null)
            {
                XmonShared.LogError("XmonAgent: Invalid factory handle. ");
                return;
            }

            IMailScanner2 cMailScanner = null;
            IMailScannerServices cMailScannerServices = null;
            m_cAgentFactory.GetMailScannerAndServices(ref cMailScanner, ref cMailScannerServices);

            if (cMailScanner == null)
            {
                XmonShared.LogError("XmonAgent: Invalid scanner handle. ");
                return;
            }

            if (cMailScannerServices == null)
            {
                XmonShared.LogError("XmonAgent: Invalid helper service handle. ");
            }

            // Start of the preparation time, used in both duration figures computed after the scan
            // finishes.
            XmonShared.QueryPerformanceCounterSafe(out m_nPerformanceCounterStart_OnScan);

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

            try
            {
                string sTempDir = "";
                bool bDiagnostic = false;
                bool bScanSecureZone = true;

                if (m_cConfiguration != null)
                {
                    sTempDir = m_cConfiguration.TempDir;
                    bDiagnostic = m_cConfiguration.LogDiagnostic;
                    bScanSecureZone = m_cConfiguration.AgentScanSecureZone != 0;
                }

                // An SMTP message whose quarantine marker header equals HEADER_GUID has that
                // header removed and is passed on without scanning.
                if (args.MailItem.InboundDeliveryMethod == Microsoft.Exchange.Data.Transport.DeliveryMethod.Smtp &&
                    XmonShared.GetHeaderValue(args.MailItem.Message.MimeDocument, "X-SOLVEREN-Quarantine", false) == Constants.HEADER_GUID)
                {
                    XmonShared.RemoveHeader(args.MailItem.Message.MimeDocument, "X-SOLVEREN-Quarantine");
                    return;
                }

                // Messages delivered from a file, such as those the replay directory picks up, are
                // never scanned. This includes the quarantine copies this agent sends through
                // SendMailViaReplayDirectory. When AgentScanSecureZone is 0, nothing is scanned at
                // all.
                if (!bScanSecureZone || args.MailItem.InboundDeliveryMethod == Microsoft.Exchange.Data.Transport.DeliveryMethod.File)
                    return;

                // The parameter arrays are reused for every message on this agent, so slot 12 is
                // reset here. Without the reset, a release value from an earlier message could
                // carry over.
                m_arrScanParams[12] = "";
                if (args.MailItem.InboundDeliveryMethod == Microsoft.Exchange.Data.Transport.DeliveryMethod.Smtp)
                {
                    string sQuarantineRelease = XmonShared.GetHeaderValue(args.MailItem.Message.MimeDocument, "X-SOLVEREN-Quarantine-Release", false);
                    if (!string.IsNullOrEmpty(sQuarantineRelease))
                    {
                        m_arrScanParams[12] = sQuarantineRelease;

                        // The release header is removed unless QuarantineSkipRulesMultiServer is
                        // set, in which case it stays in the message.
                        if (!m_cConfiguration.QuarantineSkipRulesMultiServer)
                            XmonShared.RemoveHeader(args.MailItem.Message.MimeDocument, "X-SOLVEREN-Quarantine-Release");
                    }
                }

                if (bDiagnostic && cMailScannerServices != null)
                {
                    string dbgLine = string.Format(
                        XmonShared.GetResourceDbgString(Constants.IDS_AGENT_ON_SUBMISSION,
                        "{0}"),
                        System.Threading.Thread.CurrentThread.ManagedThreadId);
                    
                    cMailScannerServices.LogText(dbgLine);
                }

                m_arrScanParams[(int)SMTPParam.ESEADET_SP_SUBJECT] = args.MailItem.Message.Subject;
				m_arrScanParams[(int)SMTPParam.ESEADET_SP_RECIPIENT] = XmonShared.GetRecipients(args.MailItem);
				m_arrScanParams[(int)SMTPParam.ESEADET_SP_SENDER] = args.MailItem.FromAddress.ToString();
                m_arrScanParams[(int)SMTPParam.ESEADET_SP_SERVER_ID] = args.MailItem.OriginatingDomain;
                m_arrScanParams[(int)SMTPParam.ESEADET_SP_MSG_ID] = XmonShared.GetHeaderValue(args.MailItem.Message.MimeDocument, "Message-ID", false);
				m_arrScanParams[(int)SMTPParam.ESEADET_SP_ATTACH_NAMES] = XmonShared.GetAttachmentNames(args.MailItem.Message.Attachments);
				m_arrScanParams[(int)SMTPParam.ESEADET_SP_APOP_USER] = args.MailItem?.Message?.From?.SmtpAddress ?? string.Empty;
				m_arrScanParams[(int)SMTPParam.ESEADET_SP_DISPLAY_NAME] = args.MailItem?.Message?.From?.DisplayName ?? string.Empty;
                m_arrScanParams[(int)SMTPParam.REALLY_TO] = XmonShared.GetRecipients(args.MailItem.Message.To);
                m_arrScanParams[(int)SMTPParam.REALLY_CC] = XmonShared.GetRecipients(args.MailItem.Message.Cc);
                m_arrScanParams[(int)SMTPParam.REPLAY_DATA] = XmonShared.GetRecipients(args.MailItem?.Message?.ReplyTo);
                m_arrScanParams[(int)SMTPParam.ES_SP_BCC] = XmonShared.GetRecipients(args.MailItem?.Message?.Bcc);
                m_arrScanParams[(int)SMTPParam.ES_SP_REFERENCE_LINKS] = XmonShared.GetDocumentReferenceLinks(args.MailItem.Message.MimeDocument);

                // The recipient category flags go into the extended flags slot further down.
                uint uiRecipientCategory = XmonShared.GetRecipientsCategoryFlags(args.MailItem.Recipients, cMailScannerServices, bDiagnostic);

                // A system message counts as internal. Otherwise an SCL header value of exactly -1
                // marks the message as internal.
                m_bIsInternalMessage = args.MailItem.Message.IsSystemMessage;

                if (!m_bIsInternalMessage)
                {
                    string sSclHeader = XmonShared.GetHeaderValue(args.MailItem.Message.MimeDocument, "X-MS-Exchange-Organization-SCL", false);
                    if (sSclHeader.Length > 0)
                    {
                        // A non-numeric SCL value makes Convert.ToInt32 throw. The outer catch
                        // then logs the error and returns, so the message goes on unscanned.
                        m_bIsInternalMessage = System.Convert.ToInt32(sSclHeader) == -1;
                    }
                }

                // Messages submitted from a mailbox are always treated as internal, whatever the
                // checks above decided.
                if(args.MailItem.InboundDeliveryMethod == Microsoft.Exchange.Data.Transport.DeliveryMethod.Mailbox)
                {
                    m_bIsInternalMessage = true;
                }

                string sContentType = XmonShared.GetHeaderValue(args.MailItem.Message.MimeDocument, "Content-Type", true);

                // Substring checks on Content-Type. For example, "multipart/signed;
                // protocol=application/pkcs7-signature" makes bIsSigned true.
                bool bIsSigned =
                    args.MailItem.Message.MessageSecurityType == Microsoft.Exchange.Data.Transport.Email.MessageSecurityType.OpaqueSigned ||
                    args.MailItem.Message.MessageSecurityType == Microsoft.Exchange.Data.Transport.Email.MessageSecurityType.ClearSigned ||
                    sContentType.IndexOf("multipart/signed") != -1 ||
                    sContentType.IndexOf("pkcs7-signature") != -1 ||
                    sContentType.IndexOf(".p7s") != -1;

                // The pkcs7-mime and p7m checks count only when Content-Type lacks
                // multipart/signed. For example, "application/pkcs7-mime;
                // smime-type=enveloped-data" counts as encrypted, but a signed multipart whose
                // parameters mention p7m does not.
                bool bIsEncrypted =
                    args.MailItem.Message.MessageSecurityType == Microsoft.Exchange.Data.Transport.Email.MessageSecurityType.Encrypted ||
                    sContentType.IndexOf("multipart/encrypted") != -1 ||
                   (sContentType.IndexOf("multipart/signed") == -1 &&
                    (sContentType.IndexOf("pkcs7-mime") != -1 ||
                    sContentType.IndexOf("p7m") != -1));

                uint uiShmemDataSize = 0;
                using (System.IO.Stream cMimeReadStream = args.MailItem.GetMimeReadStream())
                {
                    // Sized from the MIME length cast to uint. The stream is kept in a field
                    // because FinishMessage reuses it to read back modified content.
                    m_cShmemStream = new SOLVEREN.CSharedTempStream(
                        sTempDir,
                        "SOLVEREN\\XMON\\",
                        "TA",
                        (uint)cMimeReadStream.Length,
                        new CStreamLog(),
                        1048576u,
                        1024u,
                        "XmonAgent",
                        true);

                    string cShmemName = null;
                    string tempFilePath = null;
                    uint uiShmemDataOffset = 0;
                    uint uiSharedLengthOffset = 0;

                    // The helper returns the data size and fills in the shared-memory name,
                    // offsets and temp-file path by reference. These are copied into both
                    // parameter arrays for the scanner.
                    uiShmemDataSize = XmonShared.SaveEncryptedMIMEStreamToMemoryMappedFile(
                        m_cShmemStream,
                        cMimeReadStream,
                        ref cShmemName,
                        ref uiShmemDataOffset,
                        ref uiSharedLengthOffset,
                        ref tempFilePath);

                    m_arrScanNParams[(int)SMTPNParam.ESEADET_SNP_MSG_SIZE] = uiShmemDataOffset;
                    m_arrScanNParams[(int)SMTPNParam.ESEADET_SNP_STREAM_SIZE_OFFSET] = uiSharedLengthOffset;
                    m_arrScanNParams[(int)SMTPNParam.ESEADET_SNP_SHMEM_OFFSET] = uiShmemDataOffset;
                    
                    m_arrScanParams[(int)SMTPParam.ESEADET_SP_SHMEM] = cShmemName;
                    m_arrScanParams[(int)SMTPParam.ESEADET_SP_TEMPFILE_PATH] = tempFilePath;
                    cMimeReadStream.Close();
                }

                m_arrScanNParams[(int)SMTPNParam.ESEADET_SNP_STREAM_SIZE] = uiShmemDataSize;

                m_arrScanNParams[(int)SMTPNParam.ESEADET_SNP_NTFY_CLIENT] = (int)NotifyClients.NTFY_CMD;

                // This line assigns the flags slot rather than combining with it, which clears the
                // previous message's flags. The OR steps below must come after it, or their bits
                // would be lost.
                m_arrScanNParams[(int)SMTPNParam.ESEADET_SNP_IO_FLAGS] =
                    (uint)((bIsSigned ? (int)IOFlags.IO_FLAG_IS_SIGNED : 0) | (bIsEncrypted ? (int)IOFlags.IO_FLAG_IS_ENCRYPTED : 0));

                // Internal messages bypass antispam. Otherwise, when Exchange whitelists are
                // enabled, the safe-address check below can still set the bypass.
                m_bBypassAntispam = m_bIsInternalMessage;

                bool bIsSender = false;
                bool bIsExcluded = false;

                if (!m_bBypassAntispam && m_cConfiguration != null && m_cConfiguration.UseExchangeWhitelists == true)
                {
                    Microsoft.Exchange.Data.Transport.RoutingAddress cfrom = args.MailItem.FromAddress;
                    // A null reverse path gives no sender to check, so the header From address is
                    // used in its place when one exists.
                    if (Microsoft.Exchange.Data.Transport.RoutingAddress.NullReversePath.Equals(cfrom) &&
                        args.MailItem.Message.From != null)
                    {
                        cfrom = new Microsoft.Exchange.Data.Transport.RoutingAddress(args.MailItem.Message.From.SmtpAddress);
                    }

                    foreach (Microsoft.Exchange.Data.Transport.EnvelopeRecipient recipient in args.MailItem.Recipients)
                    {
                        // Stops at the first recipient for which the check succeeds. bIsSender and
                        // bIsExcluded keep whatever the checks left in them and become their own
                        // flags below.
                        if (XmonShared.CheckSafeAddresses(m_cSmtpServer, cfrom, recipient.Address, ref bIsSender, ref bIsExcluded))
                        {
                            m_bBypassAntispam = true;
                            break;
                        }
                    }
                }

                m_arrScanNParams[(int)SMTPNParam.ESEADET_SNP_IO_FLAGS] |= (uint)(m_bBypassAntispam ? (int)IOFlags.IO_FLAG_NO_ANTISPAM : 0);
                m_arrScanNParams[(int)SMTPNParam.ESEADET_SNP_IO_FLAGS] |= (uint)(m_bIsInternalMessage ? (int)IOFlags.IO_FLAG_IS_INTERNAL_MESSAGE : 0);
                m_arrScanNParams[(int)SMTPNParam.ESEADET_SNP_IO_FLAGS] |= (uint)(bIsSender ? (int)IOFlags.IO_FLAG_BWL_MATCH_SENDER : 0);    
                m_arrScanNParams[(int)SMTPNParam.ESEADET_SNP_IO_FLAGS] |= (uint)(bIsExcluded ? (int)IOFlags.IO_FLAG_BWL_MATCH_RECIPIENT : 0);
                // This bit is set for every scanned message.
                m_arrScanNParams[(int)SMTPNParam.ESEADET_SNP_IO_FLAGS] |= 256u;

                m_arrScanNParams[(int)SMTPNParam.ESEADET_SNP_IO_FLAGS_EXT] = uiRecipientCategory;   
            }
            catch (System.Exception e)
            {
                XmonShared.LogError("XmonAgent: Error initializing scanner data. " + e.ToString());
                // Preparation failed before the async context was taken, so there is nothing to
                // complete. The message goes on unscanned after the stream is released.
                m_cShmemStream?.Dispose();
                m_cShmemStream = null;
                return;
            }

            // These are stored for FinishMessage, which deletes the message or rewrites its
            // content.
            m_cEventSource = source;
            m_cMailItem = args.MailItem;
            m_cAsyncContext = GetAgentAsyncContext();

            // End of the preparation time. The time the scanner spends is left out of the total
            // figure.
            XmonShared.QueryPerformanceCounterSafe(out m_nPerformanceCounterStop_OnScan);

            try
            {
                // On an exception, the context is completed and the stream disposed here, because
                // FinishMessage will not run for this message.
                cMailScanner.Scan(m_arrScanParams, m_arrScanNParams, this, m_arrScanParams.Length, m_arrScanNParams.Length);
            }
            catch (System.Exception e)
            {
                XmonShared.LogError("XmonAgent: Error scanning object. " + e.ToString());
                m_cAsyncContext.Complete();
                m_cAsyncContext = null;
                m_cShmemStream.Dispose();
                m_cShmemStream = null;
            }
        }

        #region IMailScannerReply2 API

        public void OnScanFinished(int[] arrResultNData, string[] arrResultData)
        {
            // The scanner's reply entry point. All handling of the result happens in
            // FinishMessage.
            FinishMessage(arrResultNData, arrResultData);
        }

        private void FinishMessage(int[] arrResultNData, string[] arrResultData)
        {
            bool bDiagnostic = false;
            bool bPerformance = false;

            if (m_cConfiguration != null)
            {
                bDiagnostic = m_cConfiguration.LogDiagnostic;
                bPerformance = m_cConfiguration.LogPerformance;
            }

            long nPerformanceCounterStart_OnScanFinished;
            XmonShared.QueryPerformanceCounterSafe(out nPerformanceCounterStart_OnScanFinished);

            IMailScannerServices cMailScannerServices = null;
            try
            {
                // An exception here is ignored. With null services, logging and statistics are
                // skipped, but the verdict is still applied.
                m_cAgentFactory.GetMailScannerServices(ref cMailScannerServices);
            }
            catch (System.Exception) { }

            try
            {
                int statusCode = arrResultNData[(int)SMTPResultNParam.ESEADET_SRNP_NORMALIZED_STATUS];

                // Status 2 or 3 deletes the message outright. Any other status may quarantine it,
                // rewrite it, or leave it unchanged.
                if (statusCode == 3 || statusCode == 2)
                {
                    if (bDiagnostic && cMailScannerServices != null)
                    {
                        cMailScannerServices.LogTextById(Constants.IDS_AGENT_LOG_DROPPING_MESSAGE);
                    }

                    m_cEventSource.Delete();
                }
                else
                {
                    Microsoft.Exchange.Data.Mime.MimeDocument cMimeDocument = null;
                    System.IO.Stream cStream = null;
                    string quarantineMessageIdGuid = "";

                    bool bQuarantineInternalMessages = m_cConfiguration != null && m_cConfiguration.QuarantineInternalMessages;
                    // Quarantine needs status 1 and QuarantineType 1 or 2, and either an external
                    // message or QuarantineInternalMessages. For example, an internal message with
                    // status 1 is quarantined only when that setting is on.
                    bool bQuarantineMessage = ((!m_bIsInternalMessage || bQuarantineInternalMessages) && statusCode == 1 && (m_cConfiguration != null && (m_cConfiguration.QuarantineType == 1 || m_cConfiguration.QuarantineType == 2)));

                    bool bQuarantinePrepared = false;
                    // True when the scanner set the modified flag in its result, meaning new
                    // content waits in shared memory.
                    bool bReturnResult = (((uint)arrResultNData[(int)SMTPResultNParam.ESEADET_SRNP_IO_FLAGS]) & ((uint)IOFlags.IO_FLAG_MESSAGE_MODIFIED)) != 0;

                    if (bQuarantineMessage)
                    {
                        string sQuarantineMbxAddress = string.Empty;

                        // Type 1 sends the copy to the configured quarantine mailbox, and type 2
                        // sends it to the quarantine system address.
                        if (m_cConfiguration.QuarantineType == 1)
                        {
                            sQuarantineMbxAddress = m_cConfiguration.QuarantineMailbox;
                        }
                        else if (m_cConfiguration.QuarantineType == 2)
                        {
                            sQuarantineMbxAddress = m_cConfiguration.QuarantineSystem;
                        }

                        // With an empty target address, nothing is prepared. The message is then
                        // not deleted, and any modified content is written back further down.
                        if (string.IsNullOrEmpty(sQuarantineMbxAddress))
                        {
                            if (cMailScannerServices != null)
                            {
                                cMailScannerServices.LogTextById(Constants.IDS_AGENT_LOG_INVALID_QUARANTINE_DATA);
                            }
                        }
                        else
                        {
                            cMimeDocument = new Microsoft.Exchange.Data.Mime.MimeDocument();
                            cStream = cMimeDocument.GetLoadStream();
                            quarantineMessageIdGuid = System.Guid.NewGuid().ToString();

                            // Starts writing the quarantine message into cStream of a new MIME
                            // document, tagged with a fresh GUID. The message content is appended
                            // next, and EndQuarantineMail finishes it.
                            XmonShared.BeginQuarantineMail(cStream,
                                                            m_cMailItem,
                                                            XmonShared.GetSenderAddress(m_cConfiguration, m_cMailItem),
                                                            m_arrScanParams,
                                                            quarantineMessageIdGuid,
                                                            sQuarantineMbxAddress,
                                                            arrResultNData[(int)SMTPResultNParam.ESEADET_SRNP_IO_FLAGS],
                                                            arrResultData);

                            bQuarantinePrepared = true;
                        }
                    }

                    if (bReturnResult)
                    {
                        if (bDiagnostic && cMailScannerServices != null)
                        {
                            cMailScannerServices.LogTextById(Constants.IDS_AGENT_LOG_RELOADING_MESSAGE_FROM_FILE);
                        }

                        // cStream is reused when quarantine was prepared, so the modified content
                        // lands inside the quarantine message. Otherwise a new document receives
                        // the replacement content.
                        if (cStream == null)
                        {
                            cMimeDocument = new Microsoft.Exchange.Data.Mime.MimeDocument();
                            cStream = cMimeDocument.GetLoadStream();
                        }

                        // Points the shared stream at the result buffer the scanner named, with
                        // the result size, before reading it back into cStream.
                        m_cShmemStream.Update(
                            arrResultData[(int)SMTPResultParam.ESEADET_SRP_RESULT_MESSAGE_SHMEM],
                            (uint)arrResultNData[(int)SMTPResultNParam.ESEADET_SRNP_RESULT_MESSAGE_SIZE]);

                        XmonShared.LoadMIMEStreamFromMemoryMappedFile(m_cShmemStream, cStream);
                    }
                    else if (bQuarantinePrepared)
                    {
                        // With no modified content, the original MIME is copied into the
                        // quarantine message.
                        using (System.IO.Stream cMimeReadStream = m_cMailItem.GetMimeReadStream())
                        {
                            XmonShared.CopyStream(cMimeReadStream, cStream);
                        }
                    }

                    if (bQuarantineMessage)
                    {
                        if (bDiagnostic && cMailScannerServices != null)
                        {
                            cMailScannerServices.LogTextById(Constants.IDS_AGENT_LOG_QUARANTINING_MESSAGE);
                        }

                        bool bRet = true;

                        if (bQuarantinePrepared == true)
                        {
                            try
                            {
                                // Completes the quarantine message and drops it into the replay
                                // directory. The original is deleted only if the whole block
                                // succeeds.
                                XmonShared.EndQuarantineMail(cStream, quarantineMessageIdGuid);
                                cStream.Close();

                                Microsoft.Exchange.Data.Transport.Email.EmailMessage cMessage = Microsoft.Exchange.Data.Transport.Email.EmailMessage.Create(cMimeDocument);
                                XmonShared.SendMailViaReplayDirectory(m_cConfiguration.ReplayDirectoryPath, cMessage);
                            }
                            catch (System.Exception e)
                            {
                                bRet = false;
                                XmonShared.LogError("XmonAgent: Error quarantining message. " + e.ToString());
                            }

                            if (bRet)
                            {
                                m_cEventSource.Delete();
                            }
                            else
                            {
                                // If sending fails, the original message is kept and goes on to
                                // delivery.
                                if (cMailScannerServices != null)
                                {
                                    cMailScannerServices.LogTextById(Constants.IDS_AGENT_ERROR_MOVING_MESSAGE_TO_QUARANTINE);
                                }
                            }
                        }
                        else if (cMimeDocument != null && cStream != null)
                        {
                            cStream.Close();
                            // Quarantine was chosen but not prepared, so cStream holds only the
                            // modified content, which replaces the message body.
                            using (System.IO.Stream cWriteStream = m_cMailItem.GetMimeWriteStream())
                            {
                                cMimeDocument.WriteTo(cWriteStream);
                                cWriteStream.Close();
                            }
                        }
                    }
                    else if (cMimeDocument != null && cStream != null)
                    {
                        cStream.Close();
                        // Not quarantined: when the scanner modified the message, its new content
                        // replaces the original MIME here.
                        using (System.IO.Stream cWriteStream = m_cMailItem.GetMimeWriteStream())
                        {
                            cMimeDocument.WriteTo(cWriteStream);
                            cWriteStream.Close();
                        }
                    }
                }
            }

            catch (System.Exception e)
            {
                XmonShared.LogError("XmonAgent: Error processing scanner results. " + e.ToString());
            }

            try
            {
                // Always reached after the verdict handling, even when it threw, so the transport
                // is released and the shared stream freed for every message.
                m_cAsyncContext.Complete();
                m_cAsyncContext = null;

                m_cShmemStream.Dispose();
                m_cShmemStream = null;

                if (cMailScannerServices != null)
                {
                    long nPerformanceCounterStop_OnScanFinished;
                    XmonShared.QueryPerformanceCounterSafe(out nPerformanceCounterStop_OnScanFinished);

                    long nPerformanceFrequency;
                    XmonShared.QueryPerformanceFrequencySafe(out nPerformanceFrequency);

                    // Milliseconds from the start of OnScanMessage to the end of FinishMessage,
                    // including the scanner's own time. For example, with a frequency of
                    // 10,000,000 and counters 0 and 5,010,000, this gives 501.
                    double dPerformanceCount =
                        1000.0 * (nPerformanceCounterStop_OnScanFinished - m_nPerformanceCounterStart_OnScan) / nPerformanceFrequency;

                    // Only the agent's own time: preparation plus result handling. In the example,
                    // a 20,000-tick preparation and a 10,000-tick finish give 1000 × 30,000 /
                    // 10,000,000 = 3 ms.
                    double dPerformanceCountTotal =
                        1000.0 * (nPerformanceCounterStop_OnScanFinished - nPerformanceCounterStart_OnScanFinished + (m_nPerformanceCounterStop_OnScan - m_nPerformanceCounterStart_OnScan)) / nPerformanceFrequency;

                    if (bDiagnostic)
                    {
                        string message = string.Format(
                            XmonShared.GetResourceDbgString(Constants.IDS_AGENT_PERFORMANCE_REPORT,
                            "{0},{1},{2},{3},{4}"),
                            dPerformanceCount,
                            dPerformanceCountTotal,
                            m_arrScanNParams[(int)SMTPNParam.ESEADET_SNP_STREAM_SIZE],
                            System.Threading.Thread.CurrentThread.ManagedThreadId,
                            XmonShared.RemoveHtmlChars(m_arrScanParams[(int)SMTPParam.ESEADET_SP_MSG_ID])
                            );

                        cMailScannerServices.LogText(message);
                    }

                    // The cast drops the fraction. A scan that takes less than one millisecond
                    // becomes 0 and is not reported.
                    uint dPerformanceCount32 = (uint)dPerformanceCount;

                    if (bPerformance && dPerformanceCount32 != 0)
                    {
                        try
                        {
                            uint dummyOut = 0;
                            uint outSize = uint.MaxValue;
                            unsafe
                            {
                                uint[] statistics = { (uint)IStatisticsHandler.SVCSTATSCOMMANDS.SVCSTAT_IOCTRL_UPDATE_SCANNING_TIME,
                                                      (uint)IStatisticsHandler.SCANNER_STATISTICS_TYPE.SCAN_TYPE_TRANSPORT_AGENT,
                                                      dPerformanceCount32 };

                                // The array is pinned, so its address stays valid for the duration
                                // of the native Ioctl call. The input length is 3 × 4 = 12 bytes.
                                fixed (uint* stat = statistics)
                                {
                                    cMailScannerServices.Ioctl(
                                        0,
                                        (uint)IMailScannerServices.SVCCTRLCMDS.SVC_IOCTRL_STATISTICS,
                                        (System.IntPtr)stat,
                                        (uint)(sizeof(uint) * statistics.Length),
                                        System.IntPtr.Zero,
                                        0,
                                        out dummyOut,
                                        out outSize
                                    );
                                }
                            }
                        }
                        catch (System.Exception e)
                        {
                            XmonShared.LogError("XmonAgent: Send statistics data error. " + e.ToString());
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                XmonShared.LogError("XmonAgent: Error during process cleanup. " + e.ToString());
            }
        }

        private readonly XmonAgentFactory m_cAgentFactory = null;
        private Microsoft.Exchange.Data.Transport.Routing.SubmittedMessageEventSource m_cEventSource = null;
        private Microsoft.Exchange.Data.Transport.MailItem m_cMailItem = null;
        private Microsoft.Exchange.Data.Transport.AgentAsyncContext m_cAsyncContext = null;
        private readonly Microsoft.Exchange.Data.Transport.SmtpServer m_cSmtpServer = null;
        private readonly XmonAgentConfiguration m_cConfiguration = null;
        private long m_nPerformanceCounterStart_OnScan;
        private long m_nPerformanceCounterStop_OnScan;
        /// <summary>
        /// These arrays are reused for every message on this agent. Each slot is overwritten in
        /// OnScanMessage and read back in FinishMessage.
        /// </summary>
        private readonly string[] m_arrScanParams = new string[(int)SMTPParam.ESEADET_SP_COUNT];
        private readonly uint[] m_arrScanNParams = new uint[(int)SMTPNParam.ESEADET_SNP_COUNT];
        /// <summary>
        /// Both flags are set in OnScanMessage. FinishMessage uses the internal flag to decide
        /// whether to quarantine.
        /// </summary>
        private bool m_bIsInternalMessage;
        private bool m_bBypassAntispam;
        private SOLVEREN.CSharedTempStream m_cShmemStream = null;
        #endregion
    }
}
