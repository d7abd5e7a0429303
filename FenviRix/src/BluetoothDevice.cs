namespace FenviRix
{
    /// <summary>
    /// Plain data holder. DeviceBluetoothType decides which transport DalreNor.Connect uses, and
    /// DeviceID is passed to that transport.
    /// </summary>
    public class BluetoothDevice
    {
        /// <summary>
        /// 裝置 ID
        /// </summary>
        /// <value>The device ID.</value>
        public string DeviceID
        { get; set; }

        /// <summary>
        /// 裝置名稱
        /// </summary>
        /// <value>The name of the device.</value>
        public string DeviceName
        { get; set; }

        /// <summary>
        /// 裝置支援的 Bluetooth TYPE
        /// </summary>
        /// <value>The type of the device bluetooth.</value>
        public Types.BluetoothType DeviceBluetoothType
        { get; set; }
    }
}
