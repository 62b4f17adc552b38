/*
 * Runs a small DNS server that answers A and AAAA queries and accepts dynamic updates for names
 * kept in memory, grouped by zone. Start creates the server and wires each received message to
 * processRequest. processRequest sends queries to processQuery and updates to processUpdate. Both
 * handlers read or change the shared zone dictionary under a lock on it, and both fill in the
 * return code of the message they were given. A successful add raises OnUpdatedDNS with the new
 * name and address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using ARSoft.Tools.Net.Dns;
using ARSoft.Tools.Net.Dns.DynamicUpdate;

namespace Keysight.DNSServer
{
    class Program
    {
        private DnsServer server;
        public event UpdatedDNS OnUpdatedDNS;
        /// <summary>
        /// Maps a zone name to its records, and each record is keyed by the full host name. Start
        /// adds keys in upper case, and every lookup upper-cases the name it searches for.
        /// </summary>
        private readonly Dictionary<String, Dictionary<String, ARecord>> dataBase;

        static void Main(String[] args)
        {
            Program dnsServer = new Program();
            dnsServer.Start(0);
            // Start returns right after the server begins listening, so this loop keeps the
            // process alive.
            while (true)
            {
                System.Threading.Thread.Sleep(5000);
            }
        }
        public Program()
        {
            dataBase = new Dictionary<string, Dictionary<string, ARecord>>();
            dataBase["uxm.info"] = new Dictionary<string, ARecord>();
            dataBase["uxm0.info"] = new Dictionary<string, ARecord>();
        }
        /// <summary>
        /// For unitId 0 this registers the zones UXM0.INFO and UXM.INFO. Each call replaces those
        /// two zones with empty dictionaries and creates a new server.
        /// </summary>
        public void Start(UInt32 unitId)
        {
            String uniqueUnitName;
            String unitName;
            lock (dataBase)
            {
                uniqueUnitName = String.Format("UXM{0}.INFO", unitId);
                unitName = "UXM.INFO";
                dataBase[uniqueUnitName] = new Dictionary<string, ARecord>();
                dataBase[unitName] = new Dictionary<string, ARecord>();
                server = new DnsServer();
                // The handler builds its response synchronously and returns an already completed
                // task.
                server.QueryReceived += (sender, e) => { e.Response = processRequest(e.Query, e.RemoteEndpoint.Address, e.ProtocolType); return System.Threading.Tasks.Task.CompletedTask; };
                server.Start();
                server.ExceptionThrown += onServerExceptionThrown;
            }
        }
        private System.Threading.Tasks.Task onServerExceptionThrown(object sender, ExceptionEventArgs e)
        {
            Console.WriteLine("DnsServerImplementation::onServerExceptionThrown() Unhandled exception {0}", e.Exception);
            return System.Threading.Tasks.Task.CompletedTask;
        }

        public void Stop()
        {
            lock (dataBase)
            {
                server.Stop();
                dataBase.Clear();
            }
        }
        /// <summary>
        /// The incoming message is turned into the response by clearing IsQuery and setting its
        /// return code. The handlers may also add answer records to it. The same object is then
        /// returned.
        /// </summary>
        private DnsMessageBase processRequest(DnsMessageBase query, IPAddress clientAddress, ProtocolType protocolType)
        {
            query.IsQuery = false;
            // A message that is not a DnsMessage, such as a DnsUpdateMessage, has no operation
            // code here, so the ?? operator sends it to the Update branch.
            switch ((query as DnsMessage)?.OperationCode ?? OperationCode.Update)
            {
                case OperationCode.Query:
                    processQuery(query as DnsMessage);
                    break;
                case OperationCode.Update:
                    processUpdate(query as DnsUpdateMessage);
                    break;
                default:
                    Console.WriteLine("DnsServerImplementation::processRequest() Received unknown operation code {0}", (query as DnsMessage).OperationCode);
                    query.ReturnCode = ReturnCode.NotImplemented;
                    break;
            }
            return query;
        }
        /// <summary>
        /// Only the first question is answered. A name that matches no zone makes First throw, a
        /// host missing from its zone makes the indexer throw, and both cases become NxDomain.
        /// </summary>
        private void processQuery(DnsMessage msg)
        {
            DnsQuestion q = msg.Questions[0];
            Console.WriteLine("processQuery() : Received question.{0}", q);
            lock (dataBase)
            {
                try
                {
                    String hostName = q.Name.ToUpper();
                    // Picks the first zone whose key is a suffix of the name. For example,
                    // HOST.UXM0.INFO matches the zone UXM0.INFO.
                    Dictionary<String, ARecord> records = dataBase.First(kvp => hostName.ToUpper().EndsWith(kvp.Key)).Value;
                    DnsRecordBase answer;
                    if (q.RecordType == RecordType.A)
                    {
                        answer = new ARecord(q.Name, 60, records[hostName].Address);
                    }
                    else if (q.RecordType == RecordType.Aaaa)
                    {
                        answer = new AaaaRecord(q.Name, 60, records[hostName].Address.MapToIPv6());
                    }
                    else
                    {
                        Console.WriteLine("DnsServerImplementation::processQuery() Received not implemented record type {0}", q.RecordType);
                        msg.ReturnCode = ReturnCode.NotImplemented;
                        return;                        
                    }
                    msg.AnswerRecords.Add(answer);
                    msg.ReturnCode = ReturnCode.NoError;
                }
                catch (InvalidOperationException)
                {
                    msg.ReturnCode = ReturnCode.NxDomain;
                }
                catch (KeyNotFoundException)
                {
                    msg.ReturnCode = ReturnCode.NxDomain;
                }
            }
        }

        private void processUpdate(DnsUpdateMessage updateMsg)
        {
            if (updateMsg == null)
            {
                updateMsg.ReturnCode = ReturnCode.FormatError;
                return;
            }
            lock (dataBase)
            {
                if (!dataBase.ContainsKey(updateMsg.ZoneName.ToUpper()))
                {
                    updateMsg.ReturnCode = ReturnCode.NotZone;
                    return;
                }
                Dictionary<String, ARecord> zone = dataBase[updateMsg.ZoneName.ToUpper()];

                // Only the first update entry in the message is applied, and any others are
                // ignored.
                UpdateBase up = updateMsg.Updates.FirstOrDefault();
                if ((up as AddRecordUpdate)?.Record is ARecord)
                {
                    AddRecordUpdate addUpdate = up as AddRecordUpdate;
                    // An existing name is never overwritten. Adding it again yields YXRRSet, and
                    // the event is not raised.
                    if (zone.ContainsKey(addUpdate.Name.ToUpper()))
                    {
                        updateMsg.ReturnCode = ReturnCode.YXRRSet;
                        return;
                    }
                    else
                        zone[addUpdate.Name.ToUpper()] = addUpdate.Record as ARecord;
                    OnUpdatedDNS?.Invoke(addUpdate.Name.ToString(false), (addUpdate.Record as ARecord).Address.ToString());
                }
                else if (up is DeleteRecordUpdate || up is DeleteAllRecordsUpdate)
                {
                    // Removing a name that is not present changes nothing, and the update still
                    // ends with NoError.
                    zone.Remove(up.Name.ToUpper());
                }
                else
                {
                    updateMsg.ReturnCode = ReturnCode.NotImplemented;
                    return;
                }
            }
            updateMsg.ReturnCode = ReturnCode.NoError;
        }

        /// <summary>
        /// Receives the added host name and its IPv4 address, both as text.
        /// </summary>
        public delegate void UpdatedDNS(String newName, String ipAddress);

        public void Dispose()
        {
            lock (dataBase)
            {
                server.Stop();
                dataBase.Clear();
            }
        }
    }

    static class DomainNameExtensions
    {
        /// <summary>
        /// Turns a domain name into an upper-case string so it can be compared with the dictionary
        /// keys.
        /// </summary>
        public static String ToUpper(this ARSoft.Tools.Net.DomainName name)
        {
            return name.ToString(false).ToUpper();
        }
    }
}
