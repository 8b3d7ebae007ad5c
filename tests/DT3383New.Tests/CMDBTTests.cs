/*
 * Checks how CMDBT parses the dongle's vendor events by building byte packets, feeding them
 * through commParser and Prase, and collecting the events CMDBT raises. The constructor wires each
 * event into a list or a counter. Notification data goes on to a MeterAnalysis, whose DataChange
 * collects the decoded frames. Each test therefore only sends bytes and then asserts on what was
 * collected. The helpers build device reports, link set-up and tear-down, and notifications around
 * the fixed Address.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DT_3383New;
using Meter3383Library;
using Xunit;

namespace DT3383New.Tests
{
    /// <summary>
    /// CMDBT joined as MainWindow joins it: bytes in through commParser.EnQueueData and Prase,
    /// notification values on to a MeterAnalysis.
    /// </summary>
    public class CMDBTTests
    {
        // Wire order, least significant first; shown as FF:EE:DD:CC:BB:AA.
        static readonly byte[] Address = { 0xAA, 0xBB, 0xCC, 0xDD, 0xEE, 0xFF };

        readonly CMDBT cmdBT = new CMDBT();
        readonly MeterAnalysis analysis = new MeterAnalysis();
        readonly List<LinkSlave> devices = new List<LinkSlave>();
        readonly List<ConnectInfo> connects = new List<ConnectInfo>();
        readonly List<ConnectInfo> disconnects = new List<ConnectInfo>();
        readonly List<DataInformation> frames = new List<DataInformation>();
        int scanDone;

        public CMDBTTests()
        {
            cmdBT.OnAddBleDevice += devices.Add;
            cmdBT.OnBleConnectNotify += connects.Add;
            cmdBT.OnBleDisConnectNotify += disconnects.Add;
            cmdBT.OnBleScanCancelNotify += () => scanDone++;
            cmdBT.OnBleDataRecevied += analysis.addByte;
            analysis.DataChange += frames.Add;
        }

        /// <summary>
        /// Each array is one serial read that is queued and parsed at once, so passing several
        /// arrays models data split across reads.
        /// </summary>
        void Receive(params byte[][] reads)
        {
            foreach (byte[] read in reads)
            {
                cmdBT.commParser.EnQueueData(read);
                cmdBT.Prase();
            }
        }

        /// <summary>A vendor event: 0x04 0xFF L, the opcode low byte first, then data.</summary>
        static byte[] VendorEvent(ushort opCode, params byte[][] data)
        {
            byte[] body = data.SelectMany(d => d).ToArray();
            // The length byte counts the two opcode bytes plus the body. For example,
            // LinkTerminated gives 04 FF 06 06 06 00 41 00 13, where length 6 covers a four-byte
            // body.
            return new byte[] { 0x04, 0xFF, (byte)(body.Length + 2), (byte)opCode, (byte)(opCode >> 8) }
                .Concat(body).ToArray();
        }

        static byte[] DeviceInformation(string name)
        {
            // Nine zero bytes come before the name in the advertised data, and the length of that
            // data follows 0xC8.
            byte[] advert = new byte[9].Concat(Encoding.ASCII.GetBytes(name)).ToArray();
            return VendorEvent(0x060D, new byte[] { 0x00, 0x00, 0x00 }, Address,
                new byte[] { 0xC8, (byte)advert.Length }, advert);
        }

        static byte[] LinkEstablished(byte status)
        {
            return VendorEvent(0x0605, new byte[] { status, 0x00 }, Address,
                new byte[] { 0x41, 0x00, 0x28, 0x00, 0x00, 0x00, 0xD0, 0x07, 0x00 });
        }

        static byte[] LinkTerminated()
        {
            return VendorEvent(0x0606, new byte[] { 0x00, 0x41, 0x00, 0x13 });
        }

        static byte[] Notification(byte[] value)
        {
            // The byte before 0x25 0x00 is the value's length plus two, counting those two bytes.
            return VendorEvent(0x051B, new byte[] { 0x00, 0x41, 0x00, (byte)(value.Length + 2), 0x25, 0x00 }, value);
        }

        [Fact]
        public void DeviceInformationReportsTheMeterByNameAndAddress()
        {
            Receive(DeviceInformation("METER 01"));

            LinkSlave meter = Assert.Single(devices);
            Assert.Equal("METER 01", meter.bleName);
            Assert.Equal("FF:EE:DD:CC:BB:AA", meter.addrBDA);
            Assert.Equal(Address, meter.slaveBDA);
            // The connect command carries the address in wire order, not in the displayed order.
            Assert.Equal("01 09 FE 09 00 00 00 AA BB CC DD EE FF", CMDBT.BTEstablish(meter));
        }

        [Fact]
        public void ANameOutsideThePatternIsNotReported()
        {
            // This name differs from the reported one only by the underscore, and that alone keeps
            // the device out of the list.
            Receive(DeviceInformation("METER_01"));

            Assert.Empty(devices);
        }

        [Fact]
        public void DiscoveryDoneStopsTheScan()
        {
            Receive(VendorEvent(0x0601, new byte[] { 0x00, 0x01, 0x00, 0x00 }, Address));
            Receive(VendorEvent(0x0601, new byte[] { 0x00, 0x00 }));

            // Both 0x0601 events, the one with an address and the one without, are counted as a
            // finished scan.
            Assert.Equal(2, scanDone);
        }

        [Fact]
        public void LinkEstablishedReportsHandleAndAddressOnlyOnSuccess()
        {
            // The second event has a non-zero status, so only the first, with status 0x00, is
            // reported. The test expects handle 0x0041 from the 0x41 0x00 pair after the address.
            Receive(LinkEstablished(0x00), LinkEstablished(0x3E));

            ConnectInfo link = Assert.Single(connects);
            Assert.Equal(0x0041, link.handle);
            Assert.Equal("FF:EE:DD:CC:BB:AA", link.bDA);
        }

        [Fact]
        public void LinkTerminatedReportsTheHandle()
        {
            Receive(LinkTerminated());

            Assert.Equal(0x0041, Assert.Single(disconnects).handle);
        }

        [Fact]
        public void AMeterFrameCarriedByTwoNotificationsReachesDataChange()
        {
            byte[] frame = MeterAnalysisTests.Frame(MeterAnalysisTests.Payload());

            // The first 12 frame bytes alone decode nothing; MeterAnalysis keeps them until the
            // second notification completes the frame.
            Receive(Notification(frame.Take(12).ToArray()));
            Assert.Empty(frames);
            Receive(Notification(frame.Skip(12).ToArray()));

            Assert.Equal(1.2345f, Assert.Single(frames).Data1);
        }

        [Fact]
        public void APacketSplitAcrossReadsComesOutWholeAfterStrayBytes()
        {
            byte[] packet = LinkTerminated();

            // The first read holds two stray bytes and the first four packet bytes. The stray
            // bytes are skipped, the packet is joined across the two reads, and the queue ends
            // empty.
            Receive(new byte[] { 0x00, 0x13 }.Concat(packet.Take(4)).ToArray(), packet.Skip(4).ToArray());

            Assert.Equal(0x0041, Assert.Single(disconnects).handle);
            Assert.Equal(0, cmdBT.commParser.GetDataSize());
        }
    }
}
