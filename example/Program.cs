using System;
using System.IO;
using System.Linq;
using System.Net;
using mirino;

// Runs one frame's Y plane (a raw 160x120 file) through the FPGA and prints what it reads back.
// Usage: example FRAME.raw [usb]; the UDP link, the default, goes to FPGA_IP:FPGA_PORT.
ivFpgaDebug link = args.Length > 1 && args[1] == "usb"
    ? new ivFpgaDigilentLink(1024)
    : new ivFpgaEthernetLink(IPAddress.Parse(Environment.GetEnvironmentVariable("FPGA_IP")),
        int.Parse(Environment.GetEnvironmentVariable("FPGA_PORT")), 1024);
var testbench = new ivFpgaTestbench(link);
testbench.Reset();

var frame = new ivFpgaMemorySegment(ivFpgaTestbench.FpgaMem_CUR_FRAME_Y, 0, true) { Data = File.ReadAllBytes(args[0]) };
var frameY = new ivFpgaMemorySegment(ivFpgaTestbench.FpgaMem_CUR_FRAME_Y, 160 * 120, true);
var fgMask = new ivFpgaMemorySegment(ivFpgaTestbench.FpgaMem_FG_MASK, 160 * 120, true);
testbench.ProcessFrame(new[] { frame }, new[] { frameY, fgMask });

foreach (var (name, read) in new[] { ("FpgaMem_CUR_FRAME_Y", frameY), ("FpgaMem_FG_MASK", fgMask) })
    Console.WriteLine($"{name}: {read.Data.Length} bytes, first {string.Join(" ", read.Data.Take(8))}, " +
        $"mean {read.Data.Average(b => b):F1}, same as the frame written: {read.Data.SequenceEqual(frame.Data)}");
