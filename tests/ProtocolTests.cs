/*
 * Checks four pieces of the agent's plumbing separately: JavaScriptReader's JSON parsing,
 * XmonAgentConfiguration's loading of settings groups from the registry, CSharedTempStream's
 * hand-off of message data from a writer to a reader, and the factory's background load of IP
 * range lists from the mail scanner. The configuration tests seed every group in the registry from
 * JSON files copied next to the tests and delete the values again afterwards. The range list test
 * builds the scanner's binary reply itself and drives the factory's private loading method by
 * reflection, on an object created without running its constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading;
using Microsoft.Win32;
using XmonAgent;
using Xunit;

namespace Security.Tests
{
    public class ProtocolTests
    {
        public class Json
        {
            /// <summary>
            /// The Numbers test shows that bRaise turns an out-of-range number into a
            /// FormatException instead of infinity.
            /// </summary>
            private static object Read(string sJson, bool bRaise = false) => new JavaScriptReader(new StringReader(sJson), bRaise).Read();

            /// <summary>
            /// Leading whitespace and a trailing CRLF are accepted; integers come back as long, an
            /// empty object as an empty dictionary and an empty array as an empty object[]. Arrays
            /// of objects and of strings keep their order.
            /// </summary>
            [Fact]
            public void ObjectsArraysAndScalars()
            {
                var dictRead = Assert.IsType<Dictionary<string, object>>(Read(" {\"a\": 1, \"b\": \"x\", \"c\": true, \"d\": false, \"e\": null, \"f\": {}, \"g\": []}\r\n"));
                Assert.Equal(new object[] { 1L, "x", true, false, null }, new[] { "a", "b", "c", "d", "e" }.Select(s => dictRead[s]));
                Assert.Empty(Assert.IsType<Dictionary<string, object>>(dictRead["f"]));
                Assert.Empty(Assert.IsType<object[]>(dictRead["g"]));

                var dictSettings = (Dictionary<string, object>)Read("{\"DomainsSettings\":[{\"Domain\":\"example.com\"},{\"Domain\":\"example.org\"}],\"ArcTrustedSealersList\":[\"a.example\",\"b.example\"]}");
                var arrDomains = Assert.IsType<object[]>(dictSettings["DomainsSettings"]);
                Assert.Equal(new[] { "example.com", "example.org" }, arrDomains.Select(o => (string)((Dictionary<string, object>)o)["Domain"]));
                Assert.Equal(new object[] { "a.example", "b.example" }, (object[])dictSettings["ArcTrustedSealersList"]);
            }

            [Fact]
            public void Numbers()
            {
                // Whole numbers within long range come back as long; a fraction or exponent gives
                // decimal (-0.25E-1 is -0.025, 2e3 is 2000), as does an integer past long range.
                // 1e400 exceeds decimal and becomes positive infinity.
                Assert.Equal(new object[] { 0L, -7L, 4294967295L, 2.5m, -0.025m, 2000m, 12345678901234567890m, double.PositiveInfinity },
                    new[] { "0", "-7", "4294967295", "2.5", "-0.25E-1", "2e3", "12345678901234567890", "1e400" }.Select(s => Read(s)));
                Assert.Throws<FormatException>(() => Read("1e400", true));
                // Convert.ToUInt32 rounds a decimal half to even, so 1.5 reads as 2.
                Assert.Equal(new[] { 451u, 2u }, new[] { Read("451"), Read("1.5") }.Select(o => Convert.ToUInt32(o)));
            }

            [Fact]
            public void Escapes()
            {
                // The escaped surrogate pair must come out as the single character U+1F600, and an
                // escaped slash as a plain one.
                Assert.Equal("\"\\/\b\f\n\r\t\u00e9\U0001F600 end", Read("\"\\\"\\\\\\/\\b\\f\\n\\r\\t\\u00E9\\ud83d\\ude00 end\""));
            }

            [Fact]
            public void Malformed()
            {
                foreach (string sMalformed in new[] { "", "{", "{\"a\" 1}", "{\"a\":1,}", "{a:1}", "[1,]", "[1 2]", "tru", "01", "1.", "-", "\"abc", "\"a\nb\"", "\"\\x\"", "\"\\u12G4\"", "{} x" })
                {
                    Assert.Throws<FormatException>(() => Read(sMalformed));
                }
            }
        }

        public class Configuration : IDisposable
        {
            /// <summary>
            /// Registry.SetValue needs the full path including the hive name, without a trailing
            /// backslash.
            /// </summary>
            private static readonly string s_sKey = Constants.REGPATH_XMON_CONFIGS.TrimEnd('\\');
            /// <summary>
            /// Every group the configuration reads; each gets timestamp 1 and its shipped JSON
            /// before a test.
            /// </summary>
            private static readonly uint[] s_arrGroups = { 201, 204, 102, 206, 101, 100, 301, 300, 700 };

            /// <summary>
            /// Reads settings/&lt;id&gt;.json from the test output directory.
            /// </summary>
            private static string Shipped(uint nId) => File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings", nId + ".json"));

            /// <summary>
            /// A group is two values: its id as a DWORD timestamp, and "&lt;id&gt;.settings"
            /// holding the JSON.
            /// </summary>
            private static void Set(uint nId, int nStamp, string sJson)
            {
                Registry.SetValue(s_sKey, nId.ToString(), nStamp, RegistryValueKind.DWord);
                Registry.SetValue(s_sKey, nId + ".settings", sJson, RegistryValueKind.String);
            }

            public Configuration()
            {
                foreach (uint nGroup in s_arrGroups)
                {
                    Set(nGroup, 1, Shipped(nGroup));
                }
            }

            public void Dispose()
            {
                // Opened writable; values are deleted with false so a missing one does not throw.
                using (RegistryKey cKey = Registry.LocalMachine.OpenSubKey(s_sKey.Substring("HKEY_LOCAL_MACHINE\\".Length), true))
                {
                    foreach (uint nGroup in s_arrGroups)
                    {
                        cKey.DeleteValue(nGroup.ToString(), false);
                        cKey.DeleteValue(nGroup + ".settings", false);
                    }
                }
            }

            /// <summary>
            /// One Update over the shipped files fills values from every group; the expected values
            /// are those in the shipped JSON.
            /// </summary>
            [Fact]
            public void ShippedSettingsLoadEveryGroup()
            {
                var cConfiguration = new XmonAgentConfiguration();
                cConfiguration.Update();
                Assert.Equal(1u, cConfiguration.timeStamp_XMON_RUNTIME);
                Assert.Equal("/tmp/xmon/Replay", cConfiguration.ReplayDirectoryPath);
                Assert.True(cConfiguration.GreylistingEnabled && cConfiguration.DkimSign && cConfiguration.AsNdrDrop);
                Assert.Equal(new[] { 1u, 554u, 1u }, new[] { cConfiguration.InitialWaitRetryPeriod_m, cConfiguration.SmtpRejectResponseStatusCode, cConfiguration.QuarantineType });
                Assert.Equal("quarantine@example.com", cConfiguration.QuarantineMailbox);
                Assert.Equal(new[] { "example.com" }, cConfiguration.DkimDomainsToSign);
                Assert.Empty(cConfiguration.ArcTrustedSealersList);
                Assert.False(cConfiguration.LogDiagnostic);
            }

            /// <summary>
            /// New JSON under the unchanged timestamp 1 is ignored; only raising it to 2 makes
            /// Update reload group 700.
            /// </summary>
            [Fact]
            public void GroupLoadsOnlyWhenItsTimestampRises()
            {
                var cConfiguration = new XmonAgentConfiguration();
                cConfiguration.Update();
                Set(700, 1, "{\"ReplayDirectoryPath\":\"/a\"}");
                cConfiguration.Update();
                Assert.Equal("/tmp/xmon/Replay", cConfiguration.ReplayDirectoryPath);
                Set(700, 2, "{\"ReplayDirectoryPath\":\"/a\"}");
                cConfiguration.Update();
                Assert.Equal("/a", cConfiguration.ReplayDirectoryPath);
            }

            /// <summary>
            /// Group 204 gets JSON holding only Type. The next Update takes Type and timestamp 2
            /// from it but does not load group 700 in that pass; the following Update loads 700 and
            /// does not reload 204, so QuarantineMailbox keeps its shipped value.
            /// </summary>
            [Fact]
            public void MissingKeyStopsThePassAndLeavesLaterGroupsForTheNext()
            {
                var cConfiguration = new XmonAgentConfiguration();
                cConfiguration.Update();
                Set(204, 2, "{\"Type\":2}");
                Set(700, 2, "{\"ReplayDirectoryPath\":\"/b\"}");
                cConfiguration.Update();
                Assert.Equal(2u, cConfiguration.QuarantineType);
                Assert.Equal(2u, cConfiguration.timeStamp_XMON_QUARANTINE);
                Assert.Equal("/tmp/xmon/Replay", cConfiguration.ReplayDirectoryPath);
                cConfiguration.Update();
                Assert.Equal("/b", cConfiguration.ReplayDirectoryPath);
                Assert.Equal("quarantine@example.com", cConfiguration.QuarantineMailbox);
            }

            /// <summary>
            /// LogDiagnostic is true only while WriteLogDiagnosticAgent in group 201 and
            /// WriteLogDiagnostic in group 300 are both 1; each Set gives a timestamp above the one
            /// last loaded for that group, so every Update takes the change.
            /// </summary>
            [Fact]
            public void LogDiagnosticNeedsBothSwitches()
            {
                // Works only while the shipped 201.json writes the switch exactly as
                // "WriteLogDiagnosticAgent": 0, with one space.
                string sAgentOn = Shipped(201).Replace("\"WriteLogDiagnosticAgent\": 0", "\"WriteLogDiagnosticAgent\": 1");
                var cConfiguration = new XmonAgentConfiguration();
                Set(201, 1, sAgentOn);
                cConfiguration.Update();
                Assert.False(cConfiguration.LogDiagnostic);
                Set(300, 2, "{\"WriteLogDiagnostic\":1}");
                cConfiguration.Update();
                Assert.True(cConfiguration.LogDiagnostic);
                Set(201, 2, Shipped(201));
                cConfiguration.Update();
                Assert.False(cConfiguration.LogDiagnostic);
            }
        }

        public class SharedTempStream
        {
            /// <summary>
            /// 1000 bytes stays under the 1048576 threshold passed to the constructor and goes to
            /// shared memory; 2000000 goes to a file. Each size runs with and without encryption.
            /// </summary>
            [Theory]
            [InlineData(1000, false)]
            [InlineData(1000, true)]
            [InlineData(2000000, false)]
            [InlineData(2000000, true)]
            public void AgentWritesScannerReads(int nSize, bool bEncrypt)
            {
                string sTemp = Path.Combine(Path.GetTempPath(), "xmon-tests");
                byte[] arrData = new byte[nSize];
                // Seeded by the size, so each case writes the same bytes every run.
                new Random(nSize).NextBytes(arrData);
                string sFile;

                // The arguments here are the temp directory, a prefix path, "TA", the data size, a
                // log, the 1048576 threshold, a 1024-byte data offset, the owner name and the
                // encryption switch.
                using (var cWriter = new SOLVEREN.CSharedTempStream(sTemp, "SOLVEREN\\XMON\\", "TA", (uint)nSize, new CStreamLog(), 1048576u, 1024u, "XmonAgent", bEncrypt))
                {
                    Assert.Equal((uint)nSize, cWriter.Write(new MemoryStream(arrData)));
                    Assert.Equal(1024u, cWriter.DataOffset);
                    // Exactly one of ShmemName and FilePath is set, and the stored size differs
                    // from the input length only when encrypting.
                    Assert.Equal(nSize < 1048576, cWriter.ShmemName != null);
                    Assert.Equal(cWriter.ShmemName == null, cWriter.FilePath != null);
                    Assert.Equal(bEncrypt, cWriter.DataSize != nSize);
                    sFile = cWriter.FilePath;
                    if (sFile != null)
                    {
                        // The file lies under the temp directory, the prefix path's folders and
                        // "TA".
                        Assert.StartsWith(Path.Combine(sTemp, "SOLVEREN", "XMON", "TA"), sFile);
                        // Data starts after the 1024-byte offset; its first 64 bytes match the
                        // input only without encryption.
                        byte[] arrStored = File.ReadAllBytes(sFile).Skip(1024).Take(64).ToArray();
                        Assert.Equal(bEncrypt, !arrStored.SequenceEqual(arrData.Take(64)));
                    }

                    // The reader gets no temp directory, size or encryption switch; Update
                    // supplies the shared memory name or file path and the length, and Read
                    // returns the original bytes in both the plain and the encrypted case.
                    using (var cReader = new SOLVEREN.CSharedTempStream("", "SOLVEREN\\XMON\\", "TA", 0, new CStreamLog(), 1048576u, 1024u, "XmonCom", false))
                    {
                        cReader.Update(cWriter.ShmemName ?? cWriter.FilePath, (uint)nSize);
                        var cOut = new MemoryStream();
                        cReader.Read(cOut);
                        Assert.Equal(arrData, cOut.ToArray());
                    }
                }

                // Disposing the writer removes its file.
                Assert.True(sFile == null || !File.Exists(sFile));
            }
        }

        public class IPRangeLists
        {
            /// <summary>
            /// Answers only the IP range list ioctl; Scan throws because the loading pass must not
            /// scan.
            /// </summary>
            private class FakeScanner : IMailScanner2, IMailScannerServices
            {
                public byte[] m_arrReply;
                public List<uint> m_lstBufferSizes = new List<uint>();
                public void Scan(string[] arrScanParams, uint[] arrScanNParams, IMailScannerReply2 cReply, int nScanParamsCount, int nScanNParamsCount) => throw new InvalidOperationException();
                public void LogText(string sText) { }
                public void LogTextById(uint nTextId) { }

                public void Ioctl(uint nDomain, uint nCode, IntPtr pInBuffer, uint nInBufferSize, IntPtr pOutBuffer, uint nOutBufferSize, out uint nBytesReturned, out uint nResult)
                {
                    Assert.Equal(0u, nDomain);
                    Assert.Equal((uint)_MAILSCANNER_IOCTL_CODE.MAILSCANNER_IOCTL_CODE_IP_RANGE_LIST, nCode);
                    m_lstBufferSizes.Add(nOutBufferSize);
                    // When the reply does not fit the caller's buffer, only its length is
                    // returned, as a 4-byte uint, and the caller asks again with a buffer of that
                    // size.
                    byte[] arrAnswer = m_arrReply.Length <= nOutBufferSize ? m_arrReply : BitConverter.GetBytes((uint)m_arrReply.Length);
                    Marshal.Copy(arrAnswer, 0, pOutBuffer, arrAnswer.Length);
                    nBytesReturned = (uint)arrAnswer.Length;
                    nResult = 0;
                }
            }

            /// <summary>Header (116 bytes): size, IP4 counts, IP4 offsets, IP6 counts, IP6 offsets (7 uints each).</summary>
            private static byte[] BuildReply(List<IP4_RANGE>[] arrIP4, byte[][] arrIP6)
            {
                var cStream = new MemoryStream();
                var cWriter = new BinaryWriter(cStream);
                uint[] arrHeader = new uint[29];
                // Zeros reserve the header's place; it is filled in at the end, once every offset
                // and the total length are known.
                cWriter.Write(new byte[116]);
                for (int i = 0; i < 7; i++)
                {
                    arrHeader[1 + i] = (uint)arrIP4[i].Count;
                    // Offsets are the stream length before each list is written, so they count
                    // from the start of the reply, header included; for each index the IP4 list is
                    // written, then the IP6 bytes.
                    arrHeader[8 + i] = (uint)cStream.Length;
                    arrIP4[i].ForEach(r => { cWriter.Write(r.m_dwFrom); cWriter.Write(r.m_dwTo); });
                    // An IP6 list here is either absent or one 32-byte range, so its count is 0 or
                    // 1.
                    arrHeader[15 + i] = arrIP6[i] == null ? 0u : 1u;
                    arrHeader[22 + i] = (uint)cStream.Length;
                    cWriter.Write(arrIP6[i] ?? new byte[0]);
                }
                arrHeader[0] = (uint)cStream.Length;
                byte[] arrReply = cStream.ToArray();
                // BlockCopy counts bytes, so 116 copies all 29 uints over the zeroed header.
                Buffer.BlockCopy(arrHeader, 0, arrReply, 0, 116);
                return arrReply;
            }

            /// <summary>
            /// Only IP4 lists 0 and 6 and IP6 list 2 have content, and after one loading pass every
            /// one of the configuration's fourteen lists must match the reply exactly.
            /// </summary>
            [Fact]
            public unsafe void ScannerReplyReplacesEveryList()
            {
                var arrIP4 = Enumerable.Range(0, 7).Select(_ => new List<IP4_RANGE>()).ToArray();
                arrIP4[0].Add(new IP4_RANGE { m_dwFrom = 0x0A000000, m_dwTo = 0x0AFFFFFF });
                for (uint i = 0; i < 600; i++)
                {
                    arrIP4[6].Add(new IP4_RANGE { m_dwFrom = 0xC0A80000 + i, m_dwTo = 0xC0A80000 + i });
                }
                var arrIP6 = new byte[7][];
                arrIP6[2] = Enumerable.Range(0, 32).Select(n => (byte)n).ToArray();
                var cScanner = new FakeScanner { m_arrReply = BuildReply(arrIP4, arrIP6) };

                var cConfiguration = new XmonAgentConfiguration();
                // The reply holds empty lists at index 1, so these entries must disappear: the
                // loaded lists replace what was there rather than add to it.
                cConfiguration.m_lstIP4[1].Add(new IP4_RANGE { m_dwFrom = 1, m_dwTo = 2 });
                cConfiguration.m_lstIP6[1].Add(new IP6_RANGE());

                // A factory without its constructor (which connects to the real scanner); the stop
                // event is set, so the thread makes one pass.
                var cFactory = (XmonSmtpAgentFactory)FormatterServices.GetUninitializedObject(typeof(XmonSmtpAgentFactory));
                // The fields are private, so they are set by name; a renamed field fails here.
                void SetField(string sName, object oValue) => typeof(XmonSmtpAgentFactory).GetField(sName, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(cFactory, oValue);
                SetField("m_cConfiguration", cConfiguration);
                SetField("m_cEventStopBackgroundThread", new ManualResetEvent(true));
                SetField("m_cMailScannerSyncObject", new object());
                SetField("m_cMailScanner", cScanner);
                SetField("m_cMailScannerServices", cScanner);
                typeof(XmonSmtpAgentFactory).GetMethod("ThreadLoadSettings", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(cFactory, null);

                // The reply is 116 + 8 + 600 × 8 + 32 = 4956 bytes, more than the first 4096-byte
                // buffer, so the loader asks a second time with exactly the reported length.
                Assert.Equal(new uint[] { 4096, (uint)cScanner.m_arrReply.Length }, cScanner.m_lstBufferSizes);
                for (int i = 0; i < 7; i++)
                {
                    Assert.Equal(arrIP4[i], cConfiguration.m_lstIP4[i]);
                    Assert.Equal(arrIP6[i] == null ? 0 : 1, cConfiguration.m_lstIP6[i].Count);
                }
                // The reply's bytes 0-31 split into the first 16 for m_bFrom and the last 16 for
                // m_bTo.
                IP6_RANGE cRange = cConfiguration.m_lstIP6[2][0];
                byte[] arrGot = new byte[32];
                for (int i = 0; i < 32; i++)
                {
                    arrGot[i] = i < 16 ? cRange.m_bFrom[i] : cRange.m_bTo[i - 16];
                }
                Assert.Equal(arrIP6[2], arrGot);
            }
        }
    }
}
