// Stand-in for the Compact Framework's Microsoft.WindowsCE.Forms: the device's platform and
// nothing else. It comes from the environment variable WINCE_PLATFORM, a WinCEPlatform name;
// unset, the device is WinCEGeneric.
using System;

namespace Microsoft.WindowsCE.Forms
{
    public enum WinCEPlatform
    {
        PocketPC,
        Smartphone,
        WinCEGeneric
    }

    public static class SystemSettings
    {
        public static WinCEPlatform Platform
        {
            get
            {
                string name = Environment.GetEnvironmentVariable("WINCE_PLATFORM");
                if (string.IsNullOrEmpty(name))
                {
                    return WinCEPlatform.WinCEGeneric;
                }
                return (WinCEPlatform)Enum.Parse(typeof(WinCEPlatform), name);
            }
        }
    }
}
