using System;
using System.Collections.Generic;
using System.IO;

namespace XmonAgent
{
  public sealed partial class XmonSmtpAgentFactory
  {
    /// <summary>
    /// Until Close, asks the scanner for the IP range lists every THREAD_LOAD_SETTINGS_WAIT_INTERVAL
    /// and replaces the configuration's lists with them; errors in one pass are logged and the loop
    /// continues.
    /// </summary>
    private unsafe void ThreadLoadSettings()
    {
      byte[] cReceiveBuffer = new byte[Constants.THREAD_LOAD_SETTINGS_MAX_DATA_SIZE];

      try
      {
        do
        {
          try
          {
            IMailScannerServices cMailScannerServices = null;

            GetMailScannerServices(ref cMailScannerServices);

            if (m_cConfiguration != null && cMailScannerServices != null)
            {
              uint dwReceived = 0;
              uint dwRet = uint.MaxValue;
              bool bRetry;

              // A reply of exactly four bytes carries the size the answer needs; the buffer is
              // regrown to it and the request repeated.
              do
              {
                bRetry = false;

                fixed (byte* pbReceiveBuffer = cReceiveBuffer)
                {
                  cMailScannerServices.Ioctl(0, (uint)_MAILSCANNER_IOCTL_CODE.MAILSCANNER_IOCTL_CODE_IP_RANGE_LIST, IntPtr.Zero, 0, (IntPtr)pbReceiveBuffer, (uint)cReceiveBuffer.Length, out dwReceived, out dwRet);

                  if (dwRet == 0 && dwReceived == sizeof(uint) && *(uint*)pbReceiveBuffer > cReceiveBuffer.Length)
                  {
                    cReceiveBuffer = new byte[(int)(*(uint*)pbReceiveBuffer)];
                    bRetry = true;
                  }
                }
              } while (bRetry);

              if (dwRet != 0)
              {
                XmonShared.LogError("XmonSmtpAgent: Scanner failed to send the IP range lists. Error " + dwRet);
              }
              else if (dwReceived >= sizeof(IP_RANGE_LIST))
              {
                LoadIPRangeLists(cReceiveBuffer, dwReceived);
              }
            }
          }
          catch (Exception ex)
          {
            XmonShared.LogError("XmonSmtpAgent: Load settings thread error. " + ex.ToString());
          }

        } while (!m_cEventStopBackgroundThread.WaitOne(Constants.THREAD_LOAD_SETTINGS_WAIT_INTERVAL, false));
      }
      catch (Exception ex)
      {
        XmonShared.LogError("XmonSmtpAgent: Load settings thread error. " + ex.ToString());
      }
    }

    /// <summary>
    /// Every list of the reply is read and checked before any configured list changes; each one is
    /// then replaced under its locks, IPv4 list first, as the agents take them.
    /// </summary>
    private unsafe void LoadIPRangeLists(byte[] cBuffer, uint dwReceived)
    {
      IP4_RANGE[][] arrIP4 = new IP4_RANGE[Constants.IP_RANGE_LIST_COUNT][];
      IP6_RANGE[][] arrIP6 = new IP6_RANGE[Constants.IP_RANGE_LIST_COUNT][];

      fixed (byte* pbBuffer = cBuffer)
      {
        IP_RANGE_LIST* pList = (IP_RANGE_LIST*)pbBuffer;

        if (pList->m_dwSize < sizeof(IP_RANGE_LIST) || pList->m_dwSize > dwReceived)
        {
          throw new InvalidDataException("Invalid IP range list size " + pList->m_dwSize + " in a reply of " + dwReceived + " bytes.");
        }

        for (int i = 0; i < Constants.IP_RANGE_LIST_COUNT; i++)
        {
          CheckRecords(pList->m_dwIP4RangeOffset[i], pList->m_dwIP4RangeCount[i], sizeof(IP4_RANGE), sizeof(IP_RANGE_LIST), pList->m_dwSize);
          CheckRecords(pList->m_dwIP6RangeOffset[i], pList->m_dwIP6RangeCount[i], sizeof(IP6_RANGE), sizeof(IP_RANGE_LIST), pList->m_dwSize);

          arrIP4[i] = new IP4_RANGE[pList->m_dwIP4RangeCount[i]];
          arrIP6[i] = new IP6_RANGE[pList->m_dwIP6RangeCount[i]];

          for (int j = 0; j < arrIP4[i].Length; j++)
          {
            arrIP4[i][j] = ((IP4_RANGE*)(pbBuffer + pList->m_dwIP4RangeOffset[i]))[j];
          }

          for (int j = 0; j < arrIP6[i].Length; j++)
          {
            arrIP6[i][j] = ((IP6_RANGE*)(pbBuffer + pList->m_dwIP6RangeOffset[i]))[j];
          }
        }
      }

      for (int i = 0; i < Constants.IP_RANGE_LIST_COUNT; i++)
      {
        List<IP4_RANGE> lstIP4 = m_cConfiguration.m_lstIP4[i];
        List<IP6_RANGE> lstIP6 = m_cConfiguration.m_lstIP6[i];

        lock (lstIP4)
        {
          lock (lstIP6)
          {
            lstIP4.Clear();
            lstIP4.AddRange(arrIP4[i]);
            lstIP6.Clear();
            lstIP6.AddRange(arrIP6[i]);
          }
        }
      }
    }

    /// <summary>
    /// The records of one list must lie between the header and the end of the data.
    /// </summary>
    private static void CheckRecords(uint dwOffset, uint dwCount, int nRecordSize, int nHeaderSize, uint dwSize)
    {
      if (dwCount > 0 && (dwOffset < nHeaderSize || (ulong)dwOffset + (ulong)dwCount * (ulong)nRecordSize > dwSize))
      {
        throw new InvalidDataException("IP range records at offset " + dwOffset + " (" + dwCount + " records) lie outside the list.");
      }
    }
  }
}
