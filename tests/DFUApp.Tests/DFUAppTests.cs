/*
 * Runs the built DFUApp.exe under mono as a separate process, each test on a fresh temporary
 * folder that the stubs read through DEVICE_STANDIN_DIR as the USB bus and the pad. NewPad fills
 * the folder's usb file with device instance IDs, one per line, and Run starts the app and
 * requires it to end by itself with exit code 0. Each test then checks what the app left in that
 * folder: the usb list, the flash image, the fwupgrade flag and the driver files.
 * AssertFlashHoldsFirmware compares the flash with the firmware ELF that sits beside the app.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace DFUApp.Tests
{
    // Runs DFUApp.exe as the README does, on a simulated pad in a fresh folder.
    public class DFUAppTests
    {
        internal const string Mouse = @"USB\VID_046D&PID_C077\5&2D1A&0&1";
        internal const string Pad = @"USB\VID_04DF&PID_0038\0001", BootLoader = @"USB\VID_03EB&PID_2FF8\0001";

        /// <summary>
        /// Five levels up from the test's output folder, e.g. from
        /// tests/DFUApp.Tests/bin/Debug/net48/ to the repository root.
        /// </summary>
        internal static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
        /// <summary>
        /// The name of the folder above the test's output folder is taken as the build
        /// configuration, so a Debug test build runs the app from src/DFUApp/bin/Debug/net48.
        /// </summary>
        static readonly string AppDir = Path.Combine(Root, "src/DFUApp/bin",
            new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name, "net48");

        internal static string NewPad(params string[] usb)
        {
            // A GUID-named folder per call, so tests never share a bus or leftover files; with no
            // arguments the bus is empty.
            string pad = Path.Combine(Path.GetTempPath(), "pad-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(pad);
            File.WriteAllLines(Path.Combine(pad, "usb"), usb);
            return pad;
        }

        static void Run(string pad, string appDir = null)
        {
            // The working directory is the app folder, so the relative name DFUApp.exe resolves
            // there; passing appDir runs a copy instead.
            var start = new ProcessStartInfo("mono", "DFUApp.exe") { WorkingDirectory = appDir ?? AppDir, UseShellExecute = false };
            // Mono's IOMAP setting makes file lookups case-insensitive and accepts backslash
            // paths.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["DEVICE_STANDIN_DIR"] = pad;
            // Prefixing the stubs folder, with the Unix ':' separator, makes any program found by
            // name on PATH resolve there first.
            start.EnvironmentVariables["PATH"] = Path.Combine(Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            using (Process app = Process.Start(start))
            {
                // Two minutes at most, so a hang fails the test instead of blocking the run; exit
                // code 0 is required even where the upgrade cannot happen.
                Assert.True(app.WaitForExit(120000), "DFUApp did not end by itself");
                Assert.Equal(0, app.ExitCode);
            }
        }

        [Fact]
        public void NothingPluggedIn_EndsByItselfWithTheBusUnchanged()
        {
            // Only a mouse is on the bus, so no pad is found; the driver file must still appear in
            // the folder afterwards.
            string pad = NewPad(Mouse);
            Run(pad);
            Assert.Equal(new[] { Mouse }, File.ReadAllLines(Path.Combine(pad, "usb")));
            Assert.False(File.Exists(Path.Combine(pad, "flash")));
            Assert.True(File.Exists(Path.Combine(pad, @"drivers/atmel_usb_dfu.inf")));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void PadInNormalMode_IsRebootedIntoItsBootLoaderAndUpgraded(bool driverInstalled)
        {
            string pad = NewPad(Mouse, Pad);
            // The stub's SetFWUpgrade compares its argument with the serial from the 13th
            // character on, here "0001", the same suffix as the instance ID in Pad.
            File.WriteAllText(Path.Combine(pad, "serial"), "0123456789AB0001");
            // With the driver already in place, the certificate file is expected not to be
            // written; without it, it must be.
            if (driverInstalled)
            {
                Directory.CreateDirectory(Path.Combine(pad, "drivers"));
                File.Copy(Path.Combine(AppDir, "atmel_usb_dfu.inf"), Path.Combine(pad, "drivers/atmel_usb_dfu.inf"));
            }
            Run(pad);
            AssertFlashHoldsFirmware(pad);
            // After flashing, the pad is back under its normal ID, not the boot loader's, and the
            // upgrade flag has been consumed.
            Assert.Equal(new[] { Mouse, Pad }, File.ReadAllLines(Path.Combine(pad, "usb")));
            Assert.False(File.Exists(Path.Combine(pad, "fwupgrade")));
            Assert.True(File.Exists(Path.Combine(pad, "drivers/atmel_usb_dfu.inf")));
            Assert.Equal(!driverInstalled, File.Exists(Path.Combine(pad, "TrustedPublisher/atmel_driver.cer")));
        }

        [Fact]
        public void PadInBootLoader_GoesStraightToTheFlash()
        {
            // Starting in the boot loader, the app flashes directly and never creates the drivers
            // folder.
            string pad = NewPad(BootLoader);
            Run(pad);
            AssertFlashHoldsFirmware(pad);
            Assert.Equal(new[] { Pad }, File.ReadAllLines(Path.Combine(pad, "usb")));
            Assert.False(Directory.Exists(Path.Combine(pad, "drivers")));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("not an ELF file")]
        public void NoUsableFirmwareImage_LeavesThePadInItsBootLoaderUnerased(string firmware)
        {
            // A copy of the app without any .elf file: null leaves no firmware at all, otherwise a
            // text file stands under the firmware's name; either way the pad must stay in its boot
            // loader with no flash file written.
            string appDir = Path.Combine(Path.GetTempPath(), "app-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(appDir);
            foreach (string file in Directory.GetFiles(AppDir).Where(f => !f.EndsWith(".elf")))
                File.Copy(file, Path.Combine(appDir, Path.GetFileName(file)));
            if (firmware != null)
                File.WriteAllText(Path.Combine(appDir, "ePad-visionFW.elf"), firmware);
            string pad = NewPad(BootLoader);
            Run(pad, appDir);
            Assert.Equal(new[] { BootLoader }, File.ReadAllLines(Path.Combine(pad, "usb")));
            Assert.False(File.Exists(Path.Combine(pad, "flash")));
        }

        // The flash holds each PT_LOAD segment of the (big-endian ELF32) firmware at its offset from 0x80000000.
        static void AssertFlashHoldsFirmware(string pad)
        {
            byte[] flash = File.ReadAllBytes(Path.Combine(pad, "flash"));
            byte[] elf = File.ReadAllBytes(Path.Combine(AppDir, "ePad-visionFW.elf"));
            // Reads a big-endian 32-bit value at a byte offset of the ELF image.
            Func<int, long> be = at => (long)elf[at] << 24 | (long)elf[at + 1] << 16 | (long)elf[at + 2] << 8 | elf[at + 3];
            // The flash image is expected to be 512 KiB, 524288 bytes.
            Assert.Equal(512 * 1024, flash.Length);
            int segments = 0;
            // e_phoff sits at header offset 28, e_phentsize at 42 and e_phnum at 44, the last two
            // as big-endian 16-bit values.
            for (int i = 0, ph = (int)be(28); i < (elf[44] << 8 | elf[45]); i++, ph += elf[42] << 8 | elf[43])
            {
                // p_offset, p_paddr and p_filesz of this program header; e.g. p_paddr 0x80002000
                // with p_filesz 0x100 means flash bytes 0x2000 to 0x20FF must equal those 256 file
                // bytes.
                int offset = (int)be(ph + 4), address = (int)(be(ph + 12) - 0x80000000L), length = (int)be(ph + 16);
                // Skips headers that are not PT_LOAD (type 1) and loads with no file bytes.
                if (be(ph) != 1 || length == 0)
                    continue;
                Assert.Equal(elf.Skip(offset).Take(length), flash.Skip(address).Take(length));
                segments++;
            }
            // At least one segment must have been compared, so an ELF with no loadable data fails.
            Assert.True(segments > 0);
        }
    }
}
