using System;
using System.IO;
using System.Management;
using System.Diagnostics;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows.Forms;
namespace epadvisionDFU
{
    /// <summary>
    /// Watches WMI for USB controller-device changes and installs the DFU driver package.
    /// atmelEvent is the signal FWUpgrade.Upgrade waits on.
    /// </summary>
    public class ePadManage
    {
        private const int WM_EPAD_ADDED = 0x490;
        private const int WM_EPAD_REMOVED = 0x4A0;
        private const int ERROR_SUCCESS = 0x00000000;

        [DllImport("DIFxAPI.dll", SetLastError=true, CharSet=CharSet.Auto, CallingConvention=CallingConvention.StdCall)]

        public static extern int DriverPackageInstall([MarshalAs(UnmanagedType.LPTStr)] string DriverPackageInfPath,
                                                       int Flags,
                                                       IntPtr pInstallerInfo,
                                                       ref bool pNeedReboot);

        [DllImport("DIFxAPI.dll", SetLastError = true, CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]

        public static extern int DriverPackageUninstall([MarshalAs(UnmanagedType.LPTStr)] string DriverPackageInfPath,
                                                       int Flags,
                                                       IntPtr pInstallerInfo,
                                                       ref bool pNeedReboot);

        [DllImport("DIFxAPI.dll", SetLastError = true, CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]

        public static extern int DriverPackageGetPath( [MarshalAs(UnmanagedType.LPTStr)] string DriverPackageInfPath,
                                               [MarshalAs(UnmanagedType.LPTStr)] string pDestInfPath, ref int pNumOfChars);


        /// <summary>
        /// One static watcher reference is shared by the removal and insertion handlers, and
        /// starting either replaces it.
        /// </summary>
        private static ManagementEventWatcher w = null; 

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr LoadLibrary(String lpFileName);

        private int m_pid;
        private int m_vid;
        private static string targetStr;
        public static ManualResetEvent atmelEvent;

        public ePadManage(int pid, int vid)
        {
            m_pid = pid;
            m_vid = vid;
            // With pid 0x2FF8 and vid 1003 this yields "VID_03EB&PID_2FF8". The literal "0" pads
            // only a three-digit hex vid to four digits.
            targetStr = "VID_0" + m_vid.ToString("X") + "&PID_" + m_pid.ToString("X");
            // Every new instance replaces both statics. The event is manual-reset, so once set it
            // stays set.
            atmelEvent = new ManualResetEvent(false);
        }

        public static bool AtmelDFUDriverinst()
        {
            string infPath = Application.StartupPath + "\\" + "atmel_usb_dfu.inf";
            if (!File.Exists(infPath))
            {
                return false;
            }
            int Flags = 0x14; // DRIVER_PACKAGE_FORCE | DRIVER_PACKAGE_LEGACY_MODE
            bool pNeedReboot = false;
            int installRet = DriverPackageInstall(infPath, Flags, IntPtr.Zero, ref pNeedReboot);
            return installRet == ERROR_SUCCESS;
        }
        
        public static bool AtmelDFUDriverinstQuery()
        {
            string infPath = Application.StartupPath + "\\" + "atmel_usb_dfu.inf";
            if (!File.Exists(infPath))
            {
                return false;
            }
            int bufferSize = 256;
            string destInfPath = string.Empty;
            destInfPath = destInfPath.PadLeft(bufferSize - 1);
            // The API writes into the preallocated buffer. On 122, the Win32 insufficient-buffer
            // code, bufferSize holds the needed length and the call is retried once.
            int qresult = DriverPackageGetPath(infPath, destInfPath, ref bufferSize);
            if (qresult == 122)
            {
                destInfPath = destInfPath.PadLeft(bufferSize - 1);
                qresult = DriverPackageGetPath(infPath, destInfPath, ref bufferSize);
            }
            return qresult == ERROR_SUCCESS;
        }

        public void monitor()
        {
            string dllPath = Application.StartupPath + "\\" + "DIFxAPI.dll";

            // DIFxAPI.dll is loaded by full path so its imports by bare name bind to this copy.
            LoadLibrary(dllPath);

            // ManagementEventWatcher.Start returns at once, so this thread ends while the watcher
            // keeps delivering events.
            USBRemoveHandler();
        }

        
        private void USBRemoveHandler()
        {
            WqlEventQuery q;
            ManagementScope scope = new ManagementScope("root\\CIMV2");
            scope.Options.EnablePrivileges = true;

            try
            {
                q = new WqlEventQuery();
                q.EventClassName = "__InstanceDeletionEvent"; 
                // WMI polls every 3 s, so a removal can be reported up to about 3 s late.
                q.WithinInterval = new TimeSpan(0, 0, 3); 
                q.Condition = "TargetInstance ISA 'Win32_USBControllerdevice'";
                w = new ManagementEventWatcher(scope, q);
                w.EventArrived += new EventArrivedEventHandler(USBRemoved);
                w.Start();           
                
                
            }
            catch (Exception)
            {
                // With no watcher running, nothing sets atmelEvent and Upgrade runs into its
                // timeout.
                if (null!=w)
               { 
                   w.Stop();
                   w.Dispose();
               }
            }
        }

        public static bool stopflag;
        public static bool Stopflag
        {
            get { return ePadManage.stopflag; }
            set { ePadManage.stopflag = value; }
        }

        public void AddInsertUSBHandler()
        {
            WqlEventQuery q;
            ManagementScope scope = new ManagementScope("root\\CIMV2");
            scope.Options.EnablePrivileges = true;

            try
            {
                q = new WqlEventQuery();
                q.EventClassName = "__InstanceCreationEvent"; 
                q.WithinInterval = new TimeSpan(0, 0, 3); 
                q.Condition = "TargetInstance ISA 'Win32_USBControllerdevice'";
                w = new ManagementEventWatcher(scope, q);
                w.EventArrived += new EventArrivedEventHandler(USBAdded);
                w.Start();

                
            }
            catch (Exception)
            {
                if (null != w)
                { 
                    w.Stop();
                }
            }
        }

        /// <summary>
        /// Returns 0 for no match or any exception, 1 for the DFU device, and 2 for
        /// VID_04DF&amp;PID_0038. When both IDs appear, 2 wins because it is tested last.
        /// </summary>
        public int  ProcessEvent(EventArrivedEventArgs e)
        {
            int nRetVal = 0;
            bool found = false;
            try
            {
                ManagementBaseObject baseObject = e.NewEvent;
                PropertyData data = baseObject.Properties["TargetInstance"];
                if (data != null)
                {
                    ManagementBaseObject newEvent = data.Value as ManagementBaseObject;
                    if (newEvent != null)
                    {
                        string dependent = newEvent.Properties["Dependent"].Value.ToString();

                        int idx;
                        string devPath = null;
                        idx = dependent.IndexOf("USB");
                        if (idx > 0)
                        {
                            devPath = dependent.Substring(idx);
                            found = true;
                        }
                        if (null != devPath && devPath.Length > 0)
                        {
                            // Two passes collapse a run of four backslashes, as escaped in the WMI
                            // object path, down to one.
                            devPath = devPath.Replace("\\\\", "\\");
                            devPath = devPath.Replace("\\\\", "\\");
                            devPath = devPath.TrimEnd('\\', '\"');
                           
                            
                            idx = devPath.IndexOf(targetStr);
                            // devPath begins with "USB", so a targetStr hit is always past index
                            // 0.
                            if (idx > 0)
                            {
                                if (found)
                                {
                                    nRetVal = 1;
                                    found = false;
                                }
                            }
                            idx = devPath.IndexOf("VID_04DF&PID_0038");
                            if (idx > -1)
                            {
                                nRetVal = 2;
                            }
                        }
                    }
                }
            }
            catch (Exception )
            {
              
            }
           return nRetVal;
        }

        public void USBAdded(object sender, EventArrivedEventArgs e)
        {
            int nRet = ProcessEvent(e);
            if (1 == nRet)
            {
                Stopflag = false;
                atmelEvent.Set();
            }
        }

        public void USBRemoved(object sender, EventArrivedEventArgs e)
        {
            int nRet = ProcessEvent(e);
            if (2 == nRet)
            {
                Stopflag = true;
                // Waits 3 s before looking for the DFU device in the PnP list.
                Thread.Sleep(3000);
                bool bl = QueryUSBHub();
                if (bl)
                {
                    bl = AtmelDFUDriverinstQuery();
                }
                // If the device is missing or its driver package is not found, the certificate is
                // added and the driver installed. The event is set only when the install reports
                // success; the certificate result is not checked.
                if (!bl)
                {
                    bl = AddCertToTrustedPublisher();
                    bool flag = AtmelDFUDriverinst();
                    if (flag)
                    {
                        atmelEvent.Set();
                    }
                }
                else
                {
                    atmelEvent.Set();
                }
               
                // Stopping the watcher here means only the first matching removal is handled.
                w.Stop();
                w.Dispose();                
            }
        }

        public bool QueryUSBHub()
        {
            bool bl = false;

            ManagementScope Scope = new ManagementScope("root\\CIMV2");
            string oq_string = "select * from Win32_PnPEntity";
            ObjectQuery oq = new ObjectQuery(oq_string);

            ManagementObjectSearcher ObjSearcher = new ManagementObjectSearcher(Scope, oq);
            ManagementObjectCollection ObjCollection = ObjSearcher.Get();
            foreach (ManagementObject mgtobj in ObjCollection)
            {
                // Matches targetStr anywhere in each entity's path text and stops at the first
                // hit.
                string str = mgtobj.ToString();
                mgtobj.Dispose();
                if (str.Contains(targetStr))
                {
                    bl = true;
                    break;
                }
            }
            ObjCollection.Dispose();
            ObjSearcher.Dispose();

            return bl;
        }

        
        public bool ScanAtmelDevice()
        {
            // devcon must be reachable through cmd. If it is not, stdout lacks the ID and the
            // result is false.
            string tempstr = "devcon find USB\\*03EB*2FF8*";
            ProcessStartInfo si = new ProcessStartInfo("cmd", "/c " + tempstr);
            si.RedirectStandardOutput = true;
            si.UseShellExecute = false;
            si.CreateNoWindow = true;
            Process proc = new Process();
            proc.StartInfo = si;
            proc.Start();
            string loutput = proc.StandardOutput.ReadToEnd();
            proc.Dispose();
            return loutput.Contains("USB\\VID_03EB&PID_2FF8");
        }

        public bool AddCertToTrustedPublisher()
        {
            // The certificate file name is relative, so it resolves against the current working
            // directory rather than Application.StartupPath. Success is judged only by
            // "successfully" appearing in stdout.
            string tempstr = "certutil -addstore \"TrustedPublisher\" atmel_driver.cer";
            ProcessStartInfo si = new ProcessStartInfo("cmd", "/c " + tempstr);
            si.RedirectStandardOutput = true;
            si.UseShellExecute = false;
            si.CreateNoWindow = true;
            Process proc = new Process();
            proc.StartInfo = si;
            proc.Start();
            string loutput = proc.StandardOutput.ReadToEnd();
            proc.Dispose();
            return loutput.Contains("successfully");
        }

       
    }
    
}
