// Console example of XmonAgentRegister: each command calls its public methods and prints what they return.
using System;
using System.Linq;
using XmonRegister;

internal static class Program
{
    private const string c_sUsage = @"RegisterAgents <command> [arguments] [/restart]
  install <XmonAgent.dll> smtp|routing|both [priority1 [priority2]]
                             install and enable the filtering agents (priority -1: Exchange's)
  uninstall                  uninstall the filtering agents
  enable | disable           enable or disable the filtering agent
  status                     is the filtering agent installed, enabled
  priority [p1 p2]           show the agents' priorities, or set the filtering agents' (0: unchanged)
  dkim-install <XmonAgent.dll> [priority]
  dkim-uninstall | dkim-enable | dkim-disable | dkim-status
  dkim-priority <priority>   the same for the DKIM agent
  restart                    restart the Exchange transport service
  list [delimiter]           list the installed agents (two characters, e.g. "":;"", add priorities)
  quarantine [mailbox]       show or set the content filter's quarantine mailbox
  impersonation <account>    grant the account application impersonation
  delegation <account>       grant the account full access to all user and shared mailboxes
/restart restarts the transport service after a change.";

    /// <summary>
    /// Returns 0 on success, 1 when the called method answers false and 2 for the usage text.
    /// /restart may stand anywhere and is removed before positions are counted, so in "install
    /// a.dll both /restart 10" the value 10 is still a[3].
    /// </summary>
    private static int Main(string[] aArgs)
    {
        bool bRestart = aArgs.Any(s => s.Equals("/restart", StringComparison.OrdinalIgnoreCase));
        string[] a = aArgs.Where(s => !s.Equals("/restart", StringComparison.OrdinalIgnoreCase)).ToArray();
        XmonAgentRegister cReg = new XmonAgentRegister();
        bool bInstalled = false, bEnabled = false;
        // The command is matched case-insensitively, so "ENABLE" works. With no arguments it is
        // "", which falls to the usage text.
        string sError = "", sCommand = a.Length == 0 ? "" : a[0].ToLowerInvariant();
        switch (sCommand)
        {
            // The kind sets the two flags: "both" sets both, "smtp" only the first and "routing"
            // only the second. Priorities that are not given become -1.
            case "install" when a.Length >= 3:
                string sKind = a[2].ToLowerInvariant();
                return Print("InstallXmonAgent", cReg.InstallXmonAgent(a[1], sKind == "smtp" || sKind == "both", sKind == "routing" || sKind == "both", Priority(a, 3), Priority(a, 4), bRestart));
            case "uninstall":
                return Print("UninstallXmonAgent", cReg.UninstallXmonAgent(bRestart));
            case "enable":
            case "disable":
                return Print("EnableXmonAgent", cReg.EnableXmonAgent(sCommand == "enable", bRestart));
            case "status":
                // The bitwise | makes both queries run and print. Both return 0 or 1, so the exit
                // code is 1 when either call failed.
                return Print("IsXmonAgentInstalled", cReg.IsXmonAgentInstalled(ref bInstalled), "installed: " + bInstalled)
                    | Print("IsXmonAgentEnabled", cReg.IsXmonAgentEnabled(ref bEnabled), "enabled: " + bEnabled);
            // With no numbers the priorities are read, and with exactly two they are set. Any
            // other count, such as a single number, falls to the usage text.
            case "priority" when a.Length == 1:
                uint n1 = 0, n2 = 0, n3 = 0;
                return Print("GetXmonAgentPriority", cReg.GetXmonAgentPriority(ref n1, ref n2, ref n3), $"filtering agent {n1}, AV agent {n2}, DKIM agent {n3} (0: not installed)");
            case "priority" when a.Length == 3:
                // uint.Parse throws for text such as "abc" or "-1", and nothing here catches it. A
                // 0 leaves that agent's priority as it is.
                return Print("SetXmonAgentPriority", cReg.SetXmonAgentPriority(uint.Parse(a[1]), uint.Parse(a[2]), bRestart));
            case "dkim-install" when a.Length >= 2:
                // The optional DKIM priority is the third argument, a[2], and defaults to -1.
                return Print("InstallDkimAgent", cReg.InstallDkimAgent(a[1], Priority(a, 2), bRestart));
            case "dkim-uninstall":
                return Print("UninstallDkimAgent", cReg.UninstallDkimAgent(bRestart));
            case "dkim-enable":
            case "dkim-disable":
                return Print("EnableDkimAgent", cReg.EnableDkimAgent(sCommand == "dkim-enable", bRestart));
            case "dkim-status":
                return Print("IsDkimAgentInstalled", cReg.IsDkimAgentInstalled(ref bInstalled), "installed: " + bInstalled)
                    | Print("IsDkimAgentEnabled", cReg.IsDkimAgentEnabled(ref bEnabled), "enabled: " + bEnabled);
            case "dkim-priority" when a.Length == 2:
                return Print("SetDkimAgentPriority", cReg.SetDkimAgentPriority(uint.Parse(a[1]), bRestart));
            case "restart":
                return Print("RestartExchangeTransportService", cReg.RestartExchangeTransportService());
            case "list":
                // The default "," is a single character, so only names are listed. A two-character
                // delimiter such as ":;" adds each priority.
                string sNames = cReg.GetInstalledAgentNames(a.Length > 1 ? a[1] : ",", out uint nCount);
                Console.WriteLine($"GetInstalledAgentNames: {nCount} agent(s): {sNames}");
                return 0;
            case "quarantine" when a.Length == 1:
                // The quotes make an empty answer show as "" instead of a blank.
                Console.WriteLine($"GetQuarantineMailbox: \"{cReg.GetQuarantineMailbox()}\"");
                return 0;
            case "quarantine" when a.Length == 2:
                return Print("SetQuarantineMailbox", cReg.SetQuarantineMailbox(a[1]));
            case "impersonation" when a.Length == 2:
                // sError starts empty and the setter appends to it, so Print shows error text only
                // when some was added.
                return Print("SetImpersonationRights", cReg.SetImpersonationRights(a[1], ref sError), sError);
            case "delegation" when a.Length == 2:
                return Print("SetDelegationRights", cReg.SetDelegationRights(a[1], ref sError), sError);
            default:
                Console.WriteLine(c_sUsage);
                return 2;
        }
    }

    /// <summary>An optional priority argument; -1 (keep Exchange's) when it is not given.</summary>
    private static int Priority(string[] a, int nIndex)
    {
        // int.Parse lets "-1" be given explicitly, with the same meaning as leaving the argument
        // out.
        return a.Length > nIndex ? int.Parse(a[nIndex]) : -1;
    }

    /// <summary>Prints the call's result and any detail or error text; the exit code is 1 when it returned false.</summary>
    private static int Print(string sMethod, bool bResult, string sDetail = "")
    {
        // Multi-line detail is indented. TrimEnd drops a trailing newline first, so "a\nb\n"
        // prints as "  a" and "  b" with no empty indented line.
        Console.WriteLine($"{sMethod}: {bResult}" + (sDetail.Length > 0 ? Environment.NewLine + "  " + sDetail.TrimEnd().Replace("\n", "\n  ") : ""));
        return bResult ? 0 : 1;
    }
}
