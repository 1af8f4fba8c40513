// Stand-in for the Windows kernel32 file and memory calls, which can't be made here. The file
// calls do the real work with managed file I/O behind numbered handles; as the Windows calls do,
// a bad handle gives false or 0 and a file that can't be opened gives the handle -1.
// GlobalMemoryStatus reads this machine's available memory from /proc/meminfo.
using System;
using System.Collections.Generic;
using System.IO;

namespace Agilent.BasebandStudio.N5101A
{
    public struct _MEMORYSTATUS
    {
        public uint dwAvailPhys;
    }

    public static class SystemAPI
    {
        private static Dictionary<int, FileStream> _files = new Dictionary<int, FileStream>();
        private static int _lastHandle = 0;

        public static IntPtr CreateFile(string fileName, FileAccess access, FileShare share, int securityAttributes,
                                        FileMode mode, uint flags, IntPtr templateFile)
        {
            FileStream file;
            try
            {
                file = new FileStream(fileName, mode, access, share);
            }
            catch (Exception)
            {
                return new IntPtr(-1);
            }
            lock (_files)
            {
                _files[++_lastHandle] = file;
                return new IntPtr(_lastHandle);
            }
        }

        private static FileStream Find(IntPtr handle)
        {
            FileStream file;
            lock (_files)
            {
                _files.TryGetValue(handle.ToInt32(), out file);
            }
            return file;
        }

        public static bool SetFilePointer(IntPtr handle, long distance, SeekOrigin origin)
        {
            FileStream file = Find(handle);
            if (file == null)
                return false;
            file.Seek(distance, origin);
            return true;
        }

        /// <summary>Ends the file at the file pointer.</summary>
        public static bool SetEndOfFile(IntPtr handle)
        {
            FileStream file = Find(handle);
            if (file == null)
                return false;
            file.SetLength(file.Position);
            return true;
        }

        public static unsafe bool WriteFile(IntPtr handle, byte* buffer, int count, ref int written, IntPtr overlapped)
        {
            written = 0;
            FileStream file = Find(handle);
            if (file == null)
                return false;
            using (UnmanagedMemoryStream source = new UnmanagedMemoryStream(buffer, count))
            {
                source.CopyTo(file);
            }
            written = count;
            return true;
        }

        public static bool CloseHandle(IntPtr handle)
        {
            FileStream file = Find(handle);
            if (file == null)
                return false;
            lock (_files)
            {
                _files.Remove(handle.ToInt32());
            }
            file.Dispose();
            return true;
        }

        /// <summary>
        /// Free bytes of the file system that holds the root; an empty root means the current
        /// directory's.
        /// </summary>
        public static long FreeDiskSpace(string root)
        {
            try
            {
                string path = Path.GetFullPath(root.Length == 0 ? "." : root);
                DriveInfo holder = null;
                foreach (DriveInfo drive in DriveInfo.GetDrives())
                {
                    string mount = drive.RootDirectory.FullName;
                    if (path.StartsWith(mount) && (holder == null || mount.Length > holder.RootDirectory.FullName.Length))
                        holder = drive;
                }
                return holder == null ? 0 : holder.AvailableFreeSpace;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public static void GlobalMemoryStatus(ref _MEMORYSTATUS status)
        {
            foreach (string line in File.ReadAllLines("/proc/meminfo"))
            {
                if (line.StartsWith("MemAvailable:"))
                {
                    long kiloBytes = long.Parse(line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]);
                    status.dwAvailPhys = (uint) Math.Min(kiloBytes * 1024, uint.MaxValue);
                }
            }
        }
    }
}
