// Stand-in for WMI (System.Management), which Mono leaves unimplemented: Win32_PnPEntity
// queries and Win32_USBControllerDevice arrival and removal events on the simulated USB
// bus of DeviceFolder.
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DeviceStandins;

namespace System.Management
{
    public class ConnectionOptions
    {
        public bool EnablePrivileges { get; set; }
    }

    public class ManagementScope
    {
        /// <summary>
        /// The path is ignored and every scope reaches the one simulated bus, whereas WMI connects
        /// to the namespace the path names.
        /// </summary>
        public ManagementScope(string path) { Options = new ConnectionOptions(); }
        public ConnectionOptions Options { get; set; }
    }

    public class ObjectQuery
    {
        public ObjectQuery() { }
        public ObjectQuery(string queryString) { QueryString = queryString; }
        public string QueryString { get; set; }
    }

    public class WqlEventQuery : ObjectQuery
    {
        public string EventClassName { get; set; }
        public TimeSpan WithinInterval { get; set; }
        public string Condition { get; set; }
    }

    public class PropertyData
    {
        public object Value { get; set; }
    }

    public class ManagementBaseObject : ComponentModel.Component
    {
        internal ManagementBaseObject(string name, object value)
        {
            Properties = new Dictionary<string, PropertyData> { { name, new PropertyData { Value = value } } };
        }
        public Dictionary<string, PropertyData> Properties { get; private set; }
    }

    // A Win32_PnPEntity, named by its WMI path.
    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(string deviceId) : base("DeviceID", deviceId) { }

        public override string ToString()
        {
            return @"\\" + Environment.MachineName + @"\root\cimv2:Win32_PnPEntity.DeviceID=""" +
                   ((string)Properties["DeviceID"].Value).Replace(@"\", @"\\") + "\"";
        }
    }

    public class ManagementObjectCollection : List<ManagementObject>, IDisposable
    {
        public void Dispose() { Clear(); }
    }

    public class ManagementObjectSearcher : ComponentModel.Component
    {
        private readonly ObjectQuery query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) { this.query = query; }

        public ManagementObjectCollection Get()
        {
            var found = new ManagementObjectCollection();
            // Only a query ending in "from Win32_PnPEntity" gives results, and then every device
            // on the bus; WMI would apply a WHERE clause, but here such a query comes back empty.
            if (query.QueryString.Trim().EndsWith("from Win32_PnPEntity", StringComparison.OrdinalIgnoreCase))
                found.AddRange(DeviceFolder.Usb().Select(id => new ManagementObject(id)));
            return found;
        }
    }

    public class EventArrivedEventArgs : EventArgs
    {
        public ManagementBaseObject NewEvent { get; set; }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    // Polls the bus every WithinInterval and raises an event for each device that left
    // (__InstanceDeletionEvent) or came (__InstanceCreationEvent), as the query asks.
    public class ManagementEventWatcher : IDisposable
    {
        private readonly WqlEventQuery query;
        private volatile bool running;

        public ManagementEventWatcher(ManagementScope scope, WqlEventQuery query) { this.query = query; }

        public event EventArrivedEventHandler EventArrived;

        public void Start()
        {
            string[] seen = DeviceFolder.Usb();
            // Condition is never read, so every arrival or removal is reported, unlike WMI, which
            // filters by it; any event class other than creation is treated as deletion.
            bool creation = query.EventClassName == "__InstanceCreationEvent";
            running = true;
            new Thread(() =>
            {
                while (running)
                {
                    Thread.Sleep(query.WithinInterval);
                    string[] now = DeviceFolder.Usb();
                    string[] changed = (creation ? now.Except(seen) : seen.Except(now)).ToArray();
                    seen = now;
                    foreach (string id in changed.TakeWhile(id => running))
                    {
                        var target = new ManagementBaseObject("Dependent", new ManagementObject(id).ToString());
                        EventArrived?.Invoke(this, new EventArrivedEventArgs { NewEvent = new ManagementBaseObject("TargetInstance", target) });
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() { running = false; }

        public void Dispose() { Stop(); }
    }
}
