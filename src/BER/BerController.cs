using System;

using Agilent.BasebandStudio.N5103.Hardware;
using Agilent.BasebandStudio.N5103.Uplink;
using Agilent.BasebandStudio.N5101A;
using Agilent.BasebandStudio.N5103.CommonUtilities;

namespace Agilent.BasebandStudio.N5103.BER
{
    public delegate void BerCompleteHandler( object sender, EventArgs e );

    /// <summary>
    /// BER destination for uplink capture: measures the samples captured while the uplink capture
    /// is switched on, and reports when the measurement ends.
    /// </summary>
    public class BerController : Controller, Destination
    {
        private BerModel _m = null;
        private HgController _hgController = null;
        private bool _isRunning = false;
        private long _sampleCount = 0;

        public BerController()
        {
            _m = new BerModel();
            base.ControllerModel = _m;
        }

        public event BerCompleteHandler OnBerComplete;

        public int SampleWidth
        {
            get { return _m.SampleWidth; }
            set { _m.SampleWidth = value; }
        }

        public int OverSamplingRatio
        {
            get { return _m.OverSamplingRatio; }
            set { _m.OverSamplingRatio = value; }
        }

        public void SetHardwareSystem(HgController c)
        {
            _hgController = c;
        }

        /// <summary>
        /// Begins a measurement with its count at zero.
        /// </summary>
        public void Start()
        {
            _sampleCount = 0;
            _isRunning = true;
        }

        /// <summary>
        /// Ends a running measurement, posts its result and tells the listeners.
        /// </summary>
        public void Stop()
        {
            if (!_isRunning)
            {
                return;
            }
            _isRunning = false;

            string msg = "BER measurement complete: " + _sampleCount + " samples measured.";
            MessageMonitorModel.PostMessage(new Message(this, msg, DateTime.Now, MessageType.Completion));

            if (OnBerComplete != null)
                OnBerComplete(this, EventArgs.Empty);
        }

        /// <summary>
        /// Counts the samples, 4 bytes each, of a captured page while a measurement runs.
        /// </summary>
        public void ProcessData(StreamingBuffer data)
        {
            if (_isRunning)
            {
                _sampleCount += data.Length / 4;
            }
        }

        /// <summary>
        /// Drops a running measurement without a result.
        /// </summary>
        public void Dispose()
        {
            _isRunning = false;
        }

        /// <summary>
        /// The uplink capture switched on starts a measurement, switched off ends it.
        /// </summary>
        public void UplinkOperatingStateChanged(bool on)
        {
            if (on)
                Start();
            else
                Stop();
        }
    }
}
