/*
 * Drives the testbench over the UDP link to the endpoint named by the FPGA_IP and FPGA_PORT
 * environment variables. The tests check that ProcessFrame writes and reads only enabled segments,
 * that GetFrame reads only enabled segments, that pausing sets the pause register, that Reset
 * completes, and that a port with no answer raises ConnectionException. Expected data is
 * regenerated from seeds instead of being kept.
 */
using System;
using System.Net;
using mirino;
using Xunit;

namespace mirino.Tests
{
    /// <summary>
    /// The testbench over ivFpgaEthernetLink and the UDP FPGA stand-in at FPGA_IP:FPGA_PORT
    /// (stubs/with-fpga). Each test binds the port with a link of its own and frees it at the end.
    /// </summary>
    public class EthernetLinkTests : IDisposable
    {
        /// <summary>
        /// These values are parsed once per type, and a missing variable makes Parse throw, which
        /// fails every test in the class.
        /// </summary>
        static readonly IPAddress FpgaIp = IPAddress.Parse(Environment.GetEnvironmentVariable("FPGA_IP"));
        static readonly int FpgaPort = int.Parse(Environment.GetEnvironmentVariable("FPGA_PORT"));
        readonly ivFpgaEthernetLink link = new ivFpgaEthernetLink(FpgaIp, FpgaPort, 1024);
        readonly ivFpgaTestbench testbench;

        public EthernetLinkTests()
        {
            testbench = new ivFpgaTestbench(link);
        }

        public void Dispose()
        {
            // xUnit calls Dispose after each test.
            link.Dispose();
        }

        /// <summary>
        /// The same seed yields the same bytes from Random, so calling Pattern again with that seed
        /// rebuilds the expected data.
        /// </summary>
        static byte[] Pattern(int size, int seed)
        {
            byte[] data = new byte[size];
            new Random(seed).NextBytes(data);
            return data;
        }

        [Fact]
        public void ProcessFrameWritesInPacketsAndReadsBackOnlyEnabledSegments()
        {
            var written = new ivFpgaMemorySegment(1000, 0, true) { Data = Pattern(3000, 1) };
            var disabledWrite = new ivFpgaMemorySegment(100000, 0) { Data = Pattern(500, 2) };
            var readBack = new ivFpgaMemorySegment(1000, 3000, true);
            var readDisabledAddr = new ivFpgaMemorySegment(100000, 500, true);
            var disabledRead = new ivFpgaMemorySegment(1000, 0) { Data = Pattern(100, 3) };

            testbench.ProcessFrame(new[] { written, disabledWrite }, new[] { readBack, readDisabledAddr, disabledRead });

            Assert.Equal(written.Data, readBack.Data);
            // Because disabledWrite was skipped, this address still reads back as 500 zero bytes.
            Assert.Equal(new byte[500], readDisabledAddr.Data);
            // A disabled read segment keeps the Data it was given.
            Assert.Equal(Pattern(100, 3), disabledRead.Data);

            // Null segment arrays are accepted, and the test only requires that this call returns.
            testbench.ProcessFrame(null, null);
        }

        [Fact]
        public void GetFrameReadsEnabledSegments()
        {
            // This writes through the link directly and bypasses the testbench, so GetFrame alone
            // is under test.
            link.WriteToSharedMemory(200000, Pattern(1500, 4));
            var enabled = new ivFpgaMemorySegment(200000, 1500, true);
            var disabled = new ivFpgaMemorySegment(200000, 1500);

            testbench.GetFrame(new[] { enabled, disabled });

            Assert.Equal(Pattern(1500, 4), enabled.Data);
            // The disabled segment is left as 1500 zero bytes.
            Assert.Equal(new byte[1500], disabled.Data);
        }

        [Fact]
        public void PauseAndUnpauseSetThePauseRegister()
        {
            testbench.PauseEngine(0);
            Assert.Equal(1, link.ReadRegister(ivFpgaTestbench.RegAddrPauseEngine));
            testbench.UnpauseEngine(0);
            Assert.Equal(0, link.ReadRegister(ivFpgaTestbench.RegAddrPauseEngine));
        }

        [Fact]
        public void ResetIsAcknowledged()
        {
            // The test passes if Reset returns without throwing.
            testbench.Reset();
        }

        [Fact]
        public void NoAnswerThrowsConnectionException()
        {
            // The test expects nothing to answer on the port one above the configured one.
            var silent = new ivFpgaTestbench(new ivFpgaEthernetLink(FpgaIp, FpgaPort + 1, 1024));
            Assert.Throws<ConnectionException>(() => silent.Reset());
        }
    }
}
