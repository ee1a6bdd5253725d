/*
 * Drives the FPGA debug commands over a data channel opened through the dpcutil library. The
 * wrapper class opens the default device in its constructor and reuses the channel handle for
 * every register call. The link class builds command packets and sends each one as a repeated
 * write to register 0, reading any reply back from register 0. Replies must echo the command byte
 * and end with 0xff, and memory transfers are split into chunks of at most the configured packet
 * length.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;

namespace mirino
{

    /// <summary>
    /// Thin wrapper over the dpcutil DLL for the default device; a call that fails throws with
    /// the error code returned in erc.
    /// </summary>
    public class Digilent
    {
        [DllImport("dpcutil.dll")]
        private static extern bool DpcInit(out int erc);
        [DllImport("dpcutil.dll")]
        private static extern void DpcTerm();
        [DllImport("dpcutil.dll")]
        private static extern int DvmgGetDevCount(out int erc);
        [DllImport("dpcutil.dll")]
        private static extern int DvmgGetDefaultDev(out int erc);
        [DllImport("dpcutil.dll")]
        private static extern bool DvmgGetDevName(int dev_index, StringBuilder dev_name, out int erc);
        [DllImport("dpcutil.dll")]
        private static extern bool DpcOpenData(out int hif, StringBuilder dev_name, out int erc, int trid);
        [DllImport("dpcutil.dll")]
        private static extern bool DpcCloseData(int hif, out int perc);

        [DllImport("dpcutil.dll")]
        private static extern bool DpcPutReg(int hif, byte addr, byte data, out int erc, int trid);
        [DllImport("dpcutil.dll")]
        private static extern bool DpcPutRegRepeat(int hif, byte addr, byte[] data, int cbData, out int perc, int trid);

        [DllImport("dpcutil.dll")]
        private static extern bool DpcGetReg(int hif, byte addr, out byte data, out int erc, int trid);
        [DllImport("dpcutil.dll")]
        private static extern bool DpcGetRegRepeat(int hif, byte addr, [Out] byte[] data, int cbData, out int perc, int trid);

        /// <summary>
        /// Every library call overwrites erc, so it holds only the code of the most recent call;
        /// hif is the channel handle shared by all register methods.
        /// </summary>
        int erc, dev_index, hif;
        StringBuilder dev_name = new StringBuilder(100);

        /// <summary>
        /// Initialises the library, looks up the default device's index and name, then opens the
        /// data channel by that name into hif; only the init and open steps are checked and throw.
        /// </summary>
        public Digilent()
        {
            if (!DpcInit(out erc))
                throw new Exception("DpcInit failed, error " + erc + ".");
            dev_index = DvmgGetDefaultDev(out erc);
            DvmgGetDevName(dev_index, dev_name, out erc);
            if (!DpcOpenData(out hif, dev_name, out erc, 0))
                throw new Exception("DpcOpenData failed, error " + erc + ".");
        }

        public void WriteByte(byte reg, byte data)
        {
            if (!DpcPutReg(hif, reg, data, out erc, 0))
                throw new Exception("DpcPutReg failed, error " + erc + ".");
        }

        public void WritePacket(byte reg, byte[] data)
        {
            if (!DpcPutRegRepeat(hif, reg, data, data.Length, out erc, 0))
                throw new Exception("DpcPutRegRepeat failed, error " + erc + ".");
        }

        /// <summary>
        /// Sends each 16-bit value high byte first. On a little-endian host 0x1234 becomes the
        /// bytes 0x12, 0x34, so the packet is twice data.Length bytes long.
        /// </summary>
        public void WritePacket(byte reg, ushort[] data)
        {
            List<byte> res = new List<byte>();
            for (int i = 0; i < data.Length; i++)
            {
                byte[] byteArray = BitConverter.GetBytes(data[i]);
                res.Add(byteArray[1]);
                res.Add(byteArray[0]);
            }

            WritePacket(reg, res.ToArray());
        }

        public byte ReadByte(byte reg)
        {
            byte data;
            if (!DpcGetReg(hif, reg, out data, out erc, 0))
                throw new Exception("DpcGetReg failed, error " + erc + ".");
            return data;
        }

        public byte[] ReadPacketU8(byte reg, int length)
        {
            byte[] data = new byte[length];
            if (!DpcGetRegRepeat(hif, reg, data, length, out erc, 0))
                throw new Exception("DpcGetRegRepeat failed, error " + erc + ".");
            return data;
        }

        /// <summary>
        /// Reads 2 * length bytes and undoes the byte order of the ushort WritePacket. The pair
        /// 0x12, 0x34 is swapped to {0x34, 0x12}, which gives 0x1234 on a little-endian host.
        /// </summary>
        public ushort[] ReadPacketU16(byte reg, int length)
        {
            ushort[] data = new ushort[length];
            byte[] temp_data = ReadPacketU8(reg, 2 * length);

            for (var i = 0; i < data.Length; i++)
            {
                byte[] bytes = new byte[2];
                bytes[0] = temp_data[2 * i + 1];
                bytes[1] = temp_data[2 * i];

                data[i] = BitConverter.ToUInt16(bytes, 0);
            }
            return data;
        }

        /// <summary>
        /// The class has no Dispose, so the channel is closed and the library session ended only
        /// when the garbage collector finalises the object.
        /// </summary>
        ~Digilent()
        {
            DpcCloseData(hif, out erc);
            DpcTerm();
        }
    }

    public class ivFpgaDigilentLink : ivFpgaDebug
    {
        private Digilent digilent = null;
        private ushort MaxPacketLength;

        public ivFpgaDigilentLink(ushort maxPacketLength)
        {
            digilent = new Digilent();
            MaxPacketLength = maxPacketLength;
        }

        public void WriteToSharedMemory(uint addr, byte[] data)
        {
            int dataLeft = data.Length;
            uint currAddr = 0;
            
            // currAddr is both the offset into data and the offset added to addr. With
            // MaxPacketLength 512 and 1000 bytes, a 512-byte chunk goes to addr, then a 488-byte
            // chunk to addr + 512; empty data sends nothing.
            while (dataLeft > 0)
            {
                ushort length = (dataLeft >= MaxPacketLength) ? MaxPacketLength : (ushort)dataLeft;

                // Packet layout is the command byte, a 4-byte address and a 2-byte length in host
                // byte order, then the payload; no acknowledgement is read back.
                byte[] outBuff = new byte[length + 7];
                outBuff[0] = 1; //TransferWrite
                BitConverter.GetBytes(addr + currAddr).CopyTo(outBuff, 1);
                BitConverter.GetBytes(length).CopyTo(outBuff, 5);
                Array.Copy(data, currAddr, outBuff, 7, length);

                digilent.WritePacket(0, outBuff);
                
                dataLeft -= length;
                currAddr += length;
            }
        }

        public byte[] ReadFromSharedMemory(uint addr, uint size)
        {
            byte[] allData = new byte[size];
            
            uint totalLeft = size;
            uint currAddr = 0;
            while (totalLeft != 0)
            {
                ushort length = (totalLeft >= MaxPacketLength) ? MaxPacketLength : (ushort)totalLeft;
                // The device is always asked for at least 256 bytes. For length 100 the request
                // says 256, the reply is read as 259 bytes, and only the first 100 data bytes are
                // kept.
                ushort lengthRead = (length < 256) ? (ushort)256 : length;

                byte[] packet = new byte[7];
                packet[0] = 2; //TransferRead
                BitConverter.GetBytes(addr + currAddr).CopyTo(packet, 1);
                BitConverter.GetBytes(lengthRead).CopyTo(packet, 5);

                digilent.WritePacket(0, packet);
                // Besides the data, the reply carries one byte before the echoed command at index
                // 1 and a trailing 0xff, so the data starts at index 2.
                packet = digilent.ReadPacketU8(0, lengthRead + 3);

                if (packet[1] == 0x02 && packet.Last() == 0xff)
                {
                    Array.Copy(packet, 2, allData, currAddr, length);
                    totalLeft -= length;
                    currAddr += length;
                }
                else
                    throw new Exception("ReadFromSharedMemory failed.");
            }

            return allData;
        }

        public void PulseSignal(byte signal)
        {
            byte[] packet;
            packet = new byte[2];
            packet[0] = 3; // PulseSignal
            packet[1] = signal;

            digilent.WritePacket(0, packet);
        }

        public void WaitForSignal(byte signal)
        {
            byte[] packet;

            packet = new byte[2];
            packet[0] = 4; // WaitForSignal
            packet[1] = signal;

            digilent.WritePacket(0, packet);

            // Polls with 3-byte reads until one holds the echoed 0x04 and a trailing 0xff,
            // dropping other replies. There is no timeout, so this blocks until the signal arrives
            // or a read throws.
            while (true)
            {
                packet = digilent.ReadPacketU8(0, 3);
                if (packet[1] == 0x04 && packet[2] == 0xff)
                    return;
            }
        }
        
        public void WriteRegister(byte addr, byte value)
        {
            byte[] packet;

            packet = new byte[3];
            packet[0] = 5; // WriteRegister
            packet[1] = addr;
            packet[2] = value;

            digilent.WritePacket(0, packet);
        }

        public byte ReadRegister(byte addr)
        {
            byte[] packet;

            packet = new byte[2];
            packet[0] = 6; // ReadRegister
            packet[1] = addr;

            digilent.WritePacket(0, packet);
            // The reply is {?, 0x06, value, 0xff}.
            packet = digilent.ReadPacketU8(0, 4);

            // A reply without the echo or the end marker throws instead of returning a value.
            if (packet[1] == 0x06 && packet[3] == 0xff)
                return packet[2];
            else
                throw new Exception("ReadRegister failed.");
        }
    }
}
