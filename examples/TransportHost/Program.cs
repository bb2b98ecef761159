// Exchange's part for the agents, on the stand-ins: loads the transport agents installed in the stand-in Exchange
// organisation and runs one SMTP session through them. The agents' own logic stays in the agents.
// TransportHost [--settings DIR] [--ip IP] [--helo NAME] --from ADDR --to ADDR... [--auth] [--safe-sender ADDR...]
//               [--allowed-ip IP...] --message FILE [--out FILE]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Reflection;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Host;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport.Smtp;
using Microsoft.Win32;

namespace TransportHost
{
    internal static class Program
    {
        // Where the product's configuration service keeps each settings group (Constants.REGPATH_XMON_CONFIGS).
        private const string REGPATH_XMON_CONFIGS = @"HKEY_LOCAL_MACHINE\SOFTWARE\SOLVEREN\SOLVEREN Security\CurrentVersion\Plugins\01004101\Profiles\@My profile\Configs\";

        /// <summary>
        /// Factories are closed in finally even when loading or the session throws. The exit code
        /// is 0 whenever no exception escapes.
        /// </summary>
        private static int Main(string[] args)
        {
            // Each option name maps to all of its values in order, so "--to a --to b" collects
            // both. "--to a b" would instead read b as an option name.
            var dicArgs = new Dictionary<string, List<string>>();
            for (int i = 0; i < args.Length; i++)
            {
                // Any number of leading dashes is removed, so "ip", "-ip" and "--ip" are the same
                // key. Values are not checked for dashes, so "--from --to" takes "--to" as the
                // sender.
                string sName = args[i].TrimStart('-');
                if (!dicArgs.ContainsKey(sName))
                    dicArgs[sName] = new List<string>();
                // auth is a flag without a value, and its presence is tested later with
                // ContainsKey. Every other name consumes the next token through ++i. A trailing
                // name with no value throws before anything runs.
                if (sName != "auth")
                    dicArgs[sName].Add(i + 1 < args.Length ? args[++i] : throw new ArgumentException("missing value of " + args[i]));
            }
            List<string> Many(string sName) => dicArgs.TryGetValue(sName, out List<string> lst) ? lst : new List<string>();
            // When an option repeats, its last value wins. When it is absent, sDefault is used.
            string One(string sName, string sDefault) => Many(sName).LastOrDefault() ?? sDefault;

            if (dicArgs.ContainsKey("settings"))
                WriteSettings(One("settings", null));

            var cServer = new HostSmtpServer(Many("allowed-ip"));
            // Every recipient gets the same full list of safe senders.
            foreach (string sRecipient in Many("to"))
                cServer.AddRecipient(sRecipient, Many("safe-sender"));
            var cSession = new HostSmtpSession(One("ip", "127.0.0.1"), One("helo", "localhost"), dicArgs.ContainsKey("auth"));

            // LoadAgents adds each factory as soon as it is created, so the finally block also
            // closes factories made before a failure.
            var lstFactories = new List<AgentFactory>();
            try
            {
                List<Agent> lstAgents = LoadAgents(cServer, lstFactories);
                // OfType keeps list order, so each event reaches its agents in priority order.
                string sOutcome = RunSession(cSession, lstAgents.OfType<SmtpReceiveAgent>().ToList(), lstAgents.OfType<RoutingAgent>().ToList(),
                                             One("from", ""), Many("to"), One("message", null), One("out", null));
                Console.WriteLine("Outcome: " + sOutcome);
            }
            finally
            {
                foreach (AgentFactory cFactory in lstFactories)
                    cFactory.Close();
            }
            return 0;
        }

        /// <summary>Writes each DIR/&lt;group id&gt;.json as the configuration service does: the JSON, then a newer timestamp.</summary>
        private static void WriteSettings(string sDir)
        {
            foreach (string sFile in Directory.GetFiles(sDir, "*.json"))
            {
                string sId = Path.GetFileNameWithoutExtension(sFile);
                // Only files whose base name parses as a uint are written; "notes.json" is
                // skipped.
                if (!uint.TryParse(sId, out _))
                    continue;
                // The registry returns a DWORD as an int, and the unchecked cast keeps values
                // above int.MaxValue. A missing value gives null and so 0.
                uint nLast = Registry.GetValue(REGPATH_XMON_CONFIGS, sId, null) is int nStored ? unchecked((uint)nStored) : 0;
                // The new stamp is always greater than the stored one, even if the clock is behind
                // it. For example, a stored 2000000000 with a current time of 1900000000 gives
                // 2000000001.
                uint nStamp = Math.Max(nLast + 1, (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                // The JSON is stored before the timestamp, so the stamp changes only once the new
                // text is in place.
                Registry.SetValue(REGPATH_XMON_CONFIGS, sId + ".settings", File.ReadAllText(sFile), RegistryValueKind.String);
                Registry.SetValue(REGPATH_XMON_CONFIGS, sId, unchecked((int)nStamp), RegistryValueKind.DWord);
                Console.WriteLine("Settings {0} written (timestamp {1})", sId, nStamp);
            }
        }

        /// <summary>Asks the Exchange Management Shell for the installed agents and creates the enabled ones in priority order.</summary>
        private static List<Agent> LoadAgents(SmtpServer cServer, List<AgentFactory> lstFactories)
        {
            RunspaceConfiguration cConfig = RunspaceConfiguration.Create();
            // The snap-in warning is ignored, and a failure to load it throws.
            cConfig.AddPSSnapIn("Microsoft.Exchange.Management.PowerShell.E2010", out PSSnapInException cWarning);
            Runspace cRunspace = RunspaceFactory.CreateRunspace(cConfig);
            cRunspace.Open();
            var lstInstalled = new List<PSObject>();
            using (Pipeline cPipeline = cRunspace.CreatePipeline())
            {
                cPipeline.Commands.Add(new Command("Get-TransportAgent"));
                lstInstalled.AddRange(cPipeline.Invoke());
            }
            cRunspace.Close();

            var lstAgents = new List<Agent>();
            object Property(PSObject cAgent, string sName) => cAgent.Properties[sName].Value;
            // Disabled agents are skipped, and lower Priority values come first. OrderBy is
            // stable, so equal priorities keep the shell's order.
            foreach (PSObject cInstalled in lstInstalled.Where(a => (bool)Property(a, "Enabled")).OrderBy(a => (int)Property(a, "Priority")))
            {
                // On Windows this replacement changes nothing. Elsewhere it turns the shell's
                // backslashes into the local separator.
                string sPath = ((string)Property(cInstalled, "AssemblyPath")).Replace('\\', Path.DirectorySeparatorChar);
                // Passing true makes GetType throw when the factory type is not in the assembly.
                Type tFactory = Assembly.LoadFrom(sPath).GetType((string)Property(cInstalled, "TransportAgentFactory"), true);
                var cFactory = (AgentFactory)Activator.CreateInstance(tFactory);
                lstFactories.Add(cFactory);
                // A factory that is not an SmtpReceiveAgentFactory is cast to RoutingAgentFactory,
                // so any other kind throws. It has already been added to lstFactories and still
                // gets closed.
                Agent cAgent = cFactory is SmtpReceiveAgentFactory cSmtp ? cSmtp.CreateAgent(cServer) : (Agent)((RoutingAgentFactory)cFactory).CreateAgent(cServer);
                Console.WriteLine("Agent {0} (priority {1}): {2}", Property(cInstalled, "Identity"), Property(cInstalled, "Priority"), cAgent?.GetType().FullName ?? "not created");
                // A factory that returns null is reported as "not created" and left out of the
                // session.
                if (cAgent != null)
                    lstAgents.Add(cAgent);
            }
            return lstAgents;
        }

        /// <summary>One SMTP session through the receive agents, then the routing agents for an accepted message.</summary>
        private static string RunSession(SmtpSession cSession, List<SmtpReceiveAgent> lstSmtp, List<RoutingAgent> lstRouting,
                                         string sFrom, List<string> lstTo, string sMessageFile, string sOutFile)
        {
            // The first agent that refuses ends the event; its response is the reply.
            AgentResult Each<T>(List<T> lstAgents, Func<T, AgentResult> fnRaise) =>
                lstAgents.Select(fnRaise).FirstOrDefault(r => r.Rejected || r.Quarantined || r.Deleted);

            Console.WriteLine("> MAIL FROM:<{0}>", sFrom);
            // Select is lazy, so agents after the first refusing one are never raised for that
            // event. A null result means every agent let the command pass.
            AgentResult cResult = Each(lstSmtp, a => AgentHost.RaiseMailCommand(a, cSession, sFrom));
            if (cResult != null)
                return Reply(cResult);
            Console.WriteLine("< 250 2.1.0 Sender OK");

            var cMailItem = new HostMailItem(sFrom, null, DeliveryMethod.Smtp, cSession.HelloDomain);
            foreach (string sTo in lstTo)
            {
                Console.WriteLine("> RCPT TO:<{0}>", sTo);
                // A refused recipient prints its reply and the loop moves to the next one. Only
                // accepted recipients are added to the mail item.
                cResult = Each(lstSmtp, a => AgentHost.RaiseRcptCommand(a, cSession, cMailItem, sTo));
                if (cResult != null)
                {
                    Reply(cResult);
                    continue;
                }
                cMailItem.AddRecipient(sTo);
                Console.WriteLine("< 250 2.1.5 Recipient OK");
            }
            // When every recipient was refused, the message file is never read.
            if (!cMailItem.Recipients.Any())
                return "rejected (no recipient accepted)";

            Console.WriteLine("> DATA");
            Console.WriteLine("< 354 Start mail input; end with <CRLF>.<CRLF>");
            using (Stream cMessage = File.OpenRead(sMessageFile))
                cMailItem.Load(cMessage);
            // The ?? raises EndOfData only when no agent refused at EndOfHeaders.
            cResult = Each(lstSmtp, a => AgentHost.RaiseEndOfHeaders(a, cSession, cMailItem))
                      ?? Each(lstSmtp, a => AgentHost.RaiseEndOfData(a, cSession, cMailItem));
            if (cResult != null)
                return Reply(cResult);
            Console.WriteLine("< 250 2.6.0 Queued mail for delivery");

            // Categorized runs only when Submitted passed. Any refusal by a routing agent is
            // reported as "deleted", whatever its kind.
            cResult = Each(lstRouting, a => AgentHost.RaiseSubmitted(a, cMailItem))
                      ?? Each(lstRouting, a => AgentHost.RaiseCategorized(a, cMailItem));
            if (cResult != null)
                return "deleted";

            // The output file is written only for a message that every routing agent let through.
            if (sOutFile != null)
            {
                using (Stream cRead = cMailItem.GetMimeReadStream())
                using (Stream cOut = File.Create(sOutFile))
                    cRead.CopyTo(cOut);
            }
            return "delivered" + (sOutFile != null ? " (written to " + sOutFile + ")" : "");
        }

        /// <summary>Prints the SMTP reply for an agent's decision and names the outcome.</summary>
        private static string Reply(AgentResult cResult)
        {
            // Quarantine is checked first and answers the sender with a success reply, although
            // the message goes no further.
            if (cResult.Quarantined)
            {
                Console.WriteLine("< 250 2.6.0 Queued mail for delivery");
                return "quarantined (" + cResult.QuarantineText + ")";
            }
            // Each CRLF gets "< " after it, so every line of a multi-line response is marked as a
            // reply.
            Console.WriteLine("< " + cResult.Response.ToString().Replace("\r\n", "\r\n< "));
            // A 2xx response means the sender saw success but the message stopped, hence
            // "dropped". For example, 250 gives "dropped" and 550 gives "rejected".
            return cResult.Response.StatusCode.StartsWith("2") ? "dropped" : "rejected";
        }
    }
}
