/** @file
 * @brief Smtp agent handling class
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Net;
using Microsoft.Exchange.Data.Common;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Email;
using Microsoft.Exchange.Data.Transport.Smtp;
using Microsoft.Exchange.Data.ContentTypes.Tnef;
using Microsoft.Exchange.Data.ContentTypes;
using Microsoft.Exchange.Data.Mime;
using Microsoft.Win32;
using System.Runtime.Remoting.Metadata.W3cXsd2001;
using System.Text.RegularExpressions;
using System.Net.Sockets;
using System.Net.Mail;

namespace XmonAgent
{
	/// <summary>
	/// SMTP receive agent handler class.
	/// </summary>
#pragma warning disable IDE1006
	internal sealed class XmonSmtpReceiveAgent : SmtpReceiveAgent, IMailScannerReply2
	{
		/// <summary>
		/// Holds two kinds of value: the verdicts the scanner service returns for an SPF check, and
		/// the agent's own states that carry a decision from MAIL FROM to end of headers.
		/// IoctlSpfCall casts the service's raw 32-bit result straight into this type, so these
		/// numbers must match the service's numbering. OnScanMessage also copies the value as a
		/// number into the scan parameters.
		/// </summary>
		public enum SPF_RESULTS
		{
			NONE = 0,
			TEMPERROR = 1,
			PERMERROR = 2,
			/// <summary>
			/// Set by OnMailFrom when the envelope sender is empty and the From header may be used
			/// instead. OnEndOfHeaderHandlerSpf then runs the check with the header address.
			/// </summary>
			CONTINUE = 3,
			/// <summary>
			/// Set by OnMailFrom when the originating IP is to be read from a configured header.
			/// The whole SPF check then waits for end of headers.
			/// </summary>
			CONTINUE_ORIG = 4,
			MATCHED = 5,
			MACRO = 6,
			EQ_B = 7,
			EQ_PASS = 8,
			EQ_FAIL = 9,
			EQ_SOFTFAIL = 10,
			EQ_NEUTRAL = 11,
			EQ_E = 12,
			MEM_ALLOC_ERROR = 13,
			/// <summary>
			/// Set for bypassed, non-external or authenticated sessions, so no SPF check runs for
			/// the message.
			/// </summary>
			SPF_ACTION_BYPASS_INTERNAL_CONNECTION = 14,
			/// <summary>
			/// Returned by IsWhitelisted when the IP falls in any configured range list. The SPF
			/// check is then skipped.
			/// </summary>
			SPF_ACTION_BYPASS_SPFCHECK = 15,
			SPF_DNS_FAILED_TO_CONNECT = 16,
			STREAM_ERROR = 17,
			SERVICE_FAIL = 18,
			TIMEOUT = 19,
			ERR_EMPTY_DOMAIN = 20,
			ERR_EMPTY_MAIL_FROM = 21,
			ERR_MACRO_EXPANDED = 22,
			/// <summary>
			/// Starting state meaning no SPF decision was made. OnScanMessage sends UInt32.MaxValue
			/// in place of this value in one numeric scan slot.
			/// </summary>
			INIT_NC = 23,
			/// <summary>
			/// Set by OnMailFrom when the connecting IP is private, loopback or on the
			/// infrastructure list. The sender IP must then be taken from Received headers at end
			/// of headers before SPF can run.
			/// </summary>
			CONTINUE_WITH_IP_FROM_RECEIVED_HDRS = 24,
			/// <summary>
			/// Set by OnMailFrom on fail or softfail when ARC checking is configured. The final
			/// verdict is then made at end of headers, after the ARC ioctl.
			/// </summary>
			EQ_FAIL_CONTINUE_WITH_ARC = 25,
			/// <summary>
			/// Replaces a fail or softfail after the ARC ioctl returns Verified. Greylisting at end
			/// of headers treats it like a pass.
			/// </summary>
			EQ_PASS_ON_ARC = 26,
		}

		/// <summary>
		/// Results of the ARC ioctl, cast from the service's raw 32-bit value in IoctlArcCall.
		/// IoctlArcCall also sets ServiceError, StreamError and MemoryAllocationError itself when
		/// the service, the request stream or the result buffer fails.
		/// </summary>
		public enum ArcResults
		{
			Verified = 0,
			NotVerified = 1,
			NotApplicable = 2,
			ServiceError = 3,
			StreamError = 4,
			MemoryAllocationError = 5,
		}

		public enum EMailCommand
		{
			MAIL_FROM,
			END_OF_HEADERS
		}

		#region private attributes
		/// <summary>
		/// Member parameter - factory class for agents
		/// </summary>
		private readonly XmonSmtpAgentFactory m_cAgentFactory;

		/// <summary>
		/// SMTP event source, used to purge or reject message
		/// </summary>
		private ReceiveMessageEventSource m_cEventSource;

		/// <summary>
		/// Mail item, used to quarantine message
		/// </summary>
		private MailItem m_cMailItem;

		/// <summary>
		/// Async context
		/// </summary>
		private AgentAsyncContext m_cAsyncContext;

		/// <summary>
		/// Scanner call summary parameters
		/// </summary>
		private readonly string[] m_arrScanParams = new string[(int)SMTPParam.ESEADET_SP_COUNT];

		/// <summary>
		/// Scanner call summary number parameters
		/// </summary>
		private readonly uint[] m_arrScanNParams = new uint[(int)SMTPNParam.ESEADET_SNP_COUNT];

		/// <summary>
		/// Performance counter at the full start of scan process
		/// </summary>
		private long m_nPerformanceCounterStart_OnScan;

		/// <summary>
		/// Performance counter at the core start of scan process
		/// </summary>
		private long m_nPerformanceCounterStop_OnScan;

		/// <summary>
		/// Flag if message is internal.
		/// </summary>
		private bool m_bIsInternalMessage = false;

		/// <summary>
		/// Flag if anti-spam options shall be omitted
		/// </summary>
		private bool m_bBypassAntispam = false;

		/// <summary>
		/// Flag if original ip address is needed to load from header
		/// </summary>
		private bool m_bGreylistingWithHeaders;

		/// <summary>
		/// Handle of greylisting engine
		/// </summary>
		private readonly XmonGreylistingEngine m_cGreylistingEngine;

		/// <summary>
		/// SMTP server object, used to check if connection is allowed
		/// </summary>
		private readonly SmtpServer m_cSmtpServer;

		/// <summary>
		/// SMTP agent configuration object
		/// </summary>
		private readonly XmonAgentConfiguration m_cConfiguration;

		/// <summary>
		/// SPF result
		/// </summary>
		private SPF_RESULTS m_eSpfResult = SPF_RESULTS.INIT_NC;

		/// <summary>
		/// Envelope sender captured at MAIL FROM. OnEndOfHeaderHandlerSpf may replace it with the
		/// From header address before its SPF call, and OnScanMessage uses it when logging an NDR
		/// drop.
		/// </summary>
		private string m_sMailFrom = "";
		/// <summary>
		/// Address of the first mailbox in the first From header, set at end of headers. It is
		/// empty when the header is missing or its first child is not a mailbox.
		/// </summary>
		private string m_sFromHeader = "";
		/// <summary>
		/// Sender IP chosen at end of headers, held as text. It is an outside IP found in Received
		/// headers, or else the session's last external IP. OnScanMessage passes it to the scanner
		/// and parses it for NDR logging.
		/// </summary>
		private string m_sLastAutoExternalIp = "";
		/// <summary>
		/// ARC verdict for the current message. It is reset to NotApplicable before each
		/// end-of-headers SPF check.
		/// </summary>
		private ArcResults m_eArcResult = ArcResults.NotApplicable;
		/// <summary>
		/// Session's last external IP, or the remote endpoint IP when Exchange reports none.
		/// IPAddress.Any means neither was known.
		/// </summary>
		private IPAddress m_ipLastExternal = IPAddress.Any;
		/// <summary>
		/// Remote endpoint IP captured at MAIL FROM. It is used in whitelist checks and in
		/// greylisting log entries.
		/// </summary>
		private IPAddress m_ipRemoteEndpoint = IPAddress.Any;
		/// <summary>
		/// Finds a run of hex digits, colons and dots that follows whitespace, '[' or '('; group 1
		/// holds the run. In "from host ([X])", where X is a dotted IPv4 address, group 1 is X.
		/// Runs that are not addresses, such as a word made only of hex letters, are discarded
		/// later by IPAddress.TryParse.
		/// </summary>
		private readonly Regex m_reIpRegex = new Regex(@"(?:[\s[(])\b([0-9a-fA-F:.]+)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
		/// <summary>
		/// Copied once from configuration in the constructor. OnScanMessage and FinishMessage
		/// instead re-read LogDiagnostic after each configuration refresh.
		/// </summary>
		private readonly bool m_bLogDiagnostic;
		/// <summary>
		/// Set at MAIL FROM when the connecting IP is private, loopback or on the infrastructure
		/// list. It tells end of headers to search Received headers for the sender IP.
		/// </summary>
		private bool m_bGetIpFromReceivedHeaders = false;
		/// <summary>
		/// Shared-memory copy of the MIME stream. It is created in OnScanMessage and disposed in
		/// FinishMessage or on a preparation or scan failure. FinishMessage also reads modified
		/// content back through it.
		/// </summary>
		private SOLVEREN.CSharedTempStream m_cShmemStream;
		#endregion
		#region public attributes
		#endregion

		/// <summary>
		/// Smtp agent constructor
		/// This handler will be called after a new SMTP session was created.
		/// This object will not handle any mailbox events from this SMTP session.
		/// </summary>
		/// <param name="pAgentFactory">Factory which created this object</param>
		/// <param name="pGreylistingEngine"></param>
		/// <param name="pServer"></param>
		/// <param name="pConfiguration"></param>
		public XmonSmtpReceiveAgent(XmonSmtpAgentFactory pAgentFactory, XmonGreylistingEngine pGreylistingEngine, SmtpServer pServer, XmonAgentConfiguration pConfiguration)
		{
			// Any exception is logged and swallowed. The agent can therefore exist with only some
			// handlers subscribed and its fields left at their defaults.
			try
			{
				this.m_cAgentFactory = pAgentFactory;
				this.m_cGreylistingEngine = pGreylistingEngine;
				this.m_cSmtpServer = pServer;
				this.m_cConfiguration = pConfiguration;

				// subscribe event handling method for a MAIL FROM ESMTP event
				OnMailCommand += new MailCommandEventHandler(this.OnMailFrom);
				// The RCPT handler is only needed for greylisting. Without an engine it is never
				// subscribed, so m_bGreylistingWithHeaders stays false and OnEndOfHeaderHandler at
				// most logs that it ignored the event.
				if (this.m_cGreylistingEngine != null)
				{
					// subscribe event handling method for a RCPT ESMTP event
					OnRcptCommand += new RcptCommandEventHandler(this.OnRcptCommandHandler);
				}
				// subscribe event handling method for an ON END OF HEADERS event
				OnEndOfHeaders += new EndOfHeadersEventHandler(this.OnEndOfHeaderHandlerSpf);
				// subscribe event handling method for an ON END OF DATA event
				OnEndOfData += new EndOfDataEventHandler(this.OnScanMessage);

				// String slots start empty rather than null, so unused parameters reach the
				// scanner as empty strings. The numeric array already starts as zeros.
				for (int i = 0; i < (int)SMTPParam.ESEADET_SP_COUNT; i++)
					this.m_arrScanParams[i] = "";
				if (this.m_cConfiguration != null)
				{
					this.m_bLogDiagnostic = this.m_cConfiguration.LogDiagnostic;
				}
			}
			catch (Exception ex)
			{
				XmonShared.LogError("XmonSmtpAgent: Construction of transport agent failed. " + ex.ToString());
			}

			// This check sits outside the try, so a missing factory is reported even when
			// construction itself succeeded.
			if (this.m_cAgentFactory == null)
				XmonShared.LogError("XmonSmtpAgent: Invalid data in constructor");
		}
		/// <summary>
		/// Obtain custom SMTP reject response
		/// </summary>
		/// <param name="strCustomRejectMessage">Used to express message rejection reason</param>
		/// <returns></returns>
		private SmtpResponse GetCustomSMTPRejectResponse(string strCustomRejectMessage)
		{
			// Three-step fallback. First the scanner's own text with the configured codes, then
			// the configured text, then built-in default constants. Each later step is tried only
			// when the earlier one is empty or throws during construction.
			if (!String.IsNullOrEmpty(strCustomRejectMessage))
			{
				try
				{
					return new SmtpResponse(this.m_cConfiguration.SmtpRejectResponseStatusCode.ToString(), this.m_cConfiguration.SmtpRejectResponseEnhancedStatusCode, strCustomRejectMessage);
				}
				catch (Exception ex)
				{
					XmonShared.LogError("XmonSmtpAgent: Failed to create SMTP response. " + ex.ToString());
				}
			}
			try
			{
				return new SmtpResponse(this.m_cConfiguration.SmtpRejectResponseStatusCode.ToString(), this.m_cConfiguration.SmtpRejectResponseEnhancedStatusCode, this.m_cConfiguration.SmtpRejectResponse);
			}
			catch (Exception ex)
			{
				XmonShared.LogError("XmonSmtpAgent: Failed to create SMTP response. " + ex.ToString());
			}
			return new SmtpResponse(Constants.DEFAULT_REJECT_RESPONSE_CODE1.ToString(), Constants.DEFAULT_REJECT_RESPONSE_CODE2, Constants.DEFAULT_REJECT_RESPONSE_CODE3);
		}

		/// <summary>
		/// Builds the configured temporary-reject codes and text, falling back to built-in
		/// constants when construction throws. FinishMessage uses it for scanner status 4.
		/// </summary>
		private SmtpResponse GetCustomSMTPTemporaryRejectResponse()
		{
			try
			{
				return new SmtpResponse(this.m_cConfiguration.SmtpTemporaryRejectResponseStatusCode.ToString(), this.m_cConfiguration.SmtpTemporaryRejectResponseEnhancedStatusCode, this.m_cConfiguration.SmtpTemporaryRejectResponse);
			}
			catch (Exception ex)
			{
				XmonShared.LogError("XmonSmtpAgent: Failed to create SMTP response. " + ex.ToString());
			}
			return new SmtpResponse(Constants.DEFAULT_TEMPORARY_REJECT_RESPONSE_CODE1.ToString(), Constants.DEFAULT_TEMPORARY_REJECT_RESPONSE_CODE2, Constants.DEFAULT_TEMPORARY_REJECT_RESPONSE_CODE3);
		}

		/// <summary>
		/// Same fallback pattern for SPF rejects, used both when rejecting MAIL FROM and when
		/// rejecting the message at end of headers.
		/// </summary>
		private SmtpResponse GetCustomSMTPSpfRejectResponse()
		{
			try
			{
				return new SmtpResponse(this.m_cConfiguration.SmtpSpfRejectResponseStatusCode.ToString(), this.m_cConfiguration.SmtpSpfRejectResponseEnhancedStatusCode, this.m_cConfiguration.SmtpSpfRejectResponse);
			}
			catch (Exception ex)
			{
				XmonShared.LogError("XmonSmtpAgent: Failed to create SMTP response. " + ex.ToString());
			}
			return new SmtpResponse(Constants.DEFAULT_SPF_REJECT_RESPONSE_CODE1.ToString(), Constants.DEFAULT_SPF_REJECT_RESPONSE_CODE2, Constants.DEFAULT_SPF_REJECT_RESPONSE_CODE3);
		}

		/// <summary>
		/// Takes the value after the last "for=" up to the next comma; with no "for=", it takes the
		/// part after the last comma. Brackets and spaces are then trimmed. "by=a;for=[X], proto=y"
		/// gives X, and "X, Y" gives Y. The result is not checked as an IP; callers pass only
		/// non-empty input and parse the result themselves.
		/// </summary>
		private string ExtractOriginatingIPAdressFromHeader(string strHeaderOriginalIP)
		{
			string sIpToHeader;

			int startIndex = strHeaderOriginalIP.LastIndexOf("for=");
			if (startIndex > -1)
			{
				// The search starts after the four characters of "for=", so the value begins right
				// after the equals sign.
				int endIndex = strHeaderOriginalIP.IndexOf(',', startIndex + 4);
				sIpToHeader = endIndex > -1
					? strHeaderOriginalIP.Substring(startIndex + 4, endIndex - startIndex - 4)
					: strHeaderOriginalIP.Substring(startIndex + 4);
			}
			else
			{
				int lastSeparatorIndex = strHeaderOriginalIP.LastIndexOf(',');
				// With no comma at all, the whole header value is used.
				sIpToHeader = lastSeparatorIndex > -1 ? strHeaderOriginalIP.Substring(lastSeparatorIndex + 1) : strHeaderOriginalIP;
			}

			char[] charsToTrim = { '[', ']', ' ' };
			sIpToHeader = sIpToHeader.Trim(charsToTrim);

			return sIpToHeader;
		}

		/// <summary>
		/// Asks the scanner service for an SPF verdict through an ioctl, stores it in m_eSpfResult
		/// and returns it. Failures map to agent-side states: no service gives SERVICE_FAIL, a
		/// write error or other exception gives STREAM_ERROR, and fewer than four returned bytes
		/// gives MEM_ALLOC_ERROR. Both callers assign the return value to m_eSpfResult, so every
		/// outcome ends up stored.
		/// </summary>
		private SPF_RESULTS IoctlSpfCall(string sDomain, string sHelo, string sIp, string sOrigIp, bool bMailFromCmd)
		{
			try
			{
				IMailScannerServices cMailScannerServices = null;
				try
				{
					// Errors while fetching the service are ignored; a null service then yields
					// SERVICE_FAIL.
					this.m_cAgentFactory.GetMailScannerServices(ref cMailScannerServices);
				}
				catch (System.Exception)
				{ }
				if (cMailScannerServices != null)
				{
					// The request is ASCII text. Sender, HELO name, IP and original IP each end in
					// a NUL, followed by '0' for a MAIL FROM check or '1' for an end-of-headers
					// check, then a final NUL. For sender "u@d", HELO "h", IP "X" and no original
					// IP, the bytes are "u@d\0h\0X\0\00\0". Characters outside ASCII become '?'.
					ASCIIEncoding asciiEncoding = new ASCIIEncoding();

					using (MemoryStream memoryStream = new MemoryStream())
					{
						try
						{
							System.IO.StreamWriter sw = new System.IO.StreamWriter(memoryStream, asciiEncoding);
							sw.Write(sDomain + "\0");
							sw.Write(sHelo + "\0");
							sw.Write(sIp + "\0");
							sw.Write(sOrigIp + "\0");
							if (bMailFromCmd)
							{
								// StreamWriter.Write(int) writes the digit as text, not as a
								// binary integer.
								sw.Write(0);
								sw.Write('\0');
							}
							else
							{
								sw.Write(1);
								sw.Write('\0');
							}
							// Flush is needed before ToArray; without it the buffered text would
							// not yet be in the memory stream. The writer is not disposed, so the
							// memory stream stays open for the length and copy used below.
							sw.Flush();
						}
						catch (Exception)
						{
							return SPF_RESULTS.STREAM_ERROR;
						}

						// The output buffer is a single 32-bit slot. The status returned in
						// nResult is not examined.
						UInt32 nInfoLength = 0, nResult = UInt32.MaxValue;
						UInt32[] arrnResult = new UInt32[1];
						UInt32 iResultSize = 4;

						unsafe
						{
							// Both buffers are pinned for the native call, so the service can read
							// the request and write the result in place. ToArray returns a copy
							// whose length equals memoryStream.Length, which is passed as the
							// input size.
							fixed (byte* bp = memoryStream.ToArray())
							fixed (UInt32* arrnResultp = arrnResult)
							{
								cMailScannerServices.Ioctl(
									0,
									(uint)_MAILSCANNER_IOCTL_CODE.MAILSCANNER_IOCTL_CODE_SPF_CHECK,
									(IntPtr)bp,
									(uint)memoryStream.Length,
									(IntPtr)arrnResultp,
									iResultSize,
									out nInfoLength,
									out nResult);

								// Only a full four-byte answer is read. Anything shorter is
								// reported as MEM_ALLOC_ERROR rather than reading a partial value.
								if (nInfoLength >= 4)
								{
									this.m_eSpfResult = (SPF_RESULTS)(*arrnResultp);
								}
								else
								{
									this.m_eSpfResult = SPF_RESULTS.MEM_ALLOC_ERROR;
								}
								return this.m_eSpfResult;
							}
						}
					}
				}
				return SPF_RESULTS.SERVICE_FAIL;
			}
			catch (Exception)
			{
				return SPF_RESULTS.STREAM_ERROR;
			}
		}
		/// <summary>
		/// Checks one IP against every configured range list in turn. It returns
		/// SPF_ACTION_BYPASS_SPFCHECK on the first hit and NONE otherwise, and always NONE when
		/// there is no configuration. With diagnostics on, the name of the matching list is logged.
		/// </summary>
		private SPF_RESULTS IsWhitelisted(IPAddress ip)
		{
			SPF_RESULTS eResult = SPF_RESULTS.NONE;
			IMailScannerServices cMailScannerServices = null;
			if (this.m_cAgentFactory != null)
			{
				this.m_cAgentFactory.GetMailScannerServices(ref cMailScannerServices);
			}
			if (this.m_cConfiguration != null)
			{
				// Diagnostic logging also needs the service object, which stays null when the
				// factory is missing.
				bool bLogDiagnostic = m_bLogDiagnostic && cMailScannerServices != null;
				IPAddress ipWhitelistedAddress = IPAddress.None;
				int nIpBelongsToListType = -1;
				// m_lstIP4 and m_lstIP6 are indexed by the same list type, so m_lstIP6 needs at
				// least as many entries as m_lstIP4.
				for (int nListType = 0; nListType < this.m_cConfiguration.m_lstIP4.Length; nListType++) // go over all lists of ranges
				{
					// Locks the IPv4 list, then the IPv6 list of the same type. IsOnTheList and
					// OnRcptCommandHandler use the same order, so these three methods cannot
					// deadlock against each other over the pair.
					lock (this.m_cConfiguration.m_lstIP4[nListType])
					{
						lock (this.m_cConfiguration.m_lstIP6[nListType])
						{
							if (XmonShared.CheckIPAddresses(ip, ref this.m_cConfiguration.m_lstIP4[nListType], ref this.m_cConfiguration.m_lstIP6[nListType]))
							{
								ipWhitelistedAddress = ip;
								nIpBelongsToListType = nListType;
								break;
							}
						}
					}
				}
				// IPAddress does not overload !=, so this is a reference comparison against the
				// IPAddress.None sentinel. A hit replaces the sentinel with the caller's object.
				if (ipWhitelistedAddress != IPAddress.None)
				{
					if (bLogDiagnostic)
					{
						string sFoundListType = "N/A";
						// The bounds check avoids an index error when there are more range lists
						// than names; such lists are logged as "N/A".
						if (nIpBelongsToListType != -1 && nIpBelongsToListType < Constants.IP_RANGE_LIST_TYPES_STR.Length)
							sFoundListType = Constants.IP_RANGE_LIST_TYPES_STR[nIpBelongsToListType];
						cMailScannerServices.LogText(string.Format("XmonSpf: IP address whitelisted ({0}, {1})", ipWhitelistedAddress.ToString(), sFoundListType));
					}
					eResult = SPF_RESULTS.SPF_ACTION_BYPASS_SPFCHECK;
				}
			}
			return eResult;
		}

		/// <summary>
		/// Sends all message headers to the scanner service for ARC verification and stores the
		/// verdict in m_eArcResult. Failures map the same way as in IoctlSpfCall, using
		/// ServiceError, StreamError and MemoryAllocationError.
		/// </summary>
		private ArcResults IoctlArcCall(List<string> mailHeaders)
		{
			try
			{
				IMailScannerServices cMailScannerServices = null;
				try
				{
					this.m_cAgentFactory.GetMailScannerServices(ref cMailScannerServices);
				}
				catch (Exception)
				{ }
				if (cMailScannerServices != null)
				{
					using (MemoryStream memoryStream = new MemoryStream())
					{
						try
						{
							StreamWriter sw = new StreamWriter(memoryStream, System.Text.Encoding.ASCII);
							// CRLFs are removed from each header, so a folded header becomes one
							// line. A NUL and the writer's line terminator then follow. "A: b\r\n
							// c" becomes "A: b c\0" followed by a newline.
							foreach (string headerString in mailHeaders)
							{
								sw.WriteLine(headerString.Replace("\r\n", string.Empty) + "\0");
							}
							sw.Flush();
						}
						catch (Exception)
						{
							return ArcResults.StreamError;
						}

						UInt32 nInfoLength = 0, nResult = UInt32.MaxValue;
						UInt32[] arrnResult = new UInt32[1];
						UInt32 iResultSize = 4;

						unsafe
						{
							fixed (byte* bp = memoryStream.ToArray())
							fixed (UInt32* arrnResultp = arrnResult)
							{
								cMailScannerServices.Ioctl(
									0,
									(uint)_MAILSCANNER_IOCTL_CODE.MAILSCANNER_IOCTL_CODE_ARC_CHECK,
									(IntPtr)bp,
									(uint)memoryStream.Length,
									(IntPtr)arrnResultp,
									iResultSize,
									out nInfoLength,
									out nResult);

								// A short answer is reported as MemoryAllocationError, matching
								// the SPF path.
								if (nInfoLength >= 4)
								{
									this.m_eArcResult = (ArcResults)(*arrnResultp);
								}
								else
								{
									this.m_eArcResult = ArcResults.MemoryAllocationError;
								}
								return this.m_eArcResult;
							}
						}
					}
				}
				return ArcResults.ServiceError;
			}
			catch (Exception)
			{
				return ArcResults.StreamError;
			}
		}

		/// <summary>
		/// Tests one IP against the single range list chosen by nListType and returns true on a
		/// hit. An out-of-range type or missing configuration gives false. The service is fetched
		/// only when the caller passed null; because it is passed by ref, the caller gets it back
		/// for its own logging.
		/// </summary>
		private bool IsOnTheList(IPAddress ip, ref IMailScannerServices cMailScannerServices, int nListType)
		{
			if (cMailScannerServices == null)
			{
				if (this.m_cAgentFactory != null)
				{
					this.m_cAgentFactory.GetMailScannerServices(ref cMailScannerServices);
				}
			}
			if (this.m_cConfiguration != null)
			{
				bool bLogDiagnostic = m_bLogDiagnostic && cMailScannerServices != null;
				IPAddress ipWhitelistedAddress = IPAddress.None;
				int nIpBelongsToListType = -1;
				// Unlike IsWhitelisted there is no loop: only the requested list is locked and
				// checked.
				if (nListType < this.m_cConfiguration.m_lstIP4.Length)
				{
					lock (this.m_cConfiguration.m_lstIP4[nListType])
					{
						lock (this.m_cConfiguration.m_lstIP6[nListType])
						{
							if (XmonShared.CheckIPAddresses(ip, ref this.m_cConfiguration.m_lstIP4[nListType], ref this.m_cConfiguration.m_lstIP6[nListType]))
							{
								ipWhitelistedAddress = ip;
								nIpBelongsToListType = nListType;
							}
						}
					}
				}
				if (ipWhitelistedAddress != IPAddress.None)
				{
					if (bLogDiagnostic)
					{
						string sFoundListType = "N/A";
						if (nIpBelongsToListType != -1 && nIpBelongsToListType < Constants.IP_RANGE_LIST_TYPES_STR.Length)
							sFoundListType = Constants.IP_RANGE_LIST_TYPES_STR[nIpBelongsToListType];
						cMailScannerServices.LogText(string.Format("XmonSpf: IP address whitelisted ({0}, {1})", ipWhitelistedAddress.ToString(), sFoundListType));
					}
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Searches Received headers, in the order FindAll returns them, for the first IP that is
		/// not private, loopback or on the infrastructure list, and writes it as text into sOIp. It
		/// returns false and leaves sOIp unchanged when no such IP exists, when an argument or the
		/// header list is null, or on any exception. The caller then falls back to the session's
		/// last external IP.
		/// </summary>
		private bool GetIpFromReceivedHeader(ref string sOIp, ref IMailScannerServices cMailScannerServices, ref EndOfHeadersEventArgs args)
		{
			try
			{
				if (sOIp == null || args == null || args.Headers == null)
					return false;

				Header[] arrHeaders = args.Headers.FindAll(HeaderId.Received);
				string sReceivedFrom = null;
				IPAddress ip = null;
				bool bLogDiagnostic = m_bLogDiagnostic && cMailScannerServices != null;
				bool bFound = false;

				for (int i = 0; i < arrHeaders.Length; i++)
				{
					// The header's TCP-info part is preferred. Its "from" text is used only when
					// the TCP info is missing, and headers with neither are skipped.
					sReceivedFrom = ((ReceivedHeader)arrHeaders[i]).FromTcpInfo;
					if (sReceivedFrom == null)
					{
						sReceivedFrom = ((ReceivedHeader)arrHeaders[i]).From;
						if (sReceivedFrom == null)
						{
							continue;
						}
					}

					bool bIpParsed = false;
					// From each header only the first match that parses as IPv4 or IPv6 is used;
					// later matches in the same header are ignored.
					foreach (Match match in m_reIpRegex.Matches(sReceivedFrom))
					{
						if (match.Success)
						{
							string ipStr = match.Groups[1].Value;
							if (!string.IsNullOrEmpty(ipStr))
							{
								var ipFamily = AddressFamily.Unknown;
								// TryParse sets ip to null on failure. A header whose candidates
								// all fail therefore leaves ip null, and the loop moves to the
								// next header.
								if (IPAddress.TryParse(ipStr, out ip))
								{
									ipFamily = ip.AddressFamily;
									switch (ipFamily)
									{
										case AddressFamily.InterNetwork:
										case AddressFamily.InterNetworkV6:
											bIpParsed = true;
											break;
									}
								}
							}
						}
						if (bIpParsed)
							break;
					}
					if (ip != null)
					{
						// Internal hops are passed over, so the search continues down the header
						// list until it reaches an outside address.
						if (IsPrivateOrLoopback(ip) || IsOnTheList(ip, ref cMailScannerServices, Constants.INFRASTRUCTURE_IP_LIST))
						{
							ip = null;
							continue;
						}
					}

					if (ip != null)
					{
						if (bLogDiagnostic)
						{
							cMailScannerServices.LogText(string.Format("XmonSpf: IP from received headers found {0} [eoh]", ip.ToString()));
						}
						sOIp = ip.ToString();
						bFound = true;
						break;
					}
				}
				return bFound;
			}
			catch (Exception)
			{ }
			return false;
		}

		/// <summary>
		/// Classifies an address as loopback or private. For IPv4 the private cases are: first byte
		/// 10; first byte 172 with a second byte from 16 to 31 (172 with 20 is private, 172 with 32
		/// is not); or 192 followed by 168. Every other address family goes through the byte test
		/// on its first byte. Used at MAIL FROM to judge the connecting IP, and during the
		/// Received-header search to skip internal hops.
		/// </summary>
		private bool IsPrivateOrLoopback(IPAddress cIp)
		{
			// Check for loopback address
			if (IPAddress.IsLoopback(cIp))
			{
				return true;
			}

			// Check for private IP address ranges for IPv4
			if (cIp.AddressFamily == AddressFamily.InterNetwork)
			{
				byte[] bytes = cIp.GetAddressBytes();

				// 10.0.0.0/8
				if (bytes[0] == 10)
				{
					return true;
				}

				// 172.16.0.0/12
				if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] < 32)
				{
					return true;
				}

				// 192.168.0.0/16
				if (bytes[0] == 192 && bytes[1] == 168)
				{
					return true;
				}

				return false;
			}
			// Check for private IP address ranges for IPv6
			else
			{
				byte[] bytes = cIp.GetAddressBytes();

				// fc00::/7
				if ((bytes[0] & 0xFC) == 0xFC)
				{
					return true;
				}

				return false;
			}
		}

		/// <summary>
		/// First SPF stage, run on every MAIL FROM. It resets per-message SPF state and picks the
		/// sender IP. It then either checks SPF through the service at once or leaves a marker in
		/// m_eSpfResult telling OnEndOfHeaderHandlerSpf to finish the check once headers are
		/// available. A hard fail with rejection enabled rejects the MAIL FROM command; every other
		/// outcome is only logged and stored for the later handlers.
		/// </summary>
		private void OnMailFrom(ReceiveCommandEventSource source, MailCommandEventArgs args)
		{
			try
			{
				// Reset so a result from an earlier message in the same session does not carry
				// over.
				this.m_sMailFrom = "";
				this.m_eSpfResult = SPF_RESULTS.INIT_NC;

				// Missing arguments are only logged. The code below uses null-conditional access
				// and falls back to IPAddress.Any and empty strings.
				if (args == null || args.SmtpSession == null)
					XmonShared.LogError("XmonSmtpAgent: Some input parameters are not set.");

				this.m_ipLastExternal = args?.SmtpSession?.LastExternalIPAddress ?? IPAddress.Any;
				this.m_ipRemoteEndpoint = args?.SmtpSession?.RemoteEndPoint?.Address ?? IPAddress.Any;
				// When Exchange reports no last external IP, the direct peer is treated as the
				// sender IP.
				if (m_ipLastExternal.Equals(IPAddress.Any))
				{
					m_ipLastExternal = this.m_ipRemoteEndpoint;
				}

				if (args != null && args.FromAddress is RoutingAddress cFromAdress)
				{
					m_sMailFrom = cFromAdress.ToString();
				}

				IMailScannerServices cMailScannerServices = null;
				if (this.m_cAgentFactory != null)
				{
					this.m_cAgentFactory.GetMailScannerServices(ref cMailScannerServices);
				}

				// Decided before the configuration checks, so end of headers knows whether to
				// search Received headers even when SPF is not run here.
				this.m_bGetIpFromReceivedHeaders = IsPrivateOrLoopback(this.m_ipLastExternal)
					|| IsOnTheList(this.m_ipLastExternal, ref cMailScannerServices, Constants.INFRASTRUCTURE_IP_LIST);

				bool bLogDiagnostic = this.m_bLogDiagnostic && cMailScannerServices != null;
				// Configuration is refreshed for every command, and errors from Update are
				// ignored.
				try
				{
					if (this.m_cConfiguration != null)
					{
						this.m_cConfiguration.Update();
					}
				}
				catch (System.Exception)
				{ }
				if (this.m_cConfiguration != null)
				{
					// SPF runs only when reject-on-fail is on, or when greylisting is on and an
					// SPF pass may skip it. Otherwise the state stays INIT_NC, and end of headers
					// goes straight to greylisting.
					if (!this.m_cConfiguration.AgentSpfReject && (!this.m_cConfiguration.GreylistingEnabled || !this.m_cConfiguration.AgentSpfSkipGL))
					{
						this.m_eSpfResult = SPF_RESULTS.INIT_NC;
						return;
					}
					// With an originating-IP header configured, the check waits for end of
					// headers, where that header can be read. This return comes before the
					// internal-session and whitelist checks.
					if (this.m_cConfiguration.UseHeaderOriginalIP)
					{
						this.m_eSpfResult = SPF_RESULTS.CONTINUE_ORIG;
						return;
					}
				}
				this.m_eSpfResult = SPF_RESULTS.NONE;

				if (args?.SmtpSession != null)
				{
					// Bypassed, non-external or authenticated sessions skip SPF entirely.
					if (args.SmtpSession.AntispamBypass ||
						!args.SmtpSession.IsExternalConnection ||
						args.SmtpSession.AuthenticationSource != AuthenticationSource.Anonymous)
					{
						this.m_eSpfResult = SPF_RESULTS.SPF_ACTION_BYPASS_INTERNAL_CONNECTION;
						if (this.m_cConfiguration != null && this.m_cConfiguration.LogAllMessages)
						{
							XmonShared.LogSmtpProtectionAction(cMailScannerServices,
													3/*bypass protection*/,
													this.m_ipLastExternal,
													args?.SmtpSession?.HelloDomain ?? string.Empty,
													0,
													args?.FromAddress ?? RoutingAddress.Empty,
													"",
													(uint)this.m_eSpfResult,
													2);
						}
						if (bLogDiagnostic)
						{
							cMailScannerServices.LogText("XmonSpf: Internal message [mf]");
						}
						return;
					}
				}

				// The connecting IP is internal, so the real sender IP is only known once the
				// Received headers arrive.
				if (this.m_bGetIpFromReceivedHeaders)
				{
					this.m_eSpfResult = SPF_RESULTS.CONTINUE_WITH_IP_FROM_RECEIVED_HDRS;
					return;
				}

				// The last external IP is checked first. The remote endpoint is also checked, but
				// only when it differs and the first check found no match.
				this.m_eSpfResult = this.IsWhitelisted(this.m_ipLastExternal);
				if (this.m_eSpfResult != SPF_RESULTS.SPF_ACTION_BYPASS_SPFCHECK &&
					!this.m_ipLastExternal.Equals(this.m_ipRemoteEndpoint))
				{
					this.m_eSpfResult = this.IsWhitelisted(this.m_ipRemoteEndpoint);
				}

				if (this.m_eSpfResult == SPF_RESULTS.SPF_ACTION_BYPASS_SPFCHECK)
				{
					if (this.m_cConfiguration != null && this.m_cConfiguration.LogAllMessages)
					{
						XmonShared.LogSmtpProtectionAction(cMailScannerServices,
												3/*bypass protection*/,
												this.m_ipLastExternal,
												args?.SmtpSession?.HelloDomain ?? string.Empty,
												0,
												args?.FromAddress ?? RoutingAddress.Empty,
												"",
												(uint)this.m_eSpfResult,
												2);
					}
					return;
				}

				string sHello = args?.SmtpSession != null ? args.SmtpSession.HelloDomain : "";
				string sIp = this.m_ipLastExternal.ToString();
				// Sends the envelope sender, HELO name and IP to the service, with no original IP
				// and the MAIL FROM flag set.
				this.m_eSpfResult = IoctlSpfCall(m_sMailFrom, sHello, sIp, "", true);
				if (bLogDiagnostic)
				{
					cMailScannerServices.LogText(string.Format("XmonSpf: m_eSpfResult {0} [mf]", this.m_eSpfResult));
				}
				// An empty envelope sender is deferred when the From header may be used instead;
				// end of headers then substitutes that address.
				if (this.m_eSpfResult == SPF_RESULTS.ERR_EMPTY_MAIL_FROM &&
					this.m_cConfiguration != null && this.m_cConfiguration.AgentSpfUseFrom)
				{
					if (bLogDiagnostic)
					{
						cMailScannerServices.LogText("XmonSpf: Mail from is empty. Waiting on end of headers [mf]");
					}
					this.m_eSpfResult = SPF_RESULTS.CONTINUE;
					return;
				}

				// Fail and softfail are deferred only when rejection, ARC and at least one sealer
				// in ArcTrustedSealersList are all configured.
				if (this.m_eSpfResult == SPF_RESULTS.EQ_FAIL || this.m_eSpfResult == SPF_RESULTS.EQ_SOFTFAIL)
				{
					// Don't return without SPF verification if ARC header verification shall take place.
					if (this.m_cConfiguration != null &&
						this.m_cConfiguration.AgentSpfReject &&
						this.m_cConfiguration.UseArc &&
						this.m_cConfiguration.ArcTrustedSealersList.Count > 0)
					{
						this.m_eSpfResult = SPF_RESULTS.EQ_FAIL_CONTINUE_WITH_ARC;
						return;
					}
				}

				// Logging only. DNS-connection failure, temperror, permerror, neutral, softfail
				// and ARC pass are always logged as bypass actions; other non-fail results are
				// logged only when all messages are logged.
				if (this.m_cConfiguration != null &&
					this.m_eSpfResult != SPF_RESULTS.EQ_FAIL &&
					(this.m_cConfiguration.AgentSpfReject || this.m_cConfiguration.AgentSpfSkipGL))
				{
					switch (this.m_eSpfResult)
					{
						case SPF_RESULTS.SPF_DNS_FAILED_TO_CONNECT:
						case SPF_RESULTS.TEMPERROR:
						case SPF_RESULTS.PERMERROR:
						case SPF_RESULTS.EQ_NEUTRAL:
						case SPF_RESULTS.EQ_SOFTFAIL:
						case SPF_RESULTS.EQ_PASS_ON_ARC:
							{
								XmonShared.LogSmtpProtectionAction(cMailScannerServices,
														3/*bypass protection*/,
														this.m_ipLastExternal,
														args?.SmtpSession?.HelloDomain ?? string.Empty,
														0,
														args?.FromAddress ?? RoutingAddress.Empty,
														"",
														(uint)this.m_eSpfResult,
														2);
							}
							break;
						default:
							if (this.m_cConfiguration != null && this.m_cConfiguration.LogAllMessages)
							{
								XmonShared.LogSmtpProtectionAction(cMailScannerServices,
														3/*bypass protection*/,
														this.m_ipLastExternal,
														args?.SmtpSession?.HelloDomain ?? string.Empty,
														0,
														args?.FromAddress ?? RoutingAddress.Empty,
														"",
														(uint)this.m_eSpfResult,
														2);
							}
							break;
					}
				}

				// Only a hard fail with rejection enabled rejects the command here; a softfail is
				// not rejected at this stage.
				if (this.m_cConfiguration != null &&
					this.m_eSpfResult == SPF_RESULTS.EQ_FAIL &&
					this.m_cConfiguration.AgentSpfReject)
				{
					XmonShared.LogSmtpProtectionAction(cMailScannerServices,
											1/*reject*/,
											this.m_ipLastExternal,
											args?.SmtpSession?.HelloDomain ?? string.Empty,
											0,
											args?.FromAddress ?? RoutingAddress.Empty,
											"",
											(uint)this.m_eSpfResult,
											2);
					if (source != null)
					{
						// The configured SPF response is used only when both its status code and
						// its text are set; otherwise the standard invalid-content response is
						// sent.
						if (this.m_cConfiguration.SmtpSpfRejectResponseStatusCode > 0 && this.m_cConfiguration.SmtpSpfRejectResponse.Length > 0)
						{
							SmtpResponse cSmtpResponse = this.GetCustomSMTPSpfRejectResponse();
							source.RejectCommand(cSmtpResponse);
							if (bLogDiagnostic)
							{
								cMailScannerServices.LogTextById(Constants.IDS_AGENT_LOG_REJECTING_MESSAGE_WITH_CUSTOM_RESPONSE);
							}
						}
						else
						{
							source.RejectCommand(SmtpResponse.InvalidContent);
							if (bLogDiagnostic)
							{
								cMailScannerServices.LogTextById(Constants.IDS_AGENT_LOG_REJECTING_MESSAGE);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				XmonShared.LogError("XmonSmtpAgent: Failed to process ON MAIL COMMAND event. " + ex.ToString());
			}
		}

		/// <summary>
		/// <see cref="SmtpSession">Used to refer to the Exchange Transport SMTP session objects</see>
		/// <param name="source">Source of esmtp event. This allows to quarantine or reject the message</param>
		/// <param name="args">Event arguments</param>
		/// </summary>
		public void OnRcptCommandHandler(ReceiveCommandEventSource source, RcptCommandEventArgs args)
		{
			// Cleared for every RCPT, and only CheckConnection can set it again. The value left by
			// the last recipient therefore decides whether OnEndOfHeaderHandler re-runs
			// greylisting with headers.
			m_bGreylistingWithHeaders = false;
			try
			{
				IMailScannerServices cMailScannerServices = null;
				if (this.m_cAgentFactory != null)
				{
					this.m_cAgentFactory.GetMailScannerServices(ref cMailScannerServices);
				}
				try
				{
					if (this.m_cConfiguration != null)
					{
						// The greylisting engine is given the current periods, sender-domain mode
						// and custom SMTP response on every RCPT; failures here are ignored.
						this.m_cConfiguration.Update();
						if (this.m_cGreylistingEngine != null && this.m_cConfiguration.GreylistingEnabled)
						{
							m_cGreylistingEngine.SetParameters(this.m_cConfiguration.InitialWaitRetryPeriod_m,
														   m_cConfiguration.CheckedConnectionsExpirePeriod_m,
														   m_cConfiguration.NonCheckedConnectionsExpirePeriod_m,
														   m_cConfiguration.UseSenderDomainOnly);
							m_cGreylistingEngine.SetCustomSmtpResponse(m_cConfiguration.SmtpStatusCode, m_cConfiguration.SmtpEnhancedStatusCode, m_cConfiguration.SmtpStatusDescription);
						}
					}
				}
				catch (System.Exception)
				{ }
				// An SPF pass from MAIL FROM skips greylisting for this recipient when the skip
				// option and greylisting are both on.
				if (this.m_cConfiguration != null && this.m_cConfiguration.AgentSpfSkipGL &&
					this.m_cConfiguration.GreylistingEnabled && this.m_eSpfResult == SPF_RESULTS.EQ_PASS)
				{
					if (this.m_bLogDiagnostic && cMailScannerServices != null)
					{
						cMailScannerServices.LogText("XmonSpf: Skipping greylisting. SPF pass.");
					}
					if (this.m_cConfiguration != null && this.m_cConfiguration.LogAllMessages)
					{
						XmonShared.LogSmtpProtectionAction(cMailScannerServices,
												3/*bypass protection*/,
												this.m_ipRemoteEndpoint,
												args.SmtpSession.HelloDomain,
												0,
												args.MailItem.FromAddress,
												args.RecipientAddress.ToString(),
												2,
												1);
					}
					return;
				}
				if (this.m_cGreylistingEngine != null &&
					this.m_cConfiguration != null &&
					this.m_cConfiguration.GreylistingEnabled)
				{
					bool bLogDiagnostic = this.m_bLogDiagnostic && cMailScannerServices != null;

					if (bLogDiagnostic)
					{
						cMailScannerServices.LogTextById(Constants.IDS_GL_RCPT_COMMAND);
						cMailScannerServices.LogText(string.Format(XmonShared.GetResourceDbgString(Constants.IDS_GL_IP_ADDRESSES, "{0},{1}"),
														m_ipLastExternal.ToString(),
														m_ipRemoteEndpoint.ToString()));
					}

					int nGreylistingComputedScore = 0;
					Int64 nSenderReputationIP = 0;
					GL_RESULT eGreylistingResult = GL_RESULT.GL_RESULT_NONE;

					uint nSpamFlags = 0;
					int nIpBelongsToListType = -1;

					// Classification order: internal connection first, then Exchange-side bypasses
					// from ShouldBypassAntispam for this recipient, then authenticated sessions,
					// then the configured IP range lists. The greylisting engine is consulted only
					// when none of these applies.
					if (IsInternalMessage(args.SmtpSession, args.MailItem))
					{
						eGreylistingResult = GL_RESULT.GL_RESULT_BYPASS_INTERNAL_CONNECTION;
					}
					else
					{
						if (ShouldBypassAntispam(args.SmtpSession, args.MailItem, out nSpamFlags, args.RecipientAddress))
						{
							eGreylistingResult = GL_RESULT.GL_RESULT_BYPASS_ANTISPAM;
						}
						else
						{
							// ShouldBypassAntispam reports authentication in nSpamFlags without
							// causing a bypass, so authenticated senders are exempted here
							// instead.
							if ((nSpamFlags & (uint)XmonAgentSpamFlag.SPAM_FLAG_AUTH) != 0)
							{
								eGreylistingResult = GL_RESULT.GL_RESULT_BYPASS_ANTISPAM;
							}
							else
							{
								IPAddress ipWhitelistedAddress = IPAddress.None;
								// For each list type, both the last external IP and the remote
								// endpoint are tested before moving on. The first list that
								// contains either address wins.
								for (int nListType = 0; nListType < this.m_cConfiguration.m_lstIP4.Length; nListType++) // go over all lists of ranges
								{
									lock (this.m_cConfiguration.m_lstIP4[nListType])
									{
										lock (this.m_cConfiguration.m_lstIP6[nListType])
										{
											if (XmonShared.CheckIPAddresses(m_ipLastExternal, ref this.m_cConfiguration.m_lstIP4[nListType], ref this.m_cConfiguration.m_lstIP6[nListType]))
											{
												ipWhitelistedAddress = m_ipLastExternal;
												nIpBelongsToListType = nListType;
												break;
											}
											if (XmonShared.CheckIPAddresses(m_ipRemoteEndpoint, ref this.m_cConfiguration.m_lstIP4[nListType], ref this.m_cConfiguration.m_lstIP6[nListType]))
											{
												ipWhitelistedAddress = m_ipRemoteEndpoint;
												nIpBelongsToListType = nListType;
												break;
											}
										}
									}
								}
								if (ipWhitelistedAddress != IPAddress.None)
								{
									eGreylistingResult = GL_RESULT.GL_RESULT_BYPASS_ANTISPAM;
									// The white flag is added to nSpamFlags, whose value appears
									// in the diagnostic bypass log below.
									nSpamFlags |= (uint)XmonAgentSpamFlag.SPAM_FLAG_WHITE;
									if (bLogDiagnostic)
									{
										string sFoundListType = "N/A";
										if (nIpBelongsToListType != -1 && nIpBelongsToListType < Constants.IP_RANGE_LIST_TYPES_STR.Length)
											sFoundListType = Constants.IP_RANGE_LIST_TYPES_STR[nIpBelongsToListType];
										cMailScannerServices.LogText(string.Format(XmonShared.GetResourceDbgString(Constants.IDS_GL_WHITELISTED_IP, "{0}"),
																	ipWhitelistedAddress.ToString(),
																	sFoundListType));
									}
								}
							}
						}
					}

					if (eGreylistingResult == GL_RESULT.GL_RESULT_NONE)
					{
						// The engine receives the command source and the SPF result. Through its
						// ref arguments it may set m_bGreylistingWithHeaders, the computed score
						// and the sender reputation.
						eGreylistingResult = this.m_cGreylistingEngine.CheckConnection(this.m_cSmtpServer,
															source,
															args,
															ref m_bGreylistingWithHeaders,
															ref nGreylistingComputedScore,
															ref nSenderReputationIP,
															this.m_eSpfResult);
					}

					// A bypass increments the engine's counter and is logged only when all
					// messages are logged.
					if (eGreylistingResult == GL_RESULT.GL_RESULT_BYPASS_ANTISPAM ||
						eGreylistingResult == GL_RESULT.GL_RESULT_BYPASS_INTERNAL_CONNECTION)
					{
						this.m_cGreylistingEngine.IncrementBypassCounter();
						if (this.m_cConfiguration != null && this.m_cConfiguration.LogAllMessages)
						{
							XmonShared.LogSmtpProtectionAction(cMailScannerServices,
													3/*bypass protection*/,
													this.m_ipRemoteEndpoint,
													args.SmtpSession.HelloDomain,
													0,
													args.MailItem.FromAddress,
													args.RecipientAddress.ToString(),
													(uint)eGreylistingResult,
													1);
						}
						if (bLogDiagnostic)
						{
							cMailScannerServices.LogText(string.Format(XmonShared.GetResourceDbgString(Constants.IDS_GL_AUTHORIZED_CONNECTION_1, "{0}"), nSpamFlags));
						}
					} // separeted to another if to see greylisting life
					else if (eGreylistingResult == GL_RESULT.GL_RESULT_REJECT)
					{
						// This branch only logs; the handler sends no reply of its own to the RCPT
						// command.
						uint nProtectionType = 2;//greylisting
						// A nonzero computed score marks the reject as score-based in the log
						// entry.
						GL_RESULT eGLResultType = nGreylistingComputedScore != 0 ? GL_RESULT.GL_RESULT_REJECT_SCORE : GL_RESULT.GL_RESULT_REJECT;
						XmonShared.LogSmtpProtectionAction(cMailScannerServices,
												nProtectionType,
												this.m_ipRemoteEndpoint,
												args.SmtpSession.HelloDomain,
												(uint)nSenderReputationIP,
												args.MailItem.FromAddress,
												args.RecipientAddress.ToString(),
												(uint)eGLResultType,
												1);
						if (bLogDiagnostic)
						{
							cMailScannerServices.LogTextById(Constants.IDS_GL_ACTION_REJECT);
						}
					}
					else if (eGreylistingResult == GL_RESULT.GL_RESULT_NONE)
					{
						// A score of exactly 1 is always logged as a pass by score. Other passes
						// are logged only when all messages are logged.
						if (nGreylistingComputedScore == 1)
						{
							XmonShared.LogSmtpProtectionAction(cMailScannerServices,
													3/*bypass protection*/,
													this.m_ipRemoteEndpoint,
													args.SmtpSession.HelloDomain,
													0,
													args.MailItem.FromAddress,
													args.RecipientAddress.ToString(),
													(uint)GL_RESULT.GL_RESULT_PASS_SCORE,
													1);
						}
						else
						{
							if (this.m_cConfiguration != null && this.m_cConfiguration.LogAllMessages)
							{
								XmonShared.LogSmtpProtectionAction(cMailScannerServices,
														3/*bypass protection*/,
														this.m_ipRemoteEndpoint,
														args.SmtpSession.HelloDomain,
														0,
														args.MailItem.FromAddress,
														args.RecipientAddress.ToString(),
														(uint)GL_RESULT.GL_RESULT_PASS,
														1);
							}
						}
						if (bLogDiagnostic)
						{
							cMailScannerServices.LogTextById(Constants.IDS_GL_ACTION_NONE);
						}
					}
					else if (eGreylistingResult == GL_RESULT.GL_RESULT_WAIT_FOR_HEADERS)
					{
						// Apart from the diagnostic log, nothing is done here for this result.
						if (bLogDiagnostic)
						{
							cMailScannerServices.LogTextById(Constants.IDS_GL_ACTION_WAIT_FOR_EOD);
						}
					}
				}
			}
			catch (System.Exception ex)
			{
				XmonShared.LogError("XmonSmtpAgent: Failed to process ON RCPT event. " + ex.ToString());
			}
		}

		/// <summary>
		/// On end of header event handler function
		/// It is used for checking greylisting recieved with headers scoring data
		/// </summary>
		/// <param name="source">ESMTP data source provides access to the delivery status notification generator.</param>
		/// <param name="args">Event arguments</param>
		public void OnEndOfHeaderHandler(ReceiveMessageEventSource source, EndOfHeadersEventArgs args)
		{
			try
			{
				IMailScannerServices cMailScannerServices = null;
				if (this.m_cAgentFactory != null)
				{
					this.m_cAgentFactory.GetMailScannerServices(ref cMailScannerServices);
				}
				// Runs only when the RCPT stage asked for a header-based greylisting check;
				// otherwise at most a diagnostic note is logged.
				if (this.m_bGreylistingWithHeaders && this.m_cGreylistingEngine != null)
				{
					bool bLogDiagnostic = cMailScannerServices != null && this.m_bLogDiagnostic;
					if (bLogDiagnostic)
					{
						cMailScannerServices.LogTextById(Constants.IDS_GL_CHECKING_CONNECTION_WITH_HEADERS);
					}
					RoutingAddress senderAddress = args.MailItem.FromAddress;
					// For a null reverse path, the first From header mailbox becomes the sender
					// used for greylisting and logging.
					if (RoutingAddress.NullReversePath.Equals(senderAddress)) // Null sender address
					{
						Header fromHeader = args.Headers.FindFirst(HeaderId.From);
						if (fromHeader != null)
						{
							if (fromHeader.FirstChild is MimeRecipient mimeRecipient) // use email from the From email header
							{
								senderAddress = new RoutingAddress(mimeRecipient.Email);
							}
						}
					}
					string sRecipients = XmonShared.GetRecipients(args.MailItem);

					// Same SPF-pass shortcut as at RCPT, except that a pass confirmed by ARC is
					// also accepted.
					if (this.m_cConfiguration != null && this.m_cConfiguration.AgentSpfSkipGL &&
						this.m_cConfiguration.GreylistingEnabled)
					{
						if (this.m_eSpfResult == SPF_RESULTS.EQ_PASS || this.m_eSpfResult == SPF_RESULTS.EQ_PASS_ON_ARC)
						{
							if (bLogDiagnostic)
							{
								switch (this.m_eSpfResult)
								{
									case SPF_RESULTS.EQ_PASS:
										cMailScannerServices.LogText("XmonSpf: Skipping greylisting. SPF pass.");
										break;
									case SPF_RESULTS.EQ_PASS_ON_ARC:
										cMailScannerServices.LogText("XmonSpf: Skipping greylisting. SPF pass (verified by ARC).");
										break;
								}
							}

							if (this.m_cConfiguration != null && this.m_cConfiguration.LogAllMessages)
							{
								XmonShared.LogSmtpProtectionAction(cMailScannerServices,
													3/*bypass protection*/,
													this.m_ipRemoteEndpoint,
													args.SmtpSession.HelloDomain,
													0,
													senderAddress,
													sRecipients,
													2,
													1);
							}
							return;
						}
					}

					int nGreylistingComputedScore = 0;
					Int64 nSenderReputationIP = 0;
					GL_RESULT eGreylistingResult = GL_RESULT.GL_RESULT_NONE;

					uint nSpamFlags = 0;

					// No recipient is passed here, so only the mail item's envelope recipients
					// feed the safe-recipient check.
					if (ShouldBypassAntispam(args.SmtpSession, args.MailItem, out nSpamFlags))
					{
						eGreylistingResult = GL_RESULT.GL_RESULT_BYPASS_ANTISPAM;
					}

					if (eGreylistingResult == GL_RESULT.GL_RESULT_NONE)
					{
						// Unlike the RCPT path, the internal, authentication and IP range checks
						// are not applied before the engine's header-based check.
						eGreylistingResult = this.m_cGreylistingEngine.CheckConnectionWithHeaders(this.m_cSmtpServer,
																source,
																args,
																senderAddress,
																ref nGreylistingComputedScore,
																ref nSenderReputationIP);
					}

					// Result handling mirrors OnRcptCommandHandler, using the sender chosen above
					// and every recipient of the mail item in the log.
					if (eGreylistingResult == GL_RESULT.GL_RESULT_BYPASS_ANTISPAM)
					{
						this.m_cGreylistingEngine.IncrementBypassCounter();
						if (this.m_cConfiguration != null && this.m_cConfiguration.LogAllMessages)
						{
							XmonShared.LogSmtpProtectionAction(cMailScannerServices,
													3/*bypass protection*/,
													this.m_ipRemoteEndpoint,
													args.SmtpSession.HelloDomain,
													0,
													senderAddress,
													sRecipients,
													(uint)eGreylistingResult,
													1);
						}
						if (bLogDiagnostic)
						{
							cMailScannerServices.LogText(string.Format(XmonShared.GetResourceDbgString(Constants.IDS_GL_AUTHORIZED_CONNECTION_1, "{0}"), nSpamFlags));
						}
					} // separeted to another if to see greylisting life
					else if (eGreylistingResult == GL_RESULT.GL_RESULT_REJECT)
					{
						uint nProtectionType = 2;//greylisting
						GL_RESULT eGLResultType = nGreylistingComputedScore != 0 ? GL_RESULT.GL_RESULT_REJECT_SCORE : GL_RESULT.GL_RESULT_REJECT;
						XmonShared.LogSmtpProtectionAction(cMailScannerServices,
												nProtectionType,
												this.m_ipRemoteEndpoint,
												args.SmtpSession.HelloDomain,
												(uint)nSenderReputationIP,
												senderAddress,
												sRecipients,
												(uint)eGLResultType,
												1);
						if (bLogDiagnostic)
						{
							cMailScannerServices.LogTextById(Constants.IDS_GL_ACTION_REJECT);
						}
					}
					else if (eGreylistingResult == GL_RESULT.GL_RESULT_NONE)
					{
						if (nGreylistingComputedScore == 1)
						{
							XmonShared.LogSmtpProtectionAction(cMailScannerServices,
													3/*bypass protection*/,
													this.m_ipRemoteEndpoint,
													args.SmtpSession.HelloDomain,
													0,
													senderAddress,
													sRecipients,
													(uint)GL_RESULT.GL_RESULT_PASS_SCORE,
													1);
						}
						else
						{
							if (this.m_cConfiguration != null && this.m_cConfiguration.LogAllMessages)
							{
								XmonShared.LogSmtpProtectionAction(cMailScannerServices,
														3/*bypass protection*/,
														this.m_ipRemoteEndpoint,
														args.SmtpSession.HelloDomain,
														0,
														senderAddress,
														sRecipients,
														(uint)GL_RESULT.GL_RESULT_PASS,
														1);
							}
						}
						if (bLogDiagnostic)
						{
							cMailScannerServices.LogTextById(Constants.IDS_GL_ACTION_NONE);
						}
					}
				}
				else if (cMailScannerServices != null && m_bLogDiagnostic)
				{
					cMailScannerServices.LogTextById(Constants.IDS_GL_IGNORED_EOD_COMMAND);
				}
			}
			catch (System.Exception ex)
			{
				XmonShared.LogError("XmonSmtpAgent: Failed to process end of header event. " + ex.ToString());
			}
		}

		/// <summary>
		/// Second SPF stage and the registered end-of-headers handler. It records the From header
		/// address and the sender IP later passed to the scanner, and finishes any SPF check
		/// OnMailFrom deferred, consulting ARC when configured. A hard fail with rejection enabled
		/// rejects the message; otherwise control passes to OnEndOfHeaderHandler for greylisting.
		/// Greylisting is skipped only for a stored SPF pass with the skip option, a rejection, or
		/// an exception.
		/// </summary>
		public void OnEndOfHeaderHandlerSpf(ReceiveMessageEventSource source, EndOfHeadersEventArgs args)
		{
			try
			{
				this.m_sFromHeader = "";
				this.m_sLastAutoExternalIp = "";
				// Only the first mailbox of the first From header is kept.
				Header cFromHeader = args.Headers.FindFirst("From");
				if (cFromHeader != null)
				{
					if (cFromHeader.FirstChild is MimeRecipient cEmail)
					{
						this.m_sFromHeader = cEmail.Email;
					}
				}
				IMailScannerServices cMailScannerServices = null;
				if (this.m_cAgentFactory != null)
				{
					this.m_cAgentFactory.GetMailScannerServices(ref cMailScannerServices);
				}

				// Received headers are searched only when MAIL FROM judged the connecting IP
				// internal. In every other case, and when the search finds nothing, the session's
				// last external IP is used.
				if (this.m_bGetIpFromReceivedHeaders)
				{
					if (!GetIpFromReceivedHeader(ref this.m_sLastAutoExternalIp, ref cMailScannerServices, ref args))
					{
						this.m_sLastAutoExternalIp = this.m_ipLastExternal.ToString();
					}
				}
				else
				{
					this.m_sLastAutoExternalIp = this.m_ipLastExternal.ToString();
				}

				try
				{
					if (this.m_cConfiguration != null)
					{
						this.m_cConfiguration.Update();
					}
				}
				catch (System.Exception)
				{ }

				// Any state other than the four deferral markers means OnMailFrom already settled
				// SPF, so only greylisting remains. The exception is a stored pass with the skip
				// option, which ends processing here.
				if (this.m_eSpfResult != SPF_RESULTS.CONTINUE &&
					this.m_eSpfResult != SPF_RESULTS.CONTINUE_ORIG &&
					this.m_eSpfResult != SPF_RESULTS.CONTINUE_WITH_IP_FROM_RECEIVED_HDRS &&
					this.m_eSpfResult != SPF_RESULTS.EQ_FAIL_CONTINUE_WITH_ARC)
				{
					if (this.m_cConfiguration != null && this.m_cConfiguration.AgentSpfSkipGL && this.m_eSpfResult == SPF_RESULTS.EQ_PASS)
					{
						return;
					}
					this.OnEndOfHeaderHandler(source, args);
					return;
				}

				// When both SPF options are off in the refreshed configuration, a deferral is
				// dropped and greylisting runs.
				if (this.m_cConfiguration != null && !this.m_cConfiguration.AgentSpfReject && !this.m_cConfiguration.AgentSpfSkipGL)
				{
					this.OnEndOfHeaderHandler(source, args);
					return;
				}

				bool bLogDiagnostic = m_bLogDiagnostic && cMailScannerServices != null;
				string sHelo = args.SmtpSession.HelloDomain.ToString();

				IPAddress ipLastExternal;
				try
				{
					// A value that does not parse becomes IPAddress.None, which is used only for
					// the whitelist check and for logging.
					ipLastExternal = IPAddress.Parse(this.m_sLastAutoExternalIp);
				}
				catch
				{
					ipLastExternal = IPAddress.None;
				}
				string sOriginatingIp = "";
				// The From header address replaces the envelope sender when MAIL FROM deferred for
				// an empty sender, or when the option is on and the envelope sender has no '@'. If
				// the From header is missing, the sender becomes an empty string.
				if ((this.m_eSpfResult == SPF_RESULTS.CONTINUE) ||
					((this.m_cConfiguration != null && this.m_cConfiguration.AgentSpfUseFrom) && !this.m_sMailFrom.Contains("@")))
				{
					this.m_sMailFrom = this.m_sFromHeader;
					if (this.m_sMailFrom != "" && bLogDiagnostic)
					{
						cMailScannerServices.LogText(string.Format("XmonSpf: Mail From empty, header \"From\" found: {0} [eoh]", this.m_sMailFrom));
					}
				}
				bool bUsedOriginalIp = false;
				if (this.m_eSpfResult == SPF_RESULTS.CONTINUE_ORIG && this.m_cConfiguration != null && this.m_cConfiguration.UseHeaderOriginalIP && !String.IsNullOrEmpty(this.m_cConfiguration.HeaderOriginalIP))
				{
					sOriginatingIp = "0.0.0.0";
					Header[] arrHeaders = args.Headers.FindAll(this.m_cConfiguration.HeaderOriginalIP);
					string sIpFromHeader = null;
					if (arrHeaders.Length > 0)
					{
						sIpFromHeader = arrHeaders[0].Value;
					}
					if (!String.IsNullOrEmpty(sIpFromHeader))
					{
						sOriginatingIp = this.ExtractOriginatingIPAdressFromHeader(sIpFromHeader);
						if (!string.IsNullOrEmpty(sOriginatingIp))
						{
							bUsedOriginalIp = true;
							if (bLogDiagnostic)
							{
								cMailScannerServices.LogText(string.Format("XmonSpf: Originating IP found {0} [eoh]", sOriginatingIp));
							}
						}
					}
				}
				// An original IP that parses replaces the sender IP for the whitelist check and
				// logs; one that does not parse falls back to the IP chosen earlier. The SPF call
				// below still receives m_sLastAutoExternalIp, with the original IP text passed
				// separately.
				if (bUsedOriginalIp)
				{
					IPAddress iIp;
					try
					{
						iIp = IPAddress.Parse(sOriginatingIp);
						ipLastExternal = iIp;
					}
					catch
					{
						if (bLogDiagnostic)
						{
							cMailScannerServices.LogText(string.Format("XmonSpf: Originating IP {0} is not valid [eoh]", sOriginatingIp));
						}
						iIp = ipLastExternal;

						if (bLogDiagnostic)
						{
							cMailScannerServices.LogText(string.Format("XmonSpf: Using IP {0} instead [eoh]", iIp.ToString()));
						}
					}

					// A whitelisted IP ends SPF with a bypass, and processing continues to
					// greylisting.
					if (this.IsWhitelisted(iIp) == SPF_RESULTS.SPF_ACTION_BYPASS_SPFCHECK)
					{
						this.m_eSpfResult = SPF_RESULTS.SPF_ACTION_BYPASS_SPFCHECK;

						if (this.m_cConfiguration != null && this.m_cConfiguration.LogAllMessages)
						{
							RoutingAddress routingAddress = new RoutingAddress(this.m_sMailFrom);
							string sRecipients = XmonShared.GetRecipients(args.MailItem);

							XmonShared.LogSmtpProtectionAction(cMailScannerServices,
													3/*bypass protection*/,
													ipLastExternal,
													args.SmtpSession.HelloDomain,
													0,
													routingAddress,
													sRecipients,
													(uint)this.m_eSpfResult,
													2);
						}
						this.OnEndOfHeaderHandler(source, args);
						return;
					}
				}
				else
				{
					if (this.IsWhitelisted(ipLastExternal) == SPF_RESULTS.SPF_ACTION_BYPASS_SPFCHECK)
					{
						this.m_eSpfResult = SPF_RESULTS.SPF_ACTION_BYPASS_SPFCHECK;

						if (this.m_cConfiguration != null && this.m_cConfiguration.LogAllMessages)
						{
							RoutingAddress routingAddress = new RoutingAddress(this.m_sMailFrom);
							string sRecipients = XmonShared.GetRecipients(args.MailItem);

							XmonShared.LogSmtpProtectionAction(cMailScannerServices,
													3/*bypass protection*/,
													ipLastExternal,
													args.SmtpSession.HelloDomain,
													0,
													routingAddress,
													sRecipients,
													(uint)this.m_eSpfResult,
													2);
						}
						this.OnEndOfHeaderHandler(source, args);
						return;
					}

				}

				this.m_eSpfResult = this.IoctlSpfCall(this.m_sMailFrom,
												sHelo,
												this.m_sLastAutoExternalIp,
												sOriginatingIp,
												false);
				if (bLogDiagnostic)
				{
					cMailScannerServices.LogText(string.Format("XmonSpf: m_eSpfResult {0} [eoh]", this.m_eSpfResult));
				}

				// Reset before every check, so a verdict from an earlier message cannot turn this
				// result into an ARC pass.
				m_eArcResult = ArcResults.NotApplicable;
				// ARC is consulted only for fail or softfail, with rejection, ARC and sealers
				// configured, and only when there are headers to send.
				if (this.m_eSpfResult == SPF_RESULTS.EQ_FAIL || this.m_eSpfResult == SPF_RESULTS.EQ_SOFTFAIL)
				{
					if (this.m_cConfiguration != null &&
							this.m_cConfiguration.AgentSpfReject &&
							this.m_cConfiguration.UseArc &&
							this.m_cConfiguration.ArcTrustedSealersList.Count > 0)
					{
						List<string> mailHeaders = XmonShared.GetMailHeaders(args.Headers);
						if (mailHeaders.Count > 0)
						{
							m_eArcResult = IoctlArcCall(mailHeaders);
						}
					}
				}

				// A verified ARC chain overrides both fail and softfail, so the message is not
				// rejected below and greylisting may be skipped.
				if (m_eArcResult == ArcResults.Verified)
					this.m_eSpfResult = SPF_RESULTS.EQ_PASS_ON_ARC;

				// Same logging rules as in OnMailFrom, now using the chosen sender address and
				// every recipient.
				if (this.m_cConfiguration != null &&
					this.m_eSpfResult != SPF_RESULTS.EQ_FAIL &&
					(this.m_cConfiguration.AgentSpfReject || this.m_cConfiguration.AgentSpfSkipGL))
				{
					RoutingAddress routingAddress = new RoutingAddress(this.m_sMailFrom);
					string sRecipients = XmonShared.GetRecipients(args.MailItem);

					switch (this.m_eSpfResult)
					{
						case SPF_RESULTS.SPF_DNS_FAILED_TO_CONNECT:
						case SPF_RESULTS.TEMPERROR:
						case SPF_RESULTS.PERMERROR:
						case SPF_RESULTS.EQ_NEUTRAL:
						case SPF_RESULTS.EQ_SOFTFAIL:
						case SPF_RESULTS.EQ_PASS_ON_ARC:
							{
								XmonShared.LogSmtpProtectionAction(cMailScannerServices,
														3/*bypass protection*/,
														ipLastExternal,
														args.SmtpSession.HelloDomain,
														0,
														routingAddress,
														sRecipients,
														(uint)m_eSpfResult,
														2);
							}
							break;
						default:
							if (this.m_cConfiguration != null && this.m_cConfiguration.LogAllMessages)
							{
								XmonShared.LogSmtpProtectionAction(cMailScannerServices,
														3/*bypass protection*/,
														ipLastExternal,
														args.SmtpSession.HelloDomain,
														0,
														routingAddress,
														sRecipients,
														(uint)m_eSpfResult,
														2);
							}
							break;
					}
				}

				bool rejected = false;
				// At this point the MAIL FROM command has already been accepted, so a hard fail
				// rejects the whole message with RejectMessage and greylisting is skipped.
				if (this.m_cConfiguration != null && this.m_eSpfResult == SPF_RESULTS.EQ_FAIL && this.m_cConfiguration.AgentSpfReject)
				{
					RoutingAddress routingAddress = new RoutingAddress(this.m_sMailFrom);
					string sRecipients = XmonShared.GetRecipients(args.MailItem);

					XmonShared.LogSmtpProtectionAction(cMailScannerServices,
											1/*reject*/,
											ipLastExternal,
											args.SmtpSession.HelloDomain,
											0,
											routingAddress,
											sRecipients,
											(uint)m_eSpfResult,
											2);
					if (this.m_cConfiguration.SmtpSpfRejectResponseStatusCode > 0 && this.m_cConfiguration.SmtpSpfRejectResponse.Length > 0)
					{
						SmtpResponse cSmtpResponse = this.GetCustomSMTPSpfRejectResponse();
						source.RejectMessage(cSmtpResponse);
						if (bLogDiagnostic)
						{
							cMailScannerServices.LogTextById(Constants.IDS_AGENT_LOG_REJECTING_MESSAGE_WITH_CUSTOM_RESPONSE);
						}
					}
					else
					{
						source.RejectMessage(SmtpResponse.InvalidContent);
						if (bLogDiagnostic)
						{
							cMailScannerServices.LogTextById(Constants.IDS_AGENT_LOG_REJECTING_MESSAGE);
						}
					}
					rejected = true;
				}

				if (rejected)
				{
					return;
				}
				OnEndOfHeaderHandler(source, args);
			}
			catch (Exception ex)
			{
				XmonShared.LogError("XmonSmtpAgent: Failed to process ON END OF HEADERS event. " + ex.ToString());
			}
		}

		/// <summary>
		/// On scan message event handler function
		/// It is used for checking antivirus and antispam within scanner ioctl call. It is called twice
		/// with different pids array for every parameters (CustomDataSupplier and CustomContextSupplier)
		/// </summary>
		/// <param name="source">ESMTP data source object.</param>
		/// <param name="args">Event arguments.</param>
		private void OnScanMessage(ReceiveMessageEventSource source, EndOfDataEventArgs args)
		{
			// Validate input parameters
			if (source == null || args == null)
				return;
			// End-of-data handler that hands the message to the scanner asynchronously. It
			// collects sender, recipient, header and IP details into m_arrScanParams, and flags
			// and sizes into m_arrScanNParams. It then copies the MIME content to shared memory,
			// takes the async context and calls Scan with this object as the reply target. Returns
			// before the context is taken end the event without a scan; after a successful Scan
			// call the event stays open until FinishMessage completes the context.
			if (this.m_cAgentFactory == null)
			{
				XmonShared.LogError("XmonSmtpAgent: Invalid factory handle. ");
				return;
			}

			IMailScanner2 cMailScanner = null;
			IMailScannerServices cMailScannerServices = null;
			this.m_cAgentFactory.GetMailScannerAndServices(ref cMailScanner, ref cMailScannerServices);
			if (cMailScanner == null)
			{
				XmonShared.LogError("XmonSmtpAgent: Invalid scanner handle. ");
				return;
			}
			// A missing services object is logged but does not stop the scan; later uses either
			// test it for null or pass it on to helpers.
			if (cMailScannerServices == null)
			{
				XmonShared.LogError("XmonSmtpAgent: Invalid helper service handle. ");
			}

			// Start time of the whole agent-side measurement reported in FinishMessage.
			XmonShared.QueryPerformanceCounterSafe(out this.m_nPerformanceCounterStart_OnScan);

			try
			{
				if (this.m_cConfiguration != null)
				{
					this.m_cConfiguration.Update();
				}
			}
			catch (System.Exception)
			{ }

			try
			{
				string sTempDir = "";
				bool bLogDiagnostic = false;
				if (this.m_cConfiguration != null)
				{
					sTempDir = this.m_cConfiguration.TempDir;
					bLogDiagnostic = this.m_cConfiguration.LogDiagnostic;
				}

				if (bLogDiagnostic && cMailScannerServices != null)
				{
					string sLogmsg = string.Format(XmonShared.GetResourceDbgString(Constants.IDS_AGENT_ON_EOD, "{0}"), Thread.CurrentThread.ManagedThreadId);
					cMailScannerServices.LogText(sLogmsg);
				}

				// Only logged; missing parts then fail further down and end in the catch, which
				// skips the scan.
				if (args.MailItem == null || args.SmtpSession == null || args.MailItem.Message == null)
					XmonShared.LogError("XmonSmtpAgent: Error initializing scanner data. Some input parameters are not set.");

				// prepare string resources
				string sSenderName = string.Empty;
				string sSenderEmail = string.Empty;
				string sSenderMailFrom = string.Empty;
				string sSubject = string.Empty;
				try
				{
					sSubject = args.MailItem?.Message?.Subject ?? string.Empty;
					sSenderMailFrom = args.MailItem?.FromAddress != null ? args.MailItem.FromAddress.ToString() : string.Empty;

					Header cHeader = args.MailItem?.Message?.MimeDocument?.RootPart?.Headers?.FindFirst("From");
					if (cHeader != null)
					{
						// All mailboxes of the From header are joined with '|', with addresses and
						// display names kept in separate strings. A separator is added only before
						// a non-empty value when something is already collected. With two
						// mailboxes, where only the first has a display name, the addresses become
						// "first|second" and the names only the first name.
						for (MimeRecipient cMimeRecipient = cHeader.FirstChild as MimeRecipient; cMimeRecipient != null; cMimeRecipient = cMimeRecipient.NextSibling as MimeRecipient)
						{
							if ((sSenderEmail.Length > 0) && (!string.IsNullOrEmpty(cMimeRecipient.Email)))
							{
								sSenderEmail += "|";
							}

							if ((sSenderName.Length > 0) && (!string.IsNullOrEmpty(cMimeRecipient.DisplayName)))
							{
								sSenderName += "|";
							}
							sSenderEmail += cMimeRecipient.Email;
							sSenderName += cMimeRecipient.DisplayName;
						}
					}
				}
				catch (System.Exception)
				{ }

				// Same preference as OnMailFrom: the last external IP, then the remote endpoint
				// address, else an empty string; here it is read straight from the session.
				string sSenderIP = args.SmtpSession.LastExternalIPAddress != null ? args.SmtpSession.LastExternalIPAddress.ToString() : args.SmtpSession.RemoteEndPoint != null && args.SmtpSession.RemoteEndPoint.Address != null ? args.SmtpSession.RemoteEndPoint.Address.ToString() : string.Empty;

				// store them for scanner ioctl call
				this.m_arrScanParams[(int)SMTPParam.ESEADET_SP_SUBJECT] = sSubject;
				this.m_arrScanParams[(int)SMTPParam.ESEADET_SP_RECIPIENT] = XmonShared.GetRecipients(args.MailItem);

				this.m_arrScanParams[(int)SMTPParam.ESEADET_SP_SENDER] = sSenderMailFrom;
				// Index 1 starts with the session IP. Both this slot and index 15 are overwritten
				// when the configured originating-IP header yields a value.
				this.m_arrScanParams[1] = sSenderIP;
				this.m_arrScanParams[(int)SMTPParam.ESEADET_SP_SERVER_ID] = args.MailItem?.OriginatingDomain;
				this.m_arrScanParams[(int)SMTPParam.ESEADET_SP_MSG_ID] = XmonShared.GetHeaderValue(args.MailItem?.Message?.MimeDocument, "Message-ID", false);
				this.m_arrScanParams[(int)SMTPParam.ESEADET_SP_ATTACH_NAMES] = XmonShared.GetAttachmentNames(args.MailItem?.Message?.Attachments);
				this.m_arrScanParams[(int)SMTPParam.REALLY_TO] = XmonShared.GetRecipients(args.MailItem?.Message?.To);
				this.m_arrScanParams[(int)SMTPParam.REALLY_CC] = XmonShared.GetRecipients(args.MailItem?.Message?.Cc);
				// Index 15 receives the sender IP chosen at end of headers, which may have come
				// from Received headers.
				this.m_arrScanParams[15] = this.m_sLastAutoExternalIp;
				this.m_arrScanParams[(int)SMTPParam.ESEADET_SP_APOP_USER] = sSenderEmail;
				this.m_arrScanParams[(int)SMTPParam.ESEADET_SP_DISPLAY_NAME] = sSenderName;
				this.m_arrScanParams[(int)SMTPParam.REPLAY_DATA] = XmonShared.GetRecipients(args.MailItem?.Message?.ReplyTo);
				// Index 19 always carries the direct peer address.
				this.m_arrScanParams[19] = args.SmtpSession.RemoteEndPoint?.Address?.ToString() ?? string.Empty;
				this.m_arrScanParams[(int)SMTPParam.ES_SP_BCC] = XmonShared.GetRecipients(args.MailItem?.Message?.Bcc);
				this.m_arrScanParams[(int)SMTPParam.ES_SP_REFERENCE_LINKS] = XmonShared.GetDocumentReferenceLinks(args.MailItem.Message.MimeDocument);
				bool bOrigSourceIp = false;
				// The originating-IP header is read again here from the MIME document,
				// independently of the end-of-headers SPF path.
				if (this.m_cConfiguration != null && this.m_cConfiguration.UseHeaderOriginalIP)
				{
					if (!String.IsNullOrEmpty(this.m_cConfiguration.HeaderOriginalIP))
					{
						string sIpFromHeader = XmonShared.GetHeaderValue(args.MailItem.Message.MimeDocument, this.m_cConfiguration.HeaderOriginalIP, false);
						if (!String.IsNullOrEmpty(sIpFromHeader))
						{
							string sSenderIpFromHeader = this.ExtractOriginatingIPAdressFromHeader(sIpFromHeader);
							if (!string.IsNullOrEmpty(sSenderIpFromHeader))
							{
								this.m_arrScanParams[15] = sSenderIpFromHeader;
								this.m_arrScanParams[1] = sSenderIpFromHeader;
								bOrigSourceIp = true;
							}
						}
					}
				}

				// Recipient category bits decide whether NDR checking runs below, and are sent to
				// the scanner as extended flags.
				uint nCategories = XmonShared.GetRecipientsCategoryFlags(args.MailItem.Recipients, cMailScannerServices, bLogDiagnostic);

				bool bNdrMessage = false;
				string sNdrNeedSum = "";
				string sNdrMessageHeader = "";
				XmonShared.NDR_RESULTS eNdrResult = XmonShared.NDR_RESULTS.NDR_PROTECTION_OFF;
				// NDR checking runs when it is enabled and either a recipient is registered
				// without quarantine, or no category applies and the session is anonymous.
				// Messages that are not system messages keep NDR_IS_NOT_NDR; system messages whose
				// MAPI class contains ".ndr" are evaluated.
				if (this.m_cConfiguration.AsNdrSet &&
					(((nCategories & (UInt32)AgentRecipientCategory.kCatFlagRegisteredNoQuarantine) != 0) ||
						(nCategories == 0 && ((ReceiveEventArgs)args).SmtpSession.AuthenticationSource == AuthenticationSource.Anonymous)))
				{
					eNdrResult = XmonShared.NDR_RESULTS.NDR_IS_NOT_NDR;
					if (args.MailItem.Message.IsSystemMessage)
						bNdrMessage = args.MailItem.Message.MapiMessageClass.ToLower().Contains(".ndr");
					if (bNdrMessage)
					{
						eNdrResult = XmonShared.NDR_RESULTS.NDR_NOT_EVALUATED;
						// The check value is the Message-ID value from GetNdrValue followed by the
						// first recipient in lower case. Failures leave the value partial and are
						// ignored.
						try
						{
							//Message id + recipient
							sNdrNeedSum += XmonShared.GetNdrValue(args.MailItem, "Message-ID");
							sNdrNeedSum += args.MailItem.Recipients[0].Address.ToString().ToLower();
						}
						catch (System.Exception)
						{ }
						try
						{
							sNdrMessageHeader = XmonShared.GetNdrValue(args.MailItem, "X-SOLVEREN-NDR");
						}
						catch (System.Exception)
						{ }
						// All whitespace is removed from the header value, so a folded value
						// compares as one token. A missing header ends as NDR_NO_HEADER without
						// any ioctl.
						sNdrMessageHeader = Regex.Replace(sNdrMessageHeader, @"\s+", "");
						if (sNdrMessageHeader == "")
						{
							eNdrResult = XmonShared.NDR_RESULTS.NDR_NO_HEADER;
						}
						else
						{
							eNdrResult = XmonShared.IoctlNdrCheck(sNdrMessageHeader, sNdrNeedSum, ref cMailScannerServices);
						}
						// With dropping enabled, any NDR outcome other than pass discards the
						// message. RejectMessage with NoopOk gives the sending server a success
						// reply, the message is not delivered, and the scan is skipped.
						if (this.m_cConfiguration.AsNdrDrop && eNdrResult != XmonShared.NDR_RESULTS.NDR_PASS)
						{
							source.RejectMessage(SmtpResponse.NoopOk);
							IPAddress iIp;
							try
							{
								iIp = IPAddress.Parse(this.m_sLastAutoExternalIp);
							}
							catch
							{
								iIp = IPAddress.None;
							}
							RoutingAddress routingAddress = new RoutingAddress(this.m_sMailFrom);
							XmonShared.LogSmtpProtectionAction(cMailScannerServices,
													4/*reject*/,
													iIp,
													args?.SmtpSession?.HelloDomain ?? string.Empty,
													0,
													routingAddress,
													this.m_arrScanParams[(int)SMTPParam.ESEADET_SP_RECIPIENT],
													(uint)eNdrResult,
													3);
							return;
						}
					}
				}

				// Index 12 is cleared for every message and filled from the quarantine-release
				// header only when multi-server skipping is configured, so no value carries over
				// from an earlier message.
				this.m_arrScanParams[12] = "";
				if (this.m_cConfiguration != null && this.m_cConfiguration.QuarantineSkipRulesMultiServer)
				{
					string sMultiServerHeaderValue = XmonShared.GetHeaderValue(args.MailItem.Message.MimeDocument, "X-SOLVEREN-Quarantine-Release", false);
					if (!string.IsNullOrEmpty(sMultiServerHeaderValue))
					{
						this.m_arrScanParams[12] = sMultiServerHeaderValue;
					}
				}

				// The internal flag is kept in a field because FinishMessage reads it when
				// deciding on quarantine. Both results also become IO flags below.
				this.m_bIsInternalMessage = IsInternalMessage(args.SmtpSession, args.MailItem);
				uint nSpamFlags = 0U;
				this.m_bBypassAntispam = ShouldBypassAntispam(args.SmtpSession, args.MailItem, out nSpamFlags);

				// When configured, the SCL header is removed from the message itself, not only
				// from the copy sent to the scanner.
				if (this.m_cConfiguration != null && this.m_cConfiguration.RemoveSCLHeaderBeforeScan)
				{
					XmonShared.RemoveHeader(args.MailItem.Message.MimeDocument, "X-MS-Exchange-Organization-SCL");
				}

				string sContentType = XmonShared.GetHeaderValue(args.MailItem.Message.MimeDocument, "Content-Type", true);

				// Combines Exchange's security type with text tests on Content-Type.
				// "multipart/signed" with a pkcs7-signature protocol counts as signed only.
				// "application/pkcs7-mime" without multipart/signed counts as encrypted, so an
				// opaque-signed pkcs7-mime message sets both flags.
				bool bIsSignedMessage = args.MailItem.Message.MessageSecurityType == MessageSecurityType.ClearSigned ||
					args.MailItem.Message.MessageSecurityType == MessageSecurityType.OpaqueSigned ||
					sContentType.IndexOf("multipart/signed") != -1 ||
					sContentType.IndexOf("pkcs7-signature") != -1 ||
					sContentType.IndexOf(".p7s") != -1;

				bool bIsEncryptedMessage = args.MailItem.Message.MessageSecurityType == MessageSecurityType.Encrypted ||
					sContentType.IndexOf("multipart/encrypted") != -1 ||
					(sContentType.IndexOf("multipart/signed") == -1 && (sContentType.IndexOf("pkcs7-mime") != -1 ||
						sContentType.IndexOf("p7m") != -1));

				uint nStreamSize = 0;
				// The MIME stream is copied into the shared temp stream. The returned position and
				// size feed the numeric parameters, and the temp file path and shared-memory name
				// tell the scanner where to read.
				using (Stream cStreamSource = args.MailItem.GetMimeReadStream())
				{
					this.m_cShmemStream = new SOLVEREN.CSharedTempStream(sTempDir, "SOLVEREN\\XMON\\", "TA", (uint)cStreamSource.Length, new CStreamLog(), 1048576u, 1024u, "XmonAgent", true);
					string sStreamFilePath = null;
					string sShmemName = null;
					UInt32 nStreamPos = 0, nStreamSizeRead = 0;
					nStreamSize = XmonShared.SaveEncryptedMIMEStreamToMemoryMappedFile(this.m_cShmemStream,
												cStreamSource,
												ref sShmemName,
												ref nStreamPos,
												ref nStreamSizeRead,
												ref sStreamFilePath);

					// The same position value is sent both as the message size and as the
					// shared-memory offset.
					this.m_arrScanNParams[(int)SMTPNParam.ESEADET_SNP_MSG_SIZE] = nStreamPos;
					this.m_arrScanNParams[(int)SMTPNParam.ESEADET_SNP_STREAM_SIZE_OFFSET] = nStreamSizeRead;
					this.m_arrScanNParams[(int)SMTPNParam.ESEADET_SNP_SHMEM_OFFSET] = nStreamPos;
					this.m_arrScanParams[(int)SMTPParam.ESEADET_SP_TEMPFILE_PATH] = sStreamFilePath;
					this.m_arrScanParams[(int)SMTPParam.ESEADET_SP_SHMEM] = sShmemName;
					cStreamSource.Close();
				}

				// prepare scanner call
				this.m_arrScanNParams[(int)SMTPNParam.ESEADET_SNP_STREAM_SIZE] = nStreamSize;
				this.m_arrScanNParams[(int)SMTPNParam.ESEADET_SNP_NTFY_CLIENT] = ((uint)(XmonShared.XmonEvents.ON_DATA));
				// The IO flags combine the signed, encrypted, bypass-requested, internal and
				// original-IP bits with the spam flags from ShouldBypassAntispam.
				this.m_arrScanNParams[(int)SMTPNParam.ESEADET_SNP_IO_FLAGS] = (uint)(bIsSignedMessage ? XmonShared.XmonFlags.ON_DATA__MESSAGE_IS_SIGNED : XmonShared.XmonFlags.XMON_FLAGS_NONE) |
											(uint)(bIsEncryptedMessage ? XmonShared.XmonFlags.ON_DATA__MESSAGE_IS_ENCRYPTED : XmonShared.XmonFlags.XMON_FLAGS_NONE) |
											(uint)(this.m_bBypassAntispam ? XmonShared.XmonFlags.ON_DATA__ANTISPAM_BYPASS_REQUESTED : XmonShared.XmonFlags.XMON_FLAGS_NONE) |
											(uint)(this.m_bIsInternalMessage ? XmonShared.XmonFlags.ON_DATA__MESSAGE_IS_INTERNAL : XmonShared.XmonFlags.XMON_FLAGS_NONE) |
											nSpamFlags |
											(uint)(bOrigSourceIp ? XmonShared.XmonFlags.ON_DATA__ORIGINAL_IP_FROM_HEADER : XmonShared.XmonFlags.XMON_FLAGS_NONE);
				this.m_arrScanNParams[(int)SMTPNParam.ESEADET_SNP_IO_FLAGS_EXT] = nCategories;
				this.m_arrScanNParams[8] = ((uint)(eNdrResult));
				// Slot 7 gets UInt32.MaxValue when no SPF decision was made, while slot 10 always
				// gets the raw enum value. With INIT_NC, slot 7 is 4294967295 and slot 10 is 23.
				if (this.m_eSpfResult != SPF_RESULTS.INIT_NC)
				{
					this.m_arrScanNParams[7] = (uint)this.m_eSpfResult;
				}
				else
				{
					this.m_arrScanNParams[7] = UInt32.MaxValue;
				}
				this.m_arrScanNParams[10] = (uint)this.m_eSpfResult;
			}
			catch (System.Exception ex)
			{
				// Any failure during preparation ends the event without a scan and releases any
				// shared memory already created.
				XmonShared.LogError("XmonSmtpAgent: Error initializing scanner data. " + ex.ToString());
				this.m_cShmemStream?.Dispose();
				this.m_cShmemStream = null;
				return;
			}

			// make the call parameters local members
			this.m_cEventSource = source;
			// The event source and mail item are kept for FinishMessage, which runs from the
			// scanner's reply rather than inside this event handler.
			this.m_cMailItem = args.MailItem;
			// The async context must be taken before Scan is called, because FinishMessage
			// completes it when the reply arrives.
			this.m_cAsyncContext = base.GetAgentAsyncContext();

			// End of the agent's own preparation time; FinishMessage uses it to separate agent
			// time from scanner time.
			XmonShared.QueryPerformanceCounterSafe(out this.m_nPerformanceCounterStop_OnScan);

			// call the scanner
			try
			{
				// The scanner reports back through OnScanFinished, with this object as the reply
				// target.
				cMailScanner.Scan(this.m_arrScanParams, this.m_arrScanNParams, this, this.m_arrScanParams.Length, this.m_arrScanNParams.Length);
			}
			catch (System.Exception ex)
			{
				XmonShared.LogError("XmonSmtpAgent: Error scanning object. " + ex.ToString());

				// When Scan throws, the context is completed here so the event does not stay open,
				// and the shared memory is released.
				this.m_cAsyncContext.Complete();
				this.m_cAsyncContext = null;
				this.m_cShmemStream.Dispose();
				this.m_cShmemStream = null;
			}
		}

		/// <summary>
		/// OnScanFinished function implementation
		/// </summary>
		/// <param name="arrResultNData"></param>
		/// <param name="arrResultData"></param>
		public void OnScanFinished(int[] arrResultNData, string[] arrResultData)
		{
			// Reply callback from the scanner; all the work is done in FinishMessage.
			this.FinishMessage(arrResultNData, arrResultData);
		}

		/// <summary>
		/// Process scanner results and execute appropriate action
		/// </summary>
		/// <param name="arrResultNData"></param>
		/// <param name="arrResultData"></param>
		unsafe private void FinishMessage(int[] arrResultNData, string[] arrResultData)
		{
			// Applies the scanner's verdict to the message saved by OnScanMessage. It then
			// completes the async context and releases shared memory whatever the outcome, and
			// reports timing. Normalized status 3 drops the message, 2 rejects it and 4 rejects it
			// temporarily. Any other value delivers the message, possibly modified, or quarantines
			// it when the status is 1.
			bool bLogDiagnostic = false;
			bool bLogPerformance = false;
			if (this.m_cConfiguration != null)
			{
				bLogDiagnostic = this.m_cConfiguration.LogDiagnostic;
				bLogPerformance = this.m_cConfiguration.LogPerformance;
			}

			Int64 nPerformanceCounterFinish;
			// Taken before the results are handled, so agent time after the scanner's reply can be
			// measured separately.
			XmonShared.QueryPerformanceCounterSafe(out nPerformanceCounterFinish);

			IMailScannerServices cMailScannerServices = null;
			try
			{
				this.m_cAgentFactory.GetMailScannerServices(ref cMailScannerServices);
			}
			catch (System.Exception)
			{ }

			try
			{
				// Values other than 2, 3 and 4 fall into the default branch and count as clean
				// unless the value is 1.
				int iScannerReturnValue = arrResultNData[(int)SMTPResultNParam.ESEADET_SRNP_NORMALIZED_STATUS];

				switch (iScannerReturnValue)
				{
					case 3:// skip
						{
							if (bLogDiagnostic && cMailScannerServices != null)
							{
								cMailScannerServices.LogTextById(Constants.IDS_AGENT_LOG_DROPPING_MESSAGE);
							}
							// Rejecting with NoopOk gives the sending server a success reply while
							// the message is discarded.
							this.m_cEventSource.RejectMessage(SmtpResponse.NoopOk);
							break;
						}
					case 2:// reject
						{
							// A custom reply needs both the configured code and text. The
							// scanner's text in result slot 5, when present, then replaces the
							// configured text.
							if (this.m_cConfiguration != null && this.m_cConfiguration.SmtpRejectResponseStatusCode > 0 && this.m_cConfiguration.SmtpRejectResponse.Length > 0)
							{
								SmtpResponse cSmtpResponse = this.GetCustomSMTPRejectResponse(arrResultData[5]);
								this.m_cEventSource.RejectMessage(cSmtpResponse);
								if (bLogDiagnostic && cMailScannerServices != null)
								{
									cMailScannerServices.LogTextById(Constants.IDS_AGENT_LOG_REJECTING_MESSAGE_WITH_CUSTOM_RESPONSE);
								}
							}
							else
							{
								this.m_cEventSource.RejectMessage(SmtpResponse.InvalidContent);
								if (bLogDiagnostic && cMailScannerServices != null)
								{
									cMailScannerServices.LogTextById(Constants.IDS_AGENT_LOG_REJECTING_MESSAGE);
								}
							}
							break;
						}
					case 4:// temporay reject
						{
							if (this.m_cConfiguration != null &&
								this.m_cConfiguration.SmtpTemporaryRejectResponseStatusCode > 0 &&
								this.m_cConfiguration.SmtpTemporaryRejectResponse.Length > 0)
							{
								SmtpResponse cSmtpResponse = this.GetCustomSMTPTemporaryRejectResponse();
								this.m_cEventSource.RejectMessage(cSmtpResponse);
								if (bLogDiagnostic && cMailScannerServices != null)
								{
									cMailScannerServices.LogTextById(Constants.IDS_AGENT_LOG_TEMPORARILY_REJECTING_MESSAGE_WITH_CUSTOM_RESPONSE);
								}
							}
							else
							{
								this.m_cEventSource.RejectMessage(
										new SmtpResponse(Constants.DEFAULT_TEMPORARY_REJECT_RESPONSE_CODE1.ToString(),
										Constants.DEFAULT_TEMPORARY_REJECT_RESPONSE_CODE2,
										Constants.DEFAULT_TEMPORARY_REJECT_RESPONSE_CODE3));
								if (bLogDiagnostic && cMailScannerServices != null)
								{
									cMailScannerServices.LogTextById(Constants.IDS_AGENT_LOG_TEMPORARILY_REJECTING_MESSAGE);
								}
							}
							break;
						}
					default:// quarantine or clean
						{
							MimeDocument cMimeDocument = null;
							Stream cMimeDocumentStream = null;
							string sQuarantineMessageId = "";
							// Internal messages are quarantined only when configured to be.
							bool bDoQuarantine = (this.m_cConfiguration != null && this.m_cConfiguration.QuarantineInternalMessages) || !this.m_bIsInternalMessage;
							// Quarantine needs status 1 and a quarantine type of
							// message-as-attachment, with or without zip. Only the plain
							// attachment type builds a quarantine mail below; the zip type goes to
							// the event source's Quarantine call instead.
							bool bQuarantine = bDoQuarantine && (iScannerReturnValue == 1) && (this.m_cConfiguration.QuarantineType == (UInt32)(XmonShared.QuarantineType.MessageAsAttachment) || this.m_cConfiguration.QuarantineType == (UInt32)(XmonShared.QuarantineType.MessageAsAttachmentAndZip));
							bool bQuarantineBeginCall = false;

							// begin quarantine message with 'ambiguous' last objects (if exists)
							if (bQuarantine)
							{
								if (this.m_cConfiguration.QuarantineType == (UInt32)(XmonShared.QuarantineType.MessageAsAttachment))
								{
									// Without a quarantine mailbox, only an error is logged, and
									// the event source's Quarantine call is used instead.
									if (string.IsNullOrEmpty(this.m_cConfiguration.QuarantineMailbox))
									{
										if (cMailScannerServices != null)
										{
											cMailScannerServices.LogTextById(Constants.IDS_AGENT_LOG_INVALID_QUARANTINE_DATA);
										}
									}
									else
									{
										cMimeDocument = new MimeDocument();
										cMimeDocumentStream = cMimeDocument.GetLoadStream();
										// A new GUID links BeginQuarantineMail and
										// EndQuarantineMail for this message.
										sQuarantineMessageId = Guid.NewGuid().ToString();
										XmonShared.BeginQuarantineMail(cMimeDocumentStream,
															this.m_cMailItem,
															XmonShared.GetSenderAddress(this.m_cConfiguration, this.m_cMailItem),
															this.m_arrScanParams,
															sQuarantineMessageId,
															this.m_cConfiguration.QuarantineMailbox,
															arrResultNData[(int)SMTPResultNParam.ESEADET_SRNP_IO_FLAGS],
															arrResultData);
										bQuarantineBeginCall = true;
									}
								}
							}

							// prepare a mail stream according to the scan results
							if ((arrResultNData[(int)SMTPResultNParam.ESEADET_SRNP_IO_FLAGS] & (int)IOFlags.IO_FLAG_MESSAGE_MODIFIED) != 0)
							{
								if (cMailScannerServices != null && bLogDiagnostic)
								{
									cMailScannerServices.LogTextById(Constants.IDS_AGENT_LOG_RELOADING_MESSAGE_FROM_FILE);
								}
								// When the scanner modified the message, its result is loaded from
								// shared memory. It goes into the quarantine stream opened above
								// if there is one, otherwise into a new document that is written
								// back to the mail item below.
								if (cMimeDocumentStream == null)
								{
									cMimeDocument = new MimeDocument();
									cMimeDocumentStream = cMimeDocument.GetLoadStream();
								}

								// The reply gives the shared-memory region and the size of the
								// modified message; the stream is pointed at them before reading.
								this.m_cShmemStream.Update(arrResultData[(int)SMTPResultParam.ESEADET_SRP_RESULT_MESSAGE_SHMEM], (UInt32)(arrResultNData[(int)SMTPResultNParam.ESEADET_SRNP_RESULT_MESSAGE_SIZE]));
								XmonShared.LoadMIMEStreamFromMemoryMappedFile(this.m_cShmemStream, cMimeDocumentStream);
							}
							else if (bQuarantineBeginCall)
							{
								// An unmodified message is copied unchanged into the quarantine
								// mail.
								using (Stream cStreamSource = this.m_cMailItem.GetMimeReadStream())
								{
									XmonShared.CopyStream(cStreamSource, cMimeDocumentStream);
								}
							}

							if (bQuarantine)// is a quarantine action requested?
							{
								if (cMailScannerServices != null && bLogDiagnostic)
								{
									cMailScannerServices.LogTextById(Constants.IDS_AGENT_LOG_QUARANTINING_MESSAGE);
								}

								bool bDoQuarantineOK = true;

								if (bQuarantineBeginCall)
								{
									try
									{
										// The finished quarantine mail is sent through the replay
										// directory. On success, the original is discarded with a
										// success reply to the sender.
										XmonShared.EndQuarantineMail(cMimeDocumentStream, sQuarantineMessageId);
										cMimeDocumentStream.Close();

										EmailMessage emailMessage = EmailMessage.Create(cMimeDocument);
										XmonShared.SendMailViaReplayDirectory(this.m_cConfiguration.ReplayDirectoryPath, emailMessage);
									}
									catch (System.Exception ex)
									{
										// On failure only errors are logged and the switch ends,
										// with nothing written back to the mail item.
										bDoQuarantineOK = false;
										XmonShared.LogError("XmonSmtpAgent: Error quarantining message. " + ex.ToString());
									}
									if (bDoQuarantineOK)
									{
										this.m_cEventSource.RejectMessage(SmtpResponse.NoopOk);
										break;
									}
									else if (cMailScannerServices != null)
									{
										cMailScannerServices.LogTextById(Constants.IDS_AGENT_ERROR_MOVING_MESSAGE_TO_QUARANTINE);
									}
								}
								else
								{
									// Any modified body is written to the mail item before the
									// event source's Quarantine call, which adds a heading taken
									// from the resources.
									if (cMimeDocument != null && cMimeDocumentStream != null)
									{
										cMimeDocumentStream.Close();
										using (Stream cMimeStream = this.m_cMailItem.GetMimeWriteStream())
										{
											cMimeDocument.WriteTo(cMimeStream);
											cMimeStream.Close();
										}
									}
									// let's give up with quarantine
									StringBuilder eStrBuilder = new StringBuilder(256);
									XmonShared.AppendExpandedStringToStringBuilder(ref eStrBuilder,
											XmonShared.GetResourceString(EStringResource.IDS_AGENT_MESSAGE_QUARANTINE_HEADING,
											"SOLVEREN Filtering Agent: The message was rejected and quarantined. The original version is attached. "));
									this.m_cEventSource.Quarantine(this.m_cMailItem.Recipients, eStrBuilder.ToString());
								}
							}
							else
							{
								// On the clean path only a modified message needs writing back;
								// otherwise the mail item is left as received.
								if (cMimeDocument != null && cMimeDocumentStream != null)
								{
									cMimeDocumentStream.Close();
									using (Stream cMimeStream = this.m_cMailItem.GetMimeWriteStream())
									{
										cMimeDocument.WriteTo(cMimeStream);
										cMimeStream.Close();
									}
								}
							}
							break;
						}
				}
			}
			catch (System.Exception ex)
			{
				XmonShared.LogError("XmonSmtpAgent: Error processing scanner results. " + ex.ToString());
			}

			// Runs after every branch above, including exceptions. Completing the context ends the
			// event that OnScanMessage held open.
			try
			{
				// invoke the completion code for the asynchronous event handling
				this.m_cAsyncContext.Complete();
				this.m_cAsyncContext = null;
				if (this.m_cShmemStream != null)
				{
					this.m_cShmemStream.Dispose();
					this.m_cShmemStream = null;
				}

				if (cMailScannerServices != null)
				{
					Int64 nPerformanceCounterDelta2;
					XmonShared.QueryPerformanceCounterSafe(out nPerformanceCounterDelta2);

					Int64 nPerformanceCounterFreq;
					XmonShared.QueryPerformanceFrequencySafe(out nPerformanceCounterFreq);

					// dTimeMS1 is the total time since OnScanMessage started. dTimeMS2 counts only
					// agent work: the preparation before Scan plus the time since the reply. With
					// frequency 10,000,000 and counters start 0, stop 20,000, reply 500,000 and
					// now 530,000, they are 53 ms and 5 ms.
					double dTimeMS1 = 1000.0 * (nPerformanceCounterDelta2 - this.m_nPerformanceCounterStart_OnScan) / nPerformanceCounterFreq;
					double dTimeMS2 = 1000.0 * (nPerformanceCounterDelta2 - nPerformanceCounterFinish + (this.m_nPerformanceCounterStop_OnScan - m_nPerformanceCounterStart_OnScan)) / nPerformanceCounterFreq;

					if (bLogDiagnostic)
					{
						string sLogmsg = string.Format(XmonShared.GetResourceDbgString(Constants.IDS_AGENT_PERFORMANCE_REPORT, "{0},{1},{2},{3},{4}"),
												dTimeMS1,
												dTimeMS2,
												this.m_arrScanNParams[(int)SMTPNParam.ESEADET_SNP_STREAM_SIZE],
												Thread.CurrentThread.ManagedThreadId,
												XmonShared.RemoveHtmlChars(this.m_arrScanParams[(int)XmonShared.XMON_CUSTOM_DATA_SUPPLIERS.PID_CUSTOM_SUPP__MESSAGE_ID]));
						cMailScannerServices.LogText(sLogmsg);
					}

					// The cast drops fractions, so a callback that took under 1 ms is not
					// reported.
					uint nTimeMS1 = (uint)(dTimeMS1);
					if (bLogPerformance && nTimeMS1 != 0)
					{
						try
						{
							// call a service to send the time spent during routing agent callback
							UInt32 nInfoLength = 0, nResult = UInt32.MaxValue;
							// The statistics ioctl takes three 32-bit values, 12 bytes in all, and
							// has no output buffer.
							uint[] arrnInput = new uint[3];

							arrnInput[0] = ((uint)(XmonShared.XmonStatisticData.XMON_STATISTICS_TIME_SPENT_IN_CALLBACK));
							arrnInput[1] = (uint)IStatisticsHandler.SCANNER_STATISTICS_TYPE.SCAN_TYPE_TRANSPORT_AGENT;
							arrnInput[2] = nTimeMS1;

							fixed (uint* arrnInputp = arrnInput)
							{
								cMailScannerServices.Ioctl(0, (uint)(XmonShared.Constants.EVS_DOMAIN_IOCTL_STATISTICS), (IntPtr)arrnInputp, 3 * sizeof(uint), System.IntPtr.Zero, 0, out nInfoLength, out nResult);
							}
						}
						catch (System.Exception ex)
						{
							XmonShared.LogError("XmonSmtpAgent: Send statistics data error. " + ex.ToString());
						}
					}
				}
			}
			catch (System.Exception ex)
			{
				XmonShared.LogError("XmonSmtpAgent: Error during process cleanup. " + ex.ToString());
			}
		}
		/// <summary>
		/// Check if message and sender server is internal.
		/// </summary>
		/// <param name="cSession"></param>
		/// <param name="cMailItem"></param>
		/// <returns></returns>
		private bool IsInternalMessage(SmtpSession cSession, MailItem cMailItem)
		{
			// A message counts as internal when the connection is not external or Exchange marks
			// its inbound delivery as connector or default delivery. Any error counts as not
			// internal.
			try
			{
				return !cSession.IsExternalConnection || cMailItem.InboundDeliveryMethod == DeliveryMethod.ConnectorDelivery || cMailItem.InboundDeliveryMethod == DeliveryMethod.DefaultDelivery;
			}
			catch (System.Exception ex)
			{
				XmonShared.LogError("XmonSmtpAgent: Error occured. " + ex.ToString());
			}
			return false;
		}

		/// <summary>
		/// Check if script shall ignore anti-spam options.
		/// </summary>
		/// <param name="cSession"></param>
		/// <param name="cMailItem"></param>
		/// <param name="nSpamFlags"></param>
		/// <param name="cSmtpRecipient"></param>
		/// <returns></returns>
		private bool ShouldBypassAntispam(SmtpSession cSession, MailItem cMailItem, out uint nSpamFlags, RoutingAddress? cSmtpRecipient = default(RoutingAddress?))
		{
			// Decides whether anti-spam handling may be skipped and reports the reasons as bit
			// flags. Checks run in order and stop at the first bypass: the session bypass flag if
			// configured, then the Exchange IP allow list and safe sender/recipient lists, then
			// local health-mailbox traffic. Authentication and the session bypass flag are always
			// reported in nSpamFlags, even when they cause no bypass; the RCPT handler tests
			// SPAM_FLAG_AUTH itself.
			try
			{
				nSpamFlags = 0;
				bool bBypass = false;
				bool bAuth = cSession.AuthenticationSource != AuthenticationSource.Anonymous;
				bool bBypassFlag = cSession.AntispamBypass;
				bool bWhite = false;
				bool bSafeSender = false;
				bool bSafeRecipient = false;
				bool bWhitelistedUser = false;

				if (!bBypass && this.m_cConfiguration != null && this.m_cConfiguration.UseSmtpSessionASBypassFlag)
				{
					bBypass = bBypassFlag;
				}
				if (!bBypass && this.m_cConfiguration != null && this.m_cConfiguration.UseExchangeWhitelists)
				{
					if (!bBypass)
					{
						// The IP counts as white when the server's IP permission list allows
						// either the last external IP or the remote endpoint.
						bWhite = (cSession.LastExternalIPAddress != null && this.m_cSmtpServer.IPPermission.Check(cSession.LastExternalIPAddress) == PermissionCheckResults.Allow) ||
								 (cSession.RemoteEndPoint != null && cSession.RemoteEndPoint.Address != null && this.m_cSmtpServer.IPPermission.Check(cSession.RemoteEndPoint.Address) == PermissionCheckResults.Allow);
						bBypass = bWhite;
					}
					if (!bBypass)
					{
						RoutingAddress routingAddress = cMailItem.FromAddress;
						// For a null reverse path, the From header address is used in the
						// safe-sender check.
						if (RoutingAddress.NullReversePath.Equals(routingAddress))
						{
							if (cMailItem.Message != null && cMailItem.Message.From != null)
							{
								routingAddress = new RoutingAddress(cMailItem.Message.From.SmtpAddress);
							}
						}
						// Any envelope recipient for which the check succeeds causes a bypass. The
						// recipient passed in by the RCPT handler is then checked as well.
						foreach (EnvelopeRecipient cEnvelope in cMailItem.Recipients)
						{
							if (XmonShared.CheckSafeAddresses(this.m_cSmtpServer, routingAddress, cEnvelope.Address, ref bSafeSender, ref bSafeRecipient))
							{
								bBypass = true;
								break;
							}
						}
						if (!bBypass && cSmtpRecipient.HasValue && XmonShared.CheckSafeAddresses(this.m_cSmtpServer, routingAddress, cSmtpRecipient.Value, ref bSafeSender, ref bSafeRecipient))
						{
							bBypass = true;
						}
					}
				}
				if (!bBypass && this.m_cConfiguration != null && this.m_cConfiguration.ASBypassLocalHealthMessages)
				{
					// Health-mailbox traffic is recognized only on the two listed Exchange
					// versions, and only when the last external IP is missing or loopback.
					if (EXCHANGE_VERSION.EXCHANGE_2013 == this.m_cAgentFactory.ExchangeVersion || EXCHANGE_VERSION.EXCHANGE_2016 == this.m_cAgentFactory.ExchangeVersion)
					{
						if (cSession.LastExternalIPAddress == null || IPAddress.IsLoopback(cSession.LastExternalIPAddress))
						{
							// Monitoring traffic. This also bypasses safe sender / safe recepient lists.
							if (XmonShared.IsHealthMailboxRecipient(cMailItem, cSmtpRecipient))
							{
								bBypass = bWhitelistedUser = true;
							}
						}
					}
				}

				nSpamFlags |= bAuth ? (UInt32)XmonAgentSpamFlag.SPAM_FLAG_AUTH : 0;
				nSpamFlags |= bBypassFlag ? (UInt32)XmonAgentSpamFlag.SPAM_FLAG_BYPASS : 0;
				nSpamFlags |= bWhite ? (UInt32)XmonAgentSpamFlag.SPAM_FLAG_WHITE : 0;
				nSpamFlags |= bSafeSender ? (UInt32)XmonAgentSpamFlag.SPAM_FLAG_SAFESEND : 0;
				nSpamFlags |= bSafeRecipient ? (UInt32)XmonAgentSpamFlag.SPAM_FLAG_SAFERECIP : 0;
				nSpamFlags |= bWhitelistedUser ? (UInt32)XmonAgentSpamFlag.SPAM_FLAG_WHITELIST : 0;
				return bBypass;
			}
			catch (System.Exception ex)
			{
				XmonShared.LogError("XmonSmtpAgent: Error occured. " + ex.ToString());
			}
			// On an exception the flags are cleared and no bypass is reported; the out parameter
			// must be assigned on this path too.
			nSpamFlags = 0;
			return false;
		}
	}
#pragma warning restore IDE1006
}
