/*
 * Hides or restores the HHTaskBar window and the screen work area. Going full screen hides the
 * bar, saves the current work area in the static recttemp and sets the work area to the full
 * screen bounds. Restoring sets the full bounds, then writes recttemp back and shows the bar, so
 * it depends on an earlier full-screen call.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Windows.Forms;

namespace UpdateAgent
{
    public class FullScreenClass
    {
        #region SystemParametersInfoWrappers

        /// <summary>
        /// SystemParametersInfo action codes and the ShowWindow show and hide values.
        /// </summary>
        public const int SPI_SETWORKAREA = 47;
        public const int SPI_GETWORKAREA = 48;
        public const int SW_HIDE = 0;
        public const int SW_SHOW = 1;
        public const int SPIF_UPDATEINIFILE = 0x01;

        /// <summary>
        /// Saved work area in the native left, top, right and bottom layout, as restoring passes it
        /// back unchanged.
        /// </summary>
        private static Rectangle recttemp;
        [DllImport("coredll.dll")]
        private static extern IntPtr FindWindow(String lpWindowName, String lpClassName);
        [DllImport("coredll.dll")]
        private static extern bool ShowWindow(IntPtr hwnd, Int32 nCmdShow);
        [DllImport("coredll.dll")]
        private static extern Int32 SystemParametersInfo(int uAction, int uParam,
        ref Rectangle lpvParam, int fuWinIni);
        /// <summary>
        /// Set the fullscreen of the window.
        /// </summary>
        /// <param name="fullscreen">the window whether full screen</param>
        /// <param name="rectOld">the old window rectangle</param>
        /// <returns>true when set full screen sucessed</returns>
        public static bool SetFullScreen(bool fullscreen, ref Rectangle rectOld)
        {
           // The first argument is the class name in the native call; without a taskbar window
           // both modes return false and change nothing.
           IntPtr hwnd = FindWindow("HHTaskBar", null);
           if (IntPtr.Zero == hwnd)
           {
               return false;
           }

            if (fullscreen)
            {
                ShowWindow(hwnd, SW_HIDE);
                Rectangle rect = Screen.PrimaryScreen.Bounds;
                SystemParametersInfo(SPI_GETWORKAREA, 0, ref rectOld, SPIF_UPDATEINIFILE);
                SystemParametersInfo(SPI_SETWORKAREA, 0, ref rect, SPIF_UPDATEINIFILE);
                recttemp = rectOld;
                // The call fills in left, top, right and bottom; the caller gets a Rectangle.
                rectOld = Rectangle.FromLTRB(rectOld.X, rectOld.Y, rectOld.Width, rectOld.Height);
            }
            else
            {
                Rectangle rect = Screen.PrimaryScreen.Bounds;
                SystemParametersInfo(SPI_SETWORKAREA, 0, ref rect, SPIF_UPDATEINIFILE);
                // After the work area is set to the full bounds, this call writes back the saved
                // area.
                SystemParametersInfo(SPI_SETWORKAREA, 0, ref recttemp, SPIF_UPDATEINIFILE);
                ShowWindow(hwnd, SW_SHOW); 
            }

            return true;
        }

        #endregion  
    }
}
