/*
 * Describes one block of FPGA shared memory: a start address, a byte buffer, and a flag saying
 * whether transfers include it.
 */
namespace mirino
{
    public class ivFpgaMemorySegment
    {
        private bool isEnabled;
        public bool Enabled {
            get { return isEnabled; }
            set { isEnabled = value; }
        }

        private uint address;
        public uint Addr {
            get { return address; }
            set { address = value; }
        }

        private byte[] buffer;
        public byte[] Data {
            get { return buffer; }
            set { buffer = value; }
        }

        /// <summary>
        /// The buffer starts zero-filled, and its length later sets how many bytes a read fetches;
        /// this overload leaves the segment disabled.
        /// </summary>
        public ivFpgaMemorySegment(uint addr, int size)
        {
            Addr = addr;
            Data = new byte[size];
            Enabled = false;
        }

        public ivFpgaMemorySegment(uint addr, int size, bool enabled)
        {
            Addr = addr;
            Data = new byte[size];
            Enabled = enabled;
        }

    }
}
