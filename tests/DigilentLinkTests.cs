/*
 * Runs the Digilent-backed link and the raw Digilent packet calls against the single device
 * library loaded into the process. The tests round-trip memory segments through ProcessFrame, read
 * the pause register back after pausing, check that calls fail when the device is reported absent,
 * and check the byte order of 16-bit packets. StandinSetPresent changes device presence for the
 * whole process, so the absent-device test restores it before returning.
 */
using System;
using System.Runtime.InteropServices;
using mirino;
using Xunit;

namespace mirino.Tests
{
    /// <summary>
    /// ivFpgaDigilentLink and Digilent over the dpcutil stand-in (stubs/with-fpga puts it on
    /// LD_LIBRARY_PATH). The process has one device, so these tests stay in one class.
    /// </summary>
    public class DigilentLinkTests
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test gets a link of its own.
        /// </summary>
        readonly ivFpgaDigilentLink link = new ivFpgaDigilentLink(1024);

        /// <summary>
        /// Entry point exported by the dpcutil library; a value of 0 reports the device as absent
        /// and 1 as present.
        /// </summary>
        [DllImport("dpcutil.dll")]
        static extern void StandinSetPresent(int value);

        [Fact]
        public void ProcessFrameReadsBackShortAndMultiPacketSegments()
        {
            var testbench = new ivFpgaTestbench(link);
            var shortWrite = new ivFpgaMemorySegment(300000, 0, true) { Data = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 } };
            // At 2500 bytes this write is larger than the 1024 passed to the link, so it exercises
            // the multi-packet path named by the test.
            var longWrite = new ivFpgaMemorySegment(310000, 0, true) { Data = new byte[2500] };
            // The byte cast wraps modulo 256, so for example i = 40 gives 280, stored as 24; the
            // varied pattern exposes chunks placed at the wrong offset.
            for (int i = 0; i < longWrite.Data.Length; i++)
                longWrite.Data[i] = (byte)(i * 7);
            var shortRead = new ivFpgaMemorySegment(300000, 10, true);
            var longRead = new ivFpgaMemorySegment(310000, 2500, true);

            testbench.ProcessFrame(new[] { shortWrite, longWrite }, new[] { shortRead, longRead });

            Assert.Equal(shortWrite.Data, shortRead.Data);
            Assert.Equal(longWrite.Data, longRead.Data);
        }

        [Fact]
        public void ReadRegisterSeesPauseAndUnpause()
        {
            var testbench = new ivFpgaTestbench(link);
            testbench.PauseEngine(0);
            Assert.Equal(1, link.ReadRegister(ivFpgaTestbench.RegAddrPauseEngine));
            testbench.UnpauseEngine(0);
            Assert.Equal(0, link.ReadRegister(ivFpgaTestbench.RegAddrPauseEngine));
        }

        [Fact]
        public void UnpluggedDeviceFailsInsteadOfReturningZeros()
        {
            var digilent = new Digilent();
            StandinSetPresent(0);
            try
            {
                // xUnit's Assert.Throws matches the exact type, so each call must throw Exception
                // itself and not a subclass.
                Assert.Throws<Exception>(() => new Digilent());
                Assert.Throws<Exception>(() => link.WriteRegister(ivFpgaTestbench.RegAddrPauseEngine, 1));
                Assert.Throws<Exception>(() => digilent.ReadPacketU8(7, 4));
            }
            finally
            {
                // Presence is restored even when an assertion fails, so the other tests still find
                // a device.
                StandinSetPresent(1);
            }
        }

        [Fact]
        public void U16PacketsTravelHighByteFirst()
        {
            var digilent = new Digilent();
            digilent.WritePacket(7, new ushort[] { 0x1234, 0xabcd });
            // 0x1234 arrives as 0x12 followed by 0x34.
            Assert.Equal(new byte[] { 0x12, 0x34, 0xab, 0xcd }, digilent.ReadPacketU8(7, 4));

            digilent.WritePacket(7, new ushort[] { 0x1234, 0xabcd });
            Assert.Equal(new ushort[] { 0x1234, 0xabcd }, digilent.ReadPacketU16(7, 2));
        }
    }
}
