// Stand-in for the pad's SDK (Interlink.ePad.ePadVision, Interlink.ePad.ePadCore) on
// machines without the pad: it works on the simulated pad of DeviceFolder.
using System;
using System.IO;
using System.Linq;
using DeviceStandins;

namespace Interlink.ePad.ePadCore
{
    public class ePadException : Exception
    {
        public ePadException(string message) : base(message) { }
    }
}

namespace Interlink.ePad.ePadVision
{
    using Interlink.ePad.ePadCore;

    public class ePadVision
    {
        private string device;

        public int DeviceCount
        {
            get { return DeviceFolder.Usb().Count(DeviceFolder.IsPad); }
        }

        public void Open(int index)
        {
            device = DeviceFolder.Usb().Where(DeviceFolder.IsPad).ElementAtOrDefault(index);
            if (device == null)
                throw new ePadException("No device at index " + index);
        }

        public string SerialNumber
        {
            get
            {
                CheckOpen();
                return File.ReadAllText(DeviceFolder.File("serial")).Trim();
            }
        }

        public void SetFWUpgrade(bool upgrade, string serial)
        {
            string sn = SerialNumber;
            if (sn.Length < 12 || serial != sn.Substring(12))
                throw new ePadException("Serial number does not match the device");
            if (upgrade)
                File.WriteAllText(DeviceFolder.File("fwupgrade"), serial);
            else
                File.Delete(DeviceFolder.File("fwupgrade"));
        }

        // The pad leaves the bus and comes back: in its boot loader when the flag was set.
        public void RebootDevice()
        {
            CheckOpen();
            string flag = DeviceFolder.File("fwupgrade");
            if (File.Exists(flag))
            {
                File.Delete(flag);
                string boot = DeviceFolder.BootLoader + device.Substring(DeviceFolder.Pad.Length);
                File.WriteAllLines(DeviceFolder.File("usb"), DeviceFolder.Usb().Select(l => l == device ? boot : l));
            }
            device = null;
        }

        public void Close()
        {
            device = null;
        }

        private void CheckOpen()
        {
            if (device == null || !DeviceFolder.Usb().Contains(device))
                throw new ePadException("The device is not open");
        }
    }
}
