/*
 * Drives the agent factories and agents through AgentHost, and asserts on the SMTP responses,
 * deletions, signatures and files that result. Each test opens an AgentTestHost with only the
 * settings it changes and creates a factory. It raises events on the factory's agents and closes
 * the factory before the host is disposed, so the registry values, scanner file and data folder
 * exist for the factory's whole life. Several tests reach private fields through reflection, to
 * move a clock, replace the scanner or wait for background loading. When settings are rewritten
 * during a test, a new factory is created afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Host;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport.Smtp;
using MimeKit;
using XmonAgent;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// One test per job of the agents, through the real factories and agents as Exchange joins them, the
    /// scanner stand-in answering and the settings in the registry.
    /// </summary>
    public class AgentTests
    {
        /// <summary>
        /// The tests put this string into message bodies and choose the scanner's verdict on it
        /// through the eicar_action setting.
        /// </summary>
        private const string EICAR = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";
        /// <summary>
        /// The tests send from example.org, and expect 192.0.2.x to pass SPF and other addresses to
        /// fail hard.
        /// </summary>
        private const string SPF = "spf.example.org = v=spf1 ip4:192.0.2.0/24 -all\n";

        /// <summary>
        /// Reads a private instance field by name. Only fields declared on the object's own runtime
        /// type are found; for any other name GetField returns null and the call throws.
        /// </summary>
        private static T Field<T>(object cObject, string sName) =>
            (T)cObject.GetType().GetField(sName, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(cObject);

        /// <summary>Hands each scan on to the scanner and keeps the quarantine release value (slot 12) it carried.</summary>
        private sealed class ReleaseRecorder : IMailScanner2
        {
            public IMailScanner2 m_cScanner;
            public readonly List<string> m_lstReleases = new List<string>();

            /// <summary>
            /// The release value is recorded before forwarding, so the list holds one entry per
            /// scan in call order.
            /// </summary>
            public void Scan(string[] arrScanParams, uint[] arrScanNParams, IMailScannerReply2 cReply, int nScanParamsCount, int nScanNParamsCount)
            {
                m_lstReleases.Add(arrScanParams[12]);
                m_cScanner.Scan(arrScanParams, arrScanNParams, cReply, nScanParamsCount, nScanNParamsCount);
            }
        }

        /// <summary>MAIL FROM, RCPT TO, end of headers and end of data, stopping at the first refusal.</summary>
        private static AgentResult Smtp(SmtpReceiveAgent cAgent, SmtpSession cSession, HostMailItem cItem, string sFrom, string sTo)
        {
            // Each later event runs only if the earlier one was not refused. The result is
            // therefore the first refusal, or otherwise the end-of-data result.
            AgentResult cResult = AgentHost.RaiseMailCommand(cAgent, cSession, sFrom);
            if (!cResult.Rejected) cResult = AgentHost.RaiseRcptCommand(cAgent, cSession, cItem, sTo);
            if (!cResult.Rejected) cResult = AgentHost.RaiseEndOfHeaders(cAgent, cSession, cItem);
            if (!cResult.Rejected) cResult = AgentHost.RaiseEndOfData(cAgent, cSession, cItem);
            return cResult;
        }

        /// <summary>
        /// The From header and the envelope sender are both sFrom, as are the recipients.
        /// </summary>
        private static AgentResult Smtp(SmtpReceiveAgent cAgent, SmtpSession cSession, string sFrom, string sTo, string sBody = "Hello", string sHeaders = "") =>
            Smtp(cAgent, cSession, AgentTestHost.Mail(sFrom, sTo, sBody, sHeaders), sFrom, sTo);

        [Fact]
        public void SmtpFactoryReadsSettingsAndKeepsTheGreylistingDatabase()
        {
            // A wait of zero minutes lets a retry pass as soon as the database is reloaded, and
            // ASRejectCode3 supplies the text of the refusal.
            using (var cHost = new AgentTestHost("201.ASGreylistingInitialWaitRetryPeriodMinutes=0\n201.ASRejectCode3=\"Greylisted, come back\""))
            {
                var cSession = new HostSmtpSession("198.51.100.7", "mx.example.org");
                var cFactory = new XmonSmtpAgentFactory();
                AgentResult cResult = Smtp(cFactory.CreateAgent(new HostSmtpServer()), cSession, "a@example.org", "b@example.com");
                cFactory.Close();

                // Even with no wait, the first attempt gets the temporary greylisting answer.
                Assert.Equal("451 4.7.1 Greylisted, come back", cResult.Response.ToString());
                // Close writes the database below the AppDataDir folder.
                Assert.True(File.Exists(Path.Combine(cHost.m_sDir, "MailServer", "XmonGreylisting.dat")));

                var cRestarted = new XmonSmtpAgentFactory();
                // A new factory loads that file, so the same session, sender and recipient now
                // pass.
                Assert.False(Smtp(cRestarted.CreateAgent(new HostSmtpServer()), cSession, "a@example.org", "b@example.com").Rejected);
                cRestarted.Close();
            }
        }

        [Fact]
        public void SpfAtMailFromRejectsAHardFailUnlessBypassed()
        {
            using (new AgentTestHost("201.SpfReject=1\n201.ASGreylisting=0\n201.SpfRejectCode3=\"Not your domain\"", SPF + "ip_range_list.0 = 203.0.113.0/24"))
            {
                var cFactory = new XmonSmtpAgentFactory();
                SmtpReceiveAgent cAgent = cFactory.CreateAgent(new HostSmtpServer());

                AgentResult cResult = AgentHost.RaiseMailCommand(cAgent, new HostSmtpSession("198.51.100.7", "mx.example.org"), "a@example.org");
                Assert.Equal("550 5.7.1 Not your domain", cResult.Response.ToString());
                Assert.False(AgentHost.RaiseMailCommand(cAgent, new HostSmtpSession("192.0.2.1", "mx.example.org"), "a@example.org").Rejected);
                // Authenticated sessions and internal sessions are not SPF-checked, even from a
                // failing address.
                Assert.False(AgentHost.RaiseMailCommand(cAgent, new HostSmtpSession("198.51.100.7", "mx.example.org", authenticated: true), "a@example.org").Rejected);
                Assert.False(AgentHost.RaiseMailCommand(cAgent, new HostSmtpSession("198.51.100.7", "mx.example.org", isExternal: false), "a@example.org").Rejected);

                XmonAgentConfiguration cConfiguration = Field<XmonAgentConfiguration>(cFactory, "m_cConfiguration");
                // The range list fills in the background. The test waits up to 10 s, locking the
                // first IPv4 list while it counts, before relying on it.
                SpinWait.SpinUntil(() => { lock (cConfiguration.m_lstIP4[0]) return cConfiguration.m_lstIP4[0].Count > 0; }, 10000);
                Assert.False(AgentHost.RaiseMailCommand(cAgent, new HostSmtpSession("203.0.113.9", "mx.example.org"), "a@example.org").Rejected);
                cFactory.Close();
            }
        }

        [Fact]
        public void GreylistingAtRcptRefusesFirstAttemptsUntilTheWaitHasPassed()
        {
            using (new AgentTestHost())
            {
                var cFactory = new XmonSmtpAgentFactory();
                var cServer = new HostSmtpServer();
                cServer.AddRecipient("b@example.com", new[] { "friend@example.net" });
                SmtpReceiveAgent cAgent = cFactory.CreateAgent(cServer);
                var cSession = new HostSmtpSession("198.51.100.7", "mx.example.org");
                var cItem = new HostMailItem("a@example.org");

                // With the shipped settings, the first attempt is refused with the default text.
                Assert.Equal("451 4.7.1 Please try again later", AgentHost.RaiseRcptCommand(cAgent, cSession, cItem, "b@example.com").Response.ToString());
                // An immediate retry is still within the wait.
                Assert.True(AgentHost.RaiseRcptCommand(cAgent, cSession, cItem, "b@example.com").Rejected);
                XmonGreylistingEngine cEngine = Field<XmonGreylistingEngine>(cFactory, "m_cGreylistingEngine");
                // Moving the engine's clock two minutes ahead lets the retry through, so the
                // shipped wait is at most two minutes.
                cEngine.m_fnUtcNow = () => DateTime.UtcNow.AddMinutes(2);
                Assert.False(AgentHost.RaiseRcptCommand(cAgent, cSession, cItem, "b@example.com").Rejected);

                Assert.False(AgentHost.RaiseRcptCommand(cAgent, cSession, new HostMailItem("friend@example.net"), "b@example.com").Rejected);
                cFactory.Close();
            }
        }

        [Fact]
        public void EndOfHeadersDecidesSpfFromHeadersAndGreylistsInternalHops()
        {
            const string RECEIVED = "Received: from mx.example.org (mx.example.org [198.51.100.7]) by relay.example.com\r\n";
            using (var cHost = new AgentTestHost("201.SpfReject=1\n201.ASGreylisting=0\n201.UseOriginalIPHeader=1\n201.OriginalIPHeader=\"X-Originating-IP\"", SPF))
            {
                var cFactory = new XmonSmtpAgentFactory();
                SmtpReceiveAgent cAgent = cFactory.CreateAgent(new HostSmtpServer());
                var cSession = new HostSmtpSession("192.0.2.1", "mx.example.org");
                Assert.True(Smtp(cAgent, cSession, "a@example.org", "b@example.com", sHeaders: "X-Originating-IP: [198.51.100.7]\r\n").Rejected);
                Assert.False(Smtp(cAgent, cSession, "a@example.org", "b@example.com", sHeaders: "X-Originating-IP: [192.0.2.9]\r\n").Rejected);
                cFactory.Close();

                // The original-IP header is no longer configured. The trusted ARC sealer is set
                // both in group 102 and in the scanner settings.
                cHost.Settings("201.SpfReject=1\n201.ASGreylisting=0\n102.ArcTrustedSealersList=[\"sealer.example.net\"]");
                cHost.Scanner(SPF + "arc_trusted_sealers = sealer.example.net");
                cFactory = new XmonSmtpAgentFactory();
                cAgent = cFactory.CreateAgent(new HostSmtpServer());
                var cInternal = new HostSmtpSession("10.0.0.5", "relay.example.com");
                // From an internal session, the address in the Received header is SPF-checked.
                // With no SpfRejectCode3 set, the default text is used.
                Assert.Equal("550 5.7.1 SPF check failed", Smtp(cAgent, cInternal, "a@example.org", "b@example.com", sHeaders: RECEIVED).Response.ToString());
                Assert.False(Smtp(cAgent, cInternal, "a@example.org", "b@example.com", sHeaders: "Received: from x (x [192.0.2.3])\r\n").Rejected);
                string sArc = "ARC-Seal: i=1; a=rsa-sha256; cv=none; d=sealer.example.net; s=s1; b=abc\r\n";
                // An ARC seal from the trusted sealer lets a failing address through. The same
                // seal from other.example.net does not.
                Assert.False(Smtp(cAgent, new HostSmtpSession("198.51.100.7", "mx.example.org"), "a@example.org", "b@example.com", sHeaders: sArc).Rejected);
                Assert.True(Smtp(cAgent, new HostSmtpSession("198.51.100.7", "mx.example.org"), "a@example.org", "b@example.com", sHeaders: sArc.Replace("sealer", "other")).Rejected);
                cFactory.Close();

                // Back to shipped values with greylisting on, so the internal hop's mail is
                // greylisted instead.
                cHost.Settings("");
                cFactory = new XmonSmtpAgentFactory();
                cAgent = cFactory.CreateAgent(new HostSmtpServer());
                AgentResult cResult = Smtp(cAgent, cInternal, "a@example.org", "b@example.com", sHeaders: RECEIVED);
                Assert.Equal("451 4.7.1 Please try again later", cResult.Response.ToString());
                cFactory.Close();
            }
        }

        [Fact]
        public void ScanAtEndOfDataActsAsTheScannerSays()
        {
            // Greylisting is off so that every answer comes from the scan, and AsNdrSet lets the
            // bounce below through.
            using (var cHost = new AgentTestHost("201.ASGreylisting=0\n102.AsNdrSet=1\n204.ReleaseSkipRulesSeed=\"seed\""))
            {
                var cFactory = new XmonSmtpAgentFactory();
                SmtpReceiveAgent cAgent = cFactory.CreateAgent(new HostSmtpServer());
                var cSession = new HostSmtpSession("198.51.100.7", "mx.example.org");
                AgentResult Scan(string sAction)
                {
                    // Rewrites the scanner file before each message, so the running agent scans
                    // with the new verdict.
                    cHost.Scanner("eicar_action = " + sAction + "\nreject_text = Virus found");
                    return Smtp(cAgent, cSession, "a@example.org", "b@example.com", "Body\r\n" + EICAR);
                }

                Assert.Equal("554 5.6.0 Virus found", Scan("reject").Response.ToString());
                Assert.Equal("250", Scan("drop").Response.StatusCode);
                Assert.Equal("471 4.7.0 Please try again later", Scan("tempreject").Response.ToString());

                // Quarantine accepts the message and writes a notice into ReplayDir. Single
                // requires exactly one .eml, so the earlier verdicts wrote none.
                Assert.Equal("250", Scan("quarantine").Response.StatusCode);
                string sNotice = Directory.GetFiles(cHost.ReplayDir, "*.eml").Single();
                MimeMessage cNotice = MimeMessage.Load(sNotice);
                Assert.Equal("quarantine@example.com", cNotice.To.Mailboxes.Single().Address);
                Assert.Contains(cNotice.BodyParts, p => p.ContentDisposition?.FileName == "original_mail.eml");

                cHost.Scanner("eicar_action = clean");
                HostMailItem cItem = AgentTestHost.Mail("a@example.org", "b@example.com", "Body\r\n" + EICAR);
                Assert.False(Smtp(cAgent, cSession, cItem, "a@example.org", "b@example.com").Rejected);
                // A clean verdict rewrites the message without the test string.
                Assert.DoesNotContain("EICAR", AgentTestHost.Text(cItem));
                cItem = AgentTestHost.Mail("a@example.org", "b@example.com", "Plain text");
                string sBefore = AgentTestHost.Text(cItem);
                Assert.False(Smtp(cAgent, cSession, cItem, "a@example.org", "b@example.com").Rejected);
                // A message with nothing to clean comes through unchanged.
                Assert.Equal(sBefore, AgentTestHost.Text(cItem));

                string sNdr = "MIME-Version: 1.0\r\nContent-Type: multipart/report; report-type=delivery-status; boundary=\"b\"\r\n";
                string sNdrBody = "--b\r\nContent-Type: text/plain\r\n\r\nFailed\r\n--b\r\nContent-Type: message/rfc822\r\n\r\nMessage-ID: <x@example.com>\r\nX-SOLVEREN-NDR: 0000\r\n\r\nHi\r\n--b--";
                // The bounce has an empty envelope sender and carries the NDR marker in the
                // returned message, and it is accepted while the verdict is still clean.
                Assert.Equal("250", Smtp(cAgent, cSession, "", "b@example.com", sNdrBody, sNdr).Response.StatusCode);

                // a later message of the session carries no earlier message's quarantine release
                var cRecorder = new ReleaseRecorder { m_cScanner = Field<IMailScanner2>(cFactory, "m_cMailScanner") };
                // Swaps the factory's scanner for the recorder, so the agent created earlier uses
                // it too.
                typeof(XmonSmtpAgentFactory).GetField("m_cMailScanner", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(cFactory, cRecorder);
                Smtp(cAgent, cSession, "a@example.org", "b@example.com", sHeaders: "X-SOLVEREN-Quarantine-Release: r1\r\n");
                Smtp(cAgent, cSession, "a@example.org", "b@example.com");
                // The second message sends an empty release value, so per-message state is reset
                // between messages of one session.
                Assert.Equal(new[] { "r1", "" }, cRecorder.m_lstReleases);
                cFactory.Close();
            }
        }

        [Fact]
        public void GreylistingClusterNodesExchangeTheirDatabases()
        {
            // A cluster period of 1 and group 301 enabled make the two factories exchange their
            // databases.
            using (new AgentTestHost("201.ASGreylistingCluster=1\n201.ASGreylistingClusterPeriod=1\n301.Enabled=1"))
            {
                var cFirst = new XmonSmtpAgentFactory();
                var cSecond = new XmonSmtpAgentFactory();
                var cSession = new HostSmtpSession("198.51.100.7", "mx.example.org");
                Assert.True(AgentHost.RaiseRcptCommand(cFirst.CreateAgent(new HostSmtpServer()), cSession, new HostMailItem("a@example.org"), "b@example.com").Rejected);
                XmonGreylistingEngine cEngine = Field<XmonGreylistingEngine>(cSecond, "m_cGreylistingEngine");
                // Waits up to 15 s for the second engine's GetDatabase to return true, which the
                // test requires.
                Assert.True(SpinWait.SpinUntil(() => cEngine.GetDatabase(0, 1, new MemoryStream()), 15000));
                cEngine.m_fnUtcNow = () => DateTime.UtcNow.AddMinutes(2);
                // Only the entry from the first factory lets this retry pass on the second
                // factory, once its clock is two minutes ahead.
                Assert.False(AgentHost.RaiseRcptCommand(cSecond.CreateAgent(new HostSmtpServer()), cSession, new HostMailItem("a@example.org"), "b@example.com").Rejected);
                cFirst.Close();
                cSecond.Close();
            }
        }

        [Fact]
        public void RoutingAgentDeletesOrQuarantinesAndLetsItsNoticeThroughOnce()
        {
            using (var cHost = new AgentTestHost())
            {
                var cFactory = new XmonAgentFactory();
                RoutingAgent cAgent = cFactory.CreateAgent(new HostSmtpServer());
                cHost.Scanner("eicar_action = drop");
                // A drop verdict deletes the submitted message, while a clean message stays.
                Assert.True(AgentHost.RaiseSubmitted(cAgent, AgentTestHost.Mail("a@example.org", "b@example.com", EICAR)).Deleted);
                Assert.False(AgentHost.RaiseSubmitted(cAgent, AgentTestHost.Mail("a@example.org", "b@example.com", "Clean")).Deleted);

                cHost.Scanner("eicar_action = quarantine");
                // Quarantine deletes the message and writes one notice into ReplayDir.
                Assert.True(AgentHost.RaiseSubmitted(cAgent, AgentTestHost.Mail("a@example.org", "b@example.com", EICAR)).Deleted);
                var cNotice = new HostMailItem("quarantine-sender@example.com", new[] { "quarantine@example.com" });
                cNotice.Load(File.ReadAllBytes(Directory.GetFiles(cHost.ReplayDir, "*.eml").Single()));
                // The notice is resubmitted as mail to the quarantine address. Its first pass is
                // kept, with the quarantine marker header removed.
                Assert.False(AgentHost.RaiseSubmitted(cAgent, cNotice).Deleted);
                Assert.DoesNotContain("X-SOLVEREN-Quarantine:", AgentTestHost.Text(cNotice));
                // The second submission of the same notice is deleted.
                Assert.True(AgentHost.RaiseSubmitted(cAgent, cNotice).Deleted);
                cFactory.Close();
            }
        }

        [Fact]
        public void DkimAgentSignsConfiguredDomainsOnly()
        {
            using (new AgentTestHost())
            {
                var cFactory = new XmonDKIMRoutingAgentFactory();
                RoutingAgent cAgent = cFactory.CreateAgent(new HostSmtpServer());
                HostMailItem cSigned = AgentTestHost.Mail("a@example.com", "b@example.org", "Hello");
                HostMailItem cOther = AgentTestHost.Mail("a@example.net", "b@example.org", "Hello");
                AgentHost.RaiseCategorized(cAgent, cSigned);
                AgentHost.RaiseCategorized(cAgent, cOther);
                // With the shipped settings only example.com is signed, so the example.net message
                // has no Dkim-Signature header.
                Assert.Contains("d=example.com", MimeMessage.Load(cSigned.GetMimeReadStream()).Headers["Dkim-Signature"]);
                Assert.Null(MimeMessage.Load(cOther.GetMimeReadStream()).Headers["Dkim-Signature"]);
                cFactory.Close();
            }
        }
    }
}
