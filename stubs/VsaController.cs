// Stand-in for the link to the separate signal-analyzer program, which can't be had here. It keeps
// what the uplink hands it, runs between Start and Stop, and counts the samples (4 bytes each) of
// the pages that reach it while it runs.
using Agilent.BasebandStudio.N5103.Hardware;
using Agilent.BasebandStudio.N5103.Uplink;
using Agilent.BasebandStudio.N5101A;
using Agilent.BasebandStudio.N5103.CommonUtilities;

namespace Agilent.BasebandStudio.N5120.Internal.VSA
{
    public class VsaController : Destination
    {
        private static VsaController _instance = new VsaController();
        private HgController _hgController = null;
        private bool _isRunning = false;
        private long _samplesReceived = 0;

        public static VsaController Instance
        {
            get { return _instance; }
        }

        public int OverSamplingRatio { get; set; }
        public MessageMonitorModel MessageMonitorModel { get; set; }

        public bool IsRunning
        {
            get { return _isRunning; }
        }

        /// <summary>Samples handed to the analyzer since it was started.</summary>
        public long SamplesReceived
        {
            get { return _samplesReceived; }
        }

        public void SetHardwareSystem(HgController c)
        {
            _hgController = c;
        }

        public void Start()
        {
            _samplesReceived = 0;
            _isRunning = true;
        }

        public void Stop()
        {
            _isRunning = false;
        }

        public void ProcessData(StreamingBuffer data)
        {
            if (_isRunning)
                _samplesReceived += data.Length / 4;
        }

        public void Dispose()
        {
            _isRunning = false;
        }
    }
}
