/*
 * Holds a set of public delegate fields that callers fill in to receive key presses, barcodes, tag
 * reads, connection changes, device information and memory reads. The class only declares the
 * delegate types and the fields that hold them; none of them are invoked here.
 */
using System;
using static JaldeNor.AsPacket;

namespace JaldeNor
{
    /// <summary>
    /// Delegate for AS Reader
    /// </summary>
    public class AsReaderDelegate
    {
        /// <summary>
        /// Unlike the other callbacks, the three key delegates return a bool. Each one receives the
        /// key's status as a bool.
        /// </summary>
        public delegate bool OnAsReaderTriggerKeyEvent(bool status);
        public delegate bool OnAsReaderLeftModeKeyEvent(bool status);
        public delegate bool OnAsReaderRightModeKeyEvent(bool status);
        /// <summary>
        /// These fields are null until a handler is assigned, so any code that raises them must
        /// check for null first.
        /// </summary>
        public OnAsReaderTriggerKeyEvent onAsReaderTriggerKeyEvent;
        public OnAsReaderLeftModeKeyEvent onAsReaderLeftModeKeyEvent;
        public OnAsReaderRightModeKeyEvent onAsReaderRightModeKeyEvent;

        /// <summary>
        /// Barcode data comes in two forms: this one gives the data as a string, and DetectBarcode
        /// gives the raw bytes.
        /// </summary>
        public delegate void DetectBarcodeUsedASCII(BarcodeType barcodeType, string codeId, string barcode);
        public delegate void DetectBarcode(BarcodeType barcodeType, string codeId, byte[] barcodeByte);
        public delegate void ChangedActionState(CommandType commandType, int resultCode);
        public delegate void UpdateDeviceState(ResultCode resultCode);
        public delegate void ReadTag(string tag);
        public delegate void DalreNorIsConnected(bool isConnected);
        /// <summary>
        /// This differs from DalreNorIsConnected because it also passes a device name.
        /// </summary>
        public delegate void DeviceConnected(bool isConnected, string accessoryDeviceName);
        public delegate void WhenReceivedDalreNorBattery(int battery);
        public delegate void WhenReceivedDalreNorFirmWareVersion(string firmWareVersion);
        public delegate void WhenReceivedDalreNorHardWareVersion(string hardWareVersion);
        public delegate void WhenReceivedDalreNorSerialNumber(string serialNumber);
        public delegate void ReadMemory(AsReadMemoryParam param);

        public DetectBarcodeUsedASCII detectBarcodeUsedASCII;
        public DetectBarcode detectBarcode;
        public ChangedActionState changedActionState;
        public UpdateDeviceState updateDeviceState;
        public ReadTag readTag;
        public DalreNorIsConnected dalreNorIsConnected;
        public DeviceConnected deviceConnected;
        public WhenReceivedDalreNorBattery whenReceivedDalreNorBattery;
        public WhenReceivedDalreNorFirmWareVersion whenReceivedDalreNorFirmWareVersion;
        public WhenReceivedDalreNorHardWareVersion whenReceivedDalreNorHardWareVersion;
        public WhenReceivedDalreNorSerialNumber whenReceivedDalreNorSerialNumber;
        public ReadMemory readMemory;
    }
}
