/*
 * Exchange SMTP receive agent factory that owns one greylisting engine and shares it with every
 * agent it creates. The constructor connects to the mail scanner, loads configuration, starts two
 * worker threads, builds the engine and loads its saved data. It also creates a temp folder and
 * reads the Exchange version from the registry. CreateAgent refreshes configuration on each call
 * and pushes it into the engine. The cluster thread exchanges engine data with the scanner through
 * Ioctl calls until Close sets the stop event. Close then saves the engine data and drops the
 * scanner references.
 */
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Smtp;
using Microsoft.Win32;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace XmonAgent
{
  public sealed partial class XmonSmtpAgentFactory : SmtpReceiveAgentFactory
  {
    /// <summary>
    /// Null when construction of the configuration throws; every later use checks for null first.
    /// </summary>
    private readonly XmonAgentConfiguration m_cConfiguration;
    /// <summary>
    /// Not readonly because CreateAgent builds it later when greylisting becomes enabled after
    /// startup or when the constructor failed to create it.
    /// </summary>
    private XmonGreylistingEngine m_cGreylistingEngine;
    /// <summary>
    /// Set once by Close; the cluster thread waits on it between passes and leaves its loop when it
    /// is signalled.
    /// </summary>
    private readonly ManualResetEvent m_cEventStopBackgroundThread = new ManualResetEvent(false);

    /// <summary>
    /// The scanner and its services are connected together and cleared together, and
    /// GetMailScanner* reconnects lazily when m_cMailScanner is null.
    /// </summary>
    private IMailScanner2 m_cMailScanner;
    private IMailScannerServices m_cMailScannerServices;
    /// <summary>
    /// Guards the lazy reconnect in the two getters so that concurrent agents do not connect twice.
    /// </summary>
    private readonly object m_cMailScannerSyncObject = new object();
    
    private readonly Thread m_cBackgroundThread;
    private readonly EXCHANGE_VERSION m_nExchangeVersion;

    private readonly Thread m_cGreylistingClusterThread;
    /// <summary>
    /// Tick count taken at the start of the previous cluster send pass; 0 means no pass has run
    /// since startup or since clustering was last off.
    /// </summary>
    private long m_nGreylistingClusterTimestamp;


    public XmonSmtpAgentFactory()
    {
      // Each setup step below sits in its own try block, so a failure is logged and the factory
      // still comes up with that part null.
      string sMessage = "";

      if (!XmonShared.ConnectToMailScanner(ref m_cMailScanner, ref m_cMailScannerServices, ref sMessage))
      {
        XmonShared.LogError("XmonSmtpAgent: Scanner not found. " + sMessage);
      }

      try
      {
        m_cConfiguration = new XmonAgentConfiguration();
      } 
      catch (Exception ex)
      {
        m_cConfiguration = null;
        XmonShared.LogError("XmonSmtpAgent: Error loading configuration. " + ex.ToString());
      }

      if (m_cConfiguration != null)
      {
        try
        {
          // Update can fail on its own; the configuration object is kept even then, so later
          // Update calls in CreateAgent may still succeed.
          m_cConfiguration.Update();
        }
        catch (Exception ex)
        {
          XmonShared.LogError("XmonSmtpAgent: Error updating configuration. " + ex.ToString());
        }
      }

      try
      {
        m_cBackgroundThread = new Thread(ThreadLoadSettings);
        m_cBackgroundThread.Start();
      } 
      catch (Exception)
      {
        m_cBackgroundThread = null;
      }

      try
      {
        m_cGreylistingClusterThread = new Thread(ThreadGreylistingCluster);
        m_cGreylistingClusterThread.Start();
      }
      catch (Exception)
      {
        m_cGreylistingClusterThread = null;
      }
      
      try
      {
        // The engine is built here only when greylisting is enabled at startup; otherwise
        // CreateAgent builds it on first use once the setting turns on.
        if (m_cConfiguration != null && m_cConfiguration.GreylistingEnabled)
        {
          if (m_cConfiguration != null)
          {
            m_cGreylistingEngine = new XmonGreylistingEngine(m_cConfiguration.DataHashMapSize, m_cConfiguration.DataHashMapItemListSize);
            m_cGreylistingEngine.SetParameters(m_cConfiguration.InitialWaitRetryPeriod_m, m_cConfiguration.CheckedConnectionsExpirePeriod_m, m_cConfiguration.NonCheckedConnectionsExpirePeriod_m, m_cConfiguration.UseSenderDomainOnly);
            m_cGreylistingEngine.SetCustomSmtpResponse(m_cConfiguration.SmtpStatusCode, m_cConfiguration.SmtpEnhancedStatusCode, m_cConfiguration.SmtpStatusDescription);
          }
          else
          {
            m_cGreylistingEngine = new XmonGreylistingEngine(10000, 100);
            m_cGreylistingEngine.SetParameters(Constants.DEFAULT_INITIAL_WAITRETRY_TIMEOUT, Constants.DEFAULT_CHECKED_CONNECTIONS_TIMEOUT, Constants.DEFAULT_NONCHECKED_CONNECTIONS_TIMEOUT, Constants.DEFAULT_USE_SENDER_DOMAIN_ONLY);
          }

          if (m_cMailScannerServices != null)
          {
            m_cMailScannerServices.LogTextById((uint)MAILSCANNER_LOG_TEXTS.MAILSCANNER_TEXT_GREYLISTING_DATA_LOADING);
          }

          // An empty data directory disables both loading here and saving in CreateAgent and
          // Close.
          if (m_cConfiguration != null && m_cConfiguration.GreylistingEngineDataDir.Length > 0)
          {
            m_cGreylistingEngine.Load(m_cConfiguration.GreylistingEngineDataDir);
          }

          if (m_cMailScannerServices != null)
          {
            m_cMailScannerServices.LogTextById((uint)MAILSCANNER_LOG_TEXTS.MAILSCANNER_TEXT_GREYLISTING_DATA_LOADED);
          }
        }
      }
      catch (Exception ex)
      {
        // On any failure the partly built engine is discarded, so CreateAgent will try to rebuild
        // it.
        m_cGreylistingEngine = null;
        XmonShared.LogError("XmonSmtpAgent: Failed to create greylisting engine. " + ex.ToString());
      }

      try
      {
        XmonShared.EnsureDirectoryExists(new DirectoryInfo(Path.GetTempPath() + @"SOLVEREN\XMON\"));
      }
      catch (Exception ex)
      {
        XmonShared.LogError("XmonSmtpAgent: Temp directory error. " + ex.ToString());
      }

      // Read once and exposed through ExchangeVersion; it does not change afterwards.
      m_nExchangeVersion = FindExchangeVersion();

    }

    /// <summary>
    /// Probes the setup keys from newest to oldest and keeps the first match. Registry.GetValue
    /// returns null when the key is absent and the default 0 when the value is missing, so either
    /// case falls through to the next key. For example, MsiProductMajor 14 under the v15 key fails
    /// "&gt;= 15" and the v14 key is tried next. If no key matches, the result is
    /// EXCHANGE_UNKNOWN_VERSION, and a conversion error is logged and gives the same result.
    /// </summary>
    private EXCHANGE_VERSION FindExchangeVersion()
    {
      EXCHANGE_VERSION nRet = EXCHANGE_VERSION.EXCHANGE_UNKNOWN_VERSION;

      try
      {
        object oValue;

        oValue = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\ExchangeServer\v15\Setup", "MsiProductMajor", 0);

        if (oValue != null && Convert.ToUInt32(oValue) >= 15)
        {
          nRet = EXCHANGE_VERSION.EXCHANGE_2013;
        } 
        else
        {
          oValue = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\ExchangeServer\v14\Setup", "MsiProductMajor", 0);

          if (oValue != null && Convert.ToUInt32(oValue) == 14)
          {
            nRet = EXCHANGE_VERSION.EXCHANGE_2010;
          }
          else
          {
            oValue = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Exchange\Setup", "MsiProductMajor", 0);

            if (oValue != null && Convert.ToUInt32(oValue) == 8)
            {
              nRet = EXCHANGE_VERSION.EXCHANGE_2007;
            }
          }
        }
      }
      catch (Exception ex)
      {
        XmonShared.LogError("XmonSmtpAgent: Failed to detect product version. " + ex.ToString());
      }

      return nRet;

    }


    public EXCHANGE_VERSION ExchangeVersion
    {
      get
      {
        return m_nExchangeVersion;
      }
    }

    /// <summary>
    /// Returns the shared scanner pair and reconnects first if an earlier connect failed or Close
    /// cleared it; on a failed reconnect both outputs are null.
    /// </summary>
    public void GetMailScannerAndServices(ref IMailScanner2 cMailScanner, ref IMailScannerServices cMailScannerServices)
    {
      lock (m_cMailScannerSyncObject)
      {
        if (m_cMailScanner == null)
        {
          string sMessage = "";

          if (!XmonShared.ConnectToMailScanner(ref m_cMailScanner, ref m_cMailScannerServices, ref sMessage))
          {
            XmonShared.LogError("XmonSmtpAgent: Unable to connect to scanner. " + sMessage);
          }
        }

        cMailScanner = m_cMailScanner;
        cMailScannerServices = m_cMailScannerServices;
      }
    }

    /// <summary>
    /// Same lazy reconnect as GetMailScannerAndServices, but hands back only the services object.
    /// </summary>
    public void GetMailScannerServices(ref IMailScannerServices cMailScannerServices)
    {
      lock (m_cMailScannerSyncObject)
      {
        if (m_cMailScanner == null)
        {
          string sMessage = "";

          if (!XmonShared.ConnectToMailScanner(ref m_cMailScanner, ref m_cMailScannerServices, ref sMessage))
          {
            XmonShared.LogError("XmonSmtpAgent: Unable to connect to scanner. " + sMessage);
          }
        }

        cMailScannerServices = m_cMailScannerServices;
      }
    }


    /// <summary>
    /// Called for each new agent. It reloads configuration, copies the current greylisting settings
    /// into the shared engine and then wraps the engine in a new XmonSmtpReceiveAgent. It returns
    /// null if anything throws.
    /// </summary>
    public override SmtpReceiveAgent CreateAgent(SmtpServer server)
    {
      SmtpReceiveAgent cSmtpReceiveAgent = null;
      bool bGreylistingEnabled=false;

      try
      {
        if (m_cConfiguration != null)
        {
          // Re-reading here lets settings changes take effect for new agents without restarting
          // the factory.
          m_cConfiguration.Update();

          bGreylistingEnabled = m_cConfiguration.GreylistingEnabled;

          // The exception-logging switch is global and is refreshed from configuration on every
          // agent creation.
          XmonShared.EnableEventLog = m_cConfiguration.LogExceptions;
        }

        if (bGreylistingEnabled)
        {
          if (m_cGreylistingEngine != null)
          {
            m_cGreylistingEngine.SetParameters(m_cConfiguration.InitialWaitRetryPeriod_m, m_cConfiguration.CheckedConnectionsExpirePeriod_m, m_cConfiguration.NonCheckedConnectionsExpirePeriod_m, m_cConfiguration.UseSenderDomainOnly);
            m_cGreylistingEngine.SetCustomSmtpResponse(m_cConfiguration.SmtpStatusCode, m_cConfiguration.SmtpEnhancedStatusCode, m_cConfiguration.SmtpStatusDescription);

            if (m_cConfiguration != null && m_cConfiguration.GreylistingEngineDataDir.Length > 0)
            {
              // Saves only when the last export is older than 15 minutes. For example, an export
              // at 10:00 UTC is not repeated by agents created before 10:15, so frequent agent
              // creation does not rewrite the files each time.
              if ((DateTime.UtcNow.Subtract(new System.TimeSpan(0, 0, 15, 0)) > m_cGreylistingEngine.LastExportTime))
              {
                m_cGreylistingEngine.Save(m_cConfiguration.GreylistingEngineDataDir);
              }
            }
          }
          else
          {
            // Rebuilds the engine when it is enabled but missing; a failure here is logged and the
            // agent is still created without an engine.
            try
            {
              if (m_cConfiguration != null)
              {
                m_cGreylistingEngine = new XmonGreylistingEngine(m_cConfiguration.DataHashMapSize, m_cConfiguration.DataHashMapItemListSize);
                m_cGreylistingEngine.SetParameters(m_cConfiguration.InitialWaitRetryPeriod_m, m_cConfiguration.CheckedConnectionsExpirePeriod_m, m_cConfiguration.NonCheckedConnectionsExpirePeriod_m, m_cConfiguration.UseSenderDomainOnly);
                m_cGreylistingEngine.SetCustomSmtpResponse(m_cConfiguration.SmtpStatusCode, m_cConfiguration.SmtpEnhancedStatusCode, m_cConfiguration.SmtpStatusDescription);
              }
              else
              {
                m_cGreylistingEngine = new XmonGreylistingEngine(10000, 100);
                m_cGreylistingEngine.SetParameters(Constants.DEFAULT_INITIAL_WAITRETRY_TIMEOUT, Constants.DEFAULT_CHECKED_CONNECTIONS_TIMEOUT, Constants.DEFAULT_NONCHECKED_CONNECTIONS_TIMEOUT, Constants.DEFAULT_USE_SENDER_DOMAIN_ONLY);
              }

              if (m_cMailScannerServices != null)
              {
                m_cMailScannerServices.LogTextById((uint)MAILSCANNER_LOG_TEXTS.MAILSCANNER_TEXT_GREYLISTING_DATA_LOADING);
              }

              if (m_cConfiguration != null && m_cConfiguration.GreylistingEngineDataDir.Length > 0)
              {
                m_cGreylistingEngine.Load(m_cConfiguration.GreylistingEngineDataDir);
              }

              if (m_cMailScannerServices != null)
              {
                m_cMailScannerServices.LogTextById((uint)MAILSCANNER_LOG_TEXTS.MAILSCANNER_TEXT_GREYLISTING_DATA_LOADED);
              }
            }
            catch (Exception ex)
            {
              XmonShared.LogError("XmonSmtpAgent: Failed to create greylisting engine. " + ex.ToString());
            }
          }
        }

        // When greylisting is off the agent gets null even if an engine exists, so greylisting is
        // switched off per agent without discarding the engine.
        cSmtpReceiveAgent = new XmonSmtpReceiveAgent(this, bGreylistingEnabled ? m_cGreylistingEngine : null, server, m_cConfiguration);

      } 
      catch (Exception ex)
      {
        XmonShared.LogError("XmonSmtpAgent: Creation of transport agent failed. " + ex.ToString());
      }

      return cSmtpReceiveAgent;
    }

    public override void Close()
    {
      // Signals the cluster thread before the final save, so its wait ends and no further cluster
      // pass is started after this point.
      m_cEventStopBackgroundThread.Set();

      if (m_cGreylistingEngine != null)
      {
        if (m_cConfiguration != null && m_cConfiguration.GreylistingEngineDataDir.Length > 0)
        {
          m_cGreylistingEngine.Save(m_cConfiguration.GreylistingEngineDataDir);
        }

        if (m_cMailScannerServices != null)
        {
          m_cMailScannerServices.LogTextById((uint)MAILSCANNER_LOG_TEXTS.MAILSCANNER_TEXT_GREYLISTING_DATA_UNLOADED);
        }
      }

      // Clearing these makes the getters reconnect on their next call.
      m_cMailScanner = null;
      m_cMailScannerServices = null;
    }

    /// <summary>
    /// Runs until the stop event is set. Each pass first sends engine data changed since the
    /// previous pass to the scanner, then applies any cluster data the scanner holds. Errors inside
    /// a pass are logged and the loop goes on.
    /// </summary>
    private unsafe void ThreadGreylistingCluster()
    {
      try
      {
        do
        {
          try
          {
            // Clustering needs the engine, the scanner services and all three configuration
            // switches; otherwise the timestamp is reset.
            if (m_cConfiguration != null && m_cGreylistingEngine != null && m_cMailScannerServices != null && m_cConfiguration.GreylistingEnabled && m_cConfiguration.GreylistingClusterEnabled && m_cConfiguration.ClusterEnabled)
            {
              long nTimestamp;

              nTimestamp = m_nGreylistingClusterTimestamp;

              // The new timestamp is taken before the export, so a change made during this export
              // falls inside the next pass's window as well.
              m_nGreylistingClusterTimestamp = DateTime.UtcNow.Ticks;

              //
              // send
              //

              using (MemoryStream cMemoryStream = new MemoryStream())
              {
                GREYLISTING_CLUSTER_DATA cGreylistingClusterData;

                // Reserves room for the header at the start; the engine writes its data after it
                // and the header is filled in afterwards.
                cMemoryStream.Seek(Marshal.SizeOf(typeof(GREYLISTING_CLUSTER_DATA)), SeekOrigin.Begin);

                // The second argument is 1 only on the first pass after a reset, when the
                // timestamp is 0, and 0 on later passes.
                if (m_cGreylistingEngine.GetDatabase(nTimestamp, (uint)(nTimestamp == 0 ? 1 : 0), cMemoryStream))
                {
                  // For example, if the engine wrote 100 bytes, the stream length is the header
                  // size plus 100, so m_dwDataSize is 100 and m_dwDataOffset is the header size.
                  cGreylistingClusterData = new GREYLISTING_CLUSTER_DATA()
                  {
                    m_dwEndpointOffsetW = 0,
                    m_dwDataOffset = (uint)Marshal.SizeOf(typeof(GREYLISTING_CLUSTER_DATA)),
                    m_dwDataSize = (uint)(cMemoryStream.Length - Marshal.SizeOf(typeof(GREYLISTING_CLUSTER_DATA))),
                  };

                  cMemoryStream.Seek(0, SeekOrigin.Begin);
                  cMemoryStream.Write(XmonShared.StructureToByteArray(cGreylistingClusterData), 0, Marshal.SizeOf(cGreylistingClusterData));

                  uint dwSent = 0;
                  uint dwRet = uint.MaxValue;

                  // Pins the array from ToArray for the Ioctl call; that array is a separate
                  // buffer, so the stream is not touched by the call.
                  fixed (byte* pbSendBuffer = cMemoryStream.ToArray())
                  {
                    m_cMailScannerServices.Ioctl(0, (uint)_MAILSCANNER_IOCTL_CODE.MAILSCANNER_IOCTL_CODE_GREYLISTING_DATABASE_SET, (IntPtr)pbSendBuffer, (uint)cMemoryStream.Length, IntPtr.Zero, 0, out dwSent, out dwRet);
                  }
                }
              }

              //
              // receive
              //

              byte[] cReceiveBuffer = new byte[16384];

              // Drains the incoming data one Ioctl at a time for as long as configuration reports
              // that more is available.
              while (m_cConfiguration.GreylistingClusterDataAvailable)
              {
                uint dwSent = 0;
                uint dwRet = uint.MaxValue;

                fixed (byte* pbReceiveBuffer = cReceiveBuffer)
                {
                  m_cMailScannerServices.Ioctl(0, (uint)_MAILSCANNER_IOCTL_CODE.MAILSCANNER_IOCTL_CODE_GREYLISTING_DATABASE_GET, IntPtr.Zero, 0, (IntPtr)pbReceiveBuffer, (uint)cReceiveBuffer.Length, out dwSent, out dwRet);

                  // A reply of exactly four bytes is taken as the required buffer size. The buffer
                  // is reallocated to that size and nothing is applied; the next loop pass retries
                  // with the larger buffer.
                  if (dwRet == 0 && dwSent == sizeof(uint))
                  {
                    cReceiveBuffer = new byte[(int)(*(uint*)pbReceiveBuffer)];
                  }
                }

                // Only replies large enough to hold a header are parsed; shorter or failed replies
                // are skipped.
                if (dwRet == 0 && (dwSent >= Marshal.SizeOf(typeof(GREYLISTING_CLUSTER_DATA))))
                {
                  GREYLISTING_CLUSTER_DATA cGreylistingClusterData = new GREYLISTING_CLUSTER_DATA() { m_dwEndpointOffsetW = 0, m_dwDataOffset = 0, m_dwDataSize = 0 };

                  XmonShared.ByteArrayToStructure(cReceiveBuffer, ref cGreylistingClusterData);

                  uint dwLoaded = 0;
                  // m_dwDataOffset and m_dwDataSize from the received header mark the engine data
                  // inside the buffer; dwLoaded reports flags for what the merge changed.
                  m_cGreylistingEngine.UpdateDatabase(cReceiveBuffer, (int)cGreylistingClusterData.m_dwDataOffset, (int)cGreylistingClusterData.m_dwDataSize, ref dwLoaded);

                  // When the merge changed values, the node sends back its own full database,
                  // reusing the received header bytes up to the data offset.
                  if ((dwLoaded & (uint)XmonGreylistingEngine.DATABASE.DATABASE_VALUES_UPDATED) != 0)
                  {
                    using (MemoryStream cMemoryStream = new MemoryStream())
                    {
                      cMemoryStream.Write(cReceiveBuffer, 0, (int)cGreylistingClusterData.m_dwDataOffset);

                      if (m_cGreylistingEngine.GetDatabase(0, 0, cMemoryStream))
                      {
                        // Only the size is rewritten; the offset and the other header fields come
                        // from the received header.
                        cGreylistingClusterData.m_dwDataSize = (uint)(cMemoryStream.Length - cGreylistingClusterData.m_dwDataOffset);

                        cMemoryStream.Seek(0, SeekOrigin.Begin);
                        cMemoryStream.Write(XmonShared.StructureToByteArray(cGreylistingClusterData), 0, Marshal.SizeOf(cGreylistingClusterData));

                        dwSent = 0;
                        dwRet = uint.MaxValue;

                        fixed (byte* pbSendBuffer = cMemoryStream.ToArray())
                        {
                          m_cMailScannerServices.Ioctl(0, (uint)_MAILSCANNER_IOCTL_CODE.MAILSCANNER_IOCTL_CODE_GREYLISTING_DATABASE_SET, (IntPtr)pbSendBuffer, (uint)cMemoryStream.Length, IntPtr.Zero, 0, out dwSent, out dwRet);
                        }
                      }
                    }
                  }
                }
              }
            }
            else
            {
              m_nGreylistingClusterTimestamp = 0;
            }
          }
          catch (Exception ex)
          {
            XmonShared.LogError("XmonSmtpAgent: Greylisting cluster thread error. " + ex.ToString());
          }

        } while (!m_cEventStopBackgroundThread.WaitOne((m_cConfiguration != null) ? (int)Math.Max(m_cConfiguration.GreylistingClusterPeriod, 1) * 1000 : 5000, false));
      }
      catch (Exception ex)
      {
        XmonShared.LogError("XmonSmtpAgent: Greylisting cluster thread error. " + ex.ToString());
      }

    }
 
    /// <summary>
    /// Pack = 1 removes padding, so the layout is one uint size field followed by four inline
    /// arrays of seven uints each, 116 bytes in total. The fixed buffers require unsafe code.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct IP_RANGE_LIST
    {
      public uint m_dwSize;
      public fixed uint m_dwIP4RangeCount[7];
      public fixed uint m_dwIP4RangeOffset[7];
      public fixed uint m_dwIP6RangeCount[7];
      public fixed uint m_dwIP6RangeOffset[7];
    }
  }
}
