using System;

namespace Agilent.BasebandStudio.N5103.Uplink
{
    /// <summary>
    /// The UplinkModel setting that a change concerns.
    /// </summary>
    public enum UplinkParam
    {
        Carrier,
        NumberOfSamples,
        FileName,
        OperatingState,
        SampleWidth,
        OverSamplingRatio,
        FramePacking,
        WordAddress,
        BitAddress,
        DestinationType
    }

    /// <summary>
    /// A change of one UplinkModel setting.
    /// </summary>
    public class UplinkEventArgs : EventArgs
    {
        private UplinkParam _paramChanged;

        public UplinkEventArgs( UplinkParam paramChanged )
        {
            _paramChanged = paramChanged;
        }

        public UplinkParam ParamChanged
        {
            get { return _paramChanged; }
        }
    }
}
