// Stand-in for the Windows Runtime's Windows.Devices.Enumeration: a watcher reports the stand-in's
// bridges that its selector matches (see StandIn). Only the members that FenviRix calls.
using System.Collections.Generic;
using BluetoothStandIn;
using Windows.Foundation;

namespace Windows.Devices.Enumeration
{
    public enum DeviceInformationKind
    {
        AssociationEndpoint
    }

    public enum DeviceWatcherStatus
    {
        Created,
        Started,
        EnumerationCompleted,
        Stopped = 4
    }

    public sealed class DeviceInformation
    {
        internal DeviceInformation(SimulatedBridge bridge)
        {
            Id = bridge.Id;
            Name = bridge.Name;
        }

        public string Id { get; }

        public string Name { get; private set; }

        public void Update(DeviceInformationUpdate updateInfo)
        {
            Name = updateInfo.Name;
        }

        public static DeviceWatcher CreateWatcher(string aqsFilter, IEnumerable<string> additionalProperties, DeviceInformationKind kind)
        {
            // The extra properties and the kind are ignored in this stub; Windows uses them to
            // choose what the watcher enumerates and reports.
            return new DeviceWatcher(aqsFilter);
        }
    }

    public sealed class DeviceInformationUpdate
    {
        internal DeviceInformationUpdate(SimulatedBridge bridge)
        {
            Id = bridge.Id;
            Name = bridge.Name;
        }

        public string Id { get; }

        internal string Name { get; }
    }

    public sealed class DeviceWatcher
    {
        internal readonly string Selector;

        internal DeviceWatcher(string selector)
        {
            Selector = selector;
        }

        public event TypedEventHandler<DeviceWatcher, DeviceInformation> Added;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Updated;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Removed;

        public DeviceWatcherStatus Status { get; internal set; }

        public void Start()
        {
            Status = DeviceWatcherStatus.Started;
            StandIn.Watch(this);
        }

        public void Stop()
        {
            // Goes straight to Stopped and raises no Stopped event, unlike Windows, which passes
            // through Stopping and then raises Stopped.
            Status = DeviceWatcherStatus.Stopped;
        }

        /// <summary>
        /// Tells the watcher's handlers of a bridge that came, changed or went, while it runs.
        /// </summary>
        internal void Report(SimulatedBridge bridge, DeviceChange change)
        {
            if (Status != DeviceWatcherStatus.Started && Status != DeviceWatcherStatus.EnumerationCompleted)
            {
                return;
            }
            if (change == DeviceChange.Added && Added != null)
            {
                Added(this, new DeviceInformation(bridge));
            }
            else if (change == DeviceChange.Updated && Updated != null)
            {
                Updated(this, new DeviceInformationUpdate(bridge));
            }
            else if (change == DeviceChange.Removed && Removed != null)
            {
                Removed(this, new DeviceInformationUpdate(bridge));
            }
        }
    }
}
