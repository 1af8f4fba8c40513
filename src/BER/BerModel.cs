/*
 * Holds the BER measurement's sample width and oversampling ratio, both 8 by default; each setter
 * marks the model dirty, while Copy, used by Controller's Import and Reset, replaces both and
 * raises LoadComplete.
 */
using Agilent.BasebandStudio.N5103.CommonUtilities;

namespace Agilent.BasebandStudio.N5103.BER
{
    /// <summary>
    /// The BER measurement's settings. Serializable, so that they are saved with the uplink's.
    /// </summary>
    public class BerModel : Model
    {
        private int _sampleWidth = 8;
        private int _overSamplingRatio = 8;

        public override void Copy( Model m )
        {
            // m must be a BerModel; the fields are written directly, so Copy leaves IsDirty as it
            // was.
            BerModel mdl = m as BerModel;
            _sampleWidth = mdl._sampleWidth;
            _overSamplingRatio = mdl._overSamplingRatio;

            ModelHasChanged( this, new ModelEventArgs( EventType.LoadComplete ) );
        }

        public int SampleWidth
        {
            get { return _sampleWidth; }
            set
            {
                _sampleWidth = value;
                this.IsDirty = true;
            }
        }

        public int OverSamplingRatio
        {
            get { return _overSamplingRatio; }
            set
            {
                _overSamplingRatio = value;
                this.IsDirty = true;
            }
        }
    }
}
