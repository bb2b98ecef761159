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

namespace Security.Tests;

public class ProtocolTests
{
    public class Json
    {
        static object Read(string s, bool bRaise = false) => new JavaScriptReader(new StringReader(s), bRaise).Read();

        [Fact]
        public void ObjectsArraysAndScalars()
        {
            var d = Assert.IsType<Dictionary<string, object>>(Read(" {\"a\": 1, \"b\": \"x\", \"c\": true, \"d\": false, \"e\": null, \"f\": {}, \"g\": []}\r\n"));
            Assert.Equal(new object[] { 1L, "x", true, false, null }, new[] { "a", "b", "c", "d", "e" }.Select(k => d[k]));
            Assert.Empty(Assert.IsType<Dictionary<string, object>>(d["f"]));
            Assert.Empty(Assert.IsType<object[]>(d["g"]));

            var s = (Dictionary<string, object>)Read("{\"DomainsSettings\":[{\"Domain\":\"example.com\"},{\"Domain\":\"example.org\"}],\"ArcTrustedSealersList\":[\"a.example\",\"b.example\"]}");
            var arrDomains = Assert.IsType<object[]>(s["DomainsSettings"]);
            Assert.Equal(new[] { "example.com", "example.org" }, arrDomains.Select(o => (string)((Dictionary<string, object>)o)["Domain"]));
            Assert.Equal(new object[] { "a.example", "b.example" }, (object[])s["ArcTrustedSealersList"]);
        }

        [Fact]
        public void Numbers()
        {
            Assert.Equal(new object[] { 0L, -7L, 4294967295L, 2.5m, -0.025m, 2000m, 12345678901234567890m, double.PositiveInfinity },
                new[] { "0", "-7", "4294967295", "2.5", "-0.25E-1", "2e3", "12345678901234567890", "1e400" }.Select(n => Read(n)));
            Assert.Throws<FormatException>(() => Read("1e400", true));
            Assert.Equal(new[] { 451u, 2u }, new[] { Read("451"), Read("1.5") }.Select(o => Convert.ToUInt32(o)));
        }

        [Fact]
        public void Escapes()
        {
            Assert.Equal("\"\\/\b\f\n\r\t\u00e9\U0001F600 end", Read("\"\\\"\\\\\\/\\b\\f\\n\\r\\t\\u00E9\\ud83d\\ude00 end\""));
        }

        [Fact]
        public void Malformed()
        {
            foreach (string s in new[] { "", "{", "{\"a\" 1}", "{\"a\":1,}", "{a:1}", "[1,]", "[1 2]", "tru", "01", "1.", "-", "\"abc", "\"a\nb\"", "\"\\x\"", "\"\\u12G4\"", "{} x" })
                Assert.Throws<FormatException>(() => Read(s));
        }
    }

    public class Configuration : IDisposable
    {
        static readonly string Key = Constants.REGPATH_XMON_CONFIGS.TrimEnd('\\');
        static readonly uint[] Groups = { 201, 204, 102, 206, 101, 100, 301, 300, 700 };

        static string Shipped(uint nId) => File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings", nId + ".json"));

        static void Set(uint nId, int nStamp, string sJson)
        {
            Registry.SetValue(Key, nId.ToString(), nStamp, RegistryValueKind.DWord);
            Registry.SetValue(Key, nId + ".settings", sJson, RegistryValueKind.String);
        }

        public Configuration()
        {
            foreach (uint n in Groups)
                Set(n, 1, Shipped(n));
        }

        public void Dispose()
        {
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(Key.Substring("HKEY_LOCAL_MACHINE\\".Length), true))
                foreach (uint n in Groups)
                {
                    k.DeleteValue(n.ToString(), false);
                    k.DeleteValue(n + ".settings", false);
                }
        }

        [Fact]
        public void ShippedSettingsLoadEveryGroup()
        {
            var c = new XmonAgentConfiguration();
            c.Update();
            Assert.Equal(1u, c.timeStamp_XMON_RUNTIME);
            Assert.Equal("/tmp/xmon/Replay", c.ReplayDirectoryPath);
            Assert.True(c.GreylistingEnabled && c.DkimSign && c.AsNdrDrop);
            Assert.Equal(new[] { 1u, 554u, 1u }, new[] { c.InitialWaitRetryPeriod_m, c.SmtpRejectResponseStatusCode, c.QuarantineType });
            Assert.Equal("quarantine@example.com", c.QuarantineMailbox);
            Assert.Equal(new[] { "example.com" }, c.DkimDomainsToSign);
            Assert.Empty(c.ArcTrustedSealersList);
            Assert.False(c.LogDiagnostic);
        }

        [Fact]
        public void GroupLoadsOnlyWhenItsTimestampRises()
        {
            var c = new XmonAgentConfiguration();
            c.Update();
            Set(700, 1, "{\"ReplayDirectoryPath\":\"/a\"}");
            c.Update();
            Assert.Equal("/tmp/xmon/Replay", c.ReplayDirectoryPath);
            Set(700, 2, "{\"ReplayDirectoryPath\":\"/a\"}");
            c.Update();
            Assert.Equal("/a", c.ReplayDirectoryPath);
        }

        [Fact]
        public void MissingKeyStopsThePassAndLeavesLaterGroupsForTheNext()
        {
            var c = new XmonAgentConfiguration();
            c.Update();
            Set(204, 2, "{\"Type\":2}");
            Set(700, 2, "{\"ReplayDirectoryPath\":\"/b\"}");
            c.Update();
            Assert.Equal(2u, c.QuarantineType);
            Assert.Equal(2u, c.timeStamp_XMON_QUARANTINE);
            Assert.Equal("/tmp/xmon/Replay", c.ReplayDirectoryPath);
            c.Update();
            Assert.Equal("/b", c.ReplayDirectoryPath);
            Assert.Equal("quarantine@example.com", c.QuarantineMailbox);
        }

        [Fact]
        public void LogDiagnosticNeedsBothSwitches()
        {
            string sAgentOn = Shipped(201).Replace("\"WriteLogDiagnosticAgent\": 0", "\"WriteLogDiagnosticAgent\": 1");
            var c = new XmonAgentConfiguration();
            Set(201, 1, sAgentOn);
            c.Update();
            Assert.False(c.LogDiagnostic);
            Set(300, 2, "{\"WriteLogDiagnostic\":1}");
            c.Update();
            Assert.True(c.LogDiagnostic);
            Set(201, 2, Shipped(201));
            c.Update();
            Assert.False(c.LogDiagnostic);
        }
    }

    public class SharedTempStream
    {
        [Theory]
        [InlineData(1000, false)]
        [InlineData(1000, true)]
        [InlineData(2000000, false)]
        [InlineData(2000000, true)]
        public void AgentWritesScannerReads(int nSize, bool bEncrypt)
        {
            string sTemp = Path.Combine(Path.GetTempPath(), "xmon-tests");
            byte[] arrData = new byte[nSize];
            new Random(nSize).NextBytes(arrData);
            string sFile;

            using (var w = new SOLVEREN.CSharedTempStream(sTemp, "SOLVEREN\\XMON\\", "TA", (uint)nSize, new CStreamLog(), 1048576u, 1024u, "XmonAgent", bEncrypt))
            {
                Assert.Equal((uint)nSize, w.Write(new MemoryStream(arrData)));
                Assert.Equal(1024u, w.DataOffset);
                Assert.Equal(nSize < 1048576, w.ShmemName != null);
                Assert.Equal(w.ShmemName == null, w.FilePath != null);
                Assert.Equal(bEncrypt, w.DataSize != nSize);
                sFile = w.FilePath;
                if (sFile != null)
                {
                    Assert.StartsWith(Path.Combine(sTemp, "SOLVEREN", "XMON", "TA"), sFile);
                    byte[] arrStored = File.ReadAllBytes(sFile).Skip(1024).Take(64).ToArray();
                    Assert.Equal(bEncrypt, !arrStored.SequenceEqual(arrData.Take(64)));
                }

                using (var r = new SOLVEREN.CSharedTempStream("", "SOLVEREN\\XMON\\", "TA", 0, new CStreamLog(), 1048576u, 1024u, "XmonCom", false))
                {
                    r.Update(w.ShmemName ?? w.FilePath, (uint)nSize);
                    var cOut = new MemoryStream();
                    r.Read(cOut);
                    Assert.Equal(arrData, cOut.ToArray());
                }
            }

            Assert.True(sFile == null || !File.Exists(sFile));
        }
    }

    public class IPRangeLists
    {
        class FakeScanner : IMailScanner2, IMailScannerServices
        {
            public byte[] Reply;
            public List<uint> BufferSizes = new List<uint>();
            public void Scan(string[] a, uint[] b, IMailScannerReply2 c, int d, int e) => throw new InvalidOperationException();
            public void LogText(string s) { }
            public void LogTextById(uint n) { }

            public void Ioctl(uint nDomain, uint nCode, IntPtr pIn, uint nIn, IntPtr pOut, uint nOutSize, out uint nReturned, out uint nResult)
            {
                Assert.Equal(0u, nDomain);
                Assert.Equal((uint)_MAILSCANNER_IOCTL_CODE.MAILSCANNER_IOCTL_CODE_IP_RANGE_LIST, nCode);
                BufferSizes.Add(nOutSize);
                byte[] arrAnswer = Reply.Length <= nOutSize ? Reply : BitConverter.GetBytes((uint)Reply.Length);
                Marshal.Copy(arrAnswer, 0, pOut, arrAnswer.Length);
                nReturned = (uint)arrAnswer.Length;
                nResult = 0;
            }
        }

        // Header (116 bytes): size, IP4 counts, IP4 offsets, IP6 counts, IP6 offsets (7 uints each).
        static byte[] BuildReply(List<IP4_RANGE>[] arrIP4, byte[][] arrIP6)
        {
            var m = new MemoryStream();
            var w = new BinaryWriter(m);
            uint[] h = new uint[29];
            w.Write(new byte[116]);
            for (int i = 0; i < 7; i++)
            {
                h[1 + i] = (uint)arrIP4[i].Count;
                h[8 + i] = (uint)m.Length;
                arrIP4[i].ForEach(r => { w.Write(r.m_dwFrom); w.Write(r.m_dwTo); });
                h[15 + i] = arrIP6[i] == null ? 0u : 1u;
                h[22 + i] = (uint)m.Length;
                w.Write(arrIP6[i] ?? new byte[0]);
            }
            h[0] = (uint)m.Length;
            byte[] arrReply = m.ToArray();
            Buffer.BlockCopy(h, 0, arrReply, 0, 116);
            return arrReply;
        }

        [Fact]
        public unsafe void ScannerReplyReplacesEveryList()
        {
            var arrIP4 = Enumerable.Range(0, 7).Select(_ => new List<IP4_RANGE>()).ToArray();
            arrIP4[0].Add(new IP4_RANGE { m_dwFrom = 0x0A000000, m_dwTo = 0x0AFFFFFF });
            for (uint n = 0; n < 600; n++)
                arrIP4[6].Add(new IP4_RANGE { m_dwFrom = 0xC0A80000 + n, m_dwTo = 0xC0A80000 + n });
            var arrIP6 = new byte[7][];
            arrIP6[2] = Enumerable.Range(0, 32).Select(n => (byte)n).ToArray();
            var cScanner = new FakeScanner { Reply = BuildReply(arrIP4, arrIP6) };

            var cConfiguration = new XmonAgentConfiguration();
            cConfiguration.m_lstIP4[1].Add(new IP4_RANGE { m_dwFrom = 1, m_dwTo = 2 });
            cConfiguration.m_lstIP6[1].Add(new IP6_RANGE());

            // A factory without its constructor (which connects to the real scanner); the stop
            // event is set, so the thread makes one pass.
            var cFactory = (XmonSmtpAgentFactory)FormatterServices.GetUninitializedObject(typeof(XmonSmtpAgentFactory));
            void SetField(string sName, object o) => typeof(XmonSmtpAgentFactory).GetField(sName, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(cFactory, o);
            SetField("m_cConfiguration", cConfiguration);
            SetField("m_cEventStopBackgroundThread", new ManualResetEvent(true));
            SetField("m_cMailScannerSyncObject", new object());
            SetField("m_cMailScanner", cScanner);
            SetField("m_cMailScannerServices", cScanner);
            typeof(XmonSmtpAgentFactory).GetMethod("ThreadLoadSettings", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(cFactory, null);

            Assert.Equal(new uint[] { 4096, (uint)cScanner.Reply.Length }, cScanner.BufferSizes);
            for (int i = 0; i < 7; i++)
            {
                Assert.Equal(arrIP4[i], cConfiguration.m_lstIP4[i]);
                Assert.Equal(arrIP6[i] == null ? 0 : 1, cConfiguration.m_lstIP6[i].Count);
            }
            IP6_RANGE r6 = cConfiguration.m_lstIP6[2][0];
            byte[] arrGot = new byte[32];
            for (int n = 0; n < 32; n++)
                arrGot[n] = n < 16 ? r6.m_bFrom[n] : r6.m_bTo[n - 16];
            Assert.Equal(arrIP6[2], arrGot);
        }
    }
}
