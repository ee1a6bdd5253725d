using System;
using System.Collections.Generic;
using System.Text;
using System.IO.Pipes;
using System.Net.Sockets;

namespace mirino
{
    /// <summary>
    /// Serves a named pipe that a simulator connects to; every call blocks until a client is
    /// attached.
    /// </summary>
    public class ivFpgaAldecLink : ivFpgaDebug, IDisposable
    {
        NamedPipeServerStream pipeServer;

        public ivFpgaAldecLink(string pipeName)
        {
            // Message mode keeps each command a separate pipe message, so the client sees one
            // write as one command.
            pipeServer = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 10,
                PipeTransmissionMode.Message, PipeOptions.WriteThrough);
        }

        public void Dispose()
        {
            pipeServer.Dispose();
        }

        public void WriteToSharedMemory(uint addr, byte[] data)
        {
            if (!pipeServer.IsConnected)
                pipeServer.WaitForConnection();

            // Layout is command 0x01, a 4-byte little-endian address at offset 1, then the payload
            // from offset 5.
            byte[] msgOut = new byte[data.Length + 5];
            msgOut[0] = 0x01;
            BitConverter.GetBytes(addr).CopyTo(msgOut, 1);
            Array.Copy(data, 0, msgOut, 5, data.Length);
            pipeServer.Write(msgOut, 0, msgOut.Length);
            pipeServer.Flush();
        }

        public byte[] ReadFromSharedMemory(uint addr, uint size)
        {
            if (!pipeServer.IsConnected)
                pipeServer.WaitForConnection();

            byte[] inBuffer = new byte[size];
            byte[] msgOut = new byte[9];
            
            msgOut[0] = 0x02;
            BitConverter.GetBytes(addr).CopyTo(msgOut, 1);
            // The 9-byte request carries command 0x02, the address, and the byte count as a 4-byte
            // int.
            BitConverter.GetBytes(inBuffer.Length).CopyTo(msgOut, 5);
            
            pipeServer.Write(msgOut, 0, msgOut.Length);
            // The block may come in one message or several; a pipe closed before it is whole
            // throws EndOfStreamException.
            pipeServer.ReadExactly(inBuffer, 0, inBuffer.Length);
            return inBuffer;
        }

        public void PulseSignal(byte signal)
        {
            if (!pipeServer.IsConnected)
                pipeServer.WaitForConnection();

            byte[] msgOut = {0x03, signal};
            pipeServer.Write(msgOut, 0, msgOut.Length);

            // PulseSignalWriteSimDebug ends the exchange, so the pipe is dropped once the client
            // has read the command, and the next call waits for a new client connection.
            if (signal == ivFpgaTestbench.PulseSignalWriteSimDebug)
            {
                pipeServer.WaitForPipeDrain();
                pipeServer.Disconnect();
            }
        }

        public void WaitForSignal(byte signal)
        {
            if (!pipeServer.IsConnected)
                pipeServer.WaitForConnection();

            byte[] msgOut = { 0x04, signal };
            pipeServer.Write(msgOut, 0, msgOut.Length);

            // The pipe is disconnected once the simulator has read the request, so its reply is
            // never read here and the next call blocks until it reconnects.
            pipeServer.WaitForPipeDrain();
            pipeServer.Disconnect();
        }

        public void WriteRegister(byte addr, byte value)
        {
            if (!pipeServer.IsConnected)
                pipeServer.WaitForConnection();

            byte[] msgOut = { 0x05, addr, value };
            pipeServer.Write(msgOut, 0, msgOut.Length);
        }

        public byte ReadRegister(byte addr)
        {
            if (!pipeServer.IsConnected)
                pipeServer.WaitForConnection();

            byte[] inBuffer = new byte[1];
            byte[] msgOut = { 0x06, addr };
            pipeServer.Write(msgOut, 0, msgOut.Length);
            pipeServer.ReadExactly(inBuffer, 0, inBuffer.Length);
            return inBuffer[0];
        }
    }
}
