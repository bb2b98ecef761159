/*
 * Runs XmonAgentRegister's install, enable, priority, quarantine mailbox and rights commands
 * against an organisation kept in a per-test XML file, then reads the file back to check what the
 * commands left. The file path goes through the EXCHANGE_ORGANIZATION_FILE variable and the
 * Exchange version through MsiProductMajor in the registry. Both are set in the constructor and
 * restored in Dispose, so each test starts at version 15 unless it deletes the value. Agent names
 * are read from the library's private fields, and the helpers Names and Restarts turn the
 * installed agent list and the transport restart count into values one assertion can compare.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.Win32;
using XmonRegister;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// XmonAgentRegister against the stand-in Exchange organisation (stubs/System.Management.Automation):
    /// each test has its own organisation file and sets the Exchange version the library reads from the registry.
    /// </summary>
    public class RegisterTests : IDisposable
    {
        /// <summary>
        /// Relative to HKLM; used with Registry.LocalMachine and, with the hive prefixed, in
        /// Registry.SetValue.
        /// </summary>
        private const string SETUP_KEY = @"SOFTWARE\Microsoft\ExchangeServer\v15\Setup";
        /// <summary>
        /// Read from private static fields, so the expected strings follow whatever names the
        /// library uses.
        /// </summary>
        private static readonly string s_sAgent = Name("m_strXmonAgentName"), s_sAV = Name("m_strXmonAVAgentName"), s_sDkim = Name("m_strXmonDkimAgentName");
        /// <summary>
        /// A new name per test instance, so tests never share an organisation.
        /// </summary>
        private readonly string m_sOrgFile = Path.Combine(Path.GetTempPath(), "org-" + Guid.NewGuid().ToString("N") + ".xml");
        /// <summary>
        /// The agent assembly next to the tests; installs must record this path as AssemblyPath.
        /// </summary>
        private readonly string m_sDll = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "XmonAgent.dll");
        /// <summary>
        /// Null when the value was absent before the test, in which case Dispose deletes it instead
        /// of writing it.
        /// </summary>
        private readonly object m_oVersionBefore;

        private static string Name(string sField) => (string)typeof(XmonAgentRegister).GetField(sField, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        public RegisterTests()
        {
            // Set before any XmonAgentRegister is built, so each test's commands work on that
            // test's file.
            Environment.SetEnvironmentVariable("EXCHANGE_ORGANIZATION_FILE", m_sOrgFile);
            using (RegistryKey cKey = Registry.LocalMachine.OpenSubKey(SETUP_KEY))
            {
                m_oVersionBefore = cKey?.GetValue("MsiProductMajor");
            }
            SetExchangeVersion(15);
        }

        public void Dispose()
        {
            File.Delete(m_sOrgFile);
            Environment.SetEnvironmentVariable("EXCHANGE_ORGANIZATION_FILE", null);
            SetExchangeVersion(m_oVersionBefore);
        }

        /// <summary>The library reads MsiProductMajor when it is constructed; without the value it takes an older version.</summary>
        private static void SetExchangeVersion(object oMajor)
        {
            // Written as a DWORD; null deletes the value, and a missing key is skipped.
            if (oMajor != null)
            {
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + SETUP_KEY, "MsiProductMajor", oMajor, RegistryValueKind.DWord);
            }
            else
            {
                using (RegistryKey cKey = Registry.LocalMachine.OpenSubKey(SETUP_KEY, true))
                {
                    cKey?.DeleteValue("MsiProductMajor", false);
                }
            }
        }

        private XElement Org() => XElement.Load(m_sOrgFile);

        /// <summary>
        /// Matches on Name or Identity; Single throws when no element or more than one matches.
        /// </summary>
        private XElement Element(string sKind, string sName) => Org().Elements(sKind).Single(e => (string)e.Attribute("Name") == sName || (string)e.Attribute("Identity") == sName);

        /// <summary>As users do (README): the first command creates the organisation file, then mailboxes are added to it.</summary>
        private void AddMailboxes(params string[] arrMailboxes)
        {
            new XmonAgentRegister().GetQuarantineMailbox();
            XElement cOrg = Org();
            foreach (string[] arrNameAndType in arrMailboxes.Select(s => s.Split('/')))
            {
                string sName = arrNameAndType[0];
                cOrg.Add(new XElement("Mailbox", new XAttribute("Name", sName), new XAttribute("Alias", sName), new XAttribute("PrimarySmtpAddress", sName + "@example.com"), new XAttribute("RecipientTypeDetails", arrNameAndType[1])));
            }
            cOrg.Save(m_sOrgFile);
        }

        private static string Names(XmonAgentRegister cReg, string sDelimiter = ":;")
        {
            // Shows list and count as "list|count"; with ":;" the names come as "name:priority"
            // joined by ";", with "," as bare names joined by ",".
            return cReg.GetInstalledAgentNames(sDelimiter, out uint nCount) + "|" + nCount;
        }

        /// <summary>
        /// Read from the organisation's TransportService element; a missing element or attribute
        /// counts as 0.
        /// </summary>
        private int Restarts() => (int?)Org().Element("TransportService")?.Attribute("Restarts") ?? 0;

        /// <summary>
        /// Each case asks for priorities 1 and 2 and a restart. SMTP alone or routing alone
        /// installs one agent under the main name with that kind's factory; both put the SMTP
        /// factory under the main name and the routing factory on the AV agent at priority 2.
        /// </summary>
        [Theory]
        [InlineData(true, false, "XmonAgent.XmonSmtpAgentFactory", null)]
        [InlineData(false, true, "XmonAgent.XmonAgentFactory", null)]
        [InlineData(true, true, "XmonAgent.XmonSmtpAgentFactory", "XmonAgent.XmonAgentFactory")]
        public void InstallsTheAskedFilteringAgentsEnabledWithTheirPriorities(bool bSmtp, bool bRouting, string sFactory, string sAVFactory)
        {
            XmonAgentRegister cReg = new XmonAgentRegister();
            Assert.True(cReg.InstallXmonAgent(m_sDll, bSmtp, bRouting, 1, 2, true));

            Assert.Equal(sAVFactory == null ? $"{s_sAgent}:1|1" : $"{s_sAgent}:1;{s_sAV}:2|2", Names(cReg));
            Assert.Equal(sAVFactory == null ? $"{s_sAgent}|1" : $"{s_sAgent},{s_sAV}|2", Names(cReg, ","));
            XElement cAgent = Element("TransportAgent", s_sAgent);
            Assert.Equal(new[] { sFactory, m_sDll, "true" }, new[] { "TransportAgentFactory", "AssemblyPath", "Enabled" }.Select(s => (string)cAgent.Attribute(s)));
            if (sAVFactory != null)
            {
                Assert.Equal(sAVFactory, (string)Element("TransportAgent", s_sAV).Attribute("TransportAgentFactory"));
            }
            Assert.Equal(1, Restarts());
        }

        /// <summary>
        /// Uninstalling with a restart removes the main and AV agents but leaves DKIM, which then
        /// reports priority 1; the one restart counted is the uninstall's, as both installs passed
        /// false.
        /// </summary>
        [Fact]
        public void UninstallRemovesBothFilteringAgents()
        {
            XmonAgentRegister cReg = new XmonAgentRegister();
            cReg.InstallXmonAgent(m_sDll, true, true, -1, -1, false);
            cReg.InstallDkimAgent(m_sDll, -1, false);

            Assert.True(cReg.UninstallXmonAgent(true));
            bool bInstalled = true;
            Assert.True(cReg.IsXmonAgentInstalled(ref bInstalled));
            Assert.False(bInstalled);
            Assert.Equal($"{s_sDkim}:1|1", Names(cReg));
            Assert.Equal(1, Restarts());
            // Nothing left to remove: the shell's errors are swallowed.
            Assert.True(cReg.UninstallXmonAgent(false));
        }

        /// <summary>
        /// Before install, IsXmonAgentInstalled succeeds and reports false, while
        /// IsXmonAgentEnabled and EnableXmonAgent fail. The second EnableXmonAgent argument asks
        /// for a restart: disabling with it counts one, enabling without it counts none.
        /// </summary>
        [Fact]
        public void EnablesDisablesAndReportsTheFilteringAgent()
        {
            XmonAgentRegister cReg = new XmonAgentRegister();
            bool bInstalled = true, bEnabled = true;
            Assert.True(cReg.IsXmonAgentInstalled(ref bInstalled));
            Assert.False(bInstalled);
            Assert.False(cReg.IsXmonAgentEnabled(ref bEnabled));
            Assert.False(cReg.EnableXmonAgent(true, false));

            cReg.InstallXmonAgent(m_sDll, true, false, -1, -1, false);
            Assert.True(cReg.IsXmonAgentInstalled(ref bInstalled) && bInstalled);
            Assert.True(cReg.IsXmonAgentEnabled(ref bEnabled) && bEnabled);
            Assert.True(cReg.EnableXmonAgent(false, true));
            Assert.True(cReg.IsXmonAgentEnabled(ref bEnabled));
            Assert.False(bEnabled);
            Assert.True(cReg.EnableXmonAgent(true, false));
            Assert.True(cReg.IsXmonAgentEnabled(ref bEnabled) && bEnabled);
            Assert.Equal(1, Restarts());
        }

        /// <summary>
        /// DKIM installed with -1 lands after the other two, at 3. Setting the main agent to 3 and
        /// AV to 1 shifts the rest, so DKIM drops to 2; Names lists the agents in priority order.
        /// </summary>
        [Fact]
        public void PrioritiesAreSetAndReadBack()
        {
            XmonAgentRegister cReg = new XmonAgentRegister();
            cReg.InstallXmonAgent(m_sDll, true, true, 1, 2, false);
            cReg.InstallDkimAgent(m_sDll, -1, false);
            uint nAgentPriority = 0, nAVPriority = 0, nDkimPriority = 0;
            Assert.True(cReg.GetXmonAgentPriority(ref nAgentPriority, ref nAVPriority, ref nDkimPriority));
            Assert.Equal(new uint[] { 1, 2, 3 }, new[] { nAgentPriority, nAVPriority, nDkimPriority });

            Assert.True(cReg.SetXmonAgentPriority(3, 1, true));
            Assert.True(cReg.GetXmonAgentPriority(ref nAgentPriority, ref nAVPriority, ref nDkimPriority));
            Assert.Equal(new uint[] { 3, 1, 2 }, new[] { nAgentPriority, nAVPriority, nDkimPriority });
            Assert.Equal($"{s_sAV}:1;{s_sDkim}:2;{s_sAgent}:3|3", Names(cReg));
            Assert.Equal(1, Restarts());
        }

        /// <summary>
        /// Both values out of range, 0 and 65535, change nothing; 2 with 70000 moves only the main
        /// agent to 2, and AV takes 1.
        /// </summary>
        [Fact]
        public void PrioritiesOfZeroOr65535AndAboveAreLeftAlone()
        {
            XmonAgentRegister cReg = new XmonAgentRegister();
            cReg.InstallXmonAgent(m_sDll, true, true, 1, 2, false);

            Assert.True(cReg.SetXmonAgentPriority(0, 65535, false));
            Assert.Equal($"{s_sAgent}:1;{s_sAV}:2|2", Names(cReg));
            Assert.True(cReg.SetXmonAgentPriority(2, 70000, false));
            Assert.Equal($"{s_sAV}:1;{s_sAgent}:2|2", Names(cReg));
        }

        /// <summary>
        /// DKIM gets XmonDKIMRoutingAgentFactory and starts enabled; moving it to 1 pushes the
        /// others to 2 and 3, and removing it closes the gap. The two restarts are those of the
        /// priority change and the uninstall, the calls passing true. A second DKIM uninstall
        /// fails, unlike the main agent's.
        /// </summary>
        [Fact]
        public void InstallsEnablesMovesAndUninstallsTheDkimAgent()
        {
            XmonAgentRegister cReg = new XmonAgentRegister();
            cReg.InstallXmonAgent(m_sDll, true, true, -1, -1, false);
            Assert.True(cReg.InstallDkimAgent(m_sDll, -1, false));
            bool bInstalled = false, bEnabled = false;
            Assert.True(cReg.IsDkimAgentInstalled(ref bInstalled) && bInstalled);
            Assert.True(cReg.IsDkimAgentEnabled(ref bEnabled) && bEnabled);
            Assert.Equal("XmonAgent.XmonDKIMRoutingAgentFactory", (string)Element("TransportAgent", s_sDkim).Attribute("TransportAgentFactory"));

            Assert.True(cReg.SetDkimAgentPriority(1, true));
            Assert.Equal($"{s_sDkim}:1;{s_sAgent}:2;{s_sAV}:3|3", Names(cReg));
            Assert.True(cReg.EnableDkimAgent(false, false));
            Assert.True(cReg.IsDkimAgentEnabled(ref bEnabled));
            Assert.False(bEnabled);

            Assert.True(cReg.UninstallDkimAgent(true));
            Assert.True(cReg.IsDkimAgentInstalled(ref bInstalled));
            Assert.False(bInstalled);
            Assert.Equal($"{s_sAgent}:1;{s_sAV}:2|2", Names(cReg));
            Assert.Equal(2, Restarts());
            Assert.False(cReg.UninstallDkimAgent(false));
        }

        /// <summary>
        /// With neither kind asked for, the install fails and no restart happens although one was
        /// requested.
        /// </summary>
        [Fact]
        public void NothingIsInstalledWhenNeitherKindIsAsked()
        {
            XmonAgentRegister cReg = new XmonAgentRegister();
            Assert.False(cReg.InstallXmonAgent(m_sDll, false, false, 1, 2, true));
            Assert.Equal("|0", Names(cReg));
            Assert.Equal(0, Restarts());
        }

        /// <summary>
        /// An empty string means no mailbox is set; a value that is not an address is refused and
        /// the old one kept.
        /// </summary>
        [Fact]
        public void SetsAndReadsTheQuarantineMailbox()
        {
            XmonAgentRegister cReg = new XmonAgentRegister();
            Assert.Equal("", cReg.GetQuarantineMailbox());
            Assert.True(cReg.SetQuarantineMailbox("quarantine@example.com"));
            Assert.Equal("quarantine@example.com", cReg.GetQuarantineMailbox());
            Assert.False(cReg.SetQuarantineMailbox("no address"));
            Assert.Equal("quarantine@example.com", cReg.GetQuarantineMailbox());
        }

        /// <summary>
        /// On version 15 impersonation is granted by a role assignment named ending in
        /// -AppImpersonation-&lt;user&gt;, plus a throttling policy ending in
        /// -ThrottlingPolicy-&lt;user&gt; with four unlimited EWS limits, assigned to the user's
        /// mailbox.
        /// </summary>
        [Fact]
        public void GrantsImpersonationOnExchange15ByRoleAndThrottlingPolicy()
        {
            AddMailboxes("svc/UserMailbox");
            XmonAgentRegister cReg = new XmonAgentRegister();
            string sError = "";
            Assert.True(cReg.SetImpersonationRights("svc", ref sError));
            Assert.Equal("", sError);

            XElement cAssignment = Org().Elements("RoleAssignment").Single();
            Assert.EndsWith("-AppImpersonation-svc", (string)cAssignment.Attribute("Name"));
            Assert.Equal(new[] { "ApplicationImpersonation", "svc" }, new[] { (string)cAssignment.Attribute("Role"), (string)cAssignment.Attribute("User") });
            XElement cPolicy = Org().Elements("ThrottlingPolicy").Single();
            Assert.EndsWith("-ThrottlingPolicy-svc", (string)cPolicy.Attribute("Name"));
            Assert.All(new[] { "EWSMaxConcurrency", "EwsCutoffBalance", "EwsMaxBurst", "EwsRechargeRate" }, s => Assert.Equal("Unlimited", (string)cPolicy.Attribute(s)));
            Assert.Equal((string)cPolicy.Attribute("Name"), (string)Element("Mailbox", "svc").Attribute("ThrottlingPolicy"));

            // Done twice, the shell's errors come back as text.
            Assert.True(cReg.SetImpersonationRights("svc", ref sError));
            // The repeat still returns true, and its error text carries two lines containing
            // "already exists".
            Assert.Equal(2, sError.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).Count(s => s.Contains("already exists")));
        }

        /// <summary>
        /// MBX2 is added with the Mailbox role and version 8.3. Only the first server in the file
        /// gets ms-Exch-EPI-Impersonation and the first mailbox database
        /// ms-Exch-EPI-May-Impersonate; MBX2 gets nothing, and no role assignment or throttling
        /// policy is made.
        /// </summary>
        [Fact]
        public void GrantsImpersonationOnOlderExchangeByServerAndDatabaseRights()
        {
            SetExchangeVersion(null);
            AddMailboxes("svc/UserMailbox");
            XElement cOrg = Org();
            cOrg.Add(new XElement("Server", new XAttribute("Name", "MBX2"), new XAttribute("AdminDisplayVersion", "Version 8.3 (Build 83.6)"), new XAttribute("ServerRole", "Mailbox")));
            cOrg.Save(m_sOrgFile);
            // The first Server and MailboxDatabase elements in the file; MBX2 was appended after
            // the existing server, so it is not the one read here.
            string sCas = (string)cOrg.Element("Server").Attribute("Name"), sDatabase = (string)cOrg.Element("MailboxDatabase").Attribute("Name"), sError = "";

            // The rights are batched into one pipeline: each Add-ADPermission takes the previous one's output.
            Assert.True(new XmonAgentRegister().SetImpersonationRights("svc", ref sError));
            Assert.Equal("", sError);
            XElement cRight = Element("Server", sCas).Element("ADPermission");
            Assert.Equal(new[] { "svc", "ms-Exch-EPI-Impersonation" }, new[] { (string)cRight.Attribute("User"), (string)cRight.Attribute("ExtendedRights") });
            cRight = Element("MailboxDatabase", sDatabase).Element("ADPermission");
            Assert.Equal(new[] { "svc", "ms-Exch-EPI-May-Impersonate" }, new[] { (string)cRight.Attribute("User"), (string)cRight.Attribute("ExtendedRights") });
            Assert.Null(Element("Server", "MBX2").Element("ADPermission"));
            Assert.Empty(Org().Elements("RoleAssignment").Concat(Org().Elements("ThrottlingPolicy")));
        }

        /// <summary>
        /// FullAccess goes to user and shared mailboxes, the service account's own included, and
        /// not to room or equipment mailboxes; the service account's mailbox also gets the
        /// throttling policy.
        /// </summary>
        [Fact]
        public void GrantsDelegationOverUserAndSharedMailboxesOnly()
        {
            AddMailboxes("svc/UserMailbox", "anna/UserMailbox", "team/SharedMailbox", "room/RoomMailbox", "kit/EquipmentMailbox");
            string sError = "";
            Assert.True(new XmonAgentRegister().SetDelegationRights("svc", ref sError));
            Assert.Equal("", sError);

            XElement cOrg = Org();
            Assert.Equal(new[] { "svc", "anna", "team" }, cOrg.Elements("Mailbox").Where(e => e.Elements("MailboxPermission").Any(p => (string)p.Attribute("User") == "svc" && (string)p.Attribute("AccessRights") == "FullAccess")).Select(e => (string)e.Attribute("Name")));
            Assert.EndsWith("-ThrottlingPolicy-svc", (string)Element("Mailbox", "svc").Attribute("ThrottlingPolicy"));
        }

        /// <summary>
        /// A 60-character user makes the role assignment name run past 64, so the name is the part
        /// up to and including "-AppImpersonation-" followed by the user, cut to 64 characters.
        /// </summary>
        [Fact]
        public void RoleAssignmentNameIsCutTo64Characters()
        {
            string sUser = "svc" + new string('x', 57);
            AddMailboxes(sUser + "/UserMailbox");
            string sError = "";
            Assert.True(new XmonAgentRegister().SetImpersonationRights(sUser, ref sError));

            string sName = (string)Org().Element("RoleAssignment").Attribute("Name");
            Assert.Equal(64, sName.Length);
            // Rebuilds the expected name from the part before the user; 18 is the length of
            // "-AppImpersonation-".
            Assert.Equal((sName.Substring(0, sName.IndexOf("-AppImpersonation-") + 18) + sUser).Substring(0, 64), sName);
            // The throttling policy's name is not cut: Exchange refuses it, and the error comes back as text.
            Assert.Empty(Org().Elements("ThrottlingPolicy"));
            Assert.Contains("maximum length is 64", sError);
        }

        /// <summary>
        /// A missing assembly path fails the install and leaves no agent. On version 15, rights for
        /// an unknown user still return true, with the errors as text: one for impersonation, three
        /// for delegation, and no permission written. On the older route the same impersonation
        /// call returns false.
        /// </summary>
        [Fact]
        public void FailuresAnswerFalseOrTheErrorText()
        {
            XmonAgentRegister cReg = new XmonAgentRegister();
            Assert.False(cReg.InstallXmonAgent(m_sDll + ".missing", true, true, 1, 2, false));
            Assert.Equal("|0", Names(cReg));

            // Exchange 2010 and later: commands run in a remote session, whose errors come back as text.
            AddMailboxes("anna/UserMailbox", "team/SharedMailbox");
            string sError = "";
            Assert.True(cReg.SetImpersonationRights("nobody", ref sError));
            Assert.Contains("'nobody' couldn't be found", sError);
            sError = "";
            Assert.True(cReg.SetDelegationRights("nobody", ref sError));
            Assert.Equal(3, sError.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).Count(s => s.Contains("'nobody' couldn't be found")));
            Assert.Empty(Org().Descendants("MailboxPermission"));

            // Older versions: the snap-in's terminating error ends the call.
            SetExchangeVersion(null);
            sError = "";
            Assert.False(new XmonAgentRegister().SetImpersonationRights("nobody", ref sError));
            Assert.Contains("'nobody' couldn't be found", sError);
        }
    }
}
