using System.Linq;
using BleStandIn;
using GartaZa;
using Xunit;

namespace GartaZa.Tests
{
    /// <summary>
    /// Drives BleApi against stand-in printers from stubs/, each test at an address of its own.
    /// </summary>
    public class BleApiTests
    {
        /// <summary>BleOpen at the printer's address, then ConnectCheck must be true.</summary>
        static BleApi Open(StandInPrinter printer)
        {
            BleApi api = new BleApi();
            Assert.True(api.BleOpen(printer.Address, 1000));
            Assert.True(api.ConnectCheck(10));
            return api;
        }

        [Fact]
        public void OpenConnectsOnlyToThePrinterAtTheAddress()
        {
            StandInPrinter printer = new StandInPrinter(0x0A01, 50);
            Open(printer);

            BleApi elsewhere = new BleApi();
            Assert.True(elsewhere.BleOpen(0x0A02, 300));
            Assert.False(elsewhere.ConnectCheck(3));
            elsewhere.BleWrite(new byte[] { 1, 2, 3 });
            Assert.Empty(printer.Packets);
        }

        [Fact]
        public void CloseEndsTheLinkAndMayBeRepeated()
        {
            BleApi api = Open(new StandInPrinter(0x0B01, 50));
            api.BleClose();
            Assert.False(api.ConnectCheck(1));
            // A second close must not throw, because xunit fails a test on any exception.
            api.BleClose();
        }

        [Fact]
        public void WriteSendsPacketsOfTwentyInOrder()
        {
            StandInPrinter printer = new StandInPrinter(0x0C01, 50);
            BleApi api = Open(printer);
            byte[] data = Enumerable.Range(0, 45).Select(i => (byte)i).ToArray();

            // The 45 bytes arrive as three packets: indexes 0 to 19, then 20 to 39, then the last
            // 5.
            api.BleWrite(data);
            Assert.Equal(new[] { data[0..20], data[20..40], data[40..45] }, printer.Packets);

            // This writes seven bytes starting at index 5, which is data[5..12]. That is fewer
            // than twenty, so it arrives as one packet, making four in all.
            api.BleWrite(data, 5, 7);
            Assert.Equal(data[5..12], printer.Packets[3]);
            Assert.Equal(4, printer.Packets.Count);
        }

        [Fact]
        public void ReadReturnsWhatThePrinterSent()
        {
            StandInPrinter printer = new StandInPrinter(0x0D01, 50);
            BleApi api = Open(printer);

            printer.Send(new byte[] { 0x10, 0x04, 0x20 });
            byte[] data = new byte[16];
            Assert.Equal(3, api.BleRead(ref data));
            Assert.Equal(new byte[] { 0x10, 0x04, 0x20 }, data[0..3]);
        }

        [Fact]
        public void ReadWithOffsetReturnsTheCountBufferedAndKeepsTheRest()
        {
            StandInPrinter printer = new StandInPrinter(0x0D02, 50);
            BleApi api = Open(printer);
            byte[] sent = Enumerable.Range(1, 10).Select(i => (byte)i).ToArray();
            printer.Send(sent);

            byte[] data = new byte[8];
            // Ten bytes are buffered. The call copies four of them into data[2..6] and returns 10,
            // the count buffered before the read, and the next read returns the six that remain.
            Assert.Equal(10, api.BleRead(ref data, 2, 4));
            Assert.Equal(sent[0..4], data[2..6]);

            byte[] rest = new byte[16];
            Assert.Equal(6, api.BleRead(ref rest));
            Assert.Equal(sent[4..10], rest[0..6]);
        }

        [Fact]
        public void PowerOnAndOffAreSeenByPowerCheck()
        {
            StandInPrinter printer = new StandInPrinter(0x0E01, 50);
            BleApi api = Open(printer);
            Assert.False(api.PowerCheck(3));

            api.PowerOn("AB");
            Assert.Equal("AB", printer.PowerName);
            Assert.True(api.PowerCheck(3));

            api.PowerOff();
            Assert.False(api.PowerCheck(3));
        }

        [Fact]
        public void BatteryCheckGivesTheLevel()
        {
            int capa = 0;
            // Without BleOpen, BatteryCheck returns false and sets the level to -1.
            Assert.False(new BleApi().BatteryCheck(ref capa));
            Assert.Equal(-1, capa);

            BleApi api = Open(new StandInPrinter(0x0F01, 73));
            Assert.True(api.BatteryCheck(ref capa));
            Assert.Equal(73, capa);
        }

        [Fact]
        public void BatteryCheckSkipsAReplyThatIsNotFramedAndAsksAgain()
        {
            StandInPrinter printer = new StandInPrinter(0x0F02, 41);
            BleApi api = Open(printer);
            printer.Send(new byte[] { 0x55 });

            int capa = 0;
            Assert.True(api.BatteryCheck(ref capa));
            Assert.Equal(41, capa);
            Assert.Equal(2, printer.Packets.Count);
        }
    }
}
