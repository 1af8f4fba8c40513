/*
 * Holds the uplink settings as a model that XmlSerializer can save and load. Each property setter
 * stores its value, sets IsDirty and raises ModelHasChanged with an UplinkEventArgs that names the
 * changed parameter, so listeners can react to each field. Copy loads another model's whole state
 * at once and then raises one LoadComplete event.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Agilent.BasebandStudio.N5103.CommonUtilities;
using Agilent.BasebandStudio.N5103.Hardware;

namespace Agilent.BasebandStudio.N5103.Uplink
{
	/// <summary>
	/// All of the uplink data
	/// Serializable to save/load the state of the uplink
	/// </summary>
	public class UplinkModel : Model
	{
		private bool _operatingState = false;
		private int _carrier = 0;
		private string _fileName = "";
		private long _numSamples = 4000000L;
		private SampleWidth _sampleWidth = SampleWidth.Eight;
		private OverSamplingRatio _overSamplingRatio = OverSamplingRatio.Eight;
		private FramePackingOption _framePackingOption = FramePackingOption.Packed;
		private int _wordAddress = 1;
		private int _bitAddress = 0;
		private DestinationTypeEnum _destination = DestinationTypeEnum.Hdd;
		public UplinkModel()
		{
			// The default output path is N5120.bin in the desktop folder. XmlSerializer also runs
			// this constructor before it applies a loaded FileName, so this path stays when the
			// saved file has no FileName element.
			_fileName = System.Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) + Path.DirectorySeparatorChar + "N5120.bin";
		}
		public override void Copy( Model m )
		{
			// m must be an UplinkModel; with any other Model the cast yields null and the next
			// line throws NullReferenceException.
			UplinkModel mdl = m as UplinkModel;
			_operatingState = mdl._operatingState;
			_carrier = mdl._carrier;
			_fileName = mdl._fileName;
			_numSamples = mdl._numSamples;
			_sampleWidth = mdl._sampleWidth;
			_overSamplingRatio = mdl._overSamplingRatio;
			_framePackingOption = mdl._framePackingOption;
			_wordAddress = mdl._wordAddress;
			_bitAddress = mdl._bitAddress;
			// Only the destination is set through its property, so IsDirty is set and a
			// DestinationType change event fires before LoadComplete; the other fields change
			// without their own events.
			DestinationType = mdl._destination;

			// One LoadComplete event tells listeners to refresh every field after the copy.
			ModelHasChanged( this, new ModelEventArgs( EventType.LoadComplete ) );
		}
		/// <summary>
		/// The XmlElement names fix the saved element names. When loading, XmlSerializer calls
		/// these setters, so each loaded value marks the model dirty and raises its change event.
		/// </summary>
		[ XmlElement( "AntennaCarrierID" ) ]
		public int AntennaCarrierID
		{
			get { return _carrier; }
			set
			{
				_carrier = value;
				this.IsDirty = true;
				ModelHasChanged( this, new UplinkEventArgs( UplinkParam.Carrier ) );
			}
		}
		[ XmlElement( "NumberOfSamples" ) ]
		public long NumberOfSamples
		{
			get { return _numSamples; }
			set
			{
				_numSamples = value;
				this.IsDirty = true;
				ModelHasChanged( this, new UplinkEventArgs( UplinkParam.NumberOfSamples ) );
			}
		}
		[ XmlElement( "FileName" ) ]
		public string FileName
		{
			get { return _fileName; }
			set
			{
				_fileName = value;
				this.IsDirty = true;
				ModelHasChanged( this, new UplinkEventArgs( UplinkParam.FileName ) );
			}
		}
		[ XmlElement( "OperatingState" ) ]
		public bool OperatingState
		{
			get { return _operatingState; }
			set
			{
				_operatingState = value;
				this.IsDirty = true;
				ModelHasChanged( this, new UplinkEventArgs( UplinkParam.OperatingState ) );
			}
		}

		[ XmlElement( "SampleWidth" ) ]
		public SampleWidth SampleWidth
		{
			get { return _sampleWidth; }
			set
			{
				_sampleWidth = value;
				this.IsDirty = true;
				ModelHasChanged( this, new UplinkEventArgs( UplinkParam.SampleWidth ) );
			}
		}
		[ XmlElement( "OverSamplingRatio" ) ]
		public OverSamplingRatio OverSamplingRatio
		{
			get { return _overSamplingRatio; }
			set
			{
				_overSamplingRatio = value;
				this.IsDirty = true;
				ModelHasChanged( this, new UplinkEventArgs( UplinkParam.OverSamplingRatio ) );
			}
		}
		/// <summary>
		/// The element name differs from the property name, and saved files depend on the attribute
		/// string rather than on the property name.
		/// </summary>
		[ XmlElement( "FramePackingOption" ) ]
		public FramePackingOption FramePacking
		{
			get { return _framePackingOption; }
			set
			{
				_framePackingOption = value;
				this.IsDirty = true;
				ModelHasChanged( this, new UplinkEventArgs( UplinkParam.FramePacking ) );
			}
		}
		[ XmlElement( "WordAddress" ) ]
		public int WordAddress
		{
			get { return _wordAddress; }
			set
			{
				_wordAddress = value;
				this.IsDirty = true;
				ModelHasChanged( this, new UplinkEventArgs( UplinkParam.WordAddress ) );
			}
		}
		[ XmlElement( "BitAddress" ) ]
		public int BitAddress
		{
			get { return _bitAddress; }
			set
			{
				_bitAddress = value;
				this.IsDirty = true;
				ModelHasChanged( this, new UplinkEventArgs( UplinkParam.BitAddress ) );
			}
		}
		[ XmlElement( "DestinationType" ) ]
		public DestinationTypeEnum DestinationType
		{
			get { return _destination; }
			set
			{
				_destination = value;
				this.IsDirty = true;
				ModelHasChanged( this, new UplinkEventArgs( UplinkParam.DestinationType ) );
			}
		}
	}
	#region Enumerations
	public enum DestinationTypeEnum
	{
		Hdd = 0,
		Vsa = 1,
		Ber = 2
	}
	/// <summary>
	/// Each member's integer value equals the number in its name, so a cast to int gives 4 through
	/// 10.
	/// </summary>
	public enum SampleWidth
	{
		Four = 4,
		Five = 5,
		Six = 6,
		Seven = 7,
		Eight = 8,
		Nine = 9,
		Ten = 10
	}
	public enum FramePackingOption
	{
		Packed,
		Flexible
	}
	#endregion
	#region Delegates
	/// <summary>
	/// Both delegates use the standard (sender, EventArgs) event signature.
	/// </summary>
	public delegate void UplinkCaptureCompleteHandler( object sender, EventArgs e );
	public delegate void HddCompleteHandler( object sender, EventArgs e );
	#endregion
}
