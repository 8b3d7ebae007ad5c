/*
 * Checks MeterAnalysis, which collects bytes from addByte, finds frames in them and raises
 * DataChange with a decoded DataInformation for each frame. Payload gives a baseline 18-byte
 * payload and Frame wraps it. Each test changes a few payload bytes and asserts on the decoded
 * texts, numbers, flags and modes. Feed runs its reads through a fresh analyzer and returns every
 * frame raised, so a dropped frame shows up as a shorter list.
 */
using System.Collections.Generic;
using System.Linq;
using Meter3383Library;
using Xunit;

namespace DT3383New.Tests
{
    public class MeterAnalysisTests
    {
        // Digit codes of the main table: 1, 2, 3, 4, 5.
        static readonly byte[] Digits12345 = { 0x0A, 0xBC, 0x9E, 0x4E, 0xD6 };

        /// <summary>An 18-byte payload showing 1.2345 on the main display, with mode MODE_V.</summary>
        public static byte[] Payload()
        {
            // The tests expect byte 5 = 0x01 to put the point after the first digit and byte 16 =
            // 0x7F to select MODE_V; the five digit codes fill bytes 7 to 11.
            byte[] payload = new byte[18];
            payload[5] = 0x01;
            Digits12345.CopyTo(payload, 7);
            payload[16] = 0x7F;
            return payload;
        }

        /// <summary>0xD5, one more byte, the length high byte first, the payload, 0x0D.</summary>
        public static byte[] Frame(byte[] payload, byte terminator = 0x0D)
        {
            // For the 18-byte payload this gives D5 00 00 12, then the payload, then 0D: 23 bytes
            // in all.
            return new byte[] { 0xD5, 0x00, (byte)(payload.Length >> 8), (byte)payload.Length }
                .Concat(payload).Concat(new[] { terminator }).ToArray();
        }

        static List<DataInformation> Feed(params byte[][] reads)
        {
            var analysis = new MeterAnalysis();
            var frames = new List<DataInformation>();
            analysis.DataChange += frames.Add;
            foreach (byte[] read in reads)
                analysis.addByte(read);
            return frames;
        }

        static DataInformation Decode(byte[] payload)
        {
            return Assert.Single(Feed(Frame(payload)));
        }

        [Fact]
        public void AFrameIsDecodedIntoTextsNumberFlagsAndMode()
        {
            byte[] payload = Payload();
            payload[6] = 0x11;   // AUTO, AC
            payload[14] = 0x02;  // V

            DataInformation data = Decode(payload);

            Assert.Equal("1.2345", data.ShowData1);
            Assert.Equal(1.2345f, data.Data1);
            Assert.Equal("", data.ShowData2);
            Assert.True(data.AUTO);
            Assert.True(data.AC);
            Assert.False(data.DC);
            Assert.True(data.CapitalV);
            Assert.Equal(Main.MODE_V, data.main);
            Assert.Equal(Sub.None, data.sub);
        }

        [Fact]
        public void BytesBeforeTheSyncByteAndBadFramesAreDropped()
        {
            byte[] good = Frame(Payload());
            byte[] badTerminator = Frame(Payload(), 0x00);
            byte[] shortPayload = Frame(new byte[17]);

            // Stray bytes before 0xD5 are skipped, even one that equals the 0x0D terminator.
            Assert.Single(Feed(new byte[] { 0x01, 0x0D, 0x33 }.Concat(good).ToArray()));
            // A frame whose last byte isn't 0x0D is dropped, and the good frame behind it still
            // decodes.
            Assert.Equal("1.2345", Assert.Single(Feed(badTerminator.Concat(good).ToArray())).ShowData1);
            Assert.Single(Feed(shortPayload.Concat(good).ToArray()));
            // A 17-byte payload yields no frame, even though it is complete and correctly
            // terminated.
            Assert.Empty(Feed(shortPayload));
        }

        [Fact]
        public void FramesAreDecodedAsSoonAsTheyAreCompleteAndRemovedWhole()
        {
            byte[] first = Payload();
            first[14] = 0xD5;    // a sync byte among the frame's last bytes
            byte[] frame = Frame(first);
            byte[] second = Payload();
            second[7] = 0xF6;    // 6

            var analysis = new MeterAnalysis();
            var frames = new List<DataInformation>();
            analysis.DataChange += frames.Add;

            analysis.addByte(frame.Take(10).ToArray());
            Assert.Empty(frames);
            analysis.addByte(frame.Skip(10).ToArray());
            Assert.Single(frames);
            analysis.addByte(Frame(second));

            Assert.Equal(new[] { "1.2345", "6.2345" }, frames.Select(f => f.ShowData1));
            // The 0xD5 at payload byte 14 lies inside the first frame. Because frames are removed
            // whole, it doesn't start a false frame, and the pair still gives exactly two.
            Assert.Equal(2, Feed(frame.Concat(Frame(second)).ToArray()).Count);
        }

        [Fact]
        public void DecimalPointComesFromTheLowestSetBitOfByte5()
        {
            byte[] payload = Payload();
            payload[5] = 0x04;

            DataInformation data = Decode(payload);

            // Tracing byte 5: 0x01 gives 1.2345, 0x02 gives 12.345 in the minus test, 0x04 gives
            // 123.45, and 0x00 gives no point, 12345.
            Assert.Equal("123.45", data.ShowData1);
            Assert.Equal(123.45f, data.Data1);

            payload[5] = 0x00;
            Assert.Equal("12345", Decode(payload).ShowData1);
        }

        [Fact]
        public void BothDisplaysCarryTheirMinusSigns()
        {
            byte[] payload = Payload();
            payload[5] = 0x02;
            payload[6] = 0x40;                   // minus on the main display
            payload[4] = 0x0B;                   // 1, with the secondary display's minus
            new byte[] { 0xCB, 0xF9, 0xE4, 0x6D }.CopyTo(payload, 0);   // 2 .3 4 5

            DataInformation data = Decode(payload);

            // ShowData2 stops being empty once bytes 0 to 4 hold digit codes, and Data2 follows
            // that text together with its sign.
            Assert.Equal("-12.345", data.ShowData1);
            Assert.Equal(-12.345f, data.Data1);
            Assert.Equal("-12.345", data.ShowData2);
            Assert.Equal(-12.345f, data.Data2);
        }

        [Fact]
        public void AnOverloadDisplayReadsAs100000()
        {
            byte[] payload = Payload();
            payload[10] = 0x70;   // L

            DataInformation data = Decode(payload);

            Assert.Contains("L", data.ShowData1);
            // The overload text keeps its L, while the number becomes 100000.
            Assert.Equal(100000f, data.Data1);
        }

        [Fact]
        public void SubModeIsDecodedOnlyInModeRbd()
        {
            byte[] payload = Payload();
            // 0xFD in byte 16 selects MODE_RBD, and byte 17 = 3 then gives Sub.Cap. With 0x7F, the
            // same byte 17 is ignored and sub stays None.
            payload[16] = 0xFD;
            payload[17] = 3;
            DataInformation rbd = Decode(payload);
            payload[16] = 0x7F;
            DataInformation volts = Decode(payload);

            Assert.Equal(Main.MODE_RBD, rbd.main);
            Assert.Equal(Sub.Cap, rbd.sub);
            Assert.Equal(Main.MODE_V, volts.main);
            Assert.Equal(Sub.None, volts.sub);
        }
    }
}
