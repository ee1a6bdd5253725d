/*
 * Declares two link contracts; the testbench drives ivFpgaDebug, which offers shared-memory block
 * transfers, signal pulses and waits, and single-byte register access.
 */
using System.IO.Pipes;
using System.Net.Sockets;


namespace mirino
{
    public interface ivFpgaDataExchange
    {
        void Connect();
        void SendMessage(byte[] msg);
        void ReceiveMessage(byte[] msg);
        void Disconnect();
        void Close();
    }

    public interface ivFpgaDebug
    {
        void WriteToSharedMemory(uint addr, byte[] data);
        byte[] ReadFromSharedMemory(uint addr, uint size);
        void PulseSignal(byte signal);
        void WaitForSignal(byte signal);
        void WriteRegister(byte addr, byte value);
        byte ReadRegister(byte addr);
    }
}
