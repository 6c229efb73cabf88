using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace DFUApp.Tests
{
    // Runs DFUApp.exe as the README does, on a simulated pad in a fresh folder.
    public class DFUAppTests
    {
        const string Mouse = @"USB\VID_046D&PID_C077\5&2D1A&0&1";

        static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
        static readonly string AppDir = Path.Combine(Root, "src/DFUApp/bin",
            new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name, "net48");

        static string NewPad(params string[] usb)
        {
            string pad = Path.Combine(Path.GetTempPath(), "pad-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(pad);
            File.WriteAllLines(Path.Combine(pad, "usb"), usb);
            return pad;
        }

        static void Run(string pad, string appDir = null)
        {
            var start = new ProcessStartInfo("mono", "DFUApp.exe") { WorkingDirectory = appDir ?? AppDir, UseShellExecute = false };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["DEVICE_STANDIN_DIR"] = pad;
            start.EnvironmentVariables["PATH"] = Path.Combine(Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            using (Process app = Process.Start(start))
            {
                Assert.True(app.WaitForExit(120000), "DFUApp did not end by itself");
                Assert.Equal(0, app.ExitCode);
            }
        }

        [Fact]
        public void NothingPluggedIn_EndsByItselfWithTheBusUnchanged()
        {
            string pad = NewPad(Mouse);
            Run(pad);
            Assert.Equal(new[] { Mouse }, File.ReadAllLines(Path.Combine(pad, "usb")));
            Assert.False(File.Exists(Path.Combine(pad, "flash")));
        }
    }
}
