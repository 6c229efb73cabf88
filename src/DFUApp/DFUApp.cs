using System;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using Interlink.ePad.ePadVision;
using Interlink.ePad.ePadCore;
using Microsoft.Win32;

namespace DFUApp
{
    static class Program
    {
        /// <summary>
        /// Application main entry.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Application.Run(new DFUApp());


        }
    }
}

namespace DFUApp.Properties
{


    // This class allows you to handle specific events on the settings class:
    //  The SettingChanging event is raised before a setting's value is changed.
    //  The PropertyChanged event is raised after a setting's value is changed.
    //  The SettingsLoaded event is raised after the setting values are loaded.
    //  The SettingsSaving event is raised before the setting values are saved.
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "8.0.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {

        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }
    }
}

namespace DFUApp
{

    /// <summary>
    /// Switches an ePad-vision device into its bootloader and reflashes it through the ISP library.
    /// Progress and outcome are reported only through m_dfu.label2 and m_dfu.progressBar1.
    /// </summary>
    class FWUpgrade
    {


        /// <summary>
        /// The worker thread writes this after gResult, and doDFU polls it. It is volatile so the
        /// polling loop sees the change without a lock.
        /// </summary>
        private static volatile bool ThrdStop;
        private DFUApp m_dfu;
        volatile private int gResult;
        private uint prgmAddrLo;
        private uint prgmAddrHi;
        private ePadVision vis;
        /// <summary>
        /// Members are numbered from 0 in declaration order, so USB_PORT is 2. The cast value goes
        /// to ispSelectCommHardware, so reordering or inserting members changes the hardware
        /// selected.
        /// </summary>
        private enum COMMHW
        {
            NO_HW_SELECTED = 0,
            RS232,
            USB_PORT,
            ATMEL_RS232_CAN,
            JANZ,
            VECTOR,
            IXXAT,
            PEAK,
            SYSTEC_USB_CAN,
            USB_LPC,
            USB_UART,
            USB_SPI
        };



        #region AtmelDLL
        /// <summary>
        /// These are the ISP library entry points, and callers treat a return of 1 as success.
        /// ispGetLastResult hands back a pointer to an ANSI string, read with PtrToStringAnsi.
        /// </summary>
        [DllImport("AtJniIsp.dll")]
        public static extern int ispInit();
        [DllImport("AtJniIsp.dll")]
        public static extern int ispOpenUsbPort();
        [DllImport("AtJniIsp.dll")]
        public static extern int ispSelectCommHardware(int hw);
        [DllImport("AtJniIsp.dll")]
        public static extern int ispSelectDevice([In, MarshalAs(UnmanagedType.LPStr)] string deviceName);
        [DllImport("AtJniIsp.dll")]
        public static extern int ispReadSpecialByte(int spclByte);

        [DllImport("AtJniIsp.dll")]
        public static extern IntPtr ispGetLastResult();
        [DllImport("AtJniIsp.dll")]
        public static extern int ispGetTaskCompletionPercent();
        [DllImport("AtJniIsp.dll")]
        public static extern int ispBlankCheckMemory();

        [DllImport("AtJniIsp.dll")]
        public static extern int ispEnterAppliMode(int rstPulse, uint addr);
        [DllImport("AtJniIsp.dll")]
        public static extern int ispEraseDevice();

        [DllImport("AtJniIsp.dll")]
        public static extern void ispExit();
        [DllImport("AtJniIsp.dll")]
        public static extern int ispFillBufferAddrRange(uint addrLo, uint addrHi, IntPtr data);
        [DllImport("AtJniIsp.dll")]
        public static extern int ispGetBufferAddrHi();
        [DllImport("AtJniIsp.dll")]
        public static extern int ispGetBufferAddrLo();
        [DllImport("AtJniIsp.dll")]
        public static extern int ispGetLastError();
        [DllImport("AtJniIsp.dll")]
        public static extern IntPtr ispGetLastErrorMssg();
        [DllImport("AtJniIsp.dll")]
        public static extern int ispGetMemorySize();

        [DllImport("AtJniIsp.dll")]
        public static extern int ispParseHexFile([In, MarshalAs(UnmanagedType.LPStr)] string filePathName);
        [DllImport("AtJniIsp.dll")]
        public static extern int ispParseElfFile([In, MarshalAs(UnmanagedType.LPStr)] string filePathName);
        [DllImport("AtJniIsp.dll")]
        public static extern int ispProgramDevice();
        [DllImport("AtJniIsp.dll")]
        public static extern int ispProgramAddrRange(uint addrLo, uint addrHi, int forceAddRange);

        [DllImport("AtJniIsp.dll")]
        public static extern int ispSelectMemory(int memory);
        [DllImport("AtJniIsp.dll")]
        public static extern int ispVerifyDevice(uint addrLo, uint addrHi);
        [DllImport("AtJniIsp.dll")]
        public static extern int ispWriteHexFile(uint addrLo, uint addrHi, [In, MarshalAs(UnmanagedType.LPStr)] string filePathName, int format);
        #endregion

        public FWUpgrade(DFUApp dfu)
        {
            m_dfu = dfu;
            try
            {
                vis = new ePadVision();
            }
            catch (Exception)
            {
                // the component is not installed: vis stays null and Upgrade() says so
            }
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr LoadLibrary(String lpFileName);

        /// <summary>
        /// There are two paths. A device found through ePadVision is first told to reboot into its
        /// bootloader; otherwise the bootloader device is looked for directly in the PnP list.
        /// Every failure shows a message, pauses and returns.
        /// </summary>
        public void Upgrade()
        {
            if (vis == null)
            {
                m_dfu.label2.Text = "ePad-vision component needs to be installed to run\n"+
                                    "this utility, program terminated.";
                // DoEvents lets the label repaint before the blocking sleep; the same pairing
                // recurs throughout.
                Application.DoEvents();
                Thread.Sleep(3000);
                return;
            }

            // Creating ePadManage replaces its static atmelEvent and targetStr, so it must happen
            // before the wait further down.
            epadvisionDFU.ePadManage ePadMgr = new epadvisionDFU.ePadManage(0x2FF8, 1003);
            // The removal watcher is armed before the reboot is requested, so the device leaving
            // the bus is not missed.
            Thread monitorDevice = new Thread(ePadMgr.monitor);
            if (!monitorDevice.IsAlive)
                monitorDevice.Start();


            string sn = null;
            if (vis.DeviceCount > 0)
            {
                try
                {
                    vis.Open(0);
                    string devserial = vis.SerialNumber;
                    m_dfu.label2.Text = "Device found: SN#"+devserial;
                    Application.DoEvents();
                    // The first 12 characters of the serial are dropped, and the remainder is what
                    // SetFWUpgrade receives.
                    sn = devserial.Remove(0, 12);
                    Thread.Sleep(1000);
                }
                catch (ePadException)
                {
                    m_dfu.label2.Text = "Device open failed, make sure the device is plugged in.";
                    Application.DoEvents();
                    Thread.Sleep(3000);
                    return;
                }
                try
                {
                    vis.SetFWUpgrade(true, sn);
                    m_dfu.label2.Text = "Firmware Upgrade Flag Set.";
                    Application.DoEvents();
                    Thread.Sleep(500);
                }
                catch (ePadException)
                {
                    vis.Close();
                    m_dfu.label2.Text = "Failed to set Firmware Upgrade Flag.";
                    Application.DoEvents();
                    Thread.Sleep(3000);
                    return;
                }
                try
                {
                    vis.RebootDevice();
                    m_dfu.label2.Text = "Rebooting the device...";
                    Application.DoEvents();
                    Thread.Sleep(500);
                }
                catch (ePadException)
                {
                    vis.Close();
                    m_dfu.label2.Text = "Failed to reboot the device.";
                    Application.DoEvents();
                    Thread.Sleep(3000);
                    return;
                }
                // The handle is closed before waiting. The removal watcher sets atmelEvent after
                // the device drops off and the DFU device is found or its driver installed.
                vis.Close();
                m_dfu.label2.Text = "Waiting for the device to enumerate...";
                Application.DoEvents();
                // Waits up to 180 s. If the watcher failed to start or the driver install failed,
                // nothing sets the event and this times out.
                if (epadvisionDFU.ePadManage.atmelEvent.WaitOne(new TimeSpan(0, 0, 180), false))
                {
                    m_dfu.label2.Text = "Waiting for the device to enumerate...ready";
                    Application.DoEvents();
                }
                else
                {
                    m_dfu.label2.Text = "Enumeration time out! Program terminated.";
                    Application.DoEvents();
                    Thread.Sleep(3000);
                    return;
                }

                if (doDFU())
                {
                    m_dfu.label2.Text = "Device firmware upgrade completed successfully!";
                    Application.DoEvents();
                }
                else
                {
                    m_dfu.label2.Text = "Device firmware upgrade failed!";
                    Application.DoEvents();
                }
                Thread.Sleep(3000);
            }
            else
            {
                bool isDriverinstalled = false;

                if (!ePadMgr.QueryUSBHub())
                {
                    // There are at most 6 install attempts: one here plus 5 retries 500 ms apart,
                    // about 2.5 s of waiting.
                    isDriverinstalled = epadvisionDFU.ePadManage.AtmelDFUDriverinst();
                    int retry = 5;
                    while (!isDriverinstalled && retry-- > 0)
                    {
                        Thread.Sleep(500);
                        isDriverinstalled = epadvisionDFU.ePadManage.AtmelDFUDriverinst();
                    }
                }
                    
                // This is queried again whatever the install returned; only the presence of the
                // DFU device decides whether flashing runs.
                if (ePadMgr.QueryUSBHub())
                {
                    if (doDFU())
                    {
                        m_dfu.label2.Text = "Device firmware upgrade completed successfully!";
                        Application.DoEvents();
                    }
                    else
                    {
                        m_dfu.label2.Text = "Device firmware upgrade failed!";
                        Application.DoEvents();
                    }
                    Thread.Sleep(3000);
                }
                else
                {
                    m_dfu.label2.Text = "No devices found, utility program terminating.";
                    Application.DoEvents();
                    Thread.Sleep(3000);
                    return;
                }
            }
        }

        /// <summary>
        /// The sequence is init, chip, USB, port, flash, parse, erase, reselect flash, program,
        /// verify, then start the application. Each step must return 1, and after ispInit every
        /// failure path calls ispExit before returning false.
        /// </summary>
        public bool doDFU()
        {
            Thread thrd;
                  
            string appPath = Application.StartupPath;
            string dllPath = appPath + "\\" + "AtJniIsp.dll";
            if (!File.Exists(dllPath))
            {
                m_dfu.label2.Text = "Could not find the\n "+dllPath+"\n, Program quit";
                Application.DoEvents();
                Thread.Sleep(5000);
                return false;
            }

            // Loading by full path first means the later P/Invoke calls by bare name bind to this
            // already-loaded copy.
            if (LoadLibrary(dllPath) == IntPtr.Zero)
            {
                m_dfu.label2.Text = "Loading Atmel library failed." + Marshal.GetLastWin32Error().ToString();
                Application.DoEvents();
                Thread.Sleep(5000);
                return false;
            }
            

            if (ispInit() != 1)
            {
                ispExit();   
                m_dfu.label2.Text = "ISP initialization failed.";
                Application.DoEvents();
                Thread.Sleep(5000);
                return false;
            }
            
            if (ispSelectDevice("AT32UC3A0512") != 1)
            {
                ispExit();
                m_dfu.label2.Text = "Chip selection failed.";
                Application.DoEvents();
                return false;
            }
                        
            
            
            if (ispSelectCommHardware((int)COMMHW.USB_PORT) != 1)
            {
                ispExit();
                m_dfu.label2.Text = "USB HW selection failed.";
                Application.DoEvents();
                Thread.Sleep(5000);
                return false;
            }

            
            if (ispOpenUsbPort() != 1)
            {
                m_dfu.label2.Text = "USB port open failed. Error = "+ispGetLastError();
                ispExit();
                Application.DoEvents();
                Thread.Sleep(5000);
                return false;
            }

            if (ispSelectMemory(0) != 1)
            {
                m_dfu.label2.Text = "Selecting flash failed. err = "+ispGetLastError();
                ispExit();
                Application.DoEvents();
                Thread.Sleep(5000);
                return false;
            }

            string fwpath = Application.StartupPath + "\\" + "ePad-visionFW.elf";
            if (File.Exists(fwpath))
            {
                m_dfu.label2.Text = "Parsing the firmware...";
                Application.DoEvents();
            }
            else
            {
                m_dfu.label2.Text = "Could not find the Firmware Image, utility program terminating.";
                Application.DoEvents();
                ispExit();
                Thread.Sleep(5000);
                return false;
            }

            if (ispParseElfFile(fwpath) != 1)
            {
                ispExit();
                m_dfu.label2.Text = "Parsing the firmware...failed.";
                Application.DoEvents();
                Thread.Sleep(5000);
                return false;
            }
            m_dfu.label2.Text = "Parsing the firmware...done.";
            Application.DoEvents();
            // The return value is ignored; the address arrives as hex text through
            // ispGetLastResult.
            ispGetBufferAddrLo();
            IntPtr ptr = ispGetLastResult();
            String str = Marshal.PtrToStringAnsi(ptr);
            // The text is parsed as Int32 and then cast, so eight-digit values above 7FFFFFFF
            // survive. For example, "80000000" parses to -2147483648 and casts back to 0x80000000.
            // Text that is not hex throws out of doDFU.
            prgmAddrLo = (uint)Int32.Parse(str,System.Globalization.NumberStyles.HexNumber);
            ispGetBufferAddrHi();
            ptr = ispGetLastResult();
            str = Marshal.PtrToStringAnsi(ptr);
            prgmAddrHi = (uint)Int32.Parse(str,System.Globalization.NumberStyles.HexNumber);

            m_dfu.label2.Text = "Erasing the flash...";
            Application.DoEvents();
            //Erase Device 
            if (ispEraseDevice() != 1)
            {
                ispExit();
                m_dfu.label2.Text = "Erasing the flash...failed.";
                Application.DoEvents();
                Thread.Sleep(3000);
                return false;
            }
            m_dfu.label2.Text = "Erasing the flash...done.";
            Application.DoEvents();

                       
            // Flash is selected again after the erase, and a failure here stops before anything is
            // written.
            if (ispSelectMemory(0) != 1)
            {
                ispExit();
                m_dfu.label2.Text = "Re-selecting the flash failed.";
                Application.DoEvents();
                Thread.Sleep(3000);
                return false;
            }
            
            m_dfu.progressBar1.Minimum = 0;
            // Maximum 99 matches the accepted range 0..99 below. Assigning a Value above Maximum
            // throws, so readings outside that range are skipped.
            m_dfu.progressBar1.Maximum = 99;
            m_dfu.progressBar1.Value = 0;
            m_dfu.progressBar1.Visible = true;

            
            thrd = new Thread(doProgramming);
            // The flag is cleared before Start; clearing it after Start could overwrite the
            // worker's true and leave the loop spinning.
            ThrdStop = false;
            thrd.Start();
            m_dfu.label2.Text = "Programming the flash...";
            Application.DoEvents();
            Thread.Sleep(10);
            while (!ThrdStop)
            {
                int prgmProgress = ispGetTaskCompletionPercent();
                if ((prgmProgress >= 0) && (prgmProgress < 100))
                {
                    m_dfu.progressBar1.Value = prgmProgress;
                    // This is the percent of the bar's range. With Maximum 99, Value 50 gives
                    // 50/99*100 = 50.5, truncated to 50, and Value 99 gives 100.
                    int pc = (int)((((double)m_dfu.progressBar1.Value - m_dfu.progressBar1.Minimum) / (m_dfu.progressBar1.Maximum - m_dfu.progressBar1.Minimum)) * 100);

                    // The text is drawn straight onto the control, so it lasts only until the bar
                    // next repaints; it is redrawn every 200 ms.
                    using (Graphics gr = m_dfu.progressBar1.CreateGraphics())
                        gr.DrawString(pc.ToString() + "%",
                          SystemFonts.DefaultFont, Brushes.Black,
                          new PointF(m_dfu.progressBar1.Width / 2 - (gr.MeasureString(pc.ToString() + "%",
                          SystemFonts.DefaultFont).Width / 2.0F),
                          m_dfu.progressBar1.Height / 2 - (gr.MeasureString(pc.ToString() + "%",
                          SystemFonts.DefaultFont).Height / 2.0F)));
                }
                Thread.Sleep(200);
            }
            // This is read only after ThrdStop is seen true, and the worker writes gResult first,
            // so it holds the device call's result.
            if (gResult == 1)
            {
                m_dfu.label2.Text = "Programming the flash...done.";
                Application.DoEvents();
                thrd.Join();
            }
            else
            {
                m_dfu.label2.Text = "Programming the flash...failed.";
                Application.DoEvents();
                thrd.Abort();
                ispExit();
                Thread.Sleep(3000);
                return false;
                
            }


            m_dfu.progressBar1.Minimum = 0;
            // Verification accepts readings 0..100, so Maximum rises to 100 and pc equals Value.
            m_dfu.progressBar1.Maximum = 100;
            m_dfu.progressBar1.Value = 0;
            
               
            thrd = new Thread(doVerifying);
            ThrdStop = false;
            thrd.Start();
            m_dfu.label2.Text = "Verifying the flash...";
            Application.DoEvents();
            Thread.Sleep(10);
            while (!ThrdStop)
            {
                int verifyProgress = ispGetTaskCompletionPercent();
                if ((verifyProgress >= 0) && (verifyProgress <= 100))
                {
                    m_dfu.progressBar1.Value = verifyProgress;
                    int pc = (int)((((double)m_dfu.progressBar1.Value - m_dfu.progressBar1.Minimum) / (m_dfu.progressBar1.Maximum - m_dfu.progressBar1.Minimum)) * 100);

                    using (Graphics gr = m_dfu.progressBar1.CreateGraphics())
                        gr.DrawString(pc.ToString() + "%",
                          SystemFonts.DefaultFont, Brushes.Black,
                          new PointF(m_dfu.progressBar1.Width / 2 - (gr.MeasureString(pc.ToString() + "%",
                          SystemFonts.DefaultFont).Width / 2.0F),
                          m_dfu.progressBar1.Height / 2 - (gr.MeasureString(pc.ToString() + "%",
                          SystemFonts.DefaultFont).Height / 2.0F)));
                }
                Thread.Sleep(200);
            }

            if (gResult == 1)
            {
                m_dfu.label2.Text = "Verifying the Flash...passed.";
                Application.DoEvents();
                thrd.Join();
            }
            else
            {
                m_dfu.label2.Text = "Verifying the flash...failed.";
                Application.DoEvents();
                ispExit();
                Thread.Sleep(3000);
                return false;
            }

            

            m_dfu.progressBar1.Visible = false;

            if (ispEnterAppliMode(1, 0) != 1)
            {
                m_dfu.label2.Text = "Failed to start the device application.";
                Application.DoEvents();
                ispExit();
                Thread.Sleep(3000);
                return false;
            }

            ispExit();            

            return true;
            
        }
        
        
        public void doProgress()
        {
            while (!ThrdStop)
            {
                ispGetTaskCompletionPercent();
                Thread.Sleep(200);    
            }

        }

        public void doProgramming()
        {
            // gResult must be assigned before ThrdStop is set, because doDFU reads gResult as soon
            // as it sees the flag.
            gResult = ispProgramDevice();
            ThrdStop = true;
        }

        public void doVerifying()
        {
            // Verification covers only the address range parsed from the image file.
            gResult = ispVerifyDevice(prgmAddrLo, prgmAddrHi);
            ThrdStop = true;
        }

    }
}
