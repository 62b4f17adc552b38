/*
 * Integration tests that run the DNS server in Program on loopback and talk to it with an ARSoft
 * DnsClient. xunit builds a new class instance for each test, so the constructor starts a fresh
 * Program and Dispose stops it. Tests change records through RFC 2136 dynamic update messages
 * built by send and add. They then check the return codes, the answers over UDP and TCP, and the
 * OnUpdatedDNS event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using ARSoft.Tools.Net;
using ARSoft.Tools.Net.Dns;
using ARSoft.Tools.Net.Dns.DynamicUpdate;
using Xunit;

namespace Keysight.DNSServer.Tests
{
    // One class: the tests share port 53, so xunit runs them one after another.
    public class ProgramTests : IDisposable
    {
        private readonly Program program = new Program();
        /// <summary>
        /// The timeout is 2000 ms, so a test fails quickly instead of hanging when the server does
        /// not answer.
        /// </summary>
        private readonly DnsClient client = new DnsClient(IPAddress.Loopback, 2000);

        public ProgramTests()
        {
            program.Start(0);
        }

        public void Dispose()
        {
            program.Stop();
        }

        /// <summary>
        /// Wraps a single update in an update message whose zone section is the given zone and
        /// returns only the response code.
        /// </summary>
        private ReturnCode send(String zone, UpdateBase update)
        {
            DnsUpdateMessage msg = new DnsUpdateMessage { ZoneName = DomainName.Parse(zone) };
            msg.Updates.Add(update);
            return client.SendUpdate(msg).ReturnCode;
        }

        private ReturnCode add(String zone, String name, String address)
        {
            // Every added record is an A record with a 60-second TTL.
            return send(zone, new AddRecordUpdate(new ARecord(DomainName.Parse(name), 60, IPAddress.Parse(address))));
        }

        private ReturnCode resolve(String name, RecordType type = RecordType.A)
        {
            return client.Resolve(DomainName.Parse(name), type).ReturnCode;
        }

        [Fact]
        public void AddedNameIsAnsweredOverUdpAndTcp()
        {
            Assert.Equal(ReturnCode.NoError, add("uxm.info", "host1.uxm.info", "10.1.2.3"));
            Assert.Equal(ReturnCode.NoError, add("uxm0.info", "host1.uxm0.info", "10.1.2.9"));
            // A second client that uses only the TCP transport, so the same lookup is checked over
            // both protocols.
            DnsClient tcp = new DnsClient(new[] { IPAddress.Loopback }, new IClientTransport[] { new TcpClientTransport() }, true, 2000);
            foreach (DnsClient c in new[] { client, tcp })
            {
                ARecord answer = c.Resolve(DomainName.Parse("host1.uxm.info")).AnswerRecords.OfType<ARecord>().Single();
                Assert.Equal(IPAddress.Parse("10.1.2.3"), answer.Address);
            }
            // host1 also exists in uxm0.info, so this checks that the second zone keeps its own
            // address rather than the one in uxm.info.
            Assert.Equal(IPAddress.Parse("10.1.2.9"), client.Resolve(DomainName.Parse("host1.uxm0.info")).AnswerRecords.OfType<ARecord>().Single().Address);
        }

        [Fact]
        public void AaaaQueryAnswersTheAddressIPv4Mapped()
        {
            add("uxm.info", "host1.uxm.info", "10.1.2.3");
            AaaaRecord answer = client.Resolve(DomainName.Parse("host1.uxm.info"), RecordType.Aaaa).AnswerRecords.OfType<AaaaRecord>().Single();
            // The server answers an AAAA query for an A-only name with the IPv4-mapped form, here
            // ::ffff:10.1.2.3.
            Assert.Equal(IPAddress.Parse("::ffff:10.1.2.3"), answer.Address);
        }

        [Fact]
        public void BothKindsOfDeleteRemoveTheName()
        {
            add("uxm.info", "host1.uxm.info", "10.1.2.3");
            add("uxm.info", "host2.uxm.info", "10.1.2.4");
            // Deletes the whole A record set by name and type, with no address given.
            Assert.Equal(ReturnCode.NoError, send("uxm.info", new DeleteAllRecordsUpdate(DomainName.Parse("host1.uxm.info"), RecordType.A)));
            // Deletes one exact record, matched by name and address; RFC 2136 requires TTL 0 on
            // records in a delete.
            Assert.Equal(ReturnCode.NoError, send("uxm.info", new DeleteRecordUpdate(new ARecord(DomainName.Parse("host2.uxm.info"), 0, IPAddress.Parse("10.1.2.4")))));
            Assert.Equal(ReturnCode.NxDomain, resolve("host1.uxm.info"));
            Assert.Equal(ReturnCode.NxDomain, resolve("host2.uxm.info"));
        }

        [Fact]
        public void OnUpdatedDNSIsRaisedOnceForAnAddedName()
        {
            List<String> raised = new List<String>();
            program.OnUpdatedDNS += (newName, ipAddress) => raised.Add(newName + " " + ipAddress);
            add("uxm.info", "host2.uxm.info", "10.1.2.4");
            // Repeating the same add must not raise the event a second time.
            add("uxm.info", "host2.uxm.info", "10.1.2.4");
            Assert.Equal(new[] { "host2.uxm.info 10.1.2.4" }, raised);
        }

        [Fact]
        public void RefusedRequestsGetTheirReturnCodes()
        {
            add("uxm.info", "host1.uxm.info", "10.1.2.3");
            // A duplicate add gets YXRRSet. A zone the server does not hold gets NotZone. AAAA
            // updates, MX queries and NOTIFY messages all get NotImplemented.
            Assert.Equal(ReturnCode.YXRRSet, add("uxm.info", "host1.uxm.info", "10.1.2.3"));
            Assert.Equal(ReturnCode.NotZone, add("example.com", "host1.example.com", "10.1.2.3"));
            Assert.Equal(ReturnCode.NotImplemented, send("uxm.info", new AddRecordUpdate(new AaaaRecord(DomainName.Parse("host6.uxm.info"), 60, IPAddress.IPv6Loopback))));
            Assert.Equal(ReturnCode.NxDomain, resolve("nope.uxm.info"));
            Assert.Equal(ReturnCode.NxDomain, resolve("www.example.org"));
            Assert.Equal(ReturnCode.NotImplemented, resolve("host1.uxm.info", RecordType.Mx));
            DnsMessage notify = new DnsMessage { OperationCode = OperationCode.Notify };
            notify.Questions.Add(new DnsQuestion(DomainName.Parse("uxm.info"), RecordType.Soa, RecordClass.INet));
            Assert.Equal(ReturnCode.NotImplemented, client.SendMessage(notify).ReturnCode);
        }

        [Fact]
        public void NoAnswerComesAfterStop()
        {
            add("uxm.info", "host1.uxm.info", "10.1.2.3");
            program.Stop();
            // A short 500 ms timeout; Resolve returns null when no response arrives.
            Assert.Null(new DnsClient(IPAddress.Loopback, 500).Resolve(DomainName.Parse("host1.uxm.info")));
        }
    }
}
