using System;
using System.Threading;
using System.Runtime.InteropServices;
using System.Diagnostics;

using Agilent.BasebandStudio.N5103.Hardware;
using Agilent.BasebandStudio.N5101A;
using Agilent.BasebandStudio.N5120.Internal.VSA;

namespace Agilent.BasebandStudio.N5103.Uplink
{
    /// <summary>
    /// Disk destination for uplink capture.
    /// </summary>
    public class Hdd : Destination
    {
        #region private fields
        // file handle of file to be captured to
        private IntPtr _FHandle;
        // index for the page number of buffers that IO has been posted to
        private int _WritePtr = 0;
        // index for the page number of buffers that Bus has been requested data tranfer
        private int _Indx = 0;
        // index for the page number of buffers that data have been tranfered
        private int _IndxDone = 0;
        private bool _intermediateOpState = false;
        // buffer size
        private int _BufferSize = -1;
        // file size that will be recorded to file
        private long _FileSize = 0;
        private string _FileName;
        private int _ActiveWrites = 0;

        #endregion

        private const uint
                            FILE_FLAG_NO_BUFFERING  = 0x20000000
                        ,   FILE_FLAG_OVERLAPPED    = 0x40000000
                        ,   FILE_FLAG_SEQUENTIAL_SCAN = 0x08000000
                        ;

        private Overlapped[] _OvrlBuf;                        
        private GCHandle[] _GCHandles;
        
        /// <summary>
        /// Hdd constructor
        /// </summary>
        public Hdd()
        {
        }
        public event HddCompleteHandler OnHddComplete;

        /// <summary>
        /// Closes a capture file that CloseFile did not close.
        /// </summary>
        public void Dispose()
        {
            if (_FHandle.ToInt32() > 0)
            {
                SystemAPI.CloseHandle(_FHandle);
                _FHandle = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Start the uplink signal recording
        /// </summary>
        public void Start()
        {
        }

        /// <summary>
        /// Stop the signal recording
        /// </summary>
        public void Stop()
        {
            
        }

        /// <summary>
        /// Switch controller to intermediate operation state.
        /// </summary>
        public void IntermediateStart()
        {
            _intermediateOpState = true;
        }

        ///<summary>
        ///Switch controller back from intermediate operation state to normal state
        ///</summary>
        public void IntermediateStop()
        {
            _intermediateOpState = false;
        }

        /// <summary>
        /// Handles a captured data buffer. Disk data is written by WriteBufferToDisk.
        /// </summary>
        /// <param name="data"></param>
        public void ProcessData(N5101A.StreamingBuffer data)
        {
        }

        /// <summary>
        /// Returns the drive or share root of a path, or an empty string when the path is neither.
        /// For "C:\data\x.bin" that is "C:\", and for "\\srv\share\x.bin" it is "\\srv\share\".
        /// </summary>
        private string RootPath(string FileName)
        {
            string mPath;
            string t = FileName.Trim();
            if (t.IndexOf(@":\") == 1)
            {
                mPath = t.Substring(0, 3);
            }
            else if (t.IndexOf(@"\\") == 0)
            {
                // For a UNC path with no separator after the share name, l is -1 and the result is
                // only the first l + 1 = 0 characters.
                int k = t.IndexOf(@"\", 2);
                int l = t.IndexOf(@"\", k + 1);
                mPath = t.Substring(0, l + 1);
            }
            else { return ""; }

            return mPath;
        }

        /// <summary>
        /// Open file for uplink capture
        /// </summary>
        /// <param name="FileName"></param>
        /// <returns></returns>
        public bool OpenFile(string FileName, long SampleSize)
        {
            _FileName = FileName;
            this._FHandle = SystemAPI.CreateFile(FileName,
                                            System.IO.FileAccess.Write, System.IO.FileShare.Write, 0, System.IO.FileMode.Create,
                                            0,
                                            IntPtr.Zero);
            
            // The size is in bytes for the whole capture, so 1,000,000 samples preallocate
            // 4,000,000 bytes.
            _FileSize = SampleSize * 4; // 4 bytes per sample
            // A failed open returns a zero or negative handle here, and the preallocation steps
            // below are then skipped.
            if( _FHandle.ToInt32() <= 0 )
            {
                return false;
            }
        
            // Preallocate file size
            SystemAPI.SetFilePointer(_FHandle, _FileSize, System.IO.SeekOrigin.Begin);
            // Extends the file to the full capture size first, then rewinds so that writes start
            // at byte zero.
            SystemAPI.SetEndOfFile(_FHandle);
            SystemAPI.SetFilePointer(_FHandle, 0, System.IO.SeekOrigin.Begin);
            return true;
        }
        
        /// <summary>
        /// Get the full path of waveform file
        /// </summary>
        internal string FileName
        {
            get
            {
                return _FileName;
            }
        }

        /// <summary>
        /// Get the available disk space
        /// </summary>
        internal long FreeDiskSpace
        {
            get
            {
                return SystemAPI.FreeDiskSpace(RootPath(_FileName));
            }
        }
        
        /// <summary>
        /// Write data to the waveform file.
        /// </summary>
        public unsafe int WriteBufferToDisk(byte[] bytes, int offset, uint length)
        {
            int result = 0;
            IntPtr notUsed = new IntPtr(0);
            // The array is pinned for the length of the native write so that the GC cannot move it
            // while WriteFile reads it.
            fixed (byte* p = &bytes[offset])
            SystemAPI.WriteFile(_FHandle, p, (int)length, ref result, notUsed);
            // This is the byte count WriteFile reported, which can be less than length.
            return result;
        }


        /// <summary>
        /// close the file
        /// </summary>
        public void CloseFile(long ByteLength)
        {   
            // as required, keep the same size with stream memory, in order to
            // get the right data for analysis
            SystemAPI.SetFilePointer(_FHandle, ByteLength, System.IO.SeekOrigin.Begin);
            // Trims or extends the file to ByteLength, so that any padding in the last page buffer
            // is dropped.
            SystemAPI.SetEndOfFile(_FHandle);
            SystemAPI.SetFilePointer(_FHandle, 0, System.IO.SeekOrigin.Begin);
            SystemAPI.CloseHandle(_FHandle);
            _FHandle = IntPtr.Zero;

            if (OnHddComplete != null)
                OnHddComplete(this, EventArgs.Empty);
        }

        /// <summary>
        /// Closes at the size preallocated by OpenFile.
        /// </summary>
        internal void CloseFile()
        {
            CloseFile(_FileSize);
        }

        public bool ReadyForData
        {
            get
            {
                return _intermediateOpState;
            }
        }
    }
}
