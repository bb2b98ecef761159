namespace XmonRegister
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Management of the transport agents: the filtering agents (SMTP receive and routing) and the DKIM
    /// agent. The bool methods answer false when a management shell command failed (UninstallXmonAgent
    /// only when the shell cannot be opened).
    /// </summary>
    public interface IXmonRegister2
    {
        /// <summary>Installs and enables the SMTP agent, the routing agent or both from strAssemblyPath; a priority of -1 keeps the one Exchange assigns.</summary>
        bool InstallXmonAgent(string strAssemblyPath, bool bSMTPAgent, bool bRoutingAgent, int nAgentPriority1, int nAgentPriority2, bool bRestartService);
        bool UninstallXmonAgent(bool bRestartService);
        bool EnableXmonAgent(bool bEnable, bool bRestartService);
        bool IsXmonAgentInstalled(ref bool bIsInstalled);
        bool IsXmonAgentEnabled(ref bool bIsEnabled);
        bool RestartExchangeTransportService();
        bool InstallDkimAgent(String strAssemblyPath, int nAgentPriority, bool bRestartService);
        bool UninstallDkimAgent(bool bRestartService);
        bool EnableDkimAgent(bool bEnable, bool bRestartService);
        bool IsDkimAgentInstalled(ref bool bIsInstalled);
        bool IsDkimAgentEnabled([MarshalAs(UnmanagedType.Bool)] ref bool bIsEnabled);
        /// <summary>Reads the priorities of the filtering agent, the AV (routing) agent and the DKIM agent.</summary>
        bool GetXmonAgentPriority(ref uint nPriority1, ref uint nPriority2, ref uint nPriority3);
        /// <summary>Sets the filtering agents' priorities; 0 or 65535 and above leaves that agent's priority alone.</summary>
        bool SetXmonAgentPriority(uint nPriority1, uint nPriority2, bool bRestartService);
        bool SetDkimAgentPriority(uint nPriority, bool bRestartService);
        /// <summary>All installed agents' names; a two-character delimiter such as ":;" also gives each priority ("A:1;B:2").</summary>
        string GetInstalledAgentNames(String strDelimiter, out uint nCount);
    }
}
