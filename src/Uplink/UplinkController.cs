/*
 * Drives uplink capture: it holds the uplink settings in an UplinkModel, programs the HgController
 * hardware from them, and routes captured data to one current destination (disk, BER or VSA). For
 * disk capture, AllocateBuffers sizes a ring of StreamingBuffer pages from the sample count.
 * BeginCaptureData and EndCaptureData fill those pages in order. SaveDataToFile then writes them
 * on a worker thread. Completion events from the Hdd or BER destination are passed on
 * asynchronously to every OnULCaptureCompleteEvent listener. SetHardwareSystem must run before any
 * member that touches _hgController, and setters refuse changes while a capture or C&M receive is
 * active.
 */
using System;
using System.Xml;
using System.Threading;

using Agilent.BasebandStudio.N5103.Hardware;
using Agilent.BasebandStudio.N5103.BER;
using Agilent.BasebandStudio.N5120.Internal.VSA;
using Agilent.BasebandStudio.N5101A;
using Agilent.BasebandStudio.N5103.CommonUtilities;

namespace Agilent.BasebandStudio.N5103.Uplink
{
    /// <summary>
    /// Main driver class for the Uplink Utility
    /// </summary>
   public class UplinkController : Controller
    {
        /// <summary>
        /// Backing model for every uplink setting; the properties below read and write it and then
        /// push the change to hardware.
        /// </summary>
        private UplinkModel _m = null;
        /// <summary>
        /// Destination that receives captured pages; it is replaced whenever the destination type
        /// changes.
        /// </summary>
        private Destination _curDest = null;
        //We reuse the same BerController object.
        private BerController _berController = null;
        /// <summary>
        /// Null until SetHardwareSystem is called; most hardware-facing members dereference it
        /// without a check.
        /// </summary>
        private HgController _hgController = null;

        //Fixed size framed based distribution buffer size
        private uint _bufferSize = 2097152; // for HDD mode
        
        //Computed distribution buffer count
        private int _numPages = -1; 
        
        //Next page index, for Hdd mode.
        private int _NextPage = 0;

        //Current page index, for Hdd mode
        private int _CurrentPage = -1;

        //StreamBuffer for SW trigger streaming        
        private StreamingBuffer[] _buffer = null;
        /// <summary>
        /// False blocks the BER destination; AllowBer sets it.
        /// </summary>
        private bool _allowBer = true;
        /// <summary>
        /// Set by OnCAndMReceiveActiveChanged; while true, every uplink parameter setter throws.
        /// </summary>
        private bool _isCMCapturing = false;

        //Size in bytes of the captured waveform
        private long _waveformSize;

        //Thread that saves captured data to file
        private Thread _saveFileThread;

        /// <summary>
        /// Allow both bus and hdd in one uplink application
        /// </summary>
        public UplinkController()
        {
            // The model is also handed to the base Controller, so base Import, Export, Reset and
            // IsDirty act on the same object.
            _m = new UplinkModel();
            base.ControllerModel = _m;
            _berController = new BerController();
            // Starts with a disk destination, whatever the model's destination type is.
            _curDest = new Hdd();

#pragma warning disable 0618
            _m.OnModelChanged += new ModelChangedHandler (_m_OnModelChanged);
#pragma warning restore 0618
            ((Hdd) _curDest).OnHddComplete += new HddCompleteHandler(OnCaptureCompleteEvent);
            // The BER controller is shared by every BER selection, so it is subscribed once here.
            _berController.OnBerComplete += new BerCompleteHandler(OnCaptureCompleteEvent);
        }

        /// <summary>
        /// Update buffer size based on different destination type.
        /// </summary>
        private bool UpdateBufferSize()
        {
            // Returns true only when the size actually changed, so callers reallocate pages only
            // when needed.
            uint oldBufferSize = BufferSize;
            if(DestinationType == DestinationTypeEnum.Hdd)
            {
                // Disk mode uses 2 MiB pages and the other modes use 512 KiB pages, so switching
                // between disk and BER or VSA changes the page count.
                BufferSize = 2097152;
            }
            else if(DestinationType == DestinationTypeEnum.Ber)
            {
                BufferSize = 524288;
            }
            else
            {
                BufferSize = 524288;
            }

            return (oldBufferSize != BufferSize);
        }

        /// <summary>Distribution buffer size</summary>
        private uint BufferSize
        {
            get { return _bufferSize;}
            set { 
                  if (_bufferSize != value)  
                       _bufferSize = value;
                    }
        }

        /// <summary>
        /// Forwards disposal to the current destination only; replaced destinations are not
        /// disposed here.
        /// </summary>
        public void Dispose()
        {
            _curDest.Dispose();
        }
        /// <summary>
        /// The parameter setters use this flag together with OperatingState to decide whether a
        /// capture is in progress.
        /// </summary>
        private bool _isProcessing = false;
        public bool IsProcessing
        {
            get { return _isProcessing; }
            set { _isProcessing = value; }
        }



        ///<summary>
        ///Handles c and m receive active state changes
        ///</summary>
        public void OnCAndMReceiveActiveChanged(object sender, CAndMReceiveActiveChangedEventArgs ea)
        {
            //Keep track of c and m receive active state
            _isCMCapturing = ea.IsActive();
        }

        ///<summary>
        ///Sets whether we should allow the use of BER option
        ///</summary>
        public void AllowBer(bool val)
        {
            // Dropping the licence while BER is selected switches the current destination to a new
            // Hdd and posts a warning instead of throwing.
            _allowBer = val;
            if (!val && DestinationType == DestinationTypeEnum.Ber)
            {
                RequestDestination(DestinationTypeEnum.Hdd);

                string msg = "Uplink destination changed from BER to Disk because there is no license for BER option.";
                MessageMonitorModel.PostMessage(new Message(this, msg, System.DateTime.Now, MessageType.Warning));
            }
        }



        /// <summary>
        /// Resets sw capture buffer and enables streaming
        /// </summary>
        public void ResetSwCaptureBuffer()
        {
            // _CurrentPage restarts at -1 because EndCaptureData increments it before use, so the
            // first completed page is 0.
            _NextPage = 0;
            _CurrentPage = -1;

            //Prepare streaming            
            _hgController.PrepareDirectStreamToRam(_waveformSize);
            // Hardware is prepared for the byte count computed by AllocateBuffers, so buffers must
            // already be allocated.
            _hgController.EnableCaptureSource = true;
        }

        /// <summary>
        /// Start capture process.
        /// </summary>
        public void Start()
        {
            //Prepare data for a startup
            if (OperatingState) //OperatingState is UplinkModel enabled, not whether app start capturing or not.
            {
                //Validate
                ValidateParameters();
                
                //Generate a new StreamBuffer to prepare for capture
                ResetSwCaptureBuffer();
            }

            // The destination is started even when OperatingState is false; only validation and
            // buffer reset depend on it.
            _curDest.Start();                                   
        }

        /// <summary>
        /// Stop capture process.
        /// </summary>
        public void Stop()
        {
            _curDest.Stop();
        }

        #region Uplink Capture Complete Event Handling
        public event UplinkCaptureCompleteHandler OnULCaptureCompleteEvent;

        //Handles completion of uplink capture
        private void OnCaptureCompleteEvent(object sender, EventArgs e)
        {
            // Each listener is invoked separately with BeginInvoke, so a slow or failing listener
            // does not delay the others, and the handler returns without waiting.
            if (OnULCaptureCompleteEvent != null)
            {
                //Invoke listeners
                foreach (UplinkCaptureCompleteHandler nextListener in OnULCaptureCompleteEvent.GetInvocationList())
                {
                    nextListener.BeginInvoke(this,EventArgs.Empty,new AsyncCallback(ULResultsReturned), nextListener);
                }
            }
        }
        // Handles return of UplinkCaptureCompleteHandler Invoke
        private void ULResultsReturned(IAsyncResult iar)
        {
            // The delegate passed as the async state is recovered here; EndInvoke completes the
            // asynchronous call and rethrows any exception the listener raised, on the callback
            // thread.
            UplinkCaptureCompleteHandler listener = (UplinkCaptureCompleteHandler)iar.AsyncState;
            listener.EndInvoke(iar);
        }

#endregion Uplink Capture Complete Event Handling

        #region Streaming To Ram
        /// <summary>
        /// Allocate memory for buffer
        /// </summary>
        private void AllocateBuffers()
        {
            int i;
            // Existing pages are freed first, so repeated calls do not hold two sets of pages at
            // once.
            if(null != _buffer && _buffer[0] != null)
            {                
                for (i = 0; i < _numPages; i++)
                {
                    if (_buffer[i].IsAllocated)
                    {
                        _buffer[i].Free();
                    }
                }
            }
            
            //find physical & available memory, 
            _MEMORYSTATUS  memStatus = new _MEMORYSTATUS();
            // Free physical memory caps the sample count below.
            SystemAPI.GlobalMemoryStatus(ref memStatus);

            // Non-disk modes always use a fixed four million samples; only disk mode takes the
            // user's sample count.
            long numberOfSamples = 4000000;
            if(DestinationType == DestinationTypeEnum.Hdd)
                numberOfSamples = _m.NumberOfSamples;

            // Worked example: 1 GiB free gives 1,073,741,824 / 8 = 134,217,728 samples as the cap.
            long availableMemory = memStatus.dwAvailPhys / 8; // We don't need that much memory for samples
            //cap numberOfSamples to available memory
            if (availableMemory < numberOfSamples)
            {
                // The model is overwritten as well, so the user's setting shrinks to the cap and
                // the warning reports the new value.
                numberOfSamples = availableMemory;
                _m.NumberOfSamples = availableMemory;
                string txt = "Not enough memory available, setting capture to maximum allowable: " + NumberOfSamples.ToString();

                MessageMonitorModel.PostMessage(new Message(this, txt, System.DateTime.Now, MessageType.Warning));
            }

            // Four bytes per sample: 4,000,000 samples give 16,000,000 bytes.
            _waveformSize = numberOfSamples * 4;
            // The page count is rounded up, so the last page may be only partly used. For
            // 16,000,000 bytes, 2 MiB pages give 8 (16,777,216 bytes) and 512 KiB pages give 31.
            _numPages = Convert.ToInt32(Math.Ceiling((double) _waveformSize / BufferSize));
            // should never happen
            if (_numPages <= 0)
            {
                // Leaves _buffer as it was; the old pages have already been freed.
                return;
            }
            // Pages come from the hardware controller, so _hgController must be set before this
            // runs.
            _buffer = new StreamingBuffer[_numPages];
            for (i = 0; i < _numPages; i++)
            {
                _hgController.AllocBuffer(Convert.ToInt32(BufferSize), out _buffer[i]);
            }    
        }

        /// <summary>Set hardware system and allocate buffers for stream to ram operation</summary>
        public void SetHardwareSystem(HgController c)
        {
            // The BER controller always receives the hardware; disk-style pages are allocated only
            // when BER is not the current destination.
            _hgController = c;            
            if (!(_curDest is BerController))
            {
                _berController.SetHardwareSystem(c);
                AllocateBuffers();
            }
            else
            {
                _berController.SetHardwareSystem(c);
            }
        }

        /// <summary>
        /// Whether this controller or the BER controller has unsaved changes.
        /// </summary>
        public override bool IsDirty()
        {
            // Dirty if either the base model or the BER controller has changes.
            if (base.IsDirty()) return true;
            
            return _berController.IsDirty();
        }

        public override void Import(XmlReader r)
        {
            try
            {
                // BER settings are read from the same reader right after the base settings, so
                // this order must match Export.
                base.Import(r);

                //Import individual controller
                _berController.Import(r);
            }
            catch (Exception e)
            {
                // The original exception is replaced by a new Exception whose message is prefixed
                // with the controller name.
                throw new Exception("UplinkController Failed to import. " + e.Message);
            }
        }

        public override void Export(XmlWriter w)
        {
            try
            {
                base.Export(w);

                //Export individual controller
                _berController.Export(w);
            }
            catch (Exception e)
            {
                throw new Exception("UplinkController Failed to export. " + e.Message);
            }
        }

        /// <summary>
        /// Post loading function. Do processing that needed after loading in of a model.
        /// </summary>
        public override void PostLoad()
        {
            // Runs after Import. Buffer size is updated before AllocateBuffers, which divides by
            // it, and hardware width and ratio are set before SendStartPosition, which reads
            // LinkRxWidth.
            base.PostLoad();
            UpdateBufferSize();
            AllocateBuffers();
            HWSampleWidth();
            HWOverSamplingRatio();
            SendStartPosition();
            _berController.PostLoad();
            // Applies the licence flag again, so a loaded BER destination falls back to disk when
            // BER is not allowed.
            AllowBer(_allowBer);
        }

        /// <summary>
        /// Reset function. Call this to reset a model to its default value.
        /// </summary>
        public override void Reset()
        {
            // The BER controller is reset along with the base model.
            base.Reset();
            //Reset individual controller
            _berController.Reset();
        }
        
        /// <summary>
        /// UplinkController specific version of StatusMonitorModel to allow all sub-controllers to update status info.
        /// </summary>
        public override StatusMonitorModel StatusMonitorModel
        {
            get
            {
                return base.StatusMonitorModel;
            }
            set
            {
                // Status and message monitors are passed on to the BER controller so it reports
                // through the same monitors.
                base.StatusMonitorModel = value;
                _berController.StatusMonitorModel = value;
            }
        }

        /// <summary>
        /// UplinkController specific version of MessageMonitorModel to allow all sub-controllers to update message info.
        /// </summary>
        public override MessageMonitorModel MessageMonitorModel
        {
            get
            {
                return base.MessageMonitorModel;
            }
            set
            {
                base.MessageMonitorModel = value;
                _berController.MessageMonitorModel = value;
                // The VSA controller receives the monitor only while VSA is the selected type.
                if (DestinationTypeEnum.Vsa == DestinationType)
                    (_curDest as VsaController).MessageMonitorModel = value;
            }
        }
        #endregion

        #region Properties
        public int AntennaCarrierID
        {
            get
            {
                return this._m.AntennaCarrierID;
            }
            set
            {
                if (this._m.AntennaCarrierID != value)
                {
                    // Range check comes first, so an out-of-range value throws even when no
                    // capture is running; packed framing may narrow the valid range further in
                    // ValidateParameters.
                    if ((value < 0) || (value > 23))
                    {
                        throw new ApplicationException("AxC must be in between 0 and 23");
                    }

                    // The block applies only when a capture is both processing and enabled, or
                    // when a C&M receive is active.
                    if ((this.IsProcessing && this._m.OperatingState) || this._isCMCapturing)
                    {
                        throw new ApplicationException("Cannot change uplink carrier during uplink capture or C&M receive.");
                    }

                    this._m.AntennaCarrierID = value;
                    // The carrier ID feeds the packed start position, so hardware is updated right
                    // away.
                    SendStartPosition();
                }
            }
        }

        /// <summary>
        /// Set the hardware receive start position from frame packing, link rate, sample width and carrier
        /// </summary>
        public void SendStartPosition()
        {
            // Flexible framing takes the start from the W and B addresses; packed framing takes it
            // from the carrier index times the per-carrier width.
            int val = 0;

            if (this._m.FramePacking == FramePackingOption.Flexible)
            {
                Rate baudRate = _hgController.LinkRate;
                // Header size doubles with each step of the Rate enum's underlying value: a value
                // of 1 gives 8 * 2^1 = 16.
                int hdrByteSize = Convert.ToInt32(8.0 * Math.Pow(2.0, Convert.ToInt16(baudRate)));
                // Example: header 16, W = 2, B = 4 gives ((2 - 1) * 16 + 4) / 2 = 10.
                val = (((this._m.WordAddress - 1) * hdrByteSize) + this._m.BitAddress) / 2;
            }
            else
            {
                // LinkRxWidth is sample width times oversampling, set by HWSampleWidth. With a
                // width of 16 and carrier 3, the start is 48.
                val = (_hgController.LinkRxWidth * this._m.AntennaCarrierID);
            }
            // Convert.ToUInt16 throws OverflowException if the value is negative or above 65535.
            _hgController.RxStartPosition = Convert.ToUInt16(val);    
        }

        public string FileName
        {
            get { return _m.FileName; }
            set
            {
                if (value != this._m.FileName)
                {
                    if ((this.IsProcessing && this._m.OperatingState)
                        || this._isCMCapturing)
                    {
                        throw new ApplicationException("Cannot change capture file name during uplink capture or C&M receive.");
                    }
                    this._m.FileName = value;
                }
            }
        }

        ///<summary>
        ///Total number of samples to capture in uplink
        ///</summary>
        public long NumberOfSamples
        {
            get { return this._m.NumberOfSamples; }
            set {
                  if (value != this._m.NumberOfSamples)
                  {
                      if ((this.IsProcessing && this._m.OperatingState)
                          || this._isCMCapturing)
                      {
                          throw new ApplicationException("Cannot change number of samples during uplink capture or C&M receive.");
                      }
                      this._m.NumberOfSamples = value;
                      // A new sample count resizes the page ring immediately.
                      AllocateBuffers();
                  }
            }
        }

        ///<summary>
        ///Whether to either start or stop the uplink capture.
        ///</summary>
        public bool OperatingState
        {
            get { return _m.OperatingState; }
            set {
                if (this._m.OperatingState != value)
                {
                    // Validation and the C&M check apply only while processing; turning the flag
                    // on while idle skips them.
                    if (this.IsProcessing )
                    {
                        if(value && this._isCMCapturing)
                            throw new ApplicationException("Cannot start uplink capture while C&M receive is in progress.");                    
                        if (value)
                        {
                            ValidateParameters();
                        }
                    }

                    // BER is told about the change before the model is updated.
                    if (_curDest is BerController)
                    {
                        ((BerController)_curDest).UplinkOperatingStateChanged(value);
                    }

                    // Start reads the new state from the model to prepare the capture.
                    _m.OperatingState = value;
                    
                    // Only VSA is started or stopped from here; Start must run after the model is
                    // updated because it reads OperatingState.
                    if(_curDest is VsaController && IsProcessing)
                    {
                        if(value)
                            Start();
                        else
                            Stop();
                    }
                }
            }
        }
        
        private void ValidateParameters()
        {
            System.Console.WriteLine("Validate uplink parameters");
            // Packed framing limits the carrier ID by link capacity; flexible framing checks that
            // the W/B window fits inside the frame.
            if (FramePackingOption.Packed == this._m.FramePacking)
            {
                // 480 applies to any rate other than full or half.
                int maxSWLinkRate = 480;
                int carrierBits = 2 * (int)this._m.SampleWidth * (int)this._m.OverSamplingRatio;
                Rate baudRate = _hgController.LinkRate;

                if (baudRate == Rate.FullRate)
                {
                    maxSWLinkRate = 120;
                }
                else if (baudRate == Rate.HalfRate)
                {
                    maxSWLinkRate = 240;
                }
                // Integer division happens before Floor. Example: half rate, width 8, ratio 2
                // gives 2 * 8 * 2 = 32 bits, then 240 / 32 = 7 carriers.
                int maxAxc = (int)Math.Min(24, Math.Floor((double)(maxSWLinkRate / carrierBits)));
                // Turns the count into the highest zero-based carrier ID, so 7 carriers allow IDs
                // 0 to 6.
                maxAxc -= 1;
                System.Console.WriteLine("Rate = " + baudRate + ", SW = " + this._m.SampleWidth + ", OSR = " + this._m.OverSamplingRatio + ", max = " + maxAxc);
                if (this._m.AntennaCarrierID > maxAxc)
                {
                    throw new System.ApplicationException("AxC selection must be in the range of [0," + maxAxc + "]");
                }
            }
            else
            {
                int wAddr = this._m.WordAddress;
                int bAddr = this._m.BitAddress;
                Rate baudRate = _hgController.LinkRate;

                // W must be 1 to 15, the same range the WordAddress setter enforces.
                if (wAddr < 1 || wAddr > 15)
                {
                    throw new System.ApplicationException("Invalid W address: W must be in the range of [1,15]");
                }
                if ((bAddr % 2) != 0)
                {
                    throw new System.ApplicationException("Invalid B address: B must be an even integer");
                }

                // The upper bound for B depends on rate: 6 at full, 14 at half, 30 at quarter;
                // other rates get only the even check.
                if (baudRate == Rate.FullRate)
                {
                    if (bAddr < 0 || bAddr > 6)
                        throw new System.ApplicationException("Invalid B address: B must be in the range of [0,6]");
                }
                if (baudRate == Rate.HalfRate)
                {
                    if (bAddr < 0 || bAddr > 14)
                        throw new System.ApplicationException("Invalid B address: B must be in the range of [0,14]");
                }
                if (baudRate == Rate.QuarterRate)
                {
                    if (bAddr < 0 || bAddr > 30)
                        throw new System.ApplicationException("Invalid B address: B must be in the range of [0,30]");
                }

                // Positions per word: 8 at full rate (and any other rate), 16 at half, 32 at
                // quarter.
                int headerByteSize = 8;
                if (baudRate == Rate.HalfRate)
                {
                    headerByteSize = 16;
                }
                else if (baudRate == Rate.QuarterRate)
                {
                    headerByteSize = 32;
                }

                // Walks one position per carrier bit from (W, B) and fails if the walk passes word
                // 15. Example: full rate, W = 15, B = 6, 32 bits reaches W = 16 on the second step
                // and throws on the third.
                for (int i = 2 * (int)this._m.SampleWidth * (int)this._m.OverSamplingRatio; i > 0; i--)
                {
                    if (wAddr > 15)
                    {
                        throw new System.ApplicationException("Invalid W, B addresses: sampling exceeds frame boundary.");
                    }

                    bAddr++;
                    if (bAddr >= headerByteSize)
                    {
                        wAddr++;
                        bAddr = 0;
                    }
                }
            }
        }

        private Destination RequestDestination(DestinationTypeEnum type)
        {
            // Same licence rule as the DestinationType setter. This path changes only _curDest and
            // hardware streaming, not the model's destination type.
            if (!_allowBer && type == DestinationTypeEnum.Ber)
            {
                string msg = "Uplink destination cannot be set to BER because there is no valid license for BER option.";
                throw new ApplicationException(msg);
            }

            if (type == DestinationTypeEnum.Hdd)
            {
                // A fresh Hdd is created and subscribed each time disk is chosen; the old one
                // keeps its subscription.
                _curDest = new Hdd();
                _hgController.StreamOutput = PVD_Mask.StreamingOff;

                ((Hdd)_curDest).OnHddComplete += new HddCompleteHandler(OnCaptureCompleteEvent);
            }
            else if (type == DestinationTypeEnum.Ber)
            {
                // The shared BER controller is reused, so its completion subscription from the
                // constructor still holds.
                _curDest = _berController;
                _hgController.StreamOutput = PVD_Mask.StreamingOn;
                _hgController.StreamOutput = PVD_Mask.StreamingOff;                

                // BER receives the current width and ratio, since it may have missed changes made
                // while another destination was active.
                SetOverSamplingRatioOfBerController(OverSamplingRatio);
                SetSampleWidthOfBerController(SampleWidth);
            }
            else
            {
                // VSA is a singleton; it gets the hardware and the oversampling ratio.
                _curDest = VsaController.Instance;


                VsaController.Instance.SetHardwareSystem(_hgController);
                SetOverSamplingRatioOfVsaController(OverSamplingRatio);
            }

            return _curDest;
        }

        /// <summary>For UI purpose.</summary>
        public DestinationTypeEnum DestinationType
        {
            get { return this._m.DestinationType;}
            set
            {
                // Type switching happens only on a real change, but the buffer-size check below
                // runs on every set.
                if (value != this._m.DestinationType)
                {
                    if ((this.IsProcessing && this._m.OperatingState) || this._isCMCapturing)
                    {
                        throw new ApplicationException("Cannot change uplink destination during uplink capture or C&M receive.");
                    }
                    
                    if (!_allowBer && value == DestinationTypeEnum.Ber)
                    {
                        string msg = "Uplink destination cannot be set to BER because there is no valid license for BER option.";
                        throw new ApplicationException(msg);
                    }

                    // The model is updated before _curDest, and for disk and VSA the PVD, stream
                    // output and aux inputs are all switched off.
                    if (value == DestinationTypeEnum.Hdd)
                    {
                        this._m.DestinationType = DestinationTypeEnum.Hdd;
                        _curDest = new Hdd();
                        _hgController.PvdControl = PVD_Mask.StreamingOff;
                        _hgController.StreamOutput = PVD_Mask.StreamingOff;
                        _hgController.AuxInControl = PVD_Mask.StreamingOff;

                        ((Hdd)_curDest).OnHddComplete += new HddCompleteHandler(OnCaptureCompleteEvent);
                    }
                    else if (value == DestinationTypeEnum.Ber)
                    {
                        this._m.DestinationType = DestinationTypeEnum.Ber;
                        _curDest = _berController;
                        _hgController.StreamOutput = PVD_Mask.StreamingOn;
                    }
                    else
                    {
                        this._m.DestinationType = DestinationTypeEnum.Vsa;
                        _curDest = VsaController.Instance;
                        _hgController.PvdControl = PVD_Mask.StreamingOff;
                        _hgController.StreamOutput = PVD_Mask.StreamingOff;
                        _hgController.AuxInControl = PVD_Mask.StreamingOff;

                        VsaController.Instance.SetHardwareSystem(_hgController);
                    }
                }

                // Pages are reallocated only when moving between disk and non-disk sizes.
                if (UpdateBufferSize())
                {
                    AllocateBuffers();
                }
            }
        }

        /// <summary>For UI purpose.</summary>
        public BerController GetBerController()
        {
            return _berController;
        }
        /// <summary>run-time</summary>
        public Destination GetCurrentDestination()
        {
            return _curDest;
        }
        /// <summary>Whether buffer is full</summary>
        public bool IsBufferFull
        {
            // True once every page has been requested; always false while capture is disabled.
            get { return _numPages <= _NextPage && OperatingState; }
        }
        
        /// <summary>
        /// Whether there is data available in samples buffer.
        /// </summary>
        public bool DataAvailable
        {
            // False while capture is disabled, whatever the hardware FIFO reports.
            get{ return _hgController.FIFODataAvail && OperatingState;  }
        }
                
        /// <summary>
        /// Starts to capture data. If EOF is reach, it reset page pointer.
        /// </summary>
        public IAsyncResult BeginCaptureData()
        {
            // Returns null rather than throwing when no page can be requested: when the ring is
            // full, the index is past the array, or pages were never allocated.
            if (IsBufferFull)
            {
                return null;
            }
            else if (_NextPage > (_buffer.Length - 1))
            {
                return null;
            }
            else if (null == _buffer[0])
            {
                return null;
            }
            else
            {
                // Requests a hardware transfer into the next page; the page is passed by ref and
                // filled asynchronously.
                IAsyncResult iasr = _hgController.BeginUplink(ref _buffer[_NextPage], _buffer[_NextPage].Offset, _buffer[_NextPage].Length);

                // Non-disk modes wrap to page 0 after the last page. Disk mode only advances, so
                // the ring fills once and IsBufferFull then stops further requests.
                if (!(_curDest is Hdd))
                {
                    //For sw trigger we move through buffer. For hdd mode we do single buffer
                    if (_numPages - 1 > _NextPage)
                    {
                        _NextPage++;
                    }
                    else //we're done
                    {
                        //Start all over again
                        _NextPage = 0;
                    }
                }
                else
                {
                    _NextPage++;
                }
                return iasr;

                
            }
        }

        /// <summary>
        /// Finish the process of data capture and reset the page pointer.
        /// </summary>
        /// <param name="result"></param>
        public void EndCaptureData(IAsyncResult result)
        {
            // Completions are matched to pages by count, not by the result, so transfers must
            // finish in the order they were begun.
            _hgController.EndUplink(result);
            // -1 steps to 0 on the first call; after the last page the index wraps to 0.
            if (_numPages - 1 > _CurrentPage)
            {
                _CurrentPage++;
            }
            else 
            {
                _CurrentPage = 0;
            }

            // The finished page goes to the current destination; Hdd.ProcessData does nothing,
            // since disk data is written later by SaveDataToFile.
            _curDest.ProcessData(_buffer[_CurrentPage]);
        }

        public void CancelCaptureData(IAsyncResult iasr)
        {
            // Cancels the transfer through the hardware controller's C&M cancel call.
            _hgController.CancelCmUplink(iasr);
        }
        
        /// <summary>
        /// Save the captured data to file. Used by hdd destination
        /// </summary>
        public void SaveDataToFile()
        {
            // Only the disk destination can save; any other type throws.
            if(_curDest is Hdd)
            {
                // The flag is set on the calling thread before the worker starts, so a second call
                // right after does not start another save.
                if (!SavingFileFlag)
                {
                    _savingFile = true;
                    // Waits at most one second for a previous save thread, then starts a new one
                    // whether or not it finished.
                    if (_saveFileThread != null && _saveFileThread.ThreadState != System.Threading.ThreadState.Stopped)
                    {
                        _saveFileThread.Join(1000);
                    }

                    // only a single thread available
                    ThreadStart threadStart = new ThreadStart(SavingData);
                    // SavingData runs on this thread, so its messages and the OperatingState
                    // change happen off the caller's thread.
                    _saveFileThread = new Thread(threadStart);
                    _saveFileThread.Name = "Save Data to File thread";

                    _saveFileThread.Start();
                }
            }
            else
            {
                throw new Exception("Cannont save data to file when destination type is not File.");
            }
        }
        private bool _savingFile = false;
        public bool SavingFileFlag
        {
            get { return _savingFile; }
        }
        /// <summary>
        /// Opens the file, writes each page in order, trims the file, reports, then disables
        /// capture and clears the saving flag.
        /// </summary>
        private void SavingData()
        {
            MessageMonitorModel.PostMessage(new Message(this, "Uplink data captured, saving data to " + FileName, System.DateTime.Now, MessageType.Completion));

            (_curDest as Hdd).OpenFile(FileName, _waveformSize);

            // Every page is written at full BufferSize, and a cleared IsProcessing stops the loop
            // early.
            for (int i=0; i<_numPages; i++)
            {
                // CloseFile still runs after an early stop, so the file is closed either way.
                if (!IsProcessing)
                    break;

                (_curDest as Hdd).WriteBufferToDisk(_buffer[i].Bytes, _buffer[i].Offset, BufferSize);
            }
            (_curDest as Hdd).CloseFile(_waveformSize);
            
            // CloseFile sets the length to _waveformSize bytes, dropping the unused tail of the
            // last page: 8 pages write 16,777,216 bytes and the file is cut to 16,000,000. It also
            // raises OnHddComplete, which reaches OnCaptureCompleteEvent.
            if (IsProcessing)
            {
                MessageMonitorModel.PostMessage(new Message(this, "Uplink data saved to " + FileName, System.DateTime.Now, MessageType.Completion));
            }
            else
            {
                MessageMonitorModel.PostMessage(new Message(this, "Data not completely saved to disk.", System.DateTime.Now, MessageType.Completion));
            }

            // Uses the property, so VSA or BER side effects and the change checks run as for a
            // user change.
            OperatingState = false;
            _savingFile = false;
        }


        /// <summary>
        /// Get or set uplink sample width
        /// </summary>
        public SampleWidth SampleWidth
        {
            get { return this._m.SampleWidth; }
            set {
                if (value != this._m.SampleWidth)
                {
                    if ((this.IsProcessing && this._m.OperatingState) || this._isCMCapturing)
                    {
                        throw new ApplicationException("Cannot change uplink sample width during uplink capture or C&M receive.");
                    }

                    // The model is updated first, because the hardware and start-position calls
                    // below read the new value from it.
                    this._m.SampleWidth = value;   
                    SetSampleWidthOfBerController(value);
                    // Rx width depends on sample width, so it is reprogrammed before the start
                    // position is recomputed.
                    HWSampleWidth();
                    SendStartPosition();
                }
            }
        }
        
        /// <summary>
        /// Get or set uplink over sampling ratio
        /// </summary>
        public OverSamplingRatio OverSamplingRatio
        {
            get { return this._m.OverSamplingRatio; }
            set {
                if (value != this._m.OverSamplingRatio)
                {
                    if ((this.IsProcessing && this._m.OperatingState) || this._isCMCapturing)
                    {
                        throw new ApplicationException("Cannot change uplink over sampling ratio during uplink capture or C&M receive.");
                    }

                    // The ratio goes to both BER and VSA, whichever is active.
                    this._m.OverSamplingRatio = value;
                    SetOverSamplingRatioOfBerController(value);
                    SetOverSamplingRatioOfVsaController(value);
                    // Hardware width and ratio are set before SendStartPosition, which reads
                    // LinkRxWidth.
                    HWOverSamplingRatio();
                    SendStartPosition();
                }
            }
        }

        /// <summary>
        /// Set link rx width
        /// </summary>
        /// <returns></returns>
        private int HWSampleWidth()
        {
            // Uses the enums' underlying values; for example 8 and 2 give a width of 16.
            int mSampleWidth = (int)this._m.SampleWidth * (int)this._m.OverSamplingRatio;
            _hgController.LinkRxWidth = (ushort)mSampleWidth;
            return mSampleWidth;
        }
        
        /// <summary>
        /// Set over sampling ratio
        /// </summary>
        private void HWOverSamplingRatio() 
        {
            // Width is the product of sample width and ratio, so it is refreshed before the ratio
            // is sent.
            HWSampleWidth();
            _hgController.OverSamplingRatio = this._m.OverSamplingRatio;
        }

        private void SetSampleWidthOfBerController(SampleWidth val)
        {
            // Converts enum members to plain bit counts for BER; any other value leaves the BER
            // setting unchanged.
            switch (val)
            {
                case  SampleWidth.Four:
                    _berController.SampleWidth = 4; break;
                   
                case SampleWidth.Five:
                    _berController.SampleWidth= 5; break;
                    
                case SampleWidth.Six:
                    _berController.SampleWidth = 6; break;
                    
                case SampleWidth.Seven:
                    _berController.SampleWidth = 7; break;
                    
                case SampleWidth.Eight:
                    _berController.SampleWidth= 8; break;
                    
                case SampleWidth.Nine:
                    _berController.SampleWidth = 9; break;

                case SampleWidth.Ten:
                    _berController.SampleWidth = 10; break;
            }
        }
        
        private void SetOverSamplingRatioOfBerController(OverSamplingRatio val)
        {
            // Only ratios two and four are mapped; any other value leaves BER unchanged.
            switch (val)
            {
                case  OverSamplingRatio.Two:
                    _berController.OverSamplingRatio = 2; break;

                case OverSamplingRatio.Four:
                    _berController.OverSamplingRatio = 4; break;
            }
        }

        private void SetOverSamplingRatioOfVsaController(OverSamplingRatio val)
        {
            // Same mapping as for BER, applied to the VSA singleton.
            switch (val)
            {
                case OverSamplingRatio.Two:
                    VsaController.Instance.OverSamplingRatio = 2;
                    break;

                case OverSamplingRatio.Four:
                    VsaController.Instance.OverSamplingRatio = 4;
                    break;
            }
        }

        ///<summary>
        ///Frame packing desired for uplink
        ///</summary>
        public FramePackingOption FramePacking
        {
            get { return this._m.FramePacking; }
            set {
                if (value != this._m.FramePacking)
                {
                    if ((this.IsProcessing && this._m.OperatingState) || this._isCMCapturing)
                    {
                        throw new ApplicationException("Cannot change uplink frame packing option during uplink capture or C&M receive.");
                    }

                    // Packing decides which formula SendStartPosition uses, so the start position
                    // is recomputed.
                    this._m.FramePacking = value;
                    SendStartPosition();
                }
            }
        }

        public int WordAddress
        {
            get
            {
                return this._m.WordAddress;
            }
            set
            {
                if (this._m.WordAddress != value)
                {
                    // Range matches the W check in ValidateParameters.
                    if (value < 1 || value > 15)
                    {
                        throw new System.ApplicationException("Word address must be in the range of [1,15]");
                    }

                    if ((this.IsProcessing && this._m.OperatingState) || this._isCMCapturing)
                    {
                        throw new System.ApplicationException("Cannot change uplink word address during uplink capture or C&M receive.");
                    }
                    this._m.WordAddress = value;
                    SendStartPosition();
                }
            }
        }
        public int BitAddress
        {
            get
            {
                return this._m.BitAddress;
            }
            set
            {
                if (this._m.BitAddress != value)
                {
                    // Only sign and parity are checked here; the rate-dependent upper bound is
                    // enforced in ValidateParameters.
                    if (value < 0 || (value % 2) != 0)
                    {
                        throw new System.ApplicationException("Bit address must be an even, non-negative number");
                    }
                    if ((this.IsProcessing && this._m.OperatingState) || this._isCMCapturing)
                    {
                        throw new System.ApplicationException("Cannot change uplink bit address during uplink capture or C&M receive.");
                    }
                    this._m.BitAddress = value;
                    SendStartPosition();
                }
            }
        }
#endregion

#region EventHandling
        void _m_OnModelChanged(object sender, EventArgs e)
        {
                // Only a destination-type change reported by the model triggers a reroute; all
                // other changes are ignored.
                if (e is UplinkEventArgs)
                    if (UplinkParam.DestinationType == (e as UplinkEventArgs).ParamChanged)
                    {
                        // Reapplies the model's type through RequestDestination, so hardware
                        // streaming and _curDest follow the model.
                        RequestDestination(DestinationType);
                    }
        }
#endregion
    }
}
