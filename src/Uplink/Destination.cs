using Agilent.BasebandStudio.N5101A;

namespace Agilent.BasebandStudio.N5103.Uplink
{
    /// <summary>
    /// Where captured pages go: disk, a BER measurement or the signal-analyzer link.
    /// </summary>
    public interface Destination
    {
        void Start();
        void Stop();
        void ProcessData(StreamingBuffer data);
        void Dispose();
    }
}
