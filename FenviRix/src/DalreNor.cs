/*
 * Wraps a BLE transport and an SPP transport behind one shared object. Connect takes a
 * BluetoothDevice and records its type. After that, every command method and Disconnect go to the
 * BLE handler when CurrentBluetoothType is BluetoothBLE, and to the SPP handler otherwise.
 * Commands are ASCII frames of the form >xx...\r\n and are sent without waiting for an answer.
 * Device answers come back through the transports into ReceivedData, which decodes each buffer as
 * ASCII, matches its three-character prefix, raises the matching typed delegate, and then passes
 * the raw bytes to whenReceivedData. Connect must run before commands so the routing type and the
 * subscribed transport agree.
 */
using System;
using System.Text.RegularExpressions;
using System.Text;

namespace FenviRix
{
    public class DalreNor
    {
        /// <summary>
        /// Guards creation of uniqueInstance in SharedDalreNor; static so every caller locks on the
        /// same object.
        /// </summary>
        private static readonly object locker = new object();
        /// <summary>
        /// Both transports come from the same SharedBluetoothLECode and SharedBluetoothSPPCode
        /// accessors that DalreNorManager calls.
        /// </summary>
        private BluetoothLECode bluetoothLECode;
        private BluetoothSPPCode bluetoothSPPCode;
        private static DalreNor uniqueInstance;

        /// <summary>
        /// Returned as is by GetSDKVersion; it is never sent to the device.
        /// </summary>
        private string SDKVERSION = "SDK Version: 1.0.1";

        /// <summary>
        /// Query frame sent by GetAccessoryDeviceConnectedType; its answers are parsed by the
        /// &gt;dS and &gt;ds branches of ReceivedData.
        /// </summary>
        private byte[] cmdGetConnStatus = new byte[] { 0x3e, (byte)'d', (byte)'S', 0x0d, 0x0a };

        /// <summary>
        /// Raised from DeviceIsConnected with the flag reported by whichever transport is currently
        /// subscribed.
        /// </summary>
        public WhenDalreNorIsConnected whenDalreNorIsConnected;

        /// <summary>
        /// Receives every buffer, after any typed delegate below has already been raised for it.
        /// </summary>
        public WhenReceivedData whenReceivedData;

        public WhenReceivedBarcodeData whenReceivedBarcodeData;

        /// <summary>
        /// Invoked with the text left after every &gt;rv and \r\n is removed from a firmware reply.
        /// </summary>
        public WhenReceivedDalreNorFirmWareVersion whenReceivedDalreNorFirmWareVersion;

        public WhenReceivedDalreNorHardWareVersion whenReceivedDalreNorHardWareVersion;

        public WhenReceivedDalreNorSerialNumber whenReceivedDalreNorSerialNumber;

        public WhenReceivedDalreNorSleepTime whenReceivedDalreNorSleepTime;

        public WhenSetDalreNorSleepTimeResult whenSetDalreNorSleepTimeResult;

        public WhenReceivedDalreNorAutoOffTime whenReceivedDalreNorAutoOffTime;

        public WhenSetDalreNorAutoOffTimeResult whenSetDalreNorAutoOffTimeResult;

        /// <summary>
        /// Gets the digits of a &gt;re reply as an int, for example 80 from &gt;re80\r\n.
        /// </summary>
        public WhenReceivedDalreNorBattery whenReceivedDalreNorBattery;

        public WhenReceivedFirmwareVersion whenReceivedFirmwareVersion;

        public WhenReceivedDalreNorCalibrateTime whenReceivedDalreNorCalibrateTime;

        public WhenSetDalreNorCalibrateTimeResult whenSetDalreNorCalibrateTimeResult;

        /// <summary>
        /// Raised with true and the accessory text on a &gt;dS reply, and with false and an empty
        /// name on a &gt;ds reply.
        /// </summary>
        public WhenDeviceConnected whenDeviceConnected;

        public WhenDalreNorReady whenDalreNorReady;

        /// <summary>
        /// Private so that SharedDalreNor is the only way to get an instance. Both transport
        /// handlers are subscribed here, and Connect later drops whichever one the chosen transport
        /// does not use.
        /// </summary>
        private DalreNor()
        {
            this.bluetoothLECode = BluetoothLECode.SharedBluetoothLECode();
            // Both transports feed the same two private handlers, so parsing and event raising are
            // identical for BLE and SPP.
            this.bluetoothLECode.whenDeviceIsConnected += new BluetoothLECode.WhenDeviceIsConnected(DeviceIsConnected);
            this.bluetoothLECode.whenReceivedData += new BluetoothLECode.WhenReceivedData(ReceivedData);
            this.bluetoothSPPCode = BluetoothSPPCode.SharedBluetoothSPPCode();
            this.bluetoothSPPCode.whenDeviceIsConnected += new BluetoothSPPCode.WhenDeviceIsConnected(DeviceIsConnected);
            this.bluetoothSPPCode.whenReceiveData += new BluetoothSPPCode.WhenReceiveData(ReceivedData);
        }

        public static DalreNor SharedDalreNor()
        {
            // This first check skips the lock once the instance exists.
            if (uniqueInstance == null)
            {
                lock(locker)
                {
                    // This second check runs inside the lock, so two threads that both saw null do
                    // not each construct an instance.
                    if (uniqueInstance == null)
                    {
                        uniqueInstance = new DalreNor();
                    }
                }
            }
            return uniqueInstance;
        }

        /// <summary>
        /// Set only by Connect. Every send method and Disconnect branch on it, and any value other
        /// than BluetoothBLE is treated as SPP. Before the first Connect it holds the enum's
        /// default value.
        /// </summary>
        public Types.BluetoothType CurrentBluetoothType
        { get; set; }

        /// <summary>
        /// The device last passed to Connect; Disconnect does not clear it.
        /// </summary>
        private BluetoothDevice CurrentConnectedDevice
        { get; set; }

        /// <summary>
        /// 設備狀態改變, BLE/SPP 共用
        /// </summary>
        private void DeviceIsConnected(bool isConnected)
        {
            // When no caller has subscribed, the state change is dropped.
            if (this.whenDalreNorIsConnected != null)
            {
                this.whenDalreNorIsConnected(isConnected);
            }
        }

        /// <summary>
        /// 收到數據, BLE/SPP 共用
        /// </summary>
        private void ReceivedData(Byte[] data)
        {
            // Each buffer is treated as one whole reply. The prefixes tested below all differ
            // (StartsWith compares case-sensitively), so a buffer matches at most one typed
            // branch.
            var receiveOriginData = Encoding.ASCII.GetString(data);

            //韌體版本 (>rv123456\r\n)
            if (receiveOriginData.StartsWith(">rv"))
            {
                // Removes every >rv and every \r\n, leaving only the version text: >rv123456\r\n
                // becomes 123456.
                var firmWareVersion = Regex.Replace(receiveOriginData, "(>rv)|(\\r\\n)", "");
                if (this.whenReceivedDalreNorFirmWareVersion != null)
                {
                    this.whenReceivedDalreNorFirmWareVersion(firmWareVersion);
                }
            }

            //電量 (>re80\r\n)
            if (receiveOriginData.StartsWith(">re"))
            {
                // [^\d]* strips every non-digit, prefix letters included, so >re80\r\n gives 80. A
                // reply with no digits leaves an empty string, and Convert.ToInt32 throws
                // FormatException on it.
                var power = Regex.Replace(receiveOriginData, "[^\\d]*", "");
                if (this.whenReceivedDalreNorBattery != null)
                {
                    this.whenReceivedDalreNorBattery(Convert.ToInt32(power));
                }
            }

            //硬體版本 (>rh123456\r\n)
            if (receiveOriginData.StartsWith(">rh"))
            {
                // Uses the same stripping as the firmware branch and keeps the value as text.
                string hardWareVersion = Regex.Replace(receiveOriginData, "(>rh)|(\\r\\n)", "");
                if (this.whenReceivedDalreNorHardWareVersion != null)
                {
                    this.whenReceivedDalreNorHardWareVersion(hardWareVersion);
                }
            }

            //SerialNumber  ((>rs12345\r\n)
            if (receiveOriginData.StartsWith(">rs"))
            {
                // The serial number is kept as text, so any leading zeros survive.
                string serialNumber = Regex.Replace(receiveOriginData, "(>rs)|(\\r\\n)", "");
                if (this.whenReceivedDalreNorSerialNumber != null)
                {
                    this.whenReceivedDalreNorSerialNumber(serialNumber);
                }
            }

            //睡眠時間 (>rY1\r\n) 0,1,2
            if (receiveOriginData.StartsWith(">rY"))
            {
                // Keeps digits only, so >rY1\r\n gives 1.
                var sleepTime = Regex.Replace(receiveOriginData, "[^\\d]*", "");
                if (this.whenReceivedDalreNorSleepTime != null)
                {
                    this.whenReceivedDalreNorSleepTime(Convert.ToInt32(sleepTime));
                }
            }

            //設定睡眠時間結果 (>Wy1\r\n)
            if (receiveOriginData.StartsWith(">Wy"))
            {
                // Answer to SetSleepTime. The reply prefix is the uppercase form of the >wy
                // command letter.
                var result = Regex.Replace(receiveOriginData, "[^\\d]*", "");
                if (this.whenSetDalreNorSleepTimeResult != null)
                {
                    this.whenSetDalreNorSleepTimeResult(Convert.ToInt32(result));
                }
            }


            //自動關機時間 (>rT0005\r\n) 1,2,3,4,5,10,20,30,40,50,60 分鐘
            if (receiveOriginData.StartsWith(">rT"))
            {
                // >rT0005\r\n strips to 0005, which Convert.ToInt32 turns into 5, so leading zeros
                // are lost.
                var autoOffTime = Regex.Replace(receiveOriginData, "[^\\d]*", "");
                if (this.whenReceivedDalreNorAutoOffTime != null)
                {
                    this.whenReceivedDalreNorAutoOffTime(Convert.ToInt32(autoOffTime));
                }
            }

            //設定自動關機時間結果 (>Wt0005\r\n)
            if (receiveOriginData.StartsWith(">Wt"))
            {
                // Uses the same digit extraction for the answer to SetAutoOffTime, so >Wt0005\r\n
                // gives 5.
                var result = Regex.Replace(receiveOriginData, "[^\\d]*", "");
                if (this.whenSetDalreNorAutoOffTimeResult != null)
                {
                    this.whenSetDalreNorAutoOffTimeResult(Convert.ToInt32(result));
                }
            }

            //校正時間 (>rK000\r\n)
            if (receiveOriginData.StartsWith(">rK"))
            {
                // Kept as a string, unlike the set result below, so >rK000\r\n is reported as 000
                // rather than 0.
                string calibrateTime = Regex.Replace(receiveOriginData, "(>rK)|(\\r\\n)", "");
                if (this.whenReceivedDalreNorCalibrateTime != null)
                {
                    this.whenReceivedDalreNorCalibrateTime(calibrateTime);
                }
            }

            //設定校正時間 (>Wk000\r\n)
            if (receiveOriginData.StartsWith(">Wk"))
            {
                // The answer to SetCalibrateTime is parsed to an int, so >Wk000\r\n gives 0.
                var result = Regex.Replace(receiveOriginData, "[^\\d]*", "");
                if (this.whenSetDalreNorCalibrateTimeResult != null)
                {
                    this.whenSetDalreNorCalibrateTimeResult(Convert.ToInt32(result));
                }
            }

            //accessory device name  (>dSHundredU/v4.0/I5.0/U3.0, >ds)
            if (receiveOriginData.StartsWith(">dS"))
            {
                // Only >dS and \r\n are removed, so the rest of the accessory text passes through
                // unchanged.
                string accessoryDeviceName = Regex.Replace(receiveOriginData, "(>dS)|(\\r\\n)", "");
                if (this.whenDeviceConnected != null)
                {
                    this.whenDeviceConnected(true, accessoryDeviceName);
                }
            }
            // Lowercase s is a separate case, since the case-sensitive StartsWith means >ds never
            // matches the branch above.
            if (receiveOriginData.StartsWith(">ds"))
            {
                if (this.whenDeviceConnected != null)
                {
                    this.whenDeviceConnected(false, "");
                }
            }

            //所有收到的數據都交給 delegate receivedData
            if (this.whenReceivedData != null)
            {
                // Runs for every buffer, matched or not, and after any typed delegate, so
                // subscribers here see raw data after the parsed value was delivered.
                this.whenReceivedData(data);
            }
        }

        /// <summary>
        /// 連線
        /// </summary>
        public void Connect(BluetoothDevice device)
        {
            // Stored before the transport call, so GetCurrentConnectedDalreNor and the send
            // routing reflect this device even when connecting does not succeed.
            this.CurrentConnectedDevice = device;
            this.CurrentBluetoothType = device.DeviceBluetoothType;

            if (device.DeviceBluetoothType == Types.BluetoothType.BluetoothBLE)
            {
                // Detaches the SPP handlers, but only when something is subscribed there, so SPP
                // events stop reaching this object while BLE is in use.
                if (this.bluetoothSPPCode.whenDeviceIsConnected != null)
                {
                    this.bluetoothSPPCode.whenDeviceIsConnected -= DeviceIsConnected;
                    this.bluetoothSPPCode.whenReceiveData -= ReceivedData;
                }

                // Handlers are added only when the BLE connection delegate is empty, as after an
                // earlier SPP Connect, so a second BLE Connect does not subscribe them twice.
                if (this.bluetoothLECode.whenDeviceIsConnected == null)
                {
                    this.bluetoothLECode.whenDeviceIsConnected += new BluetoothLECode.WhenDeviceIsConnected(DeviceIsConnected);
                    this.bluetoothLECode.whenReceivedData += new BluetoothLECode.WhenReceivedData(ReceivedData);
                }

                // No result is read here; connection state reaches callers through
                // DeviceIsConnected.
                this.bluetoothLECode.ConnectDevice(device.DeviceID);
            }
            else
            {
                // Mirrors the BLE branch: any type other than BluetoothBLE selects SPP and
                // detaches the BLE handlers.
                if (this.bluetoothLECode.whenDeviceIsConnected != null)
                {
                    this.bluetoothLECode.whenDeviceIsConnected -= DeviceIsConnected;
                    this.bluetoothLECode.whenReceivedData -= ReceivedData;
                }

                if (this.bluetoothSPPCode.whenDeviceIsConnected == null)
                {
                    this.bluetoothSPPCode.whenDeviceIsConnected += new BluetoothSPPCode.WhenDeviceIsConnected(DeviceIsConnected);
                    this.bluetoothSPPCode.whenReceiveData += ReceivedData;
                }
                this.bluetoothSPPCode.ConnectDevice(device.DeviceID);
            }
        }

        public void Disconnect()
        {
            // Disconnects the transport chosen by the last Connect and leaves the stored device
            // and the subscriptions as they are.
            if (this.CurrentBluetoothType == Types.BluetoothType.BluetoothBLE)
            {
                this.bluetoothLECode.DisconnectDevice();
            }
            else
            {
                this.bluetoothSPPCode.DisconnectDevice();
            }
        }

        /// <summary>
        /// 取得電量
        /// </summary>
        public void GetBatteryInterval()
        {
            // Read commands use a letter whose case differs from the reply prefix ReceivedData
            // checks. >rE is answered as >re and delivered as an int to
            // whenReceivedDalreNorBattery.
            var cmd = Encoding.ASCII.GetBytes(">rE\r\n");

            if (this.CurrentBluetoothType == Types.BluetoothType.BluetoothBLE)
            {
                this.bluetoothLECode.SendData(cmd);
            }
            else
            {
                this.bluetoothSPPCode.SendData(cmd);
            }
        }

        /// <summary>
        /// 取得韌體版本號
        /// </summary>
        public void GetFirmwareVersion()
        {
            // >rV is answered as >rv.
            var cmd = Encoding.ASCII.GetBytes(">rV\r\n");

            if (this.CurrentBluetoothType == Types.BluetoothType.BluetoothBLE)
            {
                this.bluetoothLECode.SendData(cmd);
            }
            else
            {
                this.bluetoothSPPCode.SendData(cmd);
            }
        }

        /// <summary>
        /// 取得硬體版本號
        /// </summary>
        public void GetHardwareVersion()
        {
            // >rH is answered as >rh.
            var cmd = Encoding.ASCII.GetBytes(">rH\r\n");

            if (this.CurrentBluetoothType == Types.BluetoothType.BluetoothBLE)
            {
                this.bluetoothLECode.SendData(cmd);
            }
            else
            {
                this.bluetoothSPPCode.SendData(cmd);
            }
        }

        /// <summary>
        /// 取得 SDK 版本
        /// </summary>
        public string GetSDKVersion()
        {
            // Local value only; no device round trip is made.
            return this.SDKVERSION;
        }

        /// <summary>
        /// 取得休眠模式中螢幕熄滅多久之後進入休眠
        /// </summary>
        public void GetSleepTime()
        {
            // >ry is answered as >rY.
            var cmd = Encoding.ASCII.GetBytes(">ry\r\n");

            if (this.CurrentBluetoothType == Types.BluetoothType.BluetoothBLE)
            {
                this.bluetoothLECode.SendData(cmd);
            }
            else
            {
                this.bluetoothSPPCode.SendData(cmd);
            }
        }


        /// <summary>
        /// 設定休眠模式中螢幕熄滅多久之後進入休眠
        /// </summary>
        public void SetSleepTime(string param)
        {
            // param is appended unchecked, so SetSleepTime("1") sends >wy1\r\n. The answer comes
            // back as >Wy to whenSetDalreNorSleepTimeResult.
            var cmd = Encoding.ASCII.GetBytes(">wy" + param + "\r\n");

            if (this.CurrentBluetoothType == Types.BluetoothType.BluetoothBLE)
            {
                this.bluetoothLECode.SendData(cmd);
            }
            else
            {
                this.bluetoothSPPCode.SendData(cmd);
            }
        }

        /// <summary>
        /// 取得自動關機時間
        /// </summary>
        public void GetAutoOffTime()
        {
            var cmd = Encoding.ASCII.GetBytes(">rt\r\n");

            if (this.CurrentBluetoothType == Types.BluetoothType.BluetoothBLE)
            {
                this.bluetoothLECode.SendData(cmd);
            }
            else
            {
                this.bluetoothSPPCode.SendData(cmd);
            }
        }

        /// <summary>
        /// 設定自動關機時間(1,2,3,4,5,10,20,30,40,50,60)
        /// </summary>
        public void SetAutoOffTime(string param)
        {
            // Uses the same framing, so SetAutoOffTime("5") sends >wt5\r\n, which is answered as
            // >Wt.
            var cmd = Encoding.ASCII.GetBytes(">wt" + param + "\r\n");

            if (this.CurrentBluetoothType == Types.BluetoothType.BluetoothBLE)
            {
                this.bluetoothLECode.SendData(cmd);
            }
            else
            {
                this.bluetoothSPPCode.SendData(cmd);
            }
        }

        /// <summary>
        /// 取得校正時間
        /// </summary>
        public void GetCalibrateTime()
        {
            // >rk is answered as >rK and delivered as text.
            var cmd = Encoding.ASCII.GetBytes(">rk\r\n");

            if (this.CurrentBluetoothType == Types.BluetoothType.BluetoothBLE)
            {
                this.bluetoothLECode.SendData(cmd);
            }
            else
            {
                this.bluetoothSPPCode.SendData(cmd);
            }
        }

        /// <summary>
        /// 設定校正時間
        /// </summary>
        public void SetCalibrateTime(string param)
        {
            // Builds >wk followed by param and \r\n; the answer prefix is >Wk.
            var cmd = Encoding.ASCII.GetBytes(">wk" + param + "\r\n");

            if (this.CurrentBluetoothType == Types.BluetoothType.BluetoothBLE)
            {
                this.bluetoothLECode.SendData(cmd);
            }
            else
            {
                this.bluetoothSPPCode.SendData(cmd);
            }
        }

        /// <summary>
        /// 取得 Serial Number
        /// </summary>
        public void GetSerialNumber()
        {
            // >rS is answered as >rs.
            var cmd = Encoding.ASCII.GetBytes(">rS\r\n");

            if (this.CurrentBluetoothType == Types.BluetoothType.BluetoothBLE)
            {
                this.bluetoothLECode.SendData(cmd);
            }
            else
            {
                this.bluetoothSPPCode.SendData(cmd);
            }
        }

        /// <summary>
        /// 取得連接到 DalreNor 中的配件設備型號
        /// </summary>
        public void GetAccessoryDeviceConnectedType()
        {
            // Sends the prebuilt cmdGetConnStatus frame rather than encoding a string on each
            // call.
            if (this.CurrentBluetoothType == Types.BluetoothType.BluetoothBLE)
            {
                this.bluetoothLECode.SendData(this.cmdGetConnStatus);
            }
            else
            {
                this.bluetoothSPPCode.SendData(this.cmdGetConnStatus);
            }
        }

        /// <summary>
        /// 送出數據
        /// </summary>
        public void SendData(byte[] data)
        {
            // Raw bytes go to the current transport with no framing added; any reply still passes
            // through ReceivedData.
            if (this.CurrentBluetoothType == Types.BluetoothType.BluetoothBLE)
            {
                this.bluetoothLECode.SendData(data);
            }
            else
            {
                this.bluetoothSPPCode.SendData(data);
            }
        }

        /// <summary>
        /// 送數據給DalreNor
        /// </summary>
        public void SendDataToDalreNor(byte[] data)
        {
            // Routes exactly like SendData.
            if (this.CurrentBluetoothType == Types.BluetoothType.BluetoothBLE)
            {
                this.bluetoothLECode.SendData(data);
            }
            else
            {
                this.bluetoothSPPCode.SendData(data);
            }
        }

        /// <summary>
        /// 取得已連線的 DalreNor 資訊
        /// </summary>
        public BluetoothDevice GetCurrentConnectedDalreNor()
        {
            // Returns null before the first Connect.
            return this.CurrentConnectedDevice;
        }

        /// <summary>
        /// Signature of whenDalreNorIsConnected, carrying the flag reported by the transports.
        /// </summary>
        public delegate void WhenDalreNorIsConnected(bool isConnected);

        public delegate void WhenReceivedData(byte[] data);

        /// <summary>
        /// Barcode 的數據
        /// </summary>
        public delegate void WhenReceivedBarcodeData(byte[] data);

        /// <summary>
        /// DalreNor 的韌體版本
        /// </summary>
        public delegate void WhenReceivedDalreNorFirmWareVersion(string firmWareVersion);

        /// <summary>
        /// DalreNor 的硬體版本
        /// </summary>
        public delegate void WhenReceivedDalreNorHardWareVersion(string hardWareVersion);

        /// <summary>
        /// DalreNor 的 Serial Number
        /// </summary>
        public delegate void WhenReceivedDalreNorSerialNumber(string serialNumber);

        /// <summary>
        /// DalreNor 的睡眠時間
        /// </summary>
        public delegate void WhenReceivedDalreNorSleepTime(int sleepTime);

        /// <summary>
        /// 設定 DalreNor 的睡眠時間
        /// </summary>
        public delegate void WhenSetDalreNorSleepTimeResult(int result);

        /// <summary>
        /// DalreNor 的自動關機時間
        /// </summary>
        public delegate void WhenReceivedDalreNorAutoOffTime(int autoOffTime);

        /// <summary>
        /// 設定 DalreNor 的自動關機時間
        /// </summary>
        public delegate void WhenSetDalreNorAutoOffTimeResult(int autoOffTime);

        /// <summary>
        /// DalreNor 的電池電量
        /// </summary>
        public delegate void WhenReceivedDalreNorBattery(int battery);

        /// <summary>
        /// DalreNor 的韌體版本
        /// </summary>
        public delegate void WhenReceivedFirmwareVersion(string ver);

        /// <summary>
        /// DalreNor 的校正時間
        /// </summary>
        public delegate void WhenReceivedDalreNorCalibrateTime(string calibrateTime);

        /// <summary>
        /// 設定 DalreNor 的校正時間
        /// </summary>
        public delegate void WhenSetDalreNorCalibrateTimeResult(int result);

        /// <summary>
        /// 使用 AccessoryDevice 時，連接到 DalreNor 中的配件設備型號
        /// </summary>
        public delegate void WhenDeviceConnected(bool isConnected, string accessoryDeviceName);

        public delegate void WhenDalreNorReady();
    }
}
