// Stand-in for the Windows Runtime's Windows.Devices.Bluetooth, .Rfcomm and .GenericAttributeProfile:
// each device is one of the stand-in's simulated bridges (see StandIn). Only the members that FenviRix calls.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BluetoothStandIn;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Foundation;
using Windows.Networking;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothCacheMode
    {
        Uncached = 1
    }

    public enum BluetoothConnectionStatus
    {
        Disconnected,
        Connected
    }

    /// <summary>
    /// A classic device: a bridge of type SPP, with as many serial services as its "services" says.
    /// </summary>
    public sealed class BluetoothDevice
    {
        private readonly SimulatedBridge bridge;

        private BluetoothDevice(SimulatedBridge bridge)
        {
            this.bridge = bridge;
        }

        public string Name
        {
            get { return bridge.Name; }
        }

        public static string GetDeviceSelectorFromPairingState(bool pairingState)
        {
            return "type=SPP paired=" + pairingState;
        }

        public static AsyncOperation<BluetoothDevice> FromIdAsync(string deviceId)
        {
            return new AsyncOperation<BluetoothDevice>(() => new BluetoothDevice(StandIn.Find(deviceId)));
        }

        /// <summary>
        /// Returns a Task, while Windows returns an IAsyncOperation whose result also carries an
        /// error status, which this stub's result does not have.
        /// </summary>
        public Task<RfcommDeviceServicesResult> GetRfcommServicesAsync(BluetoothCacheMode cacheMode)
        {
            return Task.Run(() =>
            {
                List<RfcommDeviceService> services = new List<RfcommDeviceService>();
                for (int i = 0; i < bridge.SerialServices; i++)
                {
                    services.Add(new RfcommDeviceService(new HostName(bridge), "RFCOMM:" + i));
                }
                return new RfcommDeviceServicesResult(services);
            });
        }
    }

    /// <summary>
    /// A low energy device: a bridge of type BLE, whose serial service has one characteristic that
    /// notifies and one that writes; none when its "services" is 0.
    /// </summary>
    public sealed class BluetoothLEDevice : IDisposable
    {
        internal readonly SimulatedBridge Bridge;

        private BluetoothLEDevice(SimulatedBridge bridge)
        {
            Bridge = bridge;
        }

        public event TypedEventHandler<BluetoothLEDevice, object> ConnectionStatusChanged;

        public string Name
        {
            get { return Bridge.Name; }
        }

        public BluetoothConnectionStatus ConnectionStatus { get; private set; }

        public static string GetDeviceSelector()
        {
            return "type=BLE";
        }

        public static AsyncOperation<BluetoothLEDevice> FromIdAsync(string deviceId)
        {
            return new AsyncOperation<BluetoothLEDevice>(() => new BluetoothLEDevice(StandIn.Find(deviceId)));
        }

        public Task<GattDeviceServicesResult> GetGattServicesAsync(BluetoothCacheMode cacheMode)
        {
            return Task.Run(() =>
            {
                List<GattDeviceService> services = new List<GattDeviceService>();
                if (Bridge.SerialServices > 0)
                {
                    services.Add(new GattDeviceService(this));
                }
                return new GattDeviceServicesResult(services);
            });
        }

        /// <summary>
        /// Opens the link when notifications are turned on; a bridge that goes away drops it.
        /// </summary>
        internal void Open(GattCharacteristic notifying)
        {
            ConnectionStatus = BluetoothConnectionStatus.Connected;
            Bridge.Connect(notifying.Notify, () =>
            {
                ConnectionStatus = BluetoothConnectionStatus.Disconnected;
                if (ConnectionStatusChanged != null)
                {
                    ConnectionStatusChanged(this, null);
                }
            });
        }

        public void Dispose()
        {
            ConnectionStatus = BluetoothConnectionStatus.Disconnected;
            Bridge.Disconnect();
        }
    }
}

namespace Windows.Devices.Bluetooth.Rfcomm
{
    public sealed class RfcommDeviceServicesResult
    {
        internal RfcommDeviceServicesResult(IReadOnlyList<RfcommDeviceService> services)
        {
            Services = services;
        }

        public IReadOnlyList<RfcommDeviceService> Services { get; }
    }

    public sealed class RfcommDeviceService : IDisposable
    {
        internal RfcommDeviceService(HostName hostName, string serviceName)
        {
            ConnectionHostName = hostName;
            ConnectionServiceName = serviceName;
        }

        public HostName ConnectionHostName { get; }

        public string ConnectionServiceName { get; }

        public void Dispose()
        {
        }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    [Flags]
    public enum GattCharacteristicProperties
    {
        WriteWithoutResponse = 4,
        Write = 8,
        Notify = 16
    }

    public enum GattClientCharacteristicConfigurationDescriptorValue
    {
        Notify = 1
    }

    public sealed class GattDeviceServicesResult
    {
        internal GattDeviceServicesResult(IReadOnlyList<GattDeviceService> services)
        {
            Services = services;
        }

        public IReadOnlyList<GattDeviceService> Services { get; }
    }

    public sealed class GattDeviceService
    {
        private readonly BluetoothLEDevice device;

        internal GattDeviceService(BluetoothLEDevice device)
        {
            this.device = device;
        }

        public Task<GattCharacteristicsResult> GetCharacteristicsAsync(BluetoothCacheMode cacheMode)
        {
            return Task.Run(() => new GattCharacteristicsResult(new List<GattCharacteristic>
            {
                new GattCharacteristic(device, GattCharacteristicProperties.Notify),
                new GattCharacteristic(device, GattCharacteristicProperties.Write | GattCharacteristicProperties.WriteWithoutResponse)
            }));
        }
    }

    public sealed class GattCharacteristicsResult
    {
        internal GattCharacteristicsResult(IReadOnlyList<GattCharacteristic> characteristics)
        {
            Characteristics = characteristics;
        }

        public IReadOnlyList<GattCharacteristic> Characteristics { get; }
    }

    public sealed class GattCharacteristic
    {
        private readonly BluetoothLEDevice device;

        internal GattCharacteristic(BluetoothLEDevice device, GattCharacteristicProperties properties)
        {
            this.device = device;
            CharacteristicProperties = properties;
        }

        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        public GattCharacteristicProperties CharacteristicProperties { get; }

        public Task WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
        {
            return Task.Run(() =>
            {
                // Any value other than Notify is ignored here and the link stays open, whereas
                // Windows stops notifications when None is written.
                if (clientCharacteristicConfigurationDescriptorValue == GattClientCharacteristicConfigurationDescriptorValue.Notify)
                {
                    device.Open(this);
                }
            });
        }

        public Task WriteValueAsync(IBuffer value)
        {
            // The bytes reach the bridge before the method returns, and the result is a plain
            // Task, not the IAsyncOperation giving a GattCommunicationStatus that Windows returns.
            device.Bridge.Receive(((ByteBuffer)value).Bytes);
            return Task.FromResult(0);
        }

        internal void Notify(byte[] data)
        {
            if (ValueChanged != null)
            {
                ValueChanged(this, new GattValueChangedEventArgs(new ByteBuffer(data)));
            }
        }
    }

    public sealed class GattValueChangedEventArgs
    {
        internal GattValueChangedEventArgs(IBuffer characteristicValue)
        {
            CharacteristicValue = characteristicValue;
        }

        public IBuffer CharacteristicValue { get; }
    }
}
