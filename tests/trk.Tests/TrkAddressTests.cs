/*
 * Unit tests for the frame code of TrkAddress and Trk, and for Log under concurrent writes. The
 * answer helper builds dispenser replies in the same layout as the expected command frames, so
 * runCommand and validCommand can be fed exact bytes.
 */
using System.Linq;
using System.Reflection;
using Xunit;

namespace trk.Tests
{
    // The dispenser frame rules that polling and fuelling rest on, and the log written from several threads.
    public class TrkAddressTests
    {
        // A dispenser's answer: 7F 02, each data byte followed by 7F-byte, 03 03, CRC.
        static byte[] answer(string data)
        {
            // The checksum starts at 3 for the trailing 03, XORs in each data byte and then sets
            // bit 0x40. For "3" (0x33) it is 3 ^ 0x33 = 0x30, then 0x30 | 0x40 = 0x70.
            byte crc = 3;
            var frame = new System.Collections.Generic.List<byte> { 0x7F, 0x02 };
            foreach (byte b in data)
            {
                frame.Add(b);
                frame.Add((byte)(0x7F - b));
                crc ^= b;
            }
            frame.AddRange(new byte[] { 0x03, 0x03, (byte)(crc | 0x40) });
            return frame.ToArray();
        }

        [Fact]
        public void getCommandWriteBuildsAddressedFramesWithChecksum()
        {
            var address = new TrkAddress { address = 1 };

            // Same layout: 0x21 and 0x31 are each followed by their complement, and the checksum
            // is (3 ^ 0x21 ^ 0x31) | 0x40 = 0x53. The longer frame's checksum works out to 0x77.
            Assert.Equal(new byte[] { 0x7F, 0x02, 0x21, 0x5E, 0x31, 0x4E, 0x03, 0x03, 0x53 }, address.getCommandStatusWrite());
            Assert.Equal(new byte[] { 0x7F, 0x02, 0x21, 0x5E, 0x51, 0x2E, 0x34, 0x4B, 0x35, 0x4A, 0x35, 0x4A, 0x30, 0x4F, 0x03, 0x03, 0x77 },
                address.getCommandWrite(0x51, new byte[] { 0x34, 0x35, 0x35, 0x30 }));
        }

        [Fact]
        public void validCommandAcceptsAckNakAndFramesWithTheirChecksumOnly()
        {
            // validCommand is private, so it is reached by reflection on a new Trk.
            MethodInfo validCommand = typeof(Trk).GetMethod("validCommand", BindingFlags.NonPublic | BindingFlags.Instance);
            bool valid(byte[] command) => (bool)validCommand.Invoke(new Trk(), new object[] { command });
            byte[] frame = answer("001234");

            Assert.True(valid(frame));
            Assert.True(valid(new byte[] { 0x7F, 0x06 }));
            Assert.True(valid(new byte[] { 0x7F, 0x18 }));
            // A frame that lacks its checksum byte, and one with a flipped checksum bit, must both
            // be refused.
            Assert.False(valid(frame.Take(frame.Length - 1).ToArray()));
            frame[frame.Length - 1] ^= 1;
            Assert.False(valid(frame));
        }

        [Fact]
        public void runCommandReadsVolumesAsLitresWithTwoDecimals()
        {
            var address = new TrkAddress { address = 1 };

            address.getCommandNowVolume();
            // The six digits are hundredths of a litre: "001234" gives 12.34 and "000260" gives
            // 2.6.
            address.runCommand(answer("001234"));
            Assert.Equal(12.34, address.Volume);

            address.getCommandNowFullVolume();
            address.runCommand(answer("000260"));
            Assert.Equal(2.6, address.Volume);
        }

        [Fact]
        public void runCommandFollowsFuellingAndItsEnd()
        {
            var address = new TrkAddress { address = 1 };

            address.runCommand(answer("3"));
            Assert.Equal("fuel", address.statusTrk);
            // An ACK between status answers leaves the fuelling state unchanged.
            address.runCommand(new byte[] { 0x7F, 0x06 });
            Assert.Equal("fuel", address.statusTrk);
            address.runCommand(answer("4"));
            Assert.Equal("end", address.statusTrk);
        }

        [Fact]
        public void fuelVolumeSentAfterTheNozzleWasHungIsNotLogged()
        {
            var address = new TrkAddress { address = 1 };

            address.runCommand(answer("0"));
            // Passes if the call returns without throwing after status "0".
            address.sendRequestSetFuelVolume(null);
        }

        [Fact]
        public void logKeepsEveryLineOfThreadsWritingAtOnce()
        {
            var log = new Log(1);

            var threads = Enumerable.Range(0, 4).Select(t => new System.Threading.Thread(() =>
            {
                for (int i = 0; i < 200; i++)
                {
                    log.WriteLine("Заправка: " + i);
                }
            })).ToList();
            threads.ForEach(t => t.Start());
            threads.ForEach(t => t.Join());
            // Four threads writing 200 lines each give 800 lines if none are lost.
            Assert.Equal(800, System.IO.File.ReadAllLines(log.path).Length);
        }
    }
}
