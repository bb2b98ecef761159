/*
 * Holds the greylisting settings for the transport agent on top of the base agent configuration,
 * keeping each value in a private field behind a read-only property. Update refreshes the base
 * settings and then rereads every greylisting value from the profile registry key, but at most
 * once every eight seconds and under a lock on the instance. The constructor fills the IPv4 and
 * IPv6 range list arrays with empty lists so callers can add ranges to any slot straight away.
 */
using System;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Win32;
using System.Collections.Generic;

namespace XmonAgent
{
	/// <summary>
	/// Callers read settings through the properties and call Update beforehand to pick up registry
	/// changes; until the first Update the fields keep the defaults set here.
	/// </summary>
	class XmonAgentConfigurationWithGL: XmonAgentConfiguration
	{
		// check DWORD values in registry
		private bool m_bGreylistingEnabled = false;
		private uint   m_nInitialWaitRetryPeriod_m = Constants.DEFAULT_INITIAL_WAITRETRY_TIMEOUT; // 10 minutes
		private uint   m_nCheckedConnectionsExpirePeriod_m = Constants.DEFAULT_CHECKED_CONNECTIONS_TIMEOUT; // 36 days
		private uint   m_nNonCheckedConnectionsExpirePeriod_m = Constants.DEFAULT_NONCHECKED_CONNECTIONS_TIMEOUT; // 6 hours
		private uint   m_nDataHashMapSize = 10000;
		private uint   m_nDataHashMapItemListSize = 100;
		private uint   m_nSmtpStatusCode = Constants.DEFAULT_GL_REJECT_RESPONSE_CODE1;
		private string m_strSmtpEnhancedStatusCode = "";
		private string m_strSmtpDescription = "";
		private bool   m_bUseSenderDomainOnly = Constants.DEFAULT_USE_SENDER_DOMAIN_ONLY;
		private string m_strGreylistingEngineDataDir = "";
		private bool   m_bGreylistingClusterEnabled = false;
		private uint   m_nGreylistingClusterPeriod = Constants.DEFAULT_GREYLISTING_CLUSTER_PERIOD;  // 5 minutes
		private bool   m_bClusterEnabled = false;
		/// <summary>
		/// Starts at DateTime.MinValue, so the very first Update always passes the eight-second
		/// check.
		/// </summary>
		private DateTime m_dtLastUpdate;
		
		public XmonAgentConfigurationWithGL()
		{
			// Field initializers run before this body, so both arrays already exist with
			// IP_RANGE_LIST_COUNT null slots; this loop gives every slot its own empty list.
			for (UInt32 i = 0; i < Constants.IP_RANGE_LIST_COUNT; i++)
			{
				m_lstIP4[i] = new List<IP4_RANGE>();
				m_lstIP6[i] = new List<IP6_RANGE>();
			}
		}

		/// <summary>
		/// Indexed from 0 to IP_RANGE_LIST_COUNT - 1.
		/// </summary>
		public List<IP4_RANGE>[] m_lstIP4 = new List<IP4_RANGE>[Constants.IP_RANGE_LIST_COUNT];
		public List<IP6_RANGE>[] m_lstIP6 = new List<IP6_RANGE>[Constants.IP_RANGE_LIST_COUNT];

		public bool GreylistingEnabled
		{
			get { return m_bGreylistingEnabled; }
		}
		public UInt32 InitialWaitRetryPeriod_m
		{
			get { return m_nInitialWaitRetryPeriod_m; }
		}
		public UInt32 CheckedConnectionsExpirePeriod_m
		{
			get { return m_nCheckedConnectionsExpirePeriod_m; }
		}
		public UInt32 NonCheckedConnectionsExpirePeriod_m
		{
			get { return m_nNonCheckedConnectionsExpirePeriod_m; }
		}
		public UInt32 DataHashMapSize
		{
			get { return m_nDataHashMapSize; }
		}
		public UInt32 DataHashMapItemListSize
		{
			get { return m_nDataHashMapItemListSize; }
		}
		public UInt32 SmtpStatusCode
		{
			get { return m_nSmtpStatusCode; }
		}
		public string SmtpEnhancedStatusCode
		{
			get { return m_strSmtpEnhancedStatusCode; }
		}
		public string SmtpStatusDescription
		{
			get { return m_strSmtpDescription; }
		}
		public bool UseSenderDomainOnly
		{
			get { return m_bUseSenderDomainOnly; }
		}
		public string GreylistingEngineDataDir
		{
			get { return m_strGreylistingEngineDataDir; }
		}
		public bool GreylistingClusterEnabled
		{
			get { return m_bGreylistingClusterEnabled; }
		}
		public UInt32 GreylistingClusterPeriod
		{
			get { return m_nGreylistingClusterPeriod; }
		}
		/// <summary>
		/// Unlike the other properties, this reads the registry on every get, outside the lock, and
		/// ignores the Update throttle; any nonzero DWORD counts as true.
		/// </summary>
		public bool GreylistingClusterDataAvailable
		{
			get
			{
				return (System.Convert.ToUInt32(XmonShared.ReadRegistryKey_Safe(@"HKEY_LOCAL_MACHINE\SOFTWARE\SOLVEREN\SOLVEREN Security\CurrentVersion\Plugins\01004101\Profiles\@My profile", "GreylistingClusterDataAvailable", 0)) != 0);
			}
		}
		public bool ClusterEnabled
		{
			get { return m_bClusterEnabled; }
		}
		
		/// <summary>
		/// Hides rather than overrides the base Update, so which version runs depends on the static
		/// type of the reference. Returns true only when this call actually reloaded the settings.
		/// </summary>
		public new bool Update()
		{
			bool bUpdated = false;

			// The lock makes the timestamp check and the whole reload atomic, so two concurrent
			// callers cannot both reload or see a half-updated set of fields.
			lock (this)
			{
				DateTime dtNow = System.DateTime.UtcNow;
				// Reloads only if more than eight seconds have passed; for example, a last update
				// at 12:00:00 UTC lets a call at 12:00:09 reload, while one at 12:00:05 returns
				// false without touching anything.
				if (dtNow.Subtract(new System.TimeSpan(0, 0, 0, 8)) > m_dtLastUpdate)
				{
					// The timestamp is set before the reads, so a later call within eight seconds
					// skips the reload even if this one is still running or fails partway.
					m_dtLastUpdate = dtNow;
					// Base settings are refreshed first, then the greylisting values below.
					DoUpdateXmonAgentConfiguration();
					m_bGreylistingEnabled = (System.Convert.ToUInt32(XmonShared.ReadRegistryKey_Safe(@"HKEY_LOCAL_MACHINE\SOFTWARE\SOLVEREN\SOLVEREN Security\CurrentVersion\Plugins\01004101\Profiles\@My profile", "AgentASGreylisting", 0)) != 0);
					m_nDataHashMapSize = System.Convert.ToUInt32(XmonShared.ReadRegistryKey_Safe(@"HKEY_LOCAL_MACHINE\SOFTWARE\SOLVEREN\SOLVEREN Security\CurrentVersion\Plugins\01004101\Profiles\@My profile", "ASGreylistingDataTableSize", 10000));
					m_nDataHashMapItemListSize = System.Convert.ToUInt32(XmonShared.ReadRegistryKey_Safe(@"HKEY_LOCAL_MACHINE\SOFTWARE\SOLVEREN\SOLVEREN Security\CurrentVersion\Plugins\01004101\Profiles\@My profile", "ASGreylistingDataTableItemListSize", 100));
					m_nInitialWaitRetryPeriod_m = System.Convert.ToUInt32(XmonShared.ReadRegistryKey_Safe(@"HKEY_LOCAL_MACHINE\SOFTWARE\SOLVEREN\SOLVEREN Security\CurrentVersion\Plugins\01004101\Profiles\@My profile", "ASGreylistingInitialWaitRetryPeriod", Constants.DEFAULT_INITIAL_WAITRETRY_TIMEOUT));
					m_nCheckedConnectionsExpirePeriod_m = System.Convert.ToUInt32(XmonShared.ReadRegistryKey_Safe(@"HKEY_LOCAL_MACHINE\SOFTWARE\SOLVEREN\SOLVEREN Security\CurrentVersion\Plugins\01004101\Profiles\@My profile", "ASGreylistingCheckedConnectionsExpirePeriod", Constants.DEFAULT_CHECKED_CONNECTIONS_TIMEOUT));
					m_nNonCheckedConnectionsExpirePeriod_m = System.Convert.ToUInt32(XmonShared.ReadRegistryKey_Safe(@"HKEY_LOCAL_MACHINE\SOFTWARE\SOLVEREN\SOLVEREN Security\CurrentVersion\Plugins\01004101\Profiles\@My profile", "ASGreylistingNonCheckedConnectionsExpirePeriod", Constants.DEFAULT_NONCHECKED_CONNECTIONS_TIMEOUT));
					m_nSmtpStatusCode = System.Convert.ToUInt32(XmonShared.ReadRegistryKey_Safe(@"HKEY_LOCAL_MACHINE\SOFTWARE\SOLVEREN\SOLVEREN Security\CurrentVersion\Plugins\01004101\Profiles\@My profile", "AgentASRejectCode1", Constants.DEFAULT_GL_REJECT_RESPONSE_CODE1));
					m_strSmtpEnhancedStatusCode = XmonShared.ReadRegistryKey_SafeString(@"HKEY_LOCAL_MACHINE\SOFTWARE\SOLVEREN\SOLVEREN Security\CurrentVersion\Plugins\01004101\Profiles\@My profile", "AgentASRejectCode2", Constants.DEFAULT_GL_REJECT_RESPONSE_CODE2);
					m_strSmtpDescription = XmonShared.ReadRegistryKey_SafeString(@"HKEY_LOCAL_MACHINE\SOFTWARE\SOLVEREN\SOLVEREN Security\CurrentVersion\Plugins\01004101\Profiles\@My profile", "AgentASRejectCode3", Constants.DEFAULT_GL_REJECT_RESPONSE_CODE3);
					// Sender-domain-only and cluster greylisting default to on when their value
					// reads as 1, while greylisting itself and ClusterEnabled default to off.
					m_bUseSenderDomainOnly = (System.Convert.ToUInt32(XmonShared.ReadRegistryKey_Safe(@"HKEY_LOCAL_MACHINE\SOFTWARE\SOLVEREN\SOLVEREN Security\CurrentVersion\Plugins\01004101\Profiles\@My profile", "ASGreylistingUseOnlySenderDomain", 1)) != 0);
					m_bGreylistingClusterEnabled = (System.Convert.ToUInt32(XmonShared.ReadRegistryKey_Safe(@"HKEY_LOCAL_MACHINE\SOFTWARE\SOLVEREN\SOLVEREN Security\CurrentVersion\Plugins\01004101\Profiles\@My profile", "AgentASGreylistingCluster", 1)) != 0);
					m_nGreylistingClusterPeriod = System.Convert.ToUInt32(XmonShared.ReadRegistryKey_Safe(@"HKEY_LOCAL_MACHINE\SOFTWARE\SOLVEREN\SOLVEREN Security\CurrentVersion\Plugins\01004101\Profiles\@My profile", "AgentASGreylistingClusterPeriod", Constants.DEFAULT_GREYLISTING_CLUSTER_PERIOD));
					m_bClusterEnabled = (System.Convert.ToUInt32(XmonShared.ReadRegistryKey_Safe(@"HKEY_LOCAL_MACHINE\SOFTWARE\SOLVEREN\SOLVEREN Security\CurrentVersion\Plugins\01004101\Profiles\@My profile", "ClusterEnabled", 0)) != 0);

					// Expands tokens such as %COMPUTERNAME% in the reject description; an empty
					// description is left untouched.
					if (m_strSmtpDescription.Length > 0)
					{
						m_strSmtpDescription = Environment.ExpandEnvironmentVariables( m_strSmtpDescription);
					}
					// The data directory is resolved only while it is still empty, so once found
					// it stays fixed for later refreshes; an empty AppDataDir leaves it empty and
					// the lookup is retried on the next reload.
					if (m_strGreylistingEngineDataDir.Length == 0)
					{
						m_strGreylistingEngineDataDir = XmonShared.ReadRegistryKey_SafeString(@"HKEY_LOCAL_MACHINE\SOFTWARE\SOLVEREN\SOLVEREN Security\CurrentVersion\Info", "AppDataDir", "");
						if (m_strGreylistingEngineDataDir.Length > 0)
						{
							// Appended with no separator check, so the AppDataDir value is
							// expected to end in a backslash.
							m_strGreylistingEngineDataDir += "MailServer\\";
						}
					}
					
					bUpdated = true;
				}
			}
			
			return bUpdated;
		}

	}
}
