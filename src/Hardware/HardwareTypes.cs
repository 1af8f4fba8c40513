using System;

namespace Agilent.BasebandStudio.N5103.Hardware
{
    /// <summary>
    /// Each member's value is its ratio, so a cast to int gives the ratio.
    /// </summary>
    public enum OverSamplingRatio
    {
        Two = 2,
        Four = 4,
        Eight = 8
    }

    /// <summary>
    /// Link rate. The value n gives the frame header size 8 * 2^n bytes.
    /// </summary>
    public enum Rate
    {
        FullRate = 0,
        HalfRate = 1,
        QuarterRate = 2
    }

    public enum PVD_Mask
    {
        StreamingOff,
        StreamingOn
    }

    /// <summary>
    /// Tells whether C&amp;M receive has become active or inactive.
    /// </summary>
    public class CAndMReceiveActiveChangedEventArgs : EventArgs
    {
        private bool _isActive;

        public CAndMReceiveActiveChangedEventArgs(bool isActive)
        {
            _isActive = isActive;
        }

        public bool IsActive()
        {
            return _isActive;
        }
    }
}
