/*
 * Carries the FPGA debug commands as UDP datagrams to one fixed endpoint, and each command is
 * answered by a reply that echoes the command byte and ends with 0xff. Every method sends its
 * request and waits for the reply under a receive timeout. After a failure it sends again, until
 * MaxNumConnErrors failures have occurred, then throws ConnectionException; a reply of the wrong
 * shape also throws. Memory transfers use the longer timeout and are split into chunks of at most
 * the configured packet length, each acknowledged before the next is sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;

namespace mirino
{
    /// <summary>
    /// Thrown when retries run out or when a reply does not have the expected shape.
    /// </summary>
    public class ConnectionException : Exception
    {
        public ConnectionException(string s) : base(s) {}
    }

    public class ivFpgaEthernetLink : ivFpgaDebug, IDisposable
    {
        /// <summary>
        /// Receive timeout for the short signal and register commands; memory transfers use
        /// TimeoutLarge.
        /// </summary>
        private const int TimeoutSmall = 50;   //in miliseconds
        private const int TimeoutLarge = 500;  //in miliseconds

        private IPEndPoint Fpga = null;
        private UdpClient UdpClient = null;
        
        private ushort MaxPacketLength;
        /// <summary>
        /// Number of failed attempts allowed per request. With the default of 1 the first timeout
        /// throws without a resend, while 3 allows up to three sends.
        /// </summary>
        public int MaxNumConnErrors = 1;

        /// <summary>
        /// The local socket is bound to the same port number as the remote one. Connecting it sets
        /// the default destination used by Send without an endpoint.
        /// </summary>
        public ivFpgaEthernetLink(IPAddress ipAddress, int port, ushort maxPacketLength)
        {
            UdpClient = new UdpClient(port);
            Fpga = new IPEndPoint(ipAddress, port);
            UdpClient.Connect(Fpga);

            MaxPacketLength = maxPacketLength;
        }

        /// <summary>
        /// Closes the socket, so that a new link can bind the same port.
        /// </summary>
        public void Dispose()
        {
            UdpClient.Close();
        }

        public void WriteToSharedMemory(uint addr, byte[] data)
        {
            int dataLeft = data.Length;
            uint currAddr = 0;
            
            while (dataLeft > 0)
            {
                // 1000 bytes with a limit of 512 go out as 512 bytes at addr and then 488 bytes at
                // addr + 512.
                ushort length = (dataLeft >= MaxPacketLength) ? MaxPacketLength : (ushort)dataLeft;
                // Request layout is command 1, a 4-byte address and a 2-byte length in host byte
                // order, then the payload.
                byte[] inBuff = new byte[length + 7];
                inBuff[0] = 1;
                BitConverter.GetBytes(addr + currAddr).CopyTo(inBuff, 1);
                BitConverter.GetBytes(length).CopyTo(inBuff, 5);
                Array.Copy(data, currAddr, inBuff, 7, length);

                bool received = false;
                int numErrors = 0;
                while (!received)
                {
                    try
                    {
                        // The timeout is set on every attempt because other commands change it to
                        // TimeoutSmall.
                        UdpClient.Client.ReceiveTimeout = TimeoutLarge;
                        UdpClient.Send(inBuff, inBuff.Length);
                        // Receive throws before inBuff is replaced by the reply, so a retry
                        // resends the request.
                        inBuff = UdpClient.Receive(ref Fpga);
                        received = true;
                    }
                    catch (System.Exception ex)
                    {
                        Console.WriteLine(ex.Data);
                        if (++numErrors >= MaxNumConnErrors)
                            throw new ConnectionException("Failed to connect FPGA");
                    }
                }

                // A chunk counts as written only on the exact two-byte acknowledgement {1, 0xff}.
                // Anything else aborts the whole transfer, with the earlier chunks already
                // written.
                if (inBuff.Length == 2 && inBuff[0] == 1 && inBuff[1] == 0xff)
                {
                        dataLeft -= length;
                        currAddr += length;
                }
                else
                    throw new ConnectionException("WriteToSharedMemory failed.");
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
                byte[] inBuff = new byte[7];
                inBuff[0] = 2;

                BitConverter.GetBytes(addr + currAddr).CopyTo(inBuff, 1);
                BitConverter.GetBytes(length).CopyTo(inBuff, 5);

                bool received = false;
                int numErrors = 0;
                while (!received)
                {
                    try
                    {
                        UdpClient.Client.ReceiveTimeout = TimeoutLarge;
                        UdpClient.Send(inBuff, inBuff.Length);
                        inBuff = UdpClient.Receive(ref Fpga);
                        received = true;
                    }
                    catch (System.Exception ex)
                    {
                        Console.WriteLine(ex.Data);
                        if (++numErrors >= MaxNumConnErrors)
                            throw new ConnectionException("Failed to connect FPGA");
                    }
                }

                // A valid read reply is the echoed 2, length data bytes and 0xff. So a 100-byte
                // chunk needs a 102-byte datagram, and the data is copied from index 1.
                if (inBuff.Length == length + 2 && inBuff[0] == 2 && inBuff.Last() == 0xff)
                {
                    Array.Copy(inBuff, 1, allData, currAddr, length);
                    totalLeft -= length;
                    currAddr += length;
                }
                else
                    throw new ConnectionException("ReadFromSharedMemory failed.");
            }

            return allData;
        }

        public void PulseSignal(byte signal)
        {
            byte[] inBuff = { 0x03, signal };

            bool received = false;
            int numErrors = 0;
            while (!received)
            {
                try
                {
                    // Only 50 ms is allowed per attempt, so with the default MaxNumConnErrors an
                    // acknowledgement slower than that throws ConnectionException.
                    UdpClient.Client.ReceiveTimeout = TimeoutSmall;
                    UdpClient.Send(inBuff, inBuff.Length);
                    inBuff = UdpClient.Receive(ref Fpga);
                    received = true;
                }
                catch (System.Exception ex)
                {
                    Console.WriteLine(ex.Data);
                    if (++numErrors >= MaxNumConnErrors)
                        throw new ConnectionException("Failed to connect FPGA");
                }
            }

            if (!(inBuff.Length == 2 && inBuff[0] == 0x03 && inBuff[1] == 0xff))
                throw new ConnectionException("PulseSignal failed.");
        }

        public void WaitForSignal(byte signal)
        {
            byte[] inBuff = { 0x04, signal };

            bool received = false;
            int numErrors = 0;
            while (!received)
            {
                try
                {
                    // The reply must arrive within 50 ms of each send. With the default
                    // MaxNumConnErrors a slower reply throws ConnectionException, and each retry
                    // sends the wait request again.
                    UdpClient.Client.ReceiveTimeout = TimeoutSmall;
                    UdpClient.Send(inBuff, inBuff.Length);
                    inBuff = UdpClient.Receive(ref Fpga);
                    received = true;
                }
                catch (SocketException ex)
                {
                    Console.WriteLine(ex.Data);
                    if (++numErrors >= MaxNumConnErrors)
                        throw new ConnectionException("Failed to connect FPGA");
                }
            }

            if (!(inBuff.Length == 2 && inBuff[0] == 0x04 && inBuff[1] == 0xff))
                throw new ConnectionException("WaitForSignal failed.");
        }

        public void WriteRegister(byte addr, byte value)
        {
            byte[] inBuff = { 0x05, addr, value };

            bool received = false;
            int numErrors = 0;
            while (!received)
            {
                try
                {
                    UdpClient.Client.ReceiveTimeout = TimeoutSmall;
                    UdpClient.Send(inBuff, inBuff.Length);
                    inBuff = UdpClient.Receive(ref Fpga);
                    received = true;
                }
                catch (SocketException ex)
                {
                    Console.WriteLine(ex.Data);
                    if (++numErrors >= MaxNumConnErrors)
                        throw new ConnectionException("Failed to connect FPGA");
                }
            }

            if (!(inBuff.Length == 2 && inBuff[0] == 0x05 && inBuff[1] == 0xff))
                throw new ConnectionException("WriteRegister failed.");
        }

        public byte ReadRegister(byte addr)
        {
            byte[] inBuff = { 0x06, addr };

            bool received = false;
            int numErrors = 0;
            while (!received)
            {
                try
                {
                    UdpClient.Client.ReceiveTimeout = TimeoutSmall;
                    UdpClient.Send(inBuff, inBuff.Length);
                    inBuff = UdpClient.Receive(ref Fpga);
                    received = true;
                }
                catch (SocketException ex)
                {
                    Console.WriteLine(ex.Data);
                    if (++numErrors >= MaxNumConnErrors)
                        throw new ConnectionException("Failed to connect FPGA");
                }
            }

            // Register replies are three bytes: the echoed 6, the value, and 0xff.
            if (!(inBuff.Length == 3 && inBuff[0] == 0x06 && inBuff[2] == 0xff))
                throw new ConnectionException("ReadRegister failed.");

            return inBuff[1];
        }
    }
}
