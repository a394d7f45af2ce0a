/*
 * Wraps the desktop Remote API so the update form can reach a connected Windows CE device: start
 * and end a session, create, read, write, move and delete its files, list them, start a program on
 * it and read its registry. Most public methods pass their arguments straight to one rapi.dll
 * export and return its raw result. RapiConnect instead waits for the session on a separate
 * thread, RapiFindAllFiles copies the device's find records into managed structs, and
 * RapiRegOpenKey maps a RegistryKey to the device's root handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;

namespace OSUpdateTool
{
    /// <summary>
    /// The calls OSUpdateForm makes on the device, through the desktop Remote API (rapi.dll).
    /// </summary>
    public class RAPI
    {
        #region Define
        private const uint GENERIC_READ = 0x80000000;
        private const uint GENERIC_WRITE = 0x40000000;
        private const uint FILE_ATTRIBUTE_NORMAL = 0x80;
        private const uint FAF_ATTRIBUTES = 0x01;
        private const uint FAF_NAME = 0x80;
        private const uint HKEY_CLASSES_ROOT = 0x80000000;
        private const int CONNECT_TIMEOUT = 500;
        /// <summary>
        /// Order matters: RapiRegOpenKey adds a name's index here to HKEY_CLASSES_ROOT, so
        /// HKEY_LOCAL_MACHINE at index 2 becomes 0x80000002.
        /// </summary>
        private static readonly string[] RootKeys = { "HKEY_CLASSES_ROOT", "HKEY_CURRENT_USER", "HKEY_LOCAL_MACHINE", "HKEY_USERS" };
        #endregion

        /// <summary>
        /// Laid out like the device's find record so PtrToStructure can read it straight from the
        /// buffer CeFindAllFiles returns; the fixed 260-character Unicode name sets the record size
        /// used to step through that buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct CE_FIND_DATA
        {
            public uint dwFileAttributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftLastAccessTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftLastWriteTime;
            public uint nFileSizeHigh;
            public uint nFileSizeLow;
            public uint dwOID;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string cFileName;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public uint dwProcessId;
            public uint dwThreadId;
        }

        #region rapi.dll
        [DllImport("rapi.dll")]
        private static extern int CeRapiInit();
        [DllImport("rapi.dll")]
        private static extern int CeRapiUninit();
        [DllImport("rapi.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr CeCreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);
        [DllImport("rapi.dll")]
        private static extern int CeWriteFile(IntPtr hFile, byte[] lpBuffer, int nNumberOfBytesToWrite, ref int lpNumberOfBytesWritten, IntPtr lpOverlapped);
        [DllImport("rapi.dll")]
        private static extern int CeReadFile(IntPtr hFile, byte[] lpBuffer, int nNumberOfBytesToRead, ref int lpNumberOfBytesRead, IntPtr lpOverlapped);
        [DllImport("rapi.dll")]
        private static extern int CeCloseHandle(IntPtr hObject);
        [DllImport("rapi.dll", CharSet = CharSet.Unicode)]
        private static extern int CeDeleteFile(string lpFileName);
        [DllImport("rapi.dll", CharSet = CharSet.Unicode)]
        private static extern int CeRemoveDirectory(string lpPathName);
        [DllImport("rapi.dll", CharSet = CharSet.Unicode)]
        private static extern int CeMoveFile(string lpExistingFileName, string lpNewFileName);
        [DllImport("rapi.dll", CharSet = CharSet.Unicode)]
        private static extern int CeFindAllFiles(string szPath, uint dwFlags, out int lpdwFoundCount, out IntPtr ppFindDataArray);
        [DllImport("rapi.dll")]
        private static extern int CeRapiFreeBuffer(IntPtr buffer);
        [DllImport("rapi.dll", CharSet = CharSet.Unicode)]
        private static extern int CeCreateProcess(string lpApplicationName, string lpCommandLine, IntPtr lpProcessAttributes, IntPtr lpThreadAttributes, int bInheritHandles, int dwCreationFlags, IntPtr lpEnvironment, IntPtr lpCurrentDirectory, IntPtr lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);
        [DllImport("rapi.dll", CharSet = CharSet.Unicode)]
        private static extern int CeRegOpenKeyEx(uint hKey, string lpszSubKey, int ulOptions, int samDesired, out uint phkResult);
        [DllImport("rapi.dll", CharSet = CharSet.Unicode)]
        private static extern int CeRegQueryValueEx(uint hKey, string lpValueName, IntPtr lpReserved, ref int lpType, byte[] lpData, ref int lpcbData);
        [DllImport("rapi.dll")]
        private static extern int CeRegCloseKey(uint hKey);
        #endregion

        /// <summary>
        /// The thread running CeRapiInit and its result; the result is read only after Join reports
        /// that the thread has finished.
        /// </summary>
        private Thread initThread;
        private int initResult;

        /// <summary>
        /// CeRapiInit waits until a device answers, so it runs on a thread of its own and
        /// RapiConnect waits for it CONNECT_TIMEOUT at most; one still waiting is not started again.
        /// </summary>
        public bool RapiConnect()
        {
            // The lock keeps two callers from both seeing no live thread and starting a second
            // CeRapiInit.
            lock (this)
            {
                if (initThread == null || !initThread.IsAlive)
                {
                    initThread = new Thread(new ThreadStart(RapiInit));
                    initThread.IsBackground = true;
                    initThread.Start();
                }
                // A false Join (still blocked after 500 ms) or a nonzero init result both give
                // false; only a finished init that returned 0 gives true.
                return initThread.Join(CONNECT_TIMEOUT) && initResult == 0;
            }
        }

        private void RapiInit()
        {
            initResult = CeRapiInit();
        }

        public void RapiDisconnect()
        {
            CeRapiUninit();
        }

        /// <summary>
        /// access: 1 read, 2 write; creation: Win32's CREATE_NEW (1), OPEN_EXISTING (3), ...
        /// </summary>
        public IntPtr RapiCreateFile(string path, int access, int creation)
        {
            // Maps the two bits to Win32 rights: access 3 gives GENERIC_READ | GENERIC_WRITE =
            // 0xC0000000, access 2 gives 0x40000000, access 0 asks for no rights.
            uint desiredAccess = ((access & 1) != 0 ? GENERIC_READ : 0) | ((access & 2) != 0 ? GENERIC_WRITE : 0);
            // Share mode 0 opens the file unshared, with no security attributes or template; the
            // raw handle goes back to the caller and must be closed with RapiCloseHandle.
            return CeCreateFile(path, desiredAccess, 0, IntPtr.Zero, (uint)creation, FILE_ATTRIBUTE_NORMAL, IntPtr.Zero);
        }

        public int RapiWriteFile(IntPtr handle, byte[] buffer, int length, ref int written)
        {
            return CeWriteFile(handle, buffer, length, ref written, IntPtr.Zero);
        }

        public int RapiReadFile(IntPtr handle, byte[] buffer, int length, ref int read)
        {
            return CeReadFile(handle, buffer, length, ref read, IntPtr.Zero);
        }

        public int RapiCloseHandle(IntPtr handle)
        {
            return CeCloseHandle(handle);
        }

        public int RapiDeleteFile(string path)
        {
            return CeDeleteFile(path);
        }

        public int RapiDeleteDirectory(string path)
        {
            return CeRemoveDirectory(path);
        }

        public int RapiMoveFile(string fromPath, string toPath)
        {
            return CeMoveFile(fromPath, toPath);
        }

        /// <summary>
        /// Lists what the pattern finds into fd, or sets fd to null when it finds nothing.
        /// </summary>
        public bool RapiFindAllFiles(string pattern, ref CE_FIND_DATA[] fd)
        {
            int count;
            IntPtr data;
            // fd is cleared first so a failed or empty search never leaves the caller's old array
            // in place.
            fd = null;
            // A failed call and a search with no matches are treated alike; FAF_ATTRIBUTES |
            // FAF_NAME asks for attributes and names, so only those two fields are meant to be
            // read.
            if (CeFindAllFiles(pattern, FAF_ATTRIBUTES | FAF_NAME, out count, out data) == 0 || count == 0)
            {
                return false;
            }
            fd = new CE_FIND_DATA[count];
            for (int i = 0; i < count; i++)
            {
                // Records sit back to back in the device buffer: record i starts at data + i ×
                // SizeOf(CE_FIND_DATA), so record 2 begins two record sizes past data.
                fd[i] = (CE_FIND_DATA)Marshal.PtrToStructure(new IntPtr(data.ToInt64() + i * Marshal.SizeOf(typeof(CE_FIND_DATA))), typeof(CE_FIND_DATA));
            }
            // The buffer is freed only after every record has been copied into managed memory.
            CeRapiFreeBuffer(data);
            return true;
        }

        public bool RapiProcess(string program, string arguments)
        {
            PROCESS_INFORMATION info;
            if (CeCreateProcess(program, arguments, IntPtr.Zero, IntPtr.Zero, 0, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, out info) == 0)
            {
                return false;
            }
            // Both handles are closed at once; the call returns true as soon as the program has
            // started, without waiting for it to end.
            CeCloseHandle(info.hThread);
            CeCloseHandle(info.hProcess);
            return true;
        }

        public int RapiRegOpenKey(RegistryKey hKey, string subKey, out uint phkResult)
        {
            // Registry.CurrentUser, at index 1 in RootKeys, gives 0x80000001.
            uint rootKey = HKEY_CLASSES_ROOT + (uint)Array.IndexOf(RootKeys, hKey.Name);
            // Options and access mask go as 0; the opened handle comes back in phkResult and is
            // closed with RapiRegCloseKey.
            return CeRegOpenKeyEx(rootKey, subKey, 0, 0, out phkResult);
        }

        public int RapiRegGetValue(uint hKey, string valueName, int reserved, ref int type, byte[] data, ref int size)
        {
            // reserved is passed as a pointer value; size goes in as the buffer's size and comes
            // back as the value's byte count.
            return CeRegQueryValueEx(hKey, valueName, new IntPtr(reserved), ref type, data, ref size);
        }

        public int RapiRegCloseKey(uint hKey)
        {
            return CeRegCloseKey(hKey);
        }
    }
}
