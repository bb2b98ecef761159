/*
 * Tests the XmonShared helpers by calling them the way the agents do, on a host mail item built
 * from raw MIME text. Most tests load the Plain message through Item and then check one group of
 * helpers: header lookup and removal, recipient, attachment and link lists, IP range matching,
 * quarantine notices, replay-directory output, health-mailbox detection, safe lists and NDR header
 * extraction. The Quarantine helper calls BeginQuarantineMail, CopyStream and EndQuarantineMail in
 * that order on one stream, then rewinds it and parses it with MimeKit so the tests can check its
 * structure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Email;
using Microsoft.Exchange.Data.Transport.Host;
using MimeKit;
using Xunit;
using XmonAgent;

namespace Security.Tests
{
    /// <summary>XmonShared through the calls the agents make.</summary>
    public class XmonSharedTests
    {
        /// <summary>
        /// Two To addresses (one with a display name), one Cc, a repeated X-Test header, an HTML
        /// part with an &amp;amp;-escaped link and a bare URL followed by a period, and a PDF
        /// attachment. Header order matters: the test that reads index 3 of GetMailHeaders expects
        /// Subject there.
        /// </summary>
        private const string Plain =
            "From: Alice <alice@example.com>\r\nTo: bob@contoso.com, Carol <carol@contoso.com>\r\nCc: dave@contoso.com\r\n" +
            "Subject: Hello\r\nMessage-ID: <abc@example.com>\r\nX-Test: one\r\nX-Test: two\r\nMIME-Version: 1.0\r\n" +
            "Content-Type: multipart/mixed; boundary=\"b1\"\r\n\r\n" +
            "--b1\r\nContent-Type: text/html\r\n\r\n<a href=\"http://a.example/x?a=1&amp;b=2\">x</a> see https://b.example/p.\r\n" +
            "--b1\r\nContent-Type: application/pdf; name=\"doc.pdf\"\r\nContent-Disposition: attachment; filename=\"doc.pdf\"\r\n" +
            "Content-Transfer-Encoding: base64\r\n\r\nJVBERg==\r\n--b1--\r\n";

        /// <summary>
        /// When no recipients are passed, the params array is empty and the envelope falls back to
        /// bob and carol. Passing "&lt;&gt;" as the sender gives an item with an empty envelope
        /// sender.
        /// </summary>
        private static HostMailItem Item(string mime, string sender = "alice@example.com", params string[] recipients)
        {
            var cItem = new HostMailItem(sender, recipients.Length > 0 ? recipients : new[] { "bob@contoso.com", "carol@contoso.com" });
            cItem.Load(Encoding.UTF8.GetBytes(mime));
            return cItem;
        }

        [Fact]
        public void HeaderLookupAndRemoval()
        {
            HostMailItem cItem = Item(Plain);
            var cDoc = cItem.Message.MimeDocument;
            Assert.Equal("<abc@example.com>", XmonShared.GetHeaderValue(cDoc, "Message-ID", false));
            Assert.Equal("", XmonShared.GetHeaderValue(cDoc, "X-Absent", false));
            // With the flag set, the Content-Type value is expected to keep its boundary
            // parameter, quotes included.
            Assert.Equal("multipart/mixed; boundary=\"b1\"", XmonShared.GetHeaderValue(cDoc, "Content-Type", true));
            // Each entry has the form "Name: value" and keeps document order, so both X-Test lines
            // appear, and From, To, Cc, Subject puts Subject at index 3.
            Assert.Contains("X-Test: two", XmonShared.GetMailHeaders(cDoc.RootPart.Headers));
            Assert.Equal("Subject: Hello", XmonShared.GetMailHeaders(cDoc.RootPart.Headers)[3]);

            // The lookup must then return empty, so the second X-Test occurrence has to be removed
            // along with the first.
            XmonShared.RemoveHeader(cDoc, "X-Test");
            Assert.Equal("", XmonShared.GetHeaderValue(cDoc, "X-Test", false));
            Assert.Equal("abc@example.com", XmonShared.RemoveHtmlChars(XmonShared.GetHeaderValue(cDoc, "Message-ID", false)));
        }

        [Fact]
        public void RecipientAttachmentAndLinkLists()
        {
            HostMailItem cItem = Item(Plain);
            Assert.Equal("bob@contoso.com;carol@contoso.com", XmonShared.GetRecipients(cItem));
            Assert.Equal("bob@contoso.com;carol@contoso.com", XmonShared.GetRecipients(cItem.Message.To));
            Assert.Equal("dave@contoso.com", XmonShared.GetRecipients(cItem.Message.Cc));
            Assert.Equal("", XmonShared.GetRecipients((EmailRecipientCollection)null));
            Assert.Equal("doc.pdf", XmonShared.GetAttachmentNames(cItem.Message.Attachments));
            // "&amp;" comes back as "&", the period after the bare URL is not kept, and the links
            // follow their order in the body.
            Assert.Equal("http://a.example/x?a=1&b=2;https://b.example/p", XmonShared.GetDocumentReferenceLinks(cItem.Message.MimeDocument));
        }

        /// <summary>
        /// Both strings must be IPv6 literals, because the loop reads 16 bytes from each parsed
        /// address into the fixed buffers. Indexing those buffers needs the unsafe context.
        /// </summary>
        private static unsafe IP6_RANGE Range6(string from, string to)
        {
            var cRange = new IP6_RANGE();
            byte[] arrFrom = IPAddress.Parse(from).GetAddressBytes(), arrTo = IPAddress.Parse(to).GetAddressBytes();
            for (int i = 0; i < 16; i++)
            {
                cRange.m_bFrom[i] = arrFrom[i];
                cRange.m_bTo[i] = arrTo[i];
            }
            return cRange;
        }

        [Fact]
        public void IPRangeMatching()
        {
            var lst4 = new List<IP4_RANGE> { new IP4_RANGE { m_dwFrom = 0x0A000000, m_dwTo = 0x0A0000FF }, new IP4_RANGE { m_dwFrom = 0xC0A80105, m_dwTo = 0xC0A80105 } };
            var lst6 = new List<IP6_RANGE> { Range6("2001:db8::", "2001:db8::ffff") };
            Func<string, bool> fnCheck = s => XmonShared.CheckIPAddresses(IPAddress.Parse(s), ref lst4, ref lst6);

            // Both ends of a range are inclusive, as the .0 and .255 cases show.
            Assert.True(fnCheck("10.0.0.0"));
            Assert.True(fnCheck("10.0.0.255"));
            Assert.False(fnCheck("10.0.1.0"));
            Assert.True(fnCheck("192.168.1.5"));
            Assert.False(fnCheck("192.168.1.6"));
            // An IPv4-mapped IPv6 address is still matched against the IPv4 list.
            Assert.True(fnCheck("::ffff:10.0.0.7"));
            Assert.True(fnCheck("2001:db8::1"));
            Assert.True(fnCheck("2001:db8::ffff"));
            // 2001:db8::1:0 is one above 2001:db8::ffff, so it falls just past the range.
            Assert.False(fnCheck("2001:db8::1:0"));
            Assert.False(XmonShared.CheckIPAddresses(null, ref lst4, ref lst6));
        }

        /// <summary>
        /// Each call gets a fresh GUID, which must appear as the local part of the notice's
        /// Message-ID. The stream is rewound before parsing because writing leaves it at the end.
        /// </summary>
        private static MimeMessage Quarantine(HostMailItem cItem, XmonAgentConfiguration cConfig, int nFlags, string[] arrScanParams, out string sId)
        {
            sId = Guid.NewGuid().ToString();
            var cOut = new MemoryStream();
            XmonShared.BeginQuarantineMail(cOut, cItem, XmonShared.GetSenderAddress(cConfig, cItem), arrScanParams, sId, "quarantine@contoso.com", nFlags, new string[6]);
            XmonShared.CopyStream(cItem.GetMimeReadStream(), cOut);
            XmonShared.EndQuarantineMail(cOut, sId);
            cOut.Position = 0;
            return MimeMessage.Load(cOut);
        }

        [Fact]
        public void QuarantineNoticeStructureAndHeaders()
        {
            HostMailItem cItem = Item(Plain);
            // All 22 slots are set to "" so unset parameters are empty, not null. The subject
            // holds a non-ASCII letter to check that it survives encoding, and slot 1 feeds the
            // "Sender's IP address" line.
            string[] arrParams = Enumerable.Repeat("", 22).ToArray();
            arrParams[(int)SMTPParam.ESEADET_SP_SUBJECT] = "Hellö";
            arrParams[(int)SMTPParam.ESEADET_SP_RECIPIENT] = XmonShared.GetRecipients(cItem);
            arrParams[1] = "203.0.113.9";

            // Combining the AV and AS flags yields "Reason: antimalware, antispam" in that order.
            MimeMessage cNotice = Quarantine(cItem, null, (int)(IOFlags.IO_FLAG_REASON_AV | IOFlags.IO_FLAG_REASON_AS), arrParams, out string sId);

            Assert.Equal("alice@example.com", cNotice.From.Mailboxes.Single().Address);
            Assert.Equal("quarantine@contoso.com", cNotice.To.Mailboxes.Single().Address);
            Assert.Equal("Quarantined mail: Hellö", cNotice.Subject);
            Assert.StartsWith(sId + "@", cNotice.MessageId);
            Assert.Equal(XmonAgent.Constants.HEADER_GUID, cNotice.Headers["X-SOLVEREN-Quarantine"]);

            // The notice must be multipart with exactly a quoted-printable text part followed by
            // the original mail attached as a message part.
            var cMixed = Assert.IsType<Multipart>(cNotice.Body);
            Assert.Equal(2, cMixed.Count);
            var cText = Assert.IsType<TextPart>(cMixed[0]);
            Assert.Equal(ContentEncoding.QuotedPrintable, cText.ContentTransferEncoding);
            Assert.StartsWith(XmonAgent.Constants.DEFAULT_AGENT_MESSAGE_QUARANTINE_HEADING.TrimEnd(), cText.Text);
            Assert.Contains("Original recipients: bob@contoso.com;carol@contoso.com", cText.Text);
            Assert.Contains("Reason: antimalware, antispam", cText.Text);
            Assert.Contains("Sender's IP address: 203.0.113.9", cText.Text);

            var cAttached = Assert.IsType<MessagePart>(cMixed[1]);
            Assert.Equal("original_mail.eml", cAttached.ContentDisposition.FileName);
            Assert.True(cAttached.ContentDisposition.IsAttachment);
            Assert.Equal("Hello", cAttached.Message.Subject);
        }

        [Fact]
        public void EmptySenderIsReplaced()
        {
            // Item with sender "<>" gives the empty sender case. With no configuration the
            // constant replacement is used, and a configured ReplaceEmptySender takes precedence
            // over it.
            HostMailItem cItem = Item(Plain, "<>");
            Assert.Equal(XmonAgent.Constants.REPLACE_EMPTY_SENDER, XmonShared.GetSenderAddress(null, cItem));
            var cConfig = new XmonAgentConfiguration { ReplaceEmptySender = "postmaster@contoso.com" };
            Assert.Equal("postmaster@contoso.com", XmonShared.GetSenderAddress(cConfig, cItem));
            // A non-empty sender is returned unchanged even when a replacement is configured.
            Assert.Equal("alice@example.com", XmonShared.GetSenderAddress(cConfig, Item(Plain)));

            // Zero flags and an all-null parameter array still produce a notice, and its From uses
            // the replaced sender.
            MimeMessage cNotice = Quarantine(cItem, cConfig, 0, new string[22], out string sId);
            Assert.Equal("postmaster@contoso.com", cNotice.From.Mailboxes.Single().Address);
        }

        [Fact]
        public void ReplayDirectoryGetsEnvelopeAndMessage()
        {
            // A unique temporary directory keeps the single-file assertion independent of other
            // runs; the finally block deletes it recursively.
            string sDir = Path.Combine(Path.GetTempPath(), "XmonSharedTests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(sDir);
            try
            {
                // The using block closes the load stream before the document is wrapped in an
                // EmailMessage.
                var cDoc = new Microsoft.Exchange.Data.Mime.MimeDocument();
                using (Stream cLoad = cDoc.GetLoadStream())
                {
                    byte[] arrMime = Encoding.ASCII.GetBytes("From: q@contoso.com\r\nTo: a@contoso.com, b@contoso.com\r\nSubject: S\r\n\r\nbody\r\n");
                    cLoad.Write(arrMime, 0, arrMime.Length);
                }
                XmonShared.SendMailViaReplayDirectory(sDir, EmailMessage.Create(cDoc));

                // Exactly one .eml file is expected. An X-Sender line and one X-Receiver line per
                // To address come before the message's own headers.
                string sFile = Assert.Single(Directory.GetFiles(sDir));
                Assert.EndsWith(".eml", sFile);
                string[] arrLines = File.ReadAllLines(sFile);
                Assert.Equal(new[] { "X-Sender: q@contoso.com", "X-Receiver: a@contoso.com", "X-Receiver: b@contoso.com", "From: q@contoso.com" }, arrLines.Take(4));
                // An empty directory path is rejected with InvalidOperationException.
                Assert.Throws<InvalidOperationException>(() => XmonShared.SendMailViaReplayDirectory("", EmailMessage.Create(cDoc)));
            }
            finally
            {
                Directory.Delete(sDir, true);
            }
        }

        [Fact]
        public void HealthMailboxDetection()
        {
            // The prefix match ignores case, since the lowercase "healthmailboxff" counts. Without
            // a specific recipient, every envelope recipient must match.
            HostMailItem cHealth = Item(Plain, "a@contoso.com", "HealthMailbox0a1b2c@contoso.com", "healthmailboxff@contoso.com");
            Assert.True(XmonShared.IsHealthMailboxRecipient(cHealth, null));
            HostMailItem cMixed = Item(Plain, "a@contoso.com", "HealthMailbox0a1b2c@contoso.com", "bob@contoso.com");
            Assert.False(XmonShared.IsHealthMailboxRecipient(cMixed, null));
            // Once a specific recipient is given, only that address decides the result, in both
            // directions.
            Assert.True(XmonShared.IsHealthMailboxRecipient(cMixed, new RoutingAddress("HealthMailbox1@contoso.com")));
            Assert.False(XmonShared.IsHealthMailboxRecipient(cHealth, new RoutingAddress("bob@contoso.com")));
        }

        [Fact]
        public void SafeListsThroughAddressBook()
        {
            var cServer = new HostSmtpServer();
            cServer.AddRecipient("bob@contoso.com", new[] { "example.com" });
            bool bSender = false, bRecipient = false;
            // Only the sender flag is set. The flags are passed by ref and are not reset before
            // the second call, where eve has no address-book entry.
            Assert.True(XmonShared.CheckSafeAddresses(cServer, new RoutingAddress("alice@example.com"), new RoutingAddress("bob@contoso.com"), ref bSender, ref bRecipient));
            Assert.True(bSender);
            Assert.False(bRecipient);
            Assert.False(XmonShared.CheckSafeAddresses(cServer, new RoutingAddress("alice@example.com"), new RoutingAddress("eve@contoso.com"), ref bSender, ref bRecipient));
        }

        [Theory]
        [InlineData("message/rfc822")]
        [InlineData("text/rfc822-headers")]
        public void NdrHeaderFromBounce(string sReturnedType)
        {
            string sBounce =
                "From: postmaster@example.com\r\nTo: alice@contoso.com\r\nSubject: Undeliverable\r\nMIME-Version: 1.0\r\n" +
                "Content-Type: multipart/report; report-type=delivery-status; boundary=\"r\"\r\n\r\n" +
                "--r\r\nContent-Type: text/plain\r\n\r\nDelivery failed.\r\n" +
                "--r\r\nContent-Type: message/delivery-status\r\n\r\nReporting-MTA: dns; example.com\r\n\r\nFinal-Recipient: rfc822; x@example.com\r\nAction: failed\r\nStatus: 5.1.1\r\n" +
                "--r\r\nContent-Type: " + sReturnedType + "\r\n\r\n" +
                "From: alice@contoso.com\r\nTo: x@example.com\r\nMessage-ID: <orig@contoso.com>\r\nX-SOLVEREN-NDR: 0123\r\n abcd\r\nSubject: Hi\r\n\r\nbody\r\n" +
                "--r--\r\n";
            HostMailItem cItem = Item(sBounce, "<>", "alice@contoso.com");
            Assert.Equal("<orig@contoso.com>", XmonShared.GetNdrValue(cItem, "Message-ID"));
            Assert.Equal("0123 abcd", XmonShared.GetNdrValue(cItem, "X-SOLVEREN-NDR"));
            Assert.Equal("", XmonShared.GetNdrValue(cItem, "X-Absent"));
            // An ordinary message with no returned content gives "" even for a header it does
            // carry.
            Assert.Equal("", XmonShared.GetNdrValue(Item(Plain), "Message-ID"));
        }
    }
}
