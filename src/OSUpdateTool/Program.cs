/*
 * Entry point: runs OSUpdateForm on a single-threaded apartment until it closes.
 */
using System;
using System.Windows.Forms;

namespace OSUpdateTool
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new OSUpdateForm());
        }
    }
}
