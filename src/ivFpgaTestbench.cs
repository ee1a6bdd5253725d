/*
 * Runs one frame of the FPGA engine through any ivFpgaDebug link. Enabled input segments are
 * written to shared memory, a start-of-frame pulse is sent, and the end-of-frame signal is
 * awaited. Then enabled output segments are read back into their own buffers, and a final SimDebug
 * pulse closes the exchange. The constants give register addresses, shared-memory offsets and the
 * signal codes passed to PulseSignal and WaitForSignal. Other methods read segments without
 * running a frame, pause or resume the engine through its pause register, and reset the core.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace mirino
{
    public class ivFpgaTestbench
    {
        public const int RegAddrSensitivity = 64;
        public const int RegAddrObjects = 75;
        public const int RegAddrObjectsMinW = 76;
        public const int RegAddrObjectsMinH = 77;
        public const int RegAddrObjectsMaxW = 78;
        public const int RegAddrObjectsMaxH = 79;
        public const int RegAddrEnableIntrusion = 80;
        public const int RegAddrIntrusionX1 = 81;
        public const int RegAddrIntrusionX2 = 82;
        public const int RegAddrIntrusionY1 = 83;
        public const int RegAddrIntrusionY2 = 84;
        public const int RegAddrEnableCounter = 85;
        public const int RegAddrCounterDirection = 86;
        public const int RegAddrCounterX1 = 87;
        public const int RegAddrCounterX2 = 88;
        public const int RegAddrCounterY1 = 89;
        public const int RegAddrCounterY2 = 90;
        public const int RegAddrEnableCTD = 91;
        public const int RegAddrCTDSensitivity = 92;
        public const int RegAddrEnableEvents = 93;
        public const int RegAddrChannelNumber = 94;
        public const int RegAddrRelearnBackground = 95;
        public const int RegAddrPauseEngine = 96;
        public const int RegAddrTrackerBboxAvg = 97;
        public const int RegAddrFrameMs = 98;
        public const int RegAddrTrackBufStartPtr = 104;
        public const int RegAddrTrackBufFinalPtr = 105;
        public const int RegAddrFgUiThresh = 106;
        public const int RegAddrFgUiMaybeThresh = 107;
        public const int RegAddrBlobMinPixWidth = 108;
        public const int RegAddrBlobMinPixHeight = 109;
        public const int RegAddrBlobMinPixArea = 110;
        public const int RegAddrRelearnStatEnable = 112;
        public const int RegAddrRelearnStatInterval = 113;
        
        public const int RegAddrBrightnessMultiplier = 144;
        public const int RegAddrBrightnessAdjustmentTime = 145;
        public const int RegAddrSLCDTheshold = 146;

        public const int TrackerDataAddr = 8388608; // 0x800000
        public const int TrackerDataWindowSize = 1024; // bytes
        /// <summary>
        /// 256 windows of 1024 bytes give a 262144-byte tracker data area starting at
        /// TrackerDataAddr.
        /// </summary>
        public const int TrackerDataNumWindows = 256;

        #region Reserved Memory
        /// <summary>
        /// Consecutive reserved offsets are 19200 apart, or 38400 apart in places such as
        /// FpgaMem_NFD_FRAME to FpgaMem_MOTION_GRID.
        /// </summary>
        public const int FpgaMem_CUR_FRAME_Y = 0;
        public const int FpgaMem_CUR_FRAME_CR = 19200;
        public const int FpgaMem_CUR_FRAME_CB = 38400;
        public const int FpgaMem_PREV_FRAME_Y = 57600;
        public const int FpgaMem_PREV_FRAME_CR = 76800;
        public const int FpgaMem_PREV_FRAME_CB = 96000;
        public const int FpgaMem_NFD_MASK = 115200;
        public const int FpgaMem_NFD_FRAME = 134400;
        public const int FpgaMem_MOTION_GRID = 172800;
        public const int FpgaMem_SOBEL_X = 192000;
        public const int FpgaMem_SOBEL_Y = 211200;
        public const int FpgaMem_FG_SOBEL_EDGES_GRID = 230400;
        public const int FpgaMem_MIN_MAX_BG_Y = 249600;
        public const int FpgaMem_MIN_MAX_BG_CR = 288000;
        public const int FpgaMem_MIN_MAX_BG_CB = 326400;
        public const int FpgaMem_SOBEL_XY_BG = 364800;
        public const int FpgaMem_OBJ_PROP_MASK = 403200;
        public const int FpgaMem_CONF_LEARNING = 422400;
        public const int FpgaMem_SMOOTH_FRAME = 441600;
        public const int FpgaMem_FG_MASK = 460800;
        public const int FpgaMem_MAYBE_FG_MASK = 480000;
        public const int FpgaMem_UPDATE_MODE_INIT = 499200;
        public const int FpgaMem_UPDATE_MODE_CONT = 518400;
        public const int FpgaMem_IS_BELOW_DIST = 556800;
        public const int FpgaMem_LABELED_DATA = 576000;
        public const int FpgaMem_BLOB_MASK = 614400;
        public const int FpgaMem_OBJECT_MASK = 633600;
        public const int FpgaMem_TRACKER_DATA = 652800;
        public const int FpgaMem_SOBEL_PREV_X = 672000;
        public const int FpgaMem_SOBEL_PREV_Y = 691200;
        public const int FpgaMem_SPLIT_MASK = 710400;
        #endregion

        /// <summary>
        /// Signal codes for PulseSignal; the named-pipe link drops its client connection after
        /// PulseSignalWriteSimDebug.
        /// </summary>
        public const int PulseSignalWriteStartOfFrame = 0x00;
        public const int PulseSignalWriteResetCore = 0x01;
        public const int PulseSignalWriteResetCounters = 0x02;
        public const int PulseSignalWriteSimDebug = 0xff;

        /// <summary>
        /// Signal code for WaitForSignal. It shares the value 0 with PulseSignalWriteStartOfFrame,
        /// but the two travel in different commands.
        /// </summary>
        public const int PulseSignalReadEndOfFrame = 0x00;

        public ivFpgaTestbench(ivFpgaDebug dataConnector)
        {
            DataConnector = dataConnector;
        }

        /// <summary>
        /// Set once by the constructor; the private setter keeps the link fixed for the object's
        /// lifetime.
        /// </summary>
        private ivFpgaDebug connector;
        public ivFpgaDebug DataConnector
        {
            get { return connector; }
            private set { connector = value; }
        }


        /// <summary>
        /// Either array may be null to skip that phase, and disabled segments are skipped as well.
        /// Reads come after WaitForSignal so that the output is fetched once the end-of-frame
        /// signal has arrived. With the named-pipe link that wait also disconnects the pipe, so the
        /// reads block until the simulator reconnects.
        /// </summary>
        public void ProcessFrame(ivFpgaMemorySegment[] segmentsToWrite, ivFpgaMemorySegment[] segmentsToRead)
        {
            // Write data to FPGA's shared memory
            if (segmentsToWrite != null)
            {
                foreach (ivFpgaMemorySegment segmentToWrite in segmentsToWrite)
                {
                    if (segmentToWrite.Enabled)
                        DataConnector.WriteToSharedMemory(segmentToWrite.Addr, segmentToWrite.Data);
                }
            }

            DataConnector.PulseSignal(PulseSignalWriteStartOfFrame);
            DataConnector.WaitForSignal(PulseSignalReadEndOfFrame);

            // Read data from FPGA's shared memory
            if (segmentsToRead != null)
            {
                foreach (ivFpgaMemorySegment segmentToRead in segmentsToRead)
                {
                    if (segmentToRead.Enabled)
                    {
                        // The link returns exactly Data.Length bytes, so the copy fills the
                        // segment's existing buffer in place and callers keep their reference.
                        byte[] memoryData = DataConnector.ReadFromSharedMemory(segmentToRead.Addr, (uint)(segmentToRead.Data.Length));
                        memoryData.CopyTo(segmentToRead.Data, 0);
                    }
                }
            }

            DataConnector.PulseSignal(PulseSignalWriteSimDebug);
        }

        /// <summary>
        /// Delegates with a sleep time of 20.
        /// </summary>
        public void GetFrame(ivFpgaMemorySegment[] segmentsToRead)
        {
            GetFrame(segmentsToRead, 20);
        }

        /// <summary>
        /// Blocks for 2 * sleepTime milliseconds in total, around the write of 1 to the pause
        /// register. A sleepTime of -1 sleeps forever, and other negative values make Thread.Sleep
        /// throw.
        /// </summary>
        public void PauseEngine(int sleepTime)
        {
            Thread.Sleep(sleepTime);
            DataConnector.WriteRegister(RegAddrPauseEngine, 1);
            Thread.Sleep(sleepTime);
        }

        /// <summary>
        /// Mirror of PauseEngine, writing 0 to the pause register.
        /// </summary>
        public void UnpauseEngine(int sleepTime)
        {
            Thread.Sleep(sleepTime);
            DataConnector.WriteRegister(RegAddrPauseEngine, 0);
            Thread.Sleep(sleepTime);
        }

        /// <summary>
        /// Reads enabled segments without writing inputs or pulsing start-of-frame, then sends the
        /// SimDebug pulse. Unlike ProcessFrame, a null array throws NullReferenceException.
        /// </summary>
        public void GetFrame(ivFpgaMemorySegment[] segmentsToRead, int sleepTime)
        {
            // Read data from FPGA's shared memory
            foreach (ivFpgaMemorySegment segmentToRead in segmentsToRead)
            {
                if (segmentToRead.Enabled)
                {
                    byte[] memoryData = DataConnector.ReadFromSharedMemory(segmentToRead.Addr, (uint)(segmentToRead.Data.Length));
                    memoryData.CopyTo(segmentToRead.Data, 0);
                }
            }

            DataConnector.PulseSignal(PulseSignalWriteSimDebug);
        }

        /// <summary>
        /// Resets the FPGA testbench.
        /// </summary>
        public void Reset()
        {
            DataConnector.PulseSignal(PulseSignalWriteResetCore);
        }

    }  // ivFpgaTestbench

}   // namespace mirino
