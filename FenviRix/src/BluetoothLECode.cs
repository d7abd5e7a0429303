/*
 * Finds bridge devices over Bluetooth LE and holds one GATT connection to one of them at a time. A
 * device watcher keeps a list of devices whose names start with "DalreNor" and hands the whole
 * list to whenDeviceWatched after each change. ConnectDevice picks a notify characteristic and a
 * write characteristic from the device's services, subscribes to notifications and reports through
 * whenDeviceIsConnected. Incoming values go to whenReceivedData as byte arrays, and SendData
 * writes to the write characteristic. A failed connect, a failed write or the remote side dropping
 * the link ends in DisconnectDevice, which clears all link state and reports false.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Storage.Streams;
using System.Text;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace FenviRix
{
    /// <summary>
    /// Singleton wrapper around one GATT link to a bridge device over Bluetooth LE: data arrives from
    /// the characteristic that notifies and is sent to the one that writes. Only one device can be
    /// connected at a time.
    /// </summary>
    public class BluetoothLECode
    {
        /// <summary>
        /// These callbacks are set by the user of the class and are checked for null before each
        /// call, so leaving one unset just drops that kind of report.
        /// </summary>
        public WhenDeviceWatched whenDeviceWatched;
        public WhenReceivedData whenReceivedData;
        public WhenDeviceIsConnected whenDeviceIsConnected;
        public delegate void WhenDeviceWatched(List<DeviceInformation> devices);
        public delegate void WhenReceivedData(byte[] data);
        public delegate void WhenDeviceIsConnected(bool isConnected);
        /// <summary>
        /// Used only in log messages about the connected device.
        /// </summary>
        private string CurrentDeviceName = "";
        private DeviceWatcher deviceWatcher = null;
        private List<DeviceInformation> Devices = new List<DeviceInformation>();
        /// <summary>
        /// currentDevice also serves as the connected flag: ConnectDevice does nothing while it is
        /// set, and DisconnectDevice clears it.
        /// </summary>
        private BluetoothLEDevice currentDevice = null;
        private GattCharacteristic notifyCharacteristic = null;
        private GattCharacteristic writeCharacteristic = null;

        private static BluetoothLECode uniqueInstance;
        private static readonly object locker = new object();

        private BluetoothLECode()
        {
        }

        public static BluetoothLECode SharedBluetoothLECode()
        {
            // Double-checked locking: the outer test skips the lock once the instance exists, and
            // the inner test stops two threads that both saw null from each creating an instance.
            if (uniqueInstance == null)
            {
                lock (locker)
                {
                    if (uniqueInstance == null)
                    {
                        uniqueInstance = new BluetoothLECode();
                    }
                }
            }
            return uniqueInstance;
        }

        /// <summary>
        /// Watches Bluetooth LE devices; as over SPP, each call clears the list and starts a new watcher.
        /// </summary>
        public void StartBleDeviceWatcher()
        {
            // Asks the watcher to also report each endpoint's address and whether it is connected.
            string[] requestedProperties = { "System.Devices.Aep.DeviceAddress", "System.Devices.Aep.IsConnected" };
            deviceWatcher = DeviceInformation.CreateWatcher(
                BluetoothLEDevice.GetDeviceSelector(),
                requestedProperties,
                DeviceInformationKind.AssociationEndpoint);
            // The list is cleared before the handlers are attached, so the first Added events
            // start from an empty list.
            Devices.Clear();

            deviceWatcher.Added += DeviceWatcher_Added;
            deviceWatcher.Updated += DeviceWatcher_Updated;
            deviceWatcher.Removed += DeviceWatcher_Removed;

            Console.WriteLine("BLE Search Start");
            deviceWatcher.Start();
        }

        public void StopBleDeviceWatcher()
        {
            if (deviceWatcher != null)
            {
                // Stop is called only in the two statuses where the watcher is running; in any
                // other status the watcher is just dropped.
                if (DeviceWatcherStatus.Started == deviceWatcher.Status ||
                     DeviceWatcherStatus.EnumerationCompleted == deviceWatcher.Status)
                {
                    deviceWatcher.Stop();
                }
                deviceWatcher = null;
            }
        }

        private void DeviceWatcher_Added(DeviceWatcher sender, DeviceInformation args)
        {
            // Only bridges are kept, and the callback gets the full list each time.
            if (!args.Name.StartsWith("DalreNor")) return;
            // An Added event for an Id already in the list changes nothing, but it still reports
            // the list.
            if (!Devices.Exists(d => d.Id == args.Id))
            {
                Devices.Add(args);
            }
            ReportDevices();
        }

        private void DeviceWatcher_Updated(DeviceWatcher sender, DeviceInformationUpdate args)
        {
            // Updates for devices not in the list are ignored, including devices that
            // DeviceWatcher_Added filtered out by name.
            DeviceInformation device = Devices.Find(d => d.Id == args.Id);
            if (device != null)
            {
                device.Update(args);
                ReportDevices();
            }
        }

        private void DeviceWatcher_Removed(DeviceWatcher sender, DeviceInformationUpdate args)
        {
            // RemoveAll returns how many entries it removed, and the callback fires only when that
            // is more than zero.
            if (Devices.RemoveAll(d => d.Id == args.Id) > 0)
            {
                ReportDevices();
            }
        }

        private void ReportDevices()
        {
            if (whenDeviceWatched != null)
            {
                // The callback gets the list object itself, not a copy, so later watcher events
                // change what it holds.
                whenDeviceWatched(Devices);
            }
        }

        /// <summary>
        /// Returns once the connection is made or has failed; the outcome arrives through
        /// whenDeviceIsConnected. A device already connected is kept.
        /// </summary>
        public async Task ConnectDevice(string deviceId)
        {
            // A second call while a device is held returns at once and does not call
            // whenDeviceIsConnected.
            if (currentDevice != null)
            {
                return;
            }

            try
            {
                currentDevice = await BluetoothLEDevice.FromIdAsync(deviceId);
                CurrentDeviceName = currentDevice.Name;
                // Uncached mode asks the device itself for its services and characteristics.
                GattDeviceServicesResult services = await currentDevice.GetGattServicesAsync(BluetoothCacheMode.Uncached);
                foreach (GattDeviceService service in services.Services)
                {
                    GattCharacteristicsResult result = await service.GetCharacteristicsAsync(BluetoothCacheMode.Uncached);
                    foreach (GattCharacteristic characteristic in result.Characteristics)
                    {
                        // When several characteristics can notify, or several can write, the last
                        // one found across all services is kept. A single characteristic that has
                        // both properties fills both fields.
                        if ((characteristic.CharacteristicProperties & GattCharacteristicProperties.Notify) != 0)
                        {
                            notifyCharacteristic = characteristic;
                        }
                        if ((characteristic.CharacteristicProperties & (GattCharacteristicProperties.Write | GattCharacteristicProperties.WriteWithoutResponse)) != 0)
                        {
                            writeCharacteristic = characteristic;
                        }
                    }
                }

                // For example, a device whose only characteristic can notify but not write fails
                // here and is disconnected, with whenDeviceIsConnected(false).
                if (notifyCharacteristic == null || writeCharacteristic == null)
                {
                    Log.Info("BLE: no characteristic to notify and write(" + CurrentDeviceName + ")");
                    DisconnectDevice();
                    return;
                }

                // The handler is attached before notifications are turned on, so a value sent
                // right after the descriptor write still has a receiver.
                notifyCharacteristic.ValueChanged += Characteristic_ValueChanged;
                await notifyCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
                currentDevice.ConnectionStatusChanged += Device_ConnectionStatusChanged;
                // This is the only report of success; every failure path goes through
                // DisconnectDevice and reports false instead.
                if (whenDeviceIsConnected != null)
                {
                    whenDeviceIsConnected(true);
                }
            }
            catch (Exception ex)
            {
                // Any exception in the steps above, from any await, lands here and releases
                // whatever was set up so far.
                Log.Error("BLE: Connect error: " + ex.Message + "(" + deviceId + ")");
                DisconnectDevice();
            }
        }

        private void Device_ConnectionStatusChanged(BluetoothLEDevice sender, object args)
        {
            // Only a change to Disconnected does anything; other status changes are ignored.
            if (sender.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
            {
                Log.Error("BLE: Disconnect triggered by remote device(" + CurrentDeviceName + ")");
                DisconnectDevice();
            }
        }

        private void Characteristic_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            // The whole notified value is copied into a new array sized to the buffer's unread
            // length.
            DataReader reader = DataReader.FromBuffer(args.CharacteristicValue);
            byte[] data = new byte[reader.UnconsumedBufferLength];
            reader.ReadBytes(data);
            if (whenReceivedData != null)
            {
                whenReceivedData(data);
            }
        }

        /// <summary>
        /// This can be called when nothing is connected, and it still reports false. That is how a
        /// failed ConnectDevice tells its caller.
        /// </summary>
        public void DisconnectDevice()
        {
            if (notifyCharacteristic != null)
            {
                // Handlers are detached before the references are dropped, so the old link sends
                // no more data or status events to this instance.
                notifyCharacteristic.ValueChanged -= Characteristic_ValueChanged;
                notifyCharacteristic = null;
            }
            writeCharacteristic = null;
            if (currentDevice != null)
            {
                currentDevice.ConnectionStatusChanged -= Device_ConnectionStatusChanged;
                currentDevice.Dispose();
                currentDevice = null;
            }

            if (whenDeviceIsConnected != null)
            {
                whenDeviceIsConnected(false);
            }
        }

        public async Task SendData(byte[] data)
        {
            try
            {
                // Empty data, or having no write characteristic, returns without sending or
                // reporting anything.
                if (data.Length == 0 || writeCharacteristic == null) return;

                DataWriter writer = new DataWriter();
                writer.WriteBytes(data);
                await writeCharacteristic.WriteValueAsync(writer.DetachBuffer());
            }
            catch (Exception ex)
            {
                // A failed write ends the connection; the log shows the payload read as ASCII
                // text.
                Log.Error("BLE: Send data error(" + Encoding.ASCII.GetString(data) + "): " + ex.Message + "(" + CurrentDeviceName + ")");
                DisconnectDevice();
            }
        }
    }
}
