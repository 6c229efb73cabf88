/*
 * Calls ePadManage directly in the test process instead of through DFUApp. The static constructor
 * puts the stubs folder first on PATH once, and PlugIn points DEVICE_STANDIN_DIR at a new
 * simulated bus. Because both are process-wide settings, the bus PlugIn set last is the one every
 * later call sees.
 */
using System;
using System.IO;
using epadvisionDFU;
using Xunit;
using static DFUApp.Tests.DFUAppTests;

namespace DFUApp.Tests
{
    // ePadManage's calls that DFUApp does not make, in this process, on a simulated bus.
    public class ePadManageTests
    {
        static ePadManageTests()
        {
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        static string PlugIn(params string[] usb)
        {
            string pad = NewPad(usb);
            Environment.SetEnvironmentVariable("DEVICE_STANDIN_DIR", pad);
            return Path.Combine(pad, "usb");
        }

        [Fact]
        public void AddInsertUSBHandler_SetsAtmelEventWhenTheBootLoaderArrives()
        {
            string usb = PlugIn(Mouse);
            var manage = new ePadManage(0x2FF8, 1003);
            // Set beforehand so that seeing it false afterwards proves the handler ran.
            ePadManage.Stopflag = true;
            manage.AddInsertUSBHandler();
            File.AppendAllLines(usb, new[] { Pad });
            // A pad in normal mode must not signal within 7 s; the boot loader appearing must
            // signal within 10 s.
            Assert.False(ePadManage.atmelEvent.WaitOne(7000));
            File.AppendAllLines(usb, new[] { BootLoader });
            Assert.True(ePadManage.atmelEvent.WaitOne(10000));
            Assert.False(ePadManage.Stopflag);
        }

        [Fact]
        public void ScanAtmelDevice_FindsTheBootLoaderOnTheBus()
        {
            var manage = new ePadManage(0x2FF8, 1003);
            PlugIn(Mouse, Pad);
            // The pad in normal mode is not counted as a boot loader; only the boot loader's ID is
            // found.
            Assert.False(manage.ScanAtmelDevice());
            PlugIn(Mouse, BootLoader);
            Assert.True(manage.ScanAtmelDevice());
        }
    }
}
