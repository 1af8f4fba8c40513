// Stand-in for the capture card driver's page buffer, which can't be had here: a managed byte
// array in place of the driver's pinned memory.
namespace Agilent.BasebandStudio.N5101A
{
    public class StreamingBuffer
    {
        private byte[] _bytes;

        public StreamingBuffer(int size)
        {
            _bytes = new byte[size];
        }

        public byte[] Bytes
        {
            get { return _bytes; }
        }

        public int Offset
        {
            get { return 0; }
        }

        public int Length
        {
            get { return _bytes == null ? 0 : _bytes.Length; }
        }

        public bool IsAllocated
        {
            get { return _bytes != null; }
        }

        public void Free()
        {
            _bytes = null;
        }
    }
}
