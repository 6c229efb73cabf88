// Stand-in support: the simulated pad and USB bus that all stand-ins share, the folder
// named by DEVICE_STANDIN_DIR (unset or missing: nothing is plugged in).
using System;
using System.IO;

namespace DeviceStandins
{
    static class DeviceFolder
    {
        public const string Pad = @"USB\VID_04DF&PID_0038\", BootLoader = @"USB\VID_03EB&PID_2FF8\";

        public static string File(string name)
        {
            return Path.Combine(Environment.GetEnvironmentVariable("DEVICE_STANDIN_DIR") ?? "", name);
        }

        // The device instance IDs plugged in, one a line of the file usb.
        public static string[] Usb()
        {
            try { return System.IO.File.ReadAllLines(File("usb")); }
            catch (IOException) { return new string[0]; }
        }

        public static bool IsPad(string id)
        {
            return id.StartsWith(Pad, StringComparison.OrdinalIgnoreCase);
        }
    }
}
