/*
 * Exercises XmonGreylistingEngine by raising RCPT TO and end-of-headers events on a small receive
 * agent through AgentHost, with the engine's clock read from a field that each test moves forward.
 * Every test builds its engine through Engine, so the timing is the same throughout, and checks
 * each event through Rcpt, which also requires the agent's reject verdict and the host's rejection
 * to agree. The engine's counters live in the machine registry and can be shared with anything
 * else on the host. The fixture therefore saves them before a test and puts them back afterwards,
 * and the tests compare counts before and after instead of absolute values.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Exchange.Data.Transport.Host;
using Microsoft.Exchange.Data.Transport.Smtp;
using Microsoft.Win32;
using XmonAgent;
using Xunit;

namespace Security.Tests
{
    /// <summary>XmonGreylistingEngine through the Exchange stand-in's host; the tests move its clock.</summary>
    public class GreylistingTests : IDisposable
    {
        // A minimal agent asking the engine at RCPT TO / end of headers, as XmonSmtpReceiveAgent does.
        private sealed class GlAgent : SmtpReceiveAgent
        {
            /// <summary>
            /// Verdict of the last event raised; read once AgentHost returns.
            /// </summary>
            internal GL_RESULT m_eResult;
            /// <summary>
            /// Filled in by the engine at RCPT TO; the internal-hop test reads it as true when the
            /// decision is deferred to the headers.
            /// </summary>
            internal bool m_bWithHeaders;

            internal GlAgent(XmonGreylistingEngine cEngine)
            {
                // The two ref counters are locals and their values are dropped; SPF is passed as
                // NONE so it plays no part in the verdict.
                OnRcptCommand += (s, a) => { int n = 0; long r = 0; m_eResult = cEngine.CheckConnection(null, s, a, ref m_bWithHeaders, ref n, ref r, XmonSmtpReceiveAgent.SPF_RESULTS.NONE); };
                // At end of headers the sender comes from the mail item's envelope From address.
                OnEndOfHeaders += (s, a) => { int n = 0; long r = 0; m_eResult = cEngine.CheckConnectionWithHeaders(null, s, a, a.MailItem.FromAddress, ref n, ref r); };
            }
        }

        /// <summary>
        /// Registry.LocalMachine takes a subkey path, so the hive prefix of the full path is cut
        /// off.
        /// </summary>
        private static readonly string s_sStats = Constants.REGPATH_MAILSERVER_STATS.Substring(@"HKEY_LOCAL_MACHINE\".Length);
        private static readonly string[] s_arrStats = { Constants.REGKEY_GL_STAT_LAST_RESET_TIME, Constants.REGKEY_GL_STAT_COUNT_RECEIVED, Constants.REGKEY_GL_STAT_COUNT_VERIFIED,
                                                        Constants.REGKEY_GL_STAT_COUNT_BLOCKED, Constants.REGKEY_GL_STAT_COUNT_PASSED, Constants.REGKEY_GL_STAT_COUNT_BYPASS };
        /// <summary>
        /// One entry per name in s_arrStats, in the same order; null marks a value that did not
        /// exist before the test.
        /// </summary>
        private readonly Tuple<object, RegistryValueKind>[] m_arrSavedStats;
        /// <summary>
        /// Unique per instance, so the save tests never see another test's files; removed in
        /// Dispose.
        /// </summary>
        private readonly string m_sDir = Path.Combine(Path.GetTempPath(), "gltest_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Every time the engine sees comes from this field; tests move it with AddMinutes.
        /// </summary>
        private DateTime m_dtNow = new DateTime(2024, 5, 1, 8, 0, 0, DateTimeKind.Utc);

        public GreylistingTests()
        {
            // If the key itself is missing, cKey is null and every entry is recorded as absent.
            using (RegistryKey cKey = Registry.LocalMachine.OpenSubKey(s_sStats))
                m_arrSavedStats = s_arrStats.Select(s => cKey?.GetValue(s) is object o ? Tuple.Create(o, cKey.GetValueKind(s)) : null).ToArray();
        }

        public void Dispose()
        {
            // CreateSubKey opens the key or makes it, so restoring works even when it did not
            // exist; a value absent before the test is deleted, with false so a missing value does
            // not throw.
            using (RegistryKey cKey = Registry.LocalMachine.CreateSubKey(s_sStats))
                for (int i = 0; i < s_arrStats.Length; i++)
                    if (m_arrSavedStats[i] == null) cKey.DeleteValue(s_arrStats[i], false); else cKey.SetValue(s_arrStats[i], m_arrSavedStats[i].Item1, m_arrSavedStats[i].Item2);
            if (Directory.Exists(m_sDir)) Directory.Delete(m_sDir, true);
        }

        // wait 10 min, verified kept 60 min, unverified 30 min
        private XmonGreylistingEngine Engine(uint nSize = 100, uint nList = 10, bool bDomainOnly = true)
        {
            // The delegate reads m_dtNow at each call, so moving the field later reaches an engine
            // already built.
            var cEngine = new XmonGreylistingEngine(nSize, nList) { m_fnUtcNow = () => m_dtNow };
            cEngine.SetParameters(10, 60, 30, bDomainOnly);
            return cEngine;
        }

        /// <summary>
        /// The defaults give one fixed sender and recipient, so repeated calls from one IP hit the
        /// same greylisting record.
        /// </summary>
        private static GL_RESULT Rcpt(XmonGreylistingEngine cEngine, string sIp, string sFrom = "a@sender.example", string sTo = "u@local.example") =>
            Rcpt(cEngine, sIp, sFrom, sTo, out _, out _);

        private static GL_RESULT Rcpt(XmonGreylistingEngine cEngine, string sIp, string sFrom, string sTo, out AgentResult cResult, out bool bWithHeaders)
        {
            var cAgent = new GlAgent(cEngine);
            // Each call makes a new agent and session; only the engine carries state from one call
            // to the next.
            cResult = AgentHost.RaiseRcptCommand(cAgent, new HostSmtpSession(sIp, "helo.example"), new HostMailItem(sFrom, new[] { sTo }), sTo);
            // REJECT must mean a rejected command, and every other verdict an accepted one.
            Assert.Equal(cAgent.m_eResult == GL_RESULT.GL_RESULT_REJECT, cResult.Rejected);
            bWithHeaders = cAgent.m_bWithHeaders;
            return cAgent.m_eResult;
        }

        /// <summary>
        /// Registry.GetValue gives the default 0 for a missing value and null for a missing key, so
        /// both read as 0.
        /// </summary>
        private static long Stat(string sName) => Convert.ToInt64(Registry.GetValue(Constants.REGPATH_MAILSERVER_STATS, sName, 0L) ?? 0L);

        /// <summary>
        /// A first attempt is rejected with the default text after "451 4.7.1" and raises the
        /// received and blocked counters by one each. A custom response replaces code, enhanced
        /// status and text; a second IP is used so that the attempt is again a first one.
        /// </summary>
        [Fact]
        public void FirstAttempt_IsRefusedWithTheConfiguredTemporaryResponse()
        {
            var cEngine = Engine();
            long nBlocked = Stat(Constants.REGKEY_GL_STAT_COUNT_BLOCKED), nReceived = Stat(Constants.REGKEY_GL_STAT_COUNT_RECEIVED);
            Assert.Equal(GL_RESULT.GL_RESULT_REJECT, Rcpt(cEngine, "203.0.113.1", "a@sender.example", "u@local.example", out AgentResult cResult, out _));
            Assert.Equal("451 4.7.1 " + Constants.DEFAULT_GL_REJECT_RESPONSE_CODE3, cResult.Response.ToString());
            Assert.Equal(nBlocked + 1, Stat(Constants.REGKEY_GL_STAT_COUNT_BLOCKED));
            Assert.Equal(nReceived + 1, Stat(Constants.REGKEY_GL_STAT_COUNT_RECEIVED));
            Assert.NotEqual(0L, Stat(Constants.REGKEY_GL_STAT_LAST_RESET_TIME));

            cEngine.SetCustomSmtpResponse(450, "4.2.0", "Come back later");
            Rcpt(cEngine, "203.0.113.2", "a@sender.example", "u@local.example", out cResult, out _);
            Assert.Equal("450 4.2.0 Come back later", cResult.Response.ToString());
        }

        /// <summary>
        /// Nine minutes is under the 10-minute wait, so the record is not yet ripe.
        /// </summary>
        [Fact]
        public void EarlyRetry_IsRefusedAgain()
        {
            var cEngine = Engine();
            Rcpt(cEngine, "203.0.113.1");
            m_dtNow = m_dtNow.AddMinutes(9);
            Assert.Equal(GL_RESULT.GL_RESULT_REJECT, Rcpt(cEngine, "203.0.113.1"));
        }

        /// <summary>
        /// After 11 minutes the retry passes and is counted once as verified, and a further retry
        /// passes too. Another IP, or another recipient for the same sender, makes a different
        /// record and is rejected.
        /// </summary>
        [Fact]
        public void RetryAfterTheWait_PassesAndVerifies()
        {
            var cEngine = Engine();
            Rcpt(cEngine, "203.0.113.1");
            m_dtNow = m_dtNow.AddMinutes(11);
            long nVerified = Stat(Constants.REGKEY_GL_STAT_COUNT_VERIFIED);
            Assert.Equal(GL_RESULT.GL_RESULT_NONE, Rcpt(cEngine, "203.0.113.1"));
            Assert.Equal(nVerified + 1, Stat(Constants.REGKEY_GL_STAT_COUNT_VERIFIED));
            Assert.Equal(GL_RESULT.GL_RESULT_NONE, Rcpt(cEngine, "203.0.113.1"));
            Assert.Equal(GL_RESULT.GL_RESULT_REJECT, Rcpt(cEngine, "203.0.113.9")); // other IP
            Assert.Equal(GL_RESULT.GL_RESULT_REJECT, Rcpt(cEngine, "203.0.113.1", "a@sender.example", "v@local.example"));
        }

        /// <summary>
        /// At 31 minutes the unverified record is past its 30-minute life, so the retry counts as
        /// new and is rejected; that starts a fresh record, and 11 minutes later the retry passes.
        /// </summary>
        [Fact]
        public void UnverifiedRecord_ExpiresAndStartsOver()
        {
            var cEngine = Engine();
            Rcpt(cEngine, "203.0.113.1");
            m_dtNow = m_dtNow.AddMinutes(31);
            Assert.Equal(GL_RESULT.GL_RESULT_REJECT, Rcpt(cEngine, "203.0.113.1"));
            m_dtNow = m_dtNow.AddMinutes(11);
            Assert.Equal(GL_RESULT.GL_RESULT_NONE, Rcpt(cEngine, "203.0.113.1"));
        }

        /// <summary>
        /// Traced from the first attempt at 0: verified at 11, passes at 61 and 111, each pass
        /// restarting the 60-minute life; at 172, 61 minutes after the last pass, the record has
        /// expired and the attempt is rejected.
        /// </summary>
        [Fact]
        public void VerifiedRecord_IsRefreshedByEachPassAndExpiresWhenUnused()
        {
            var cEngine = Engine();
            Rcpt(cEngine, "203.0.113.1");
            m_dtNow = m_dtNow.AddMinutes(11);
            Rcpt(cEngine, "203.0.113.1");
            m_dtNow = m_dtNow.AddMinutes(50);
            Assert.Equal(GL_RESULT.GL_RESULT_NONE, Rcpt(cEngine, "203.0.113.1"));
            m_dtNow = m_dtNow.AddMinutes(50);
            Assert.Equal(GL_RESULT.GL_RESULT_NONE, Rcpt(cEngine, "203.0.113.1"));
            m_dtNow = m_dtNow.AddMinutes(61);
            Assert.Equal(GL_RESULT.GL_RESULT_REJECT, Rcpt(cEngine, "203.0.113.1"));
        }

        /// <summary>
        /// With domain-only keying, a second sender at the same domain shares the first sender's
        /// record and passes after the wait; keyed by full address it makes a new record and is
        /// rejected. A sender at another domain is rejected either way.
        /// </summary>
        [Theory]
        [InlineData(true, GL_RESULT.GL_RESULT_NONE)]
        [InlineData(false, GL_RESULT.GL_RESULT_REJECT)]
        public void SenderDomainOnly_KeysOnTheSendersDomain(bool bDomainOnly, GL_RESULT eSecondSender)
        {
            var cEngine = Engine(bDomainOnly: bDomainOnly);
            Rcpt(cEngine, "203.0.113.1", "a@sender.example");
            m_dtNow = m_dtNow.AddMinutes(11);
            Assert.Equal(eSecondSender, Rcpt(cEngine, "203.0.113.1", "b@sender.example"));
            Assert.Equal(GL_RESULT.GL_RESULT_REJECT, Rcpt(cEngine, "203.0.113.1", "a@other.example"));
        }

        /// <summary>
        /// With sizes 1 and 2 the third record pushes out the first, the oldest. The two kept IPs
        /// are checked first, at 12 and 11 minutes old, both past the wait, because re-adding the
        /// first IP before them could push one of them out.
        /// </summary>
        [Fact]
        public void FullTable_DropsTheOldestRecord()
        {
            var cEngine = Engine(1, 2);
            Rcpt(cEngine, "203.0.113.1");
            m_dtNow = m_dtNow.AddMinutes(1);
            Rcpt(cEngine, "203.0.113.2");
            m_dtNow = m_dtNow.AddMinutes(1);
            Rcpt(cEngine, "203.0.113.3");
            m_dtNow = m_dtNow.AddMinutes(11);
            Assert.Equal(GL_RESULT.GL_RESULT_NONE, Rcpt(cEngine, "203.0.113.3"));
            Assert.Equal(GL_RESULT.GL_RESULT_NONE, Rcpt(cEngine, "203.0.113.2"));
            Assert.Equal(GL_RESULT.GL_RESULT_REJECT, Rcpt(cEngine, "203.0.113.1"));
        }

        /// <summary>
        /// The client at a 10.x hop makes the engine defer to the headers. The top Received line
        /// names that same hop, so the engine takes the address from the next line; the first
        /// end-of-headers check rejects, the one 11 minutes later passes, and a direct RCPT from
        /// that address then finds the verified record.
        /// </summary>
        [Fact]
        public void InternalHop_WaitsForTheHeadersAndUsesTheFirstPublicReceivedAddress()
        {
            var cEngine = Engine();
            Assert.Equal(GL_RESULT.GL_RESULT_WAIT_FOR_HEADERS, Rcpt(cEngine, "10.0.0.5", "a@sender.example", "u@local.example", out _, out bool bWithHeaders));
            Assert.True(bWithHeaders);

            var cAgent = new GlAgent(cEngine);
            var cSession = new HostSmtpSession("10.0.0.5", "gw.local");
            // A new mail item with identical headers is built for each raise.
            HostMailItem Mail()
            {
                var cMail = new HostMailItem("a@sender.example", new[] { "u@local.example" });
                cMail.Load(Encoding.ASCII.GetBytes("Received: from gw.local (gw.local [10.0.0.5]) by ex.local\r\n" +
                    "Received: from mx.sender.example (mx.sender.example [198.51.100.7]) by gw.local\r\n" +
                    "From: a@sender.example\r\nSubject: t\r\n\r\nbody\r\n"));
                return cMail;
            }
            AgentResult cResult = AgentHost.RaiseEndOfHeaders(cAgent, cSession, Mail());
            Assert.Equal(GL_RESULT.GL_RESULT_REJECT, cAgent.m_eResult);
            Assert.True(cResult.Rejected);
            Assert.StartsWith("451 4.7.1", cResult.Response.ToString());

            m_dtNow = m_dtNow.AddMinutes(11);
            cResult = AgentHost.RaiseEndOfHeaders(cAgent, cSession, Mail());
            Assert.Equal(GL_RESULT.GL_RESULT_NONE, cAgent.m_eResult);
            Assert.False(cResult.Rejected);
            Assert.Equal(GL_RESULT.GL_RESULT_NONE, Rcpt(cEngine, "198.51.100.7")); // keyed by the public IP
        }

        /// <summary>
        /// Save takes a directory ending in a backslash and writes XmonGreylisting.dat into a data
        /// folder that did not exist, stamping LastExportTime with the engine's clock. Loading from
        /// a directory with no file leaves the new engine usable, and once the saved record is
        /// loaded the retry 11 minutes later passes as if no restart had happened. Saving again
        /// overwrites the file instead of adding one.
        /// </summary>
        [Fact]
        public void SaveAndLoad_KeepTheTableAcrossARestart()
        {
            var cEngine = Engine();
            Rcpt(cEngine, "203.0.113.1");
            cEngine.Save(m_sDir + "\\data\\");
            Assert.Equal(m_dtNow, cEngine.LastExportTime);
            Assert.True(File.Exists(Path.Combine(m_sDir, "data", "XmonGreylisting.dat")));

            var cRestarted = Engine();
            cRestarted.Load(Path.Combine(m_sDir, "missing"));
            cRestarted.Load(m_sDir + "\\data\\");
            m_dtNow = m_dtNow.AddMinutes(11);
            Assert.Equal(GL_RESULT.GL_RESULT_NONE, Rcpt(cRestarted, "203.0.113.1"));
            cRestarted.Save(m_sDir + "\\data\\"); // replaces it
            Assert.Single(Directory.GetFiles(Path.Combine(m_sDir, "data")));
        }

        /// <summary>
        /// A's full export gives B its record, B's export still carries its own record back to A,
        /// and the next two exchanges change nothing, so the engines have converged. The
        /// verification on B, made after nSince, is then exported alone and taken by A. At 66
        /// minutes an unverified record would be past its 30-minute life, so A passing the IP shows
        /// it holds the copy verified at 11, 55 minutes old.
        /// </summary>
        [Fact]
        public void TwoEngines_MergeEachOthersDatabasesAndConverge()
        {
            XmonGreylistingEngine cA = Engine(), cB = Engine();
            // Returns the exported bytes, or null when GetDatabase reports nothing to export;
            // Update returns the flags UpdateDatabase sets.
            byte[] Get(XmonGreylistingEngine e, long nSince, uint nFull)
            {
                using (var ms = new MemoryStream()) return e.GetDatabase(nSince, nFull, ms) ? ms.ToArray() : null;
            }
            uint Update(XmonGreylistingEngine e, byte[] arr) { uint n = 0; e.UpdateDatabase(arr, 0, arr.Length, ref n); return n; }

            // An empty engine has nothing to export, even when a full export is asked for.
            Assert.Null(Get(cA, 0, 1));
            Rcpt(cA, "203.0.113.1");
            Rcpt(cB, "203.0.113.2");
            // One minute after the last change, so an export since this moment is empty, while the
            // verification 11 minutes in falls after it.
            long nSince = m_dtNow.AddMinutes(1).Ticks;
            Assert.Null(Get(cA, nSince, 0)); // nothing changed since

            Assert.Equal((uint)XmonGreylistingEngine.DATABASE.DATABASE_VALUES_UPDATED, Update(cB, Get(cA, 0, 1)));
            Assert.NotEqual(0u, Update(cA, Get(cB, 0, 0))); // echo: B's own record
            Assert.Equal(0u, Update(cB, Get(cA, 0, 0))); // equal records: echo stops
            Assert.Equal(0u, Update(cA, Get(cB, 0, 0)));

            m_dtNow = m_dtNow.AddMinutes(11);
            Assert.Equal(GL_RESULT.GL_RESULT_NONE, Rcpt(cB, "203.0.113.1")); // verified on B
            Assert.NotEqual(0u, Update(cA, Get(cB, nSince, 0))); // only the change travels
            Assert.Equal(0u, Update(cB, Get(cA, 0, 0)));
            m_dtNow = m_dtNow.AddMinutes(55);
            Assert.Equal(GL_RESULT.GL_RESULT_NONE, Rcpt(cA, "203.0.113.1"));
        }
    }
}
