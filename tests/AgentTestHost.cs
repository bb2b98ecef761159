/*
 * Sets up and tears down everything the agents read during a test, then removes it again. The
 * constructor creates a temporary folder with a Replay subfolder. It then writes every settings
 * group through Settings, with the replay path appended, writes the scanner settings file through
 * Scanner, and points the AppDataDir registry value at the folder. Dispose deletes those registry
 * values, clears the environment variable and removes the folder. Settings and Scanner may be
 * called again in the middle of a test, and each call draws new numbers from one static counter so
 * the readers see a change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Exchange.Data.Transport.Host;
using Microsoft.Win32;
using XmonAgent;

namespace Security.Tests
{
    /// <summary>
    /// Plays the product's configuration service for the agents' tests: writes the shipped settings groups
    /// (with changed keys) into the registry, the scanner stand-in's settings file and a data folder, and
    /// removes them again.
    /// </summary>
    internal sealed class AgentTestHost : IDisposable
    {
        /// <summary>
        /// Every group needs a matching &lt;group&gt;.json in the settings folder next to the test
        /// binaries, or File.ReadAllText throws; Dispose deletes the same groups.
        /// </summary>
        private static readonly string[] s_arrGroups = { "100", "101", "102", "201", "204", "206", "300", "301", "700" };
        /// <summary>
        /// Whole seconds since year 1, modulo 10^9, shared by every host in the process. Staying
        /// below 10^9 keeps the later cast to int positive even after many increments.
        /// </summary>
        private static uint s_nTimestamp = (uint)(DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond % 1000000000);

        /// <summary>
        /// A new folder per host, so hosts never share files or a greylisting database.
        /// </summary>
        public readonly string m_sDir = Path.Combine(Path.GetTempPath(), "xmon-test-" + Guid.NewGuid().ToString("N"));

        public string ReplayDir => Path.Combine(m_sDir, "Replay");
        /// <summary>
        /// Reads the file named as log_file in the scanner settings, and is empty while that file
        /// does not exist.
        /// </summary>
        public string ScannerLog => File.Exists(Path.Combine(m_sDir, "scanner.log")) ? File.ReadAllText(Path.Combine(m_sDir, "scanner.log")) : "";

        /// <param name="sSettings">"group.Key=value" lines that replace the shipped values (JSON literals).</param>
        /// <param name="sScanner">The scanner stand-in's "key = value" settings.</param>
        public AgentTestHost(string sSettings = "", string sScanner = "")
        {
            Directory.CreateDirectory(ReplayDir);
            // The replay path comes after the caller's lines, so it wins over any value passed for
            // the same key. It starts on its own line for the multiline pattern in Settings.
            // Backslashes are doubled because the value is pasted into JSON as a string literal.
            Settings(sSettings + "\n700.ReplayDirectoryPath=\"" + ReplayDir.Replace("\\", "\\\\") + "\"");
            Scanner(sScanner);
            // Dispose deletes this value again.
            Registry.SetValue(Constants.REGPATH_SOLVEREN_INFO, "AppDataDir", m_sDir + Path.DirectorySeparatorChar);
        }

        /// <summary>Writes every group with its changed keys and a new timestamp, as the configuration service does.</summary>
        public void Settings(string sSettings)
        {
            string sBase = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings");
            // Each call starts again from the shipped JSON. Keys changed by earlier calls, the
            // constructor's replay path among them, go back to their shipped values unless they
            // are passed again.
            foreach (string sGroup in s_arrGroups)
            {
                string sJson = File.ReadAllText(Path.Combine(sBase, sGroup + ".json"));
                // Only lines prefixed with this group match; Trim below also drops a trailing \r
                // when the input uses CRLF.
                foreach (Match m in Regex.Matches(sSettings, "^" + sGroup + @"\.(\w+)=(.*)$", RegexOptions.Multiline))
                {
                    sJson = Regex.Replace(sJson, "\"" + m.Groups[1].Value + "\": [^,\\n]*(\\n|,)", "\"" + m.Groups[1].Value + "\": " + m.Groups[2].Value.Trim().Replace("$", "$$") + "$1");
                }
                Registry.SetValue(Constants.REGPATH_XMON_CONFIGS, sGroup + ".settings", sJson);
                // Each group gets the next counter value, so the nine groups of one call carry
                // nine different timestamps.
                Registry.SetValue(Constants.REGPATH_XMON_CONFIGS, sGroup, (int)++s_nTimestamp, RegistryValueKind.DWord);
            }
        }

        public void Scanner(string sScanner)
        {
            string sFile = Path.Combine(m_sDir, "xmoncom.settings");
            // The log_file line comes first, so a log_file in sScanner replaces it, because
            // ScannerSettings keeps the last value of a repeated key.
            File.WriteAllText(sFile, "log_file = " + Path.Combine(m_sDir, "scanner.log") + "\n" + sScanner + "\n");
            // ScannerSettings reloads when the name, size or write time changes. A rewrite of the
            // same length could otherwise keep its old write time, so the time is moved ahead by a
            // changing offset below 1000 s. For example, a counter value of 1234567 gives 567 s.
            File.SetLastWriteTimeUtc(sFile, DateTime.UtcNow.AddSeconds(++s_nTimestamp % 1000));
            // Set on every call, so ScannerSettings.Current in this process reads this host's
            // file.
            Environment.SetEnvironmentVariable("XMONCOM_SETTINGS", sFile);
        }

        public static HostMailItem Mail(string sFrom, string sTo, string sBody, string sHeaders = "")
        {
            var cItem = new HostMailItem(sFrom, new[] { sTo });
            // sHeaders goes before From and must end in CRLF itself. An empty sFrom still gets a
            // From header, while the envelope sender stays empty. The new Message-ID makes every
            // message distinct.
            cItem.Load(Encoding.UTF8.GetBytes(sHeaders + "From: " + (sFrom.Length > 0 ? sFrom : "Mailer <mailer@example.org>") + "\r\nTo: " + sTo +
                "\r\nSubject: Test\r\nMessage-ID: <" + Guid.NewGuid().ToString("N") + "@example.org>\r\n\r\n" + sBody + "\r\n"));
            return cItem;
        }

        public static string Text(HostMailItem cItem)
        {
            // Reads the item's current MIME stream, so the tests can compare the content before
            // and after an agent handles the item.
            using (var cReader = new StreamReader(cItem.GetMimeReadStream()))
                return cReader.ReadToEnd();
        }

        public void Dispose()
        {
            // OpenSubKey wants the path without its hive prefix. This assumes both constants start
            // with HKEY_LOCAL_MACHINE\.
            using (RegistryKey cKey = Registry.LocalMachine.OpenSubKey(Constants.REGPATH_XMON_CONFIGS.Substring("HKEY_LOCAL_MACHINE\\".Length), true))
            {
                foreach (string sGroup in s_arrGroups)
                {
                    // The ?. skips a key that does not exist, and false makes DeleteValue ignore
                    // values that are absent.
                    cKey?.DeleteValue(sGroup, false);
                    cKey?.DeleteValue(sGroup + ".settings", false);
                }
            }
            using (RegistryKey cKey = Registry.LocalMachine.OpenSubKey(Constants.REGPATH_SOLVEREN_INFO.Substring("HKEY_LOCAL_MACHINE\\".Length), true))
                cKey?.DeleteValue("AppDataDir", false);
            Environment.SetEnvironmentVariable("XMONCOM_SETTINGS", null);
            // A folder still held open raises IOException. The folder is then left behind rather
            // than failing the test.
            try { Directory.Delete(m_sDir, true); } catch (IOException) { }
        }
    }
}
