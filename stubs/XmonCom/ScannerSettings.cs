// Stand-in for the product's scanner service: its settings, "key = value" lines ('#' starts a
// comment line) in the file named by the environment variable XMONCOM_SETTINGS, read again whenever
// its name, size or write time changes. Without the file every key has its default.
// XmonCom.settings.example lists the keys.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace XmonCom
{
    internal sealed class ScannerSettings
    {
        private static readonly object m_cSyncObject = new object();
        private static ScannerSettings m_cCurrent;
        private static string m_sLoadedStamp;

        private Dictionary<string, string> m_dictValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal static ScannerSettings Current
        {
            get
            {
                lock (m_cSyncObject)
                {
                    string sPath = Environment.GetEnvironmentVariable("XMONCOM_SETTINGS") ?? "";
                    FileInfo cFile = sPath.Length > 0 ? new FileInfo(sPath) : null;
                    bool bExists = cFile != null && cFile.Exists;
                    string sStamp = bExists ? cFile.FullName + "|" + cFile.Length + "|" + cFile.LastWriteTimeUtc.Ticks : "";
                    if (m_cCurrent == null || sStamp != m_sLoadedStamp)
                    {
                        m_cCurrent = new ScannerSettings();
                        foreach (string sLine in bExists ? File.ReadAllLines(cFile.FullName) : new string[0])
                        {
                            int nEquals = sLine.IndexOf('=');
                            if (!sLine.TrimStart().StartsWith("#") && nEquals > 0)
                            {
                                m_cCurrent.m_dictValues[sLine.Substring(0, nEquals).Trim()] = sLine.Substring(nEquals + 1).Trim();
                            }
                        }
                        m_sLoadedStamp = sStamp;
                    }
                    return m_cCurrent;
                }
            }
        }

        internal string Get(string sKey, string sDefault = "")
        {
            string sValue;
            return m_dictValues.TryGetValue(sKey, out sValue) ? sValue : sDefault;
        }

        /// <summary>
        /// A list value: items separated by commas, semicolons or white space.
        /// </summary>
        internal string[] GetList(string sKey)
        {
            return Get(sKey).Split(new[] { ',', ';', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        }

        internal bool ListContains(string sKey, string sItem)
        {
            return GetList(sKey).Contains(sItem, StringComparer.OrdinalIgnoreCase);
        }
    }
}
