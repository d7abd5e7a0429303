/*
 * Runs device discovery over either transport and turns each batch of found devices into
 * BluetoothDevice records. StartSearching records the chosen type in BluetoothTypeProp and starts
 * that transport's watcher. Both watchers report into the same WhenDeviceWatched handler, which
 * stamps each device with BluetoothTypeProp and raises whenReceivedDalreNorList. Those records can
 * be passed straight to DalreNor.Connect, which picks its transport from that type.
 */
using System.Collections.Generic;
using Windows.Devices.Enumeration;

namespace FenviRix
{
    public class DalreNorManager
    {
        private static readonly object locker = new object();
        private BluetoothLECode bluetoothLECode;
        private BluetoothSPPCode bluetoothSPPCode;
        private static DalreNorManager uniqueInstance;

        /// <summary>
        /// Set only by StartSearching. It decides both the type stamped on reported devices and
        /// which watcher StopSearching stops.
        /// </summary>
        private Types.BluetoothType BluetoothTypeProp
        { get; set; }

        public WhenReceivedDalreNorList whenReceivedDalreNorList;

        private DalreNorManager()
        {
            this.bluetoothLECode = BluetoothLECode.SharedBluetoothLECode();
            this.bluetoothSPPCode = BluetoothSPPCode.SharedBluetoothSPPCode();

            // Both watchers share one handler, so a device's type comes from BluetoothTypeProp,
            // not from which watcher fired.
            this.bluetoothLECode.whenDeviceWatched += new BluetoothLECode.WhenDeviceWatched(WhenDeviceWatched);
            this.bluetoothSPPCode.whenDeviceWatched += new BluetoothSPPCode.WhenDeviceWatched(WhenDeviceWatched);
        }

        public static DalreNorManager SharedDalreNorManager()
        {
            if (uniqueInstance == null)
            {
                lock (locker)
                {
                    if (uniqueInstance == null)
                    {
                        uniqueInstance = new DalreNorManager();
                    }
                }
            }
            return uniqueInstance;
        }

        /// <summary>
        /// BLE/SPP 共用, 搜尋到設備時觸發
        /// </summary>
        private void WhenDeviceWatched(List<DeviceInformation> devices)
        {
            BluetoothDevice device = null;
            List<BluetoothDevice> result = new List<BluetoothDevice>();

            // Each call builds a new list, and an empty batch still raises
            // whenReceivedDalreNorList with an empty list.
            for (int i = 0; i < devices.Count; i++)
            {
                device = new BluetoothDevice();
                device.DeviceID = devices[i].Id;
                device.DeviceName = devices[i].Name;
                device.DeviceBluetoothType = this.BluetoothTypeProp;
                result.Add(device);
            }

            if (this.whenReceivedDalreNorList != null)
            {
                this.whenReceivedDalreNorList(result);
            }
        }

        /// <summary>
        /// 開始搜尋裝置
        /// </summary>
        public void StartSearching(Types.BluetoothType type)
        {
            this.BluetoothTypeProp = type;

            if (type == Types.BluetoothType.BluetoothBLE)
            {
                this.bluetoothLECode.StartBleDeviceWatcher();
            }
            else
            {
                this.bluetoothSPPCode.StartSppDeviceWatcher();
            }
        }

        /// <summary>
        /// 終止搜尋裝置
        /// </summary>
        public void StopSearching()
        {
            // Stops the watcher for the last searched type. Before any StartSearching,
            // BluetoothTypeProp holds the enum default.
            if (BluetoothTypeProp == Types.BluetoothType.BluetoothBLE)
            {
                this.bluetoothLECode.StopBleDeviceWatcher();
            }
            else
            {
                this.bluetoothSPPCode.StopSppDeviceWatcher();
            }
        }

        /// <summary>
        /// 取得搜尋的藍牙類型
        /// </summary>
        public Types.BluetoothType GetSearchBluetoothType()
        {
            return this.BluetoothTypeProp;
        }

        public delegate void WhenReceivedDalreNorList(List<BluetoothDevice> devices);
    }
}
