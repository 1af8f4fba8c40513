// Stand-in for the capture card and its driver, which can't be had here. It keeps the receiver
// settings that the controller programs, and fills each requested part of a page with the card's
// samples: a running byte counter that goes on across pages and starts over when a capture is
// prepared, so that a capture file can be checked byte by byte. Transfers complete at once.
using System;
using System.Threading.Tasks;

using Agilent.BasebandStudio.N5101A;

namespace Agilent.BasebandStudio.N5103.Hardware
{
    public class HgController
    {
        private byte _counter = 0;

        /// <summary>The link's rate; set it to simulate the link.</summary>
        public Rate LinkRate { get; set; }
        public ushort LinkRxWidth { get; set; }
        public ushort RxStartPosition { get; set; }
        public OverSamplingRatio OverSamplingRatio { get; set; }
        public PVD_Mask PvdControl { get; set; }
        public PVD_Mask StreamOutput { get; set; }
        public PVD_Mask AuxInControl { get; set; }
        public bool EnableCaptureSource { get; set; }

        /// <summary>Samples arrive while the capture source is enabled.</summary>
        public bool FIFODataAvail
        {
            get { return EnableCaptureSource; }
        }

        /// <summary>Prepares a capture of the given bytes; the samples start over.</summary>
        public void PrepareDirectStreamToRam(long byteCount)
        {
            _counter = 0;
        }

        public void AllocBuffer(int size, out StreamingBuffer buffer)
        {
            buffer = new StreamingBuffer(size);
        }

        public IAsyncResult BeginUplink(ref StreamingBuffer buffer, int offset, int length)
        {
            for (int i = offset; i < offset + length; i++)
            {
                buffer.Bytes[i] = _counter++;
            }
            return Task.FromResult(length);
        }

        public void EndUplink(IAsyncResult result)
        {
            ((Task) result).Wait();
        }

        public void CancelCmUplink(IAsyncResult result)
        {
        }
    }
}
