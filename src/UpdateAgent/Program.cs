using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace UpdateAgent
{
    static class Program
    {
        #region KernelIoControlParameter

        /// <summary>
        /// HAL should be defined with value 0x00000101 in winioctl.h
        /// </summary>
        private const UInt32 FILE_DEVICE_HAL = 0x00000101;
        /// <summary>
        /// Specifies buffered I/O. With this method, the I/O manager allocates a buffer that is the same size as the input or output buffer specified by the caller.
        /// </summary>
        private const UInt32 METHOD_BUFFERED = 0;
        /// <summary>
        /// Access rights for the file
        /// </summary>
        private const UInt32 FILE_ANY_ACCESS = 0;

        //用于相关底层操作的函数[C]
        [DllImport("Coredll.dll")]
        //this function allows you to call kernal services
        public static extern uint KernelIoControl(
            uint dwIoControlCode,	//calld id
            IntPtr lpInBuf,			//InBuf
            uint nInBufSize,		//Inbuf size
            byte[] lpOutBuf,		//Out put Buffer
            uint nOutBufSize,		//Out Put Buffer Size
            ref uint pBytesReturned //Byte Return
            );

        /// <summary>
        /// Defines a control code in the same way the operating-system-defined 
		/// CTL_CODE macro does.
        /// </summary>
        /// <param name="deviceType">Specifies the device type for the IOCTL. 
		/// The low bit differentiates between user-mode and kernel-mode IOCTL functions</param>
        /// <param name="function">Specifies the specific I/O operation to be
		/// performed.</param>
        /// <param name="method">Specifies how the I/O manager will prepare the data 
		/// for the IOCTL. </param>
        /// <param name="access">Specifies the type of access that the
		/// IOCTL requires before being passed to the I/O subsystem. Values for
		/// file systems IOCTL use the same enumeration of FILE_AccessFlags.
		/// For device driver IOCTLs, the following fields are supported:</param>
        public static uint CTL_CODE(uint DeviceType, uint Function, uint Method, uint Access)
        {
            return ((DeviceType << 16) | (Access << 14) | (Function << 2) | Method);
        }
        #endregion
		
		        [MTAThread]
        static void Main()
        {
            uint TempUI;
            uint OutBufSize = 16;
            byte[] Buf;
            Buf = new byte[(24)];
            uint BR = 0;
            uint ki = CTL_CODE(
                FILE_DEVICE_HAL, 3111, METHOD_BUFFERED, FILE_ANY_ACCESS);

            string s="";
            TempUI = KernelIoControl(ki, IntPtr.Zero, 0, Buf, OutBufSize, ref BR);

            if (TempUI == 0) return;

            for (int i = 0; i < (Buf.Length-4); i=i+2)
            {
                s = s + System.Text.Encoding.ASCII.GetString(Buf, i, 1);
            }

          

            if (s != "CIPHER6160") return;

            try
            {
                 Application.Run(new Form1());
            }
            catch (Exception err)
            {
                MessageBox.Show(err.Message);
            }
        }
    }
}
