/*
 * Provides one shared access point for a reader device through a single AsReaderProtocol object:
 * connecting and disconnecting, starting and stopping barcode or tag scans, reading tag memory,
 * and reading or writing reader settings. Most settings pass through SetProperty and GetProperty
 * as text keyed by a PropertyType, so each method turns enums, booleans and numbers into strings
 * and parses the replies back. Most methods catch their own exceptions, print them to the console,
 * record ResultExceptionHandling as the device error state and return a fixed fallback value.
 * Connecting a USB device resets masks, session settings, continuous mode and the buzzer through
 * the same public setters.
 */
using JaldeNor.DalreNor;
using System;
using System.Collections.Generic;

namespace JaldeNor {
    /// <summary>
    /// AsReader SDK 版本
    /// </summary>
    public class AsReader {
        // Single Instance
        private static AsReader _sharedAsReader;

        /// <summary>
        /// Every method on this class goes through this one protocol object. Because only one
        /// AsReader is ever created, all callers of SharedAsReader drive the same protocol object
        /// and whatever connection and settings it keeps.
        /// </summary>
        private readonly AsReaderProtocol asReaderProtocol = new AsReaderProtocol();

        // Private Constructor for Single Instance
        private AsReader() { }


        /// <summary>
        /// 取得 Single Instance Object, Class 名稱為AsReader
        /// </summary>
        /// <returns></returns>
        public static AsReader SharedAsReader() {
            // The null-coalescing assignment creates the instance on the first call and returns
            // that same object on every later call.
            return _sharedAsReader ?? (_sharedAsReader = new AsReader());
        }

        /// <summary>
        /// 取得 SDK 版本
        /// </summary>
        /// <returns></returns>
        public string GetSDKVersion() {
            // The version is a fixed literal held in this class and is not read from the connected
            // device.
            return "1.1.0";
        }
        /// <summary>
        /// 設置 Delegate
        /// </summary>
        /// <param name="readerDelegate"></param>
        public void SetAsreaderDelegate(AsReaderDelegate readerDelegate) {
            // Forwards the delegate straight to the protocol object. There is no try block here,
            // so any exception it throws reaches the caller.
            asReaderProtocol.SetAsreaderDelegate(readerDelegate);
        }
        /// <summary>
        /// 設置並連線裝置
        /// </summary>
        /// <param name="device">指定要連線的裝置USBDevice or BluetoothDevice</param>
        /// <returns>回傳是否連線成功, 發生例外時會回傳0</returns>
        public int Connect(Device device) {
            // The protocol's connect result is passed back unchanged. Per the documentation, 0
            // means failure, and only a value of 1 triggers the USB setup below.
            try {
                int connected = asReaderProtocol.Connect(device);

                // 只有某些裝置支援或是SDK支援, 可以控制蜂鳴器
                if (device is USBDevice && connected == 1) {
                    // For a connected USB device the reader is put into a known state: no mask,
                    // EPC and selection masks cleared, continuous mode on and buzzer high. Each of
                    // these setters catches its own exceptions, so a failure in one is logged and
                    // recorded in the error state, but Connect still returns the connected value.
                    // SetMaskType with MaskType_NO_MASK already calls ClearEPCMask and
                    // ClearSelectionMask, and ClearEPCMask itself calls ClearSelectionMask, so
                    // selection slots and session settings are reset several times in this
                    // sequence.
                    SetMaskType(AsPacket.MaskType.MaskType_NO_MASK);
                    ClearEPCMask();
                    ClearSelectionMask();
                    SetContinuousMoude(true);

                    SetBuzzerState(AsPacket.BuzzerState.Buzzer_High);

                }
                return connected;
            } catch (Exception ex) {
                Console.WriteLine("Error: Connect() - " + ex);
                // Only a USB device has its error state updated when connecting throws. For any
                // other device type the exception is logged and 0 is returned, with no change to
                // the error state.
                if (device is USBDevice) {
                    asReaderProtocol.UpdateDeviceErrorState(AsPacket.ResultCode.ResultExceptionHandling);
                }
                return 0;
            }
        }

        /// <summary>
        /// 斷線目前連線的裝置
        /// </summary>
        /// <returns>回傳是否斷線成功</returns>
        public int Disconnect() {
            try {
                // Unlike Connect, the catch below records the error state whatever kind of device
                // is connected.
                return asReaderProtocol.Disconnect();
            } catch (Exception ex) {
                Console.WriteLine("Error: Disconnect() - " + ex);
                asReaderProtocol.UpdateDeviceErrorState(AsPacket.ResultCode.ResultExceptionHandling);
                return 0;
            }
        }
        /// <summary>
        /// 設置感應模組的掃描模式
        /// </summary>
        /// <param name="scanMode">模組掃描模式, 等於AsScanMode.RFIDScanMode, 表示是RFID讀取模式, 等於AsScanMode.BarcodeScanMode, 表示是條碼掃描模式</param>
        public void SetScanMode(AsPacket.ScanMode scanMode) {
            try {
                // The scan mode decides what StartDecode later drives, barcode reading or RFID
                // reading, according to the mode descriptions above. The mode value is handed to
                // the protocol object unchanged.
                asReaderProtocol.SetScanMode(scanMode);
            } catch (Exception ex) {
                Console.WriteLine("Error: SetScanMode() - " + ex);
                asReaderProtocol.UpdateDeviceErrorState(AsPacket.ResultCode.ResultExceptionHandling);
            }
        }

        /// <summary>
        /// 取得感應模組的掃描模式
        /// </summary>
        /// <returns>返回模組掃描模式, 等於AsScanMode.RFIDScanMode, 表示是RFID讀取模式, 等於AsScanMode.BarcodeScanMode, 表示是條碼掃描模式</returns>
        public AsPacket.ScanMode GetScanMode() {
            try {
                return asReaderProtocol.GetScanMode();
            } catch (Exception ex) {
                Console.WriteLine("Error: GetScanMode() - " + ex);
                asReaderProtocol.UpdateDeviceErrorState(AsPacket.ResultCode.ResultExceptionHandling);
                // On an exception the fallback is BarcodeScanMode, so a failed read looks the same
                // to the caller as a reader that really is in barcode mode.
                return AsPacket.ScanMode.BarcodeScanMode;
            }
        }

        /// <summary>
        /// 啟動條碼或是RFID感應動作
        /// </summary>
        /// <returns>根據目前設置的掃描模式, 作相對動作</returns>
        public AsPacket.ResultCode StartDecode() {
            try {
                // The same start command serves both barcode and RFID modes. The protocol's result
                // code is returned unchanged.
                return asReaderProtocol.Command(AsPacket.CommandType.CommandDecodeStart);
            } catch (Exception ex) {
                Console.WriteLine("Error: StartDecode() - " + ex);
                asReaderProtocol.UpdateDeviceErrorState(AsPacket.ResultCode.ResultExceptionHandling);
                // ResultExceptionHandling is both recorded as the device error state and returned,
                // so the caller gets the same code that the error state holds.
                return AsPacket.ResultCode.ResultExceptionHandling;
            }
        }

        /// <summary>
        /// 停止條碼或是Tag盤點感應
        /// </summary>
        /// <returns>停止條碼或是Tag盤點感應</returns>
        public AsPacket.ResultCode StopDecode() {
            try {
                return asReaderProtocol.Command(AsPacket.CommandType.CommandDecodeStop);
            } catch (Exception ex) {
                Console.WriteLine("Error: StopDecode() - " + ex);
                asReaderProtocol.UpdateDeviceErrorState(AsPacket.ResultCode.ResultExceptionHandling);
                return AsPacket.ResultCode.ResultExceptionHandling;
            }
        }

        /// <summary>
        /// 取得條碼字串
        /// </summary>
        /// <param name="barcodeType"></param>
        /// <returns>返回感應到的條碼內容</returns>
        public string GetBarcodeString(AsPacket.BarcodeType barcodeType) {
            try {
                // The barcode type is passed through to the protocol, which produces the text.
                return asReaderProtocol.GetBarcodeString(barcodeType);
            } catch (Exception ex) {
                Console.WriteLine("Error: GetBarcodeString() - " + ex);
                asReaderProtocol.UpdateDeviceErrorState(AsPacket.ResultCode.ResultExceptionHandling);
                // On an exception the literal text Unknown is returned, which cannot be told apart
                // from a barcode whose content is that same text.
                return "Unknown";
            }
        }

        /// <summary>
        /// 讀取 Tag 標籤
        /// </summary>
        /// <param name="bank"></param>
        /// <param name="offset"></param>
        /// <param name="length"></param>
        /// <param name="password"></param>
        public AsPacket.ResultCode ReadMemory(List<byte> bank, List<byte> offset, List<byte> length, List<byte> password) {
            // The four inputs are sent in a fixed order, password, bank, offset and length, before
            // the read command is issued. The first step that does not return ResultNoError stops
            // the sequence and returns its own step-specific code, so the later values are never
            // sent and the read never starts.
            try {
                // set password
                if (asReaderProtocol.SetAccessPassword(password) != AsPacket.ResultCode.ResultNoError) {
                    // A failed password step is reported as ResultSetAccessPasswordError, and the
                    // protocol's own code for that step is not passed on. The three steps below
                    // follow the same pattern with their own codes.
                    return AsPacket.ResultCode.ResultSetAccessPasswordError;
                }
                // set bank
                if (asReaderProtocol.SendBank(bank) != AsPacket.ResultCode.ResultNoError) {
                    return AsPacket.ResultCode.ResultSendBankError;
                }
                // set offset
                if (asReaderProtocol.SendOffset(offset) != AsPacket.ResultCode.ResultNoError) {
                    return AsPacket.ResultCode.ResultSendOffsetError;
                }
                // set length
                if (asReaderProtocol.SendLength(length) != AsPacket.ResultCode.ResultNoError) {
                    return AsPacket.ResultCode.ResultSendLengthError;
                }
                // Reached only when all four setup steps returned ResultNoError. The read
                // command's result code is returned as is.
                return asReaderProtocol.Command(AsPacket.MemoryType.ReadMemory);
            } catch (Exception ex) {
                Console.WriteLine("Error: Inventory() - " + ex);
                asReaderProtocol.UpdateDeviceErrorState(AsPacket.ResultCode.ResultExceptionHandling);
                return AsPacket.ResultCode.ResultExceptionHandling;
            }
        }
        /// <summary>
        /// 開始 Tag 標籤盤點
        /// </summary>
        /// <returns></returns>
        public AsPacket.ResultCode Inventory() {
            try {
                // Starts tag inventory through CommandInventory, a different command from the
                // CommandDecodeStart that StartDecode sends. The protocol's result code is
                // returned unchanged.
                return asReaderProtocol.Command(AsPacket.CommandType.CommandInventory);
            } catch (Exception ex) {
                Console.WriteLine("Error: Inventory() - " + ex);
                asReaderProtocol.UpdateDeviceErrorState(AsPacket.ResultCode.ResultExceptionHandling);
                return AsPacket.ResultCode.ResultExceptionHandling;
            }
        }

        /// <summary>
        /// 停止目前動作 EX: 盤點
        /// </summary>
        /// <returns>停止動作</returns>
        public AsPacket.ResultCode Stop() {
            try {
                // CommandStop is also the value GetAction falls back to when reading the current
                // action throws.
                return asReaderProtocol.Command(AsPacket.CommandType.CommandStop);
            } catch (Exception ex) {
                Console.WriteLine("Error: Stop() - " + ex);
                asReaderProtocol.UpdateDeviceErrorState(AsPacket.ResultCode.ResultExceptionHandling);
                return AsPacket.ResultCode.ResultExceptionHandling;
            }
        }

        /// <summary>
        /// 設置蜂鳴器的聲音等級 (P5T-A01-X5150E64_V1.05之後才支援)
        /// </summary>
        /// <param name="buzzerState">蜂鳴器的動作, 等於BuzzerState.Buzzer_Off, 表示關閉, 等於BuzzerState.BuzzerL1, 表示是低音, 等於BuzzerState.BuzzerL2, 表示是中音, 等於BuzzerState.BuzzerL3, 表示是高音</param>
        public void SetBuzzerState(AsPacket.BuzzerState buzzerState) {
            try {
                // The enum is sent as the text of its integer value; for example, a state whose
                // underlying value is 2 is sent as the string 2. GetBuzzerState parses that same
                // text back.
                asReaderProtocol.SetProperty(AsPacket.PropertyType.PropertyBuzzer, Convert.ToString((int)buzzerState));
            } catch (Exception ex) {
                Console.WriteLine("Error: SetBuzzerState() - " + ex);
                asReaderProtocol.UpdateDeviceErrorState(AsPacket.ResultCode.ResultExceptionHandling);
            }
        }

        /// <summary>
        /// 取得蜂鳴器目前的聲音等級 (P5T-A01-X5150E64_V1.05之後才支援)
        /// </summary>
        /// <returns>取得蜂鳴器目前的動作, 等於BuzzerState.Buzzer_Off, 表示關閉, 等於BuzzerState.BuzzerL1, 表示是低音, 等於BuzzerState.BuzzerL2, 表示是中音, 等於BuzzerState.BuzzerL3, 表示是高音</returns>
        public AsPacket.BuzzerState GetBuzzerState() {
            try {
                // Convert.ToInt16 turns a null reply into 0 and throws on non-numeric text, which
                // the catch maps to Buzzer_Off. The cast accepts any number, even one that matches
                // no BuzzerState member.
                return (AsPacket.BuzzerState)Convert.ToInt16(asReaderProtocol.GetProperty(AsPacket.PropertyType.PropertyBuzzer));
            } catch (Exception ex) {
                Console.WriteLine("Error: GetBuzzerState() - " + ex);
                asReaderProtocol.UpdateDeviceErrorState(AsPacket.ResultCode.ResultExceptionHandling);
                return AsPacket.BuzzerState.Buzzer_Off;
            }
        }

        /// <summary>
        /// 設置震動開關 (P5T-A01-X5150E64_V1.05之後才支援)
        /// </summary>
        /// <param name="vibratorState">表示震動的狀態, 等於VibratorState.Vibrator_Off, 表示關閉, 等於VibratorState.Vibrator_On, 表示啟動</param>
        public void SetVibratorState(AsPacket.VibratorState vibratorState) {
            try {
                // Sent as the text of the enum's integer value, in the same way as the buzzer
                // setting.
                asReaderProtocol.SetProperty(AsPacket.PropertyType.PropertyVibrator, Convert.ToString((int)vibratorState));
            } catch (Exception ex) {
                Console.WriteLine("Error: SetVibratorState() - " + ex);
                asReaderProtocol.UpdateDeviceErrorState(AsPacket.ResultCode.ResultExceptionHandling);
            }
        }

        /// <summary>
        /// 取得設置震動開關 (P5T-A01-X5150E64_V1.05之後才支援)
        /// </summary>
        /// <returns>表示震動的狀態, 等於VibratorState.Vibrator_Off, 表示關閉, 等於VibratorState.Vibrator_On, 表示啟動</returns>
        public AsPacket.VibratorState GetVibratorState() {
            try {
                // Parsed the same way as the buzzer state. A null reply becomes 0, and unparsable
                // text falls back to Vibrator_Off.
                return (AsPacket.VibratorState)Convert.ToInt16(asReaderProtocol.GetProperty(AsPacket.PropertyType.PropertyVibrator));
            } catch (Exception ex) {
                Console.WriteLine("Error: GetVibratorState() - " + ex);
                asReaderProtocol.UpdateDeviceErrorState(AsPacket.ResultCode.ResultExceptionHandling);
                return AsPacket.VibratorState.Vibrator_Off;
            }
        }

        /// <summary>
        /// 取得目前模組處理的動作
        /// </summary>
        /// <returns>返回目前正在處理的動作, 等於AsAction.DecodeStop, 表示模組已停止掃描, 等於AsAction.Inventory, 表示模組已經開始盤點標籤</returns>
        public AsPacket.CommandType GetAction() {
            try {
                // Returns whatever action the protocol currently reports, such as an ongoing
                // inventory or a stopped decode.
                return asReaderProtocol.GetAction();
            } catch (Exception ex) {
                Console.WriteLine("Error: GetAction() - " + ex);
                asReaderProtocol.UpdateDeviceErrorState(AsPacket.ResultCode.ResultExceptionHandling);
                // The fallback CommandStop makes a failed query look like an idle reader.
                return AsPacket.CommandType.CommandStop;
            }
        }

        /// <summary>
        /// 設置標籤感應是否使用連續模式
        /// </summary>
        /// <param name="isContinuous">是否使用連續模式</param>
        public void SetContinuousMoude(bool isContinuous) {
            try {
                // Continuous mode is stored as the text 1 or 0. GetContinuosMoude treats any reply
                // other than null or 0 as on.
                asReaderProtocol.SetProperty(AsPacket.PropertyType.PropertyContinuousMode, isContinuous ? "1" : "0");
            } catch (Exception ex) {
                Console.WriteLine("Error: SetContinuousMoude() - " + ex);
                asReaderProtocol.UpdateDeviceErrorState(AsPacket.ResultCode.ResultExceptionHandling);
            }
        }

        /// <summary>
        /// 設置標籤感應 Tx 功率
        /// </summary>
        /// <param name="power">感應 Tx 功率, 數值 50 ~ 270</param>
        public void SetPower(int power) {
            try {
                // The value is scaled by ten before sending; for example, a power of 200 is sent
                // as 2000, and GetPower divides by ten to undo this. The value is sent without any
                // check against the documented 50 to 270 range.
                asReaderProtocol.SetProperty(AsPacket.PropertyType.PropertyPowerGain, (power * 10).ToString());
            } catch (Exception ex) {
                Console.WriteLine("Error: SetPower() - " + ex);
                asReaderProtocol.UpdateDeviceErrorState(AsPacket.ResultCode.ResultExceptionHandling);
            }
        }

        /// <summary>
        /// 取得標籤感應 Tx 功率
        /// </summary>
        /// <returns>感應 Tx 功率, 數值 50 ~ 270</returns>
        public int GetPower() {
            try {
                // Integer division truncates, so a stored 2005 reads back as 200. A null reply
                // converts to 0, and non-numeric text throws and is caught, which also returns 0.
                return Convert.ToInt32(asReaderProtocol.GetProperty(AsPacket.PropertyType.PropertyPowerGain)) / 10;
            } catch (Exception ex) {
                Console.WriteLine("Error: GetContinuosMoude() - " + ex);
                asReaderProtocol.UpdateDeviceErrorState(AsPacket.ResultCode.ResultExceptionHandling);
                return 0;
            }
        }

        /// <summary>
        /// 取得標籤感應是否使用連續模式
        /// </summary>
        /// <returns>回傳RFID是否使用連續模式</returns>
        public bool GetContinuosMoude() {
            try {
                string property = asReaderProtocol.GetProperty(AsPacket.PropertyType.PropertyContinuousMode);

                // A null reply or the text 0 means off. Any other text, including an empty string
                // or 1, reads as on.
                return property != null && !property.Equals("0");
            } catch (Exception ex) {
                Console.WriteLine("Error: GetContinuosMoude() - " + ex);
                asReaderProtocol.UpdateDeviceErrorState(AsPacket.ResultCode.ResultExceptionHandling);
                return false;
            }
        }

        /// <summary>
        /// 設置標籤盤點session
        /// </summary>
        /// <param name="session">要設置的盤點session</param>
        public void SetInventorySession(AsPacket.SessionType session) {
            try {
                // The session enum is sent as the text of its integer value. ClearSelectionMask
                // uses this setter to reset the session to Session_S0.
                asReaderProtocol.SetProperty(AsPacket.PropertyType.PropertyInventorySession, Convert.ToString((int)session));
            } catch (Exception ex) {
                Console.WriteLine("Error: SetInventorySession() - " + ex);
                asReaderProtocol.UpdateDeviceErrorState(AsPacket.ResultCode.ResultExceptionHandling);
            }
        }

        /// <summary>
        /// 取得標籤盤點session
        /// </summary>
        /// <returns>回傳標籤目前的Inventory session</returns>
        public AsPacket.SessionType GetInventorySession() {
            try {
                // ToUInt16 throws on negative or non-numeric text, and the catch then returns
                // Session_S0, the same value ClearSelectionMask writes. A null reply converts to
                // 0.
                return (AsPacket.SessionType)Convert.ToUInt16(asReaderProtocol.GetProperty(AsPacket.PropertyType.PropertyInventorySession));
            } catch (Exception ex) {
                Console.WriteLine("Error: GetInventorySession() - " + ex);
                asReaderProtocol.UpdateDeviceErrorState(AsPacket.ResultCode.ResultExceptionHandling);
                return AsPacket.SessionType.Session_S0;
            }
        }

        /// <summary>
        /// 設置標籤的session flag
        /// </summary>
        /// <param name="sessionFlag"></param>
        public void SetSessionFlag(AsPacket.SessionFlag sessionFlag) {
            try {
                // Sent as the text of the enum's integer value. GetSessionFlag reads this value
                // back together with a second property.
                asReaderProtocol.SetProperty(AsPacket.PropertyType.PropertySessionFlag, Convert.ToString((int)sessionFlag));
            } catch (Exception ex) {
                Console.WriteLine("Error: GetSessionFlag() - " + ex);
                asReaderProtocol.UpdateDeviceErrorState(AsPacket.ResultCode.ResultExceptionHandling);
            }
        }

        /// <summary>
        /// 取得標籤的session flag
        /// </summary>
        /// <returns>回傳標籤目前的Inventory flag</returns>
        public AsPacket.SessionFlag GetSessionFlag() {
            try {
                // The flag is built from two properties: PropertySessionFlag gives the base value,
                // and PropertySessionFlagAorB equal to 1 replaces it with 2, whatever the base
                // was.
                string sessionFlag = asReaderProtocol.GetProperty(AsPacket.PropertyType.PropertySessionFlag);
                // An empty reply is taken as SessionFlag_AB, the value ClearSelectionMask writes.
                // A null reply does not match here and reaches the conversion below, where it
                // becomes 0 unless the override applies.
                if (sessionFlag == "") {
                    return AsPacket.SessionFlag.SessionFlag_AB;
                }

                // Example: a base of 0 with AorB equal to 1 returns the flag whose value is 2,
                // while a base of 1 with AorB equal to 0 returns the flag whose value is 1.
                if (asReaderProtocol.GetProperty(AsPacket.PropertyType.PropertySessionFlagAorB) == "1") {
                    sessionFlag = "2";
                }

                return (AsPacket.SessionFlag)Convert.ToUInt16(sessionFlag);
            } catch (Exception ex) {
                Console.WriteLine("Error: GetSessionFlag() - " + ex);
                asReaderProtocol.UpdateDeviceErrorState(AsPacket.ResultCode.ResultExceptionHandling);
                // The exception fallback is SessionFlag_A, which differs from the SessionFlag_AB
                // returned for an empty reply.
                return AsPacket.SessionFlag.SessionFlag_A;
            }
        }

        /// <summary>
        /// 設置標籤盤點的mask type
        /// </summary>
        /// <param name="maskType"></param>
        public void SetMaskType(AsPacket.MaskType maskType) {
            try {
                // The mask type is written first. Only MaskType_NO_MASK then clears the EPC and
                // selection masks, and through ClearSelectionMask this also resets the inventory
                // session to S0 and the session flag to AB.
                asReaderProtocol.SetProperty(AsPacket.PropertyType.PropertyMaskType, Convert.ToString((int)maskType));
                // clear stale mask data when no mask is used
                if (maskType == AsPacket.MaskType.MaskType_NO_MASK) {
                    ClearEPCMask();
                    ClearSelectionMask();
                }
            } catch (Exception ex) {
                Console.WriteLine("Error: SetMaskType() - " + ex);
                asReaderProtocol.UpdateDeviceErrorState(AsPacket.ResultCode.ResultExceptionHandling);
            }
        }

        /// <summary>
        /// 取得標籤盤點的mask type
        /// </summary>
        /// <returns>回傳標籤的reader目前的mask policy</returns>
        public AsPacket.MaskType GetMaskType() {
            try {
                string maskType = asReaderProtocol.GetProperty(AsPacket.PropertyType.PropertyMaskType);
                // Both null and empty replies count as no mask, so an unset property never reaches
                // the numeric conversion.
                if (maskType == null || maskType == "") {
                    return AsPacket.MaskType.MaskType_NO_MASK;
                }
                // Non-numeric text throws and ends in the catch, which also returns
                // MaskType_NO_MASK but records the error state.
                return (AsPacket.MaskType)Convert.ToInt16(maskType);
            } catch (Exception ex) {
                Console.WriteLine("Error: GetMaskType() - " + ex);
                asReaderProtocol.UpdateDeviceErrorState(AsPacket.ResultCode.ResultExceptionHandling);
                return AsPacket.MaskType.MaskType_NO_MASK;
            }
        }

        /// <summary>
        /// 取得已註冊mask個數
        /// </summary>
        /// <returns>回傳已經加入的mask count</returns>
        public int GetEPCMaskCount() {
            try {
                // The count is read from PropertyEpcMaskData, the same key that AddEPCMask writes
                // mask entries to. The reply is parsed as a 16-bit integer, and a null reply gives
                // 0.
                return Convert.ToInt16(asReaderProtocol.GetProperty(AsPacket.PropertyType.PropertyEpcMaskData));
            } catch (Exception ex) {
                Console.WriteLine("Error: GetEPCMaskCount() - " + ex);
                asReaderProtocol.UpdateDeviceErrorState(AsPacket.ResultCode.ResultExceptionHandling);
                return 0;
            }
        }

        /// <summary>
        /// 清除所有的EPC Mask
        /// </summary>
        public void ClearEPCMask() {
            try {
                // Writing 0 to PropertyEpcMask is the clear request, while SaveEPCMask writes 1 to
                // the same key. After that, the protocol's own ClearEPCMask runs and the selection
                // masks and session settings are reset as well, so clearing EPC masks also
                // discards the selection mask setup.
                asReaderProtocol.SetProperty(AsPacket.PropertyType.PropertyEpcMask, "0");
                asReaderProtocol.ClearEPCMask();
                ClearSelectionMask();
            } catch (Exception ex) {
                Console.WriteLine("Error: ClearEPCMask() - " + ex);
                asReaderProtocol.UpdateDeviceErrorState(AsPacket.ResultCode.ResultExceptionHandling);
            }
        }

        /// <summary>
        /// 儲存所有已設定的EPC Mask
        /// </summary>
        public void SaveEPCMask() {
            try {
                // Writes 1 to the same PropertyEpcMask key that ClearEPCMask sets to 0.
                asReaderProtocol.SetProperty(AsPacket.PropertyType.PropertyEpcMask, "1");
            } catch (Exception ex) {
                Console.WriteLine("Error: SaveEPCMask() - " + ex);
                asReaderProtocol.UpdateDeviceErrorState(AsPacket.ResultCode.ResultExceptionHandling);
            }
        }

        /// <summary>
        /// 設置EPC Mask比對方式
        /// </summary>
        /// <param name="enabled"></param>
        public void SetEpcMaskMatchMode(bool enabled) {
            try {
                // The match mode is stored as the text 1 for enabled or 0 for disabled.
                asReaderProtocol.SetProperty(AsPacket.PropertyType.PropertyEpcMaskMode, enabled ? "1" : "0");
            } catch (Exception ex) {
                Console.WriteLine("Error: SetEpcMaskMatchMode() - " + ex);
                asReaderProtocol.UpdateDeviceErrorState(AsPacket.ResultCode.ResultExceptionHandling);
            }
        }

        /// <summary>
        /// 取得EPC Mask比對方式
        /// </summary>
        /// <returns></returns>
        public bool GetEpcMaskMatchMode() {
            try {
                string strEnabled = asReaderProtocol.GetProperty(AsPacket.PropertyType.PropertyEpcMaskMode);
                // Only the exact text 1 counts as enabled. A null, empty or any other reply reads
                // as disabled.
                if (strEnabled == "1") {
                    return true;
                }

                return false;
            } catch (Exception ex) {
                Console.WriteLine("Error: GetEpcMaskMatchMode() - " + ex);
                asReaderProtocol.UpdateDeviceErrorState(AsPacket.ResultCode.ResultExceptionHandling);
                return false;
            }
        }

        /// <summary>
        /// 添加EPC Mask
        /// </summary>
        /// <param name="offset"></param>
        /// <param name="length"></param>
        /// <param name="mask"></param>
        public AsPacket.ResultCode AddEPCMask(int offset, int length, string mask) {
            try {
                // Packs the three values into a parameter object and defers to the overload below,
                // which builds the text sent to the reader.
                AsSelectMaskEPCParam param = new AsSelectMaskEPCParam {
                    Offset = offset, Length = length, Mask = mask
                };

                return AddEPCMask(param);
            } catch (Exception ex) {
                Console.WriteLine("Error: AddEPCMask() - " + ex);
                asReaderProtocol.UpdateDeviceErrorState(AsPacket.ResultCode.ResultExceptionHandling);
                return AsPacket.ResultCode.ResultExceptionHandling;
            }
        }

        /// <summary>
        /// 添加EPC Mask
        /// </summary>
        /// <param name="asSelectMaskEPCParam"></param>
        public AsPacket.ResultCode AddEPCMask(AsSelectMaskEPCParam asSelectMaskEPCParam) {
            try {
                // A null parameter returns ResultInvalidParameter directly, without recording any
                // error state.
                if (asSelectMaskEPCParam == null) {
                    return AsPacket.ResultCode.ResultInvalidParameter;
                }

                // The offset is stored relative to 16. For example, offset 32, length 16 and mask
                // 3000 become the text 16,16,3000. Any offset of 16 or less is stored as 0, so
                // GetEPCMask reads it back as 16.
                string maskData = (asSelectMaskEPCParam.Offset > 16) ? Convert.ToString(asSelectMaskEPCParam.Offset - 16) : "0";
                maskData = maskData + "," + Convert.ToString(asSelectMaskEPCParam.Length);
                // The mask text is appended as given. A comma inside it would make GetEPCMask
                // split the entry into more than three fields and return null.
                maskData = maskData + "," + asSelectMaskEPCParam.Mask;

                // The SetProperty result code is returned to the caller, unlike most setters here,
                // which discard it.
                return asReaderProtocol.SetProperty(AsPacket.PropertyType.PropertyEpcMaskData, maskData);
            } catch (Exception ex) {
                Console.WriteLine("Error: AddEPCMask() - " + ex);
                asReaderProtocol.UpdateDeviceErrorState(AsPacket.ResultCode.ResultExceptionHandling);
                return AsPacket.ResultCode.ResultExceptionHandling;
            }
        }

        /// <summary>
        /// 取得指定索引的EPC Mask
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public AsSelectMaskEPCParam GetEPCMask(int index) {
            try {
                // The index is passed as an extra key argument to GetProperty. A null or empty
                // reply means there is no mask at that index.
                string strMask = asReaderProtocol.GetProperty(AsPacket.PropertyType.PropertyEpcMask, Convert.ToString(index));
                if (strMask == null || strMask == "") {
                    return null;
                }

                // Exactly three comma-separated fields are required: offset, length and mask. A
                // literal comma pattern makes Regex.Split act as a plain split, so 16,16,3000
                // yields three fields.
                string[] results = System.Text.RegularExpressions.Regex.Split(strMask, ",", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (results == null || results.Length != 3) {
                    return null;
                }

                // Adds back the 16 that AddEPCMask subtracted, so a stored 16 becomes offset 32.
                // Non-numeric fields throw and end in the catch, which returns null.
                return new AsSelectMaskEPCParam {
                    Offset = Convert.ToInt32(results[0]) + 16, Length = Convert.ToInt32(results[1]), Mask = results[2]
                };
            } catch (Exception ex) {
                Console.WriteLine("Error: GetEPCMask() - " + ex);
                asReaderProtocol.UpdateDeviceErrorState(AsPacket.ResultCode.ResultExceptionHandling);
                return null;
            }
        }

        /// <summary>
        /// 檢查索引是否已被使用
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public bool UsedSelectionMask(int index) {
            try {
                string targetStr = Convert.ToString(index);
                // The reply is expected in the form index,flag, the same format that SetMaskUsed
                // writes.
                string property = asReaderProtocol.GetProperty(AsPacket.PropertyType.PropertyMaskUsed, targetStr);
                // An empty reply means unused. A null reply makes Regex.Split throw, and the catch
                // also returns false, but only after recording the error state.
                if (property == "") {
                    return false;
                }

                string[] results = System.Text.RegularExpressions.Regex.Split(property, ",", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                bool isUsed = false;
                // A slot counts as used only when the reply has exactly two fields, the echoed
                // index equals the requested one, and the flag is anything other than 0. For
                // example, for index 3 the reply 3,1 means used, while 3,0 or 4,1 means unused.
                if (results.Length == 2) {
                    int setIndex = Convert.ToInt32(results[0]);
                    if (index == setIndex) {
                        if (results[1] != "0") {
                            isUsed = true;
                        }
                    }
                }

                return isUsed;
            } catch (Exception ex) {
                Console.WriteLine("Error: UsedSelectionMask() - " + ex);
                asReaderProtocol.UpdateDeviceErrorState(AsPacket.ResultCode.ResultExceptionHandling);
                return false;
            }
        }

        /// <summary>
        /// 取得指定的Selection Mask
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public AsSelectMaskParam GetSelectionMask(int index) {
            try {
                // Indices 0 to 8 are accepted. Any other index returns null without querying the
                // device.
                if (index < 0 || index > 8) {
                    return null;
                }
                string targetStr = Convert.ToString(index);
                AsSelectMaskParam asSelectMaskparam = new AsSelectMaskParam();

                // Each of the five properties is read with the index as key and is expected back
                // as index,value. If the field count is wrong or the echoed index differs, that
                // field keeps its default: MaskTarget_S0, MaskAction_AB, Bank_Reserved, offset 0,
                // empty mask and length 0. A null reply makes Regex.Split throw, and the whole
                // method then returns null.
                string[] results;

                //target
                results = System.Text.RegularExpressions.Regex.Split(asReaderProtocol.GetProperty(AsPacket.PropertyType.PropertyMaskTarget, targetStr), ",", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                AsPacket.MaskTargetType target = AsPacket.MaskTargetType.MaskTarget_S0;
                if (results.Length == 2) {
                    int setIndex = Convert.ToInt32(results[0]);
                    if (index == setIndex) {
                        target = (AsPacket.MaskTargetType)Convert.ToInt32(results[1]);
                    }
                }
                asSelectMaskparam.Target = target;

                //action
                results = System.Text.RegularExpressions.Regex.Split(asReaderProtocol.GetProperty(AsPacket.PropertyType.PropertyMaskAction, targetStr), ",", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                AsPacket.MaskActionType action = AsPacket.MaskActionType.MaskAction_AB;
                if (results.Length == 2) {
                    int setIndex = Convert.ToInt32(results[0]);
                    if (index == setIndex) {
                        action = (AsPacket.MaskActionType)Convert.ToInt32(results[1]);
                    }
                }
                asSelectMaskparam.Action = action;

                //bank
                results = System.Text.RegularExpressions.Regex.Split(asReaderProtocol.GetProperty(AsPacket.PropertyType.PropertyMaskBank, targetStr), ",", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                AsPacket.MemoryBank bank = AsPacket.MemoryBank.Bank_Reserved;
                if (results.Length == 2) {
                    int setIndex = Convert.ToInt32(results[0]);
                    if (index == setIndex) {
                        bank = (AsPacket.MemoryBank)Convert.ToInt32(results[1]);
                    }
                }
                asSelectMaskparam.Bank = bank;

                //offset
                results = System.Text.RegularExpressions.Regex.Split(asReaderProtocol.GetProperty(AsPacket.PropertyType.PropertyMaskOffset, targetStr), ",", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                int offset = 0;
                if (results.Length == 2) {
                    int setIndex = Convert.ToInt32(results[0]);
                    if (index == setIndex) {
                        offset = Convert.ToInt32(results[1]);
                    }
                }
                asSelectMaskparam.Offset = offset;

                //mask&length
                results = System.Text.RegularExpressions.Regex.Split(asReaderProtocol.GetProperty(AsPacket.PropertyType.PropertyMask, targetStr), ",", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                string mask = "";
                int length = 0;
                // The mask reply may be index,mask,length or just index,mask. Without a length
                // field, the length is derived as four per mask character, so 2,ABCD gives 16, the
                // same rule SetSelectionMask applies when the length is 0.
                if (results.Length >= 2) {
                    int setIndex = Convert.ToInt32(results[0]);
                    if (index == setIndex) {
                        mask = results[1];
                        if (results.Length >= 3) {
                            length = Convert.ToInt32(results[2]);
                        } else {
                            length = mask.Length * 4;
                        }
                    }
                }
                asSelectMaskparam.Mask = mask;
                asSelectMaskparam.Length = length;

                // Used and Index are not filled in on the returned object. UsedSelectionMask
                // reports the used flag separately.
                return asSelectMaskparam;
            } catch (Exception ex) {
                Console.WriteLine("Error: GetSelectionMask() - " + ex);
                asReaderProtocol.UpdateDeviceErrorState(AsPacket.ResultCode.ResultExceptionHandling);
                return null;
            }
        }

        /// <summary>
        /// 設置Selection Mask
        /// </summary>
        /// <param name="param"></param>
        public void SetSelectionMask(AsSelectMaskParam param) {
            try {
                // A null parameter returns silently, with no error state recorded.
                if (param == null) {
                    return;
                }
                int index = param.Index;

                // An out-of-range index is ignored silently. This is the same 0 to 8 range that
                // GetSelectionMask accepts.
                if (index < 0 || index > 8) {
                    return;
                }

                //target
                string target = Convert.ToString(index) + "," + Convert.ToString((int)param.Target);
                // Each property is written as index,value; for example, index 2 with a target
                // whose value is 1 sends 2,1. The writes go out one by one and their result codes
                // are not checked. If one write throws, the later ones are skipped while the
                // earlier ones have already been sent.
                asReaderProtocol.SetProperty(AsPacket.PropertyType.PropertyMaskTarget, target);

                //action
                string action = Convert.ToString(index) + "," + Convert.ToString((int)param.Action);
                asReaderProtocol.SetProperty(AsPacket.PropertyType.PropertyMaskAction, action);

                //bank
                string bank = Convert.ToString(index) + "," + Convert.ToString((int)param.Bank);
                asReaderProtocol.SetProperty(AsPacket.PropertyType.PropertyMaskBank, bank);

                //offset
                string offset = Convert.ToString(index) + "," + Convert.ToString(param.Offset);
                asReaderProtocol.SetProperty(AsPacket.PropertyType.PropertyMaskOffset, offset);

                //mask&length
                int length = param.Length;
                string mask = param.Mask;
                // A zero length is derived from the mask text at four per character, so ABCD gives
                // 16. A null Mask throws here, and the remaining writes, including the used flag,
                // are skipped.
                if (param.Length == 0) {
                    length = mask.Length * 4;
                }

                // The mask entry is ordered as index, mask, length, for example 2,ABCD,16, which
                // is the three-field form that GetSelectionMask parses.
                string maskData = Convert.ToString(index) + "," + mask + "," + Convert.ToString(length);
                asReaderProtocol.SetProperty(AsPacket.PropertyType.PropertyMask, maskData);

                //Used
                SetMaskUsed(index, param.Used);
            } catch (Exception ex) {
                Console.WriteLine("Error: SetSelectionMask() - " + ex);
                asReaderProtocol.UpdateDeviceErrorState(AsPacket.ResultCode.ResultExceptionHandling);
            }
        }

        /// <summary>
        /// 移除Selection Mask
        /// </summary>
        /// <param name="index"></param>
        public void RemoveSelectionMask(int index) {
            try {
                // Removal writes only the used flag for the slot. Target, action, bank, offset and
                // mask are not rewritten by this method.
                SetMaskUsed(index, false);
            } catch (Exception ex) {
                Console.WriteLine("Error: RemoveSelectionMask() - " + ex);
                asReaderProtocol.UpdateDeviceErrorState(AsPacket.ResultCode.ResultExceptionHandling);
            }
        }

        /// <summary>
        /// 清除所有Selection Mask
        /// </summary>
        public void ClearSelectionMask() {
            try {
                // Marks slots 0 to 7 unused one by one. It then turns selection masks off, runs
                // the protocol's ClearSelectionMask, and resets the session flag to AB and the
                // session to S0.
                for (int i = 0; i < 8; i++) {
                    SetMaskUsed(i, false);
                }
                SetUseSelectionMask(AsPacket.SelectFlag.SelectFlag_NotUsed);
                asReaderProtocol.ClearSelectionMask();
                // Because the session settings are reset here, clearing masks, whether directly,
                // through ClearEPCMask, through SetMaskType with no mask, or on a USB connect,
                // discards any custom session configuration.
                SetSessionFlag(AsPacket.SessionFlag.SessionFlag_AB);
                SetInventorySession(AsPacket.SessionType.Session_S0);
            } catch (Exception ex) {
                Console.WriteLine("Error: ClearSelectionMask() - " + ex);
                asReaderProtocol.UpdateDeviceErrorState(AsPacket.ResultCode.ResultExceptionHandling);
            }
        }

        /// <summary>
        /// 設置目標Selection Mask是否採用
        /// </summary>
        /// <param name="index"></param>
        /// <param name="used"></param>
        public void SetMaskUsed(int index, bool used) {
            try {
                // Written as index,1 or index,0; for example, marking slot 5 unused sends 5,0. The
                // index is not range-checked here.
                asReaderProtocol.SetProperty(AsPacket.PropertyType.PropertyMaskUsed, Convert.ToString(index) + "," + (used ? "1" : "0"));
            } catch (Exception ex) {
                Console.WriteLine("Error: SetMaskUsed() - " + ex);
                asReaderProtocol.UpdateDeviceErrorState(AsPacket.ResultCode.ResultExceptionHandling);
            }
        }

        /// <summary>
        /// 設置Use Selection Mask
        /// </summary>
        /// <param name="selectFlag"></param>
        public void SetUseSelectionMask(AsPacket.SelectFlag selectFlag) {
            try {
                // The select flag is sent as the text of its integer value. ClearSelectionMask
                // sets it to SelectFlag_NotUsed.
                asReaderProtocol.SetProperty(AsPacket.PropertyType.PropertyUseSelectionMask, Convert.ToString((int)selectFlag));
            } catch (Exception ex) {
                Console.WriteLine("Error: SetUseSelectionMask() - " + ex);
                asReaderProtocol.UpdateDeviceErrorState(AsPacket.ResultCode.ResultExceptionHandling);
            }
        }

        /// <summary>
        /// 取得Use Selection Mask
        /// </summary>
        /// <returns></returns>
        public AsPacket.SelectFlag GetUseSelectionMask() {
            try {
                string property = asReaderProtocol.GetProperty(AsPacket.PropertyType.PropertyUseSelectionMask);
                // An empty reply means not used. A null reply is not caught by this check and
                // converts to 0 in the cast below.
                if (property == "") {
                    return AsPacket.SelectFlag.SelectFlag_NotUsed;
                }

                return (AsPacket.SelectFlag)Convert.ToInt16(property);
            } catch (Exception ex) {
                Console.WriteLine("Error: GetUseSelectionMask() - " + ex);
                asReaderProtocol.UpdateDeviceErrorState(AsPacket.ResultCode.ResultExceptionHandling);
                return AsPacket.SelectFlag.SelectFlag_NotUsed;
            }
        }

        // Public API *******************
        public static string GetEnumValue(AsPacket.ResultCode code) {
            // Maps result codes to readable text without touching the device. Codes not listed
            // here fall to Unknown Error, including ResultExceptionHandling and the ReadMemory
            // step codes such as ResultSendBankError.
            switch (code) {
                case AsPacket.ResultCode.ResultNoError: return "No Error";
                case AsPacket.ResultCode.ResultOtherError: return "Other Error";
                case AsPacket.ResultCode.ResultUndefined: return "Undefined";
                case AsPacket.ResultCode.ResultMemoryOverrun: return "Memory Overrun";
                case AsPacket.ResultCode.ResultMemoryLocked: return "Memory Locked";
                case AsPacket.ResultCode.ResultInsufficientPower: return "Insufficient Power";
                case AsPacket.ResultCode.ResultNonSpecificError: return "Non-Specific Error";
                case AsPacket.ResultCode.ResultInOperation: return "In operation";
                case AsPacket.ResultCode.ResultOutOfRange: return "Out of range";
                case AsPacket.ResultCode.ResultNotConnected: return "Disconnected";
                case AsPacket.ResultCode.ResultInvalidParameter: return "Invalid parameter";
                case AsPacket.ResultCode.ResultInvalidResponse: return "Invalid response";
                case AsPacket.ResultCode.ResultNotSupportFirmware: return "Not Support Firmware";
                case AsPacket.ResultCode.ResultTimeout: return "Timeout";
                case AsPacket.ResultCode.ResultHandleMismatch: return "Handle mismatch";
                case AsPacket.ResultCode.ResultCRCError: return "CRC error on tag response";
                case AsPacket.ResultCode.ResultNoTagReply: return "No tag reply";
                case AsPacket.ResultCode.ResultInvalidPassword: return "Invalid password";
                case AsPacket.ResultCode.ResultZeroKillPassword: return "Zero kill password";
                case AsPacket.ResultCode.ResultTagLost: return "Tag lost";
                case AsPacket.ResultCode.ResultCommandFormatError: return "Command format error";
                case AsPacket.ResultCode.ResultReadCountInvalid: return "Read count invalid";
                case AsPacket.ResultCode.ResultOutOfRetries: return "Out of retries";
                case AsPacket.ResultCode.ResultParamError: return "Parameter error";
                case AsPacket.ResultCode.ResultBusy: return "Busy";
                case AsPacket.ResultCode.ResultInvalidCommand: return "Invalid command";
                case AsPacket.ResultCode.ResultLowBattery: return "Low battery";
                case AsPacket.ResultCode.ResultOperationFailed: return "Operation failed";
                default: return "Unknown Error";
            }
        }

        /// <summary>
        /// 取得感應模組的電量, 低於 10% 時會觸發感應模組的電源不足通知
        /// </summary>
        public void GetDalreNorBattery() { asReaderProtocol.GetDalreNorBattery(); }

        /// <summary>
        /// 取得感應模組的韌體版本
        /// </summary>
        public void GetFirmwareVersion() { asReaderProtocol.GetFirmwareVersion(); }

        /// <summary>
        /// 取得感應模組的硬體版本
        /// </summary>
        public void GetHardwareVersion() { asReaderProtocol.GetHardwareVersion(); }

        /// <summary>
        /// 取得感應模組的序號
        /// </summary>
        public void GetSerialNumber() { asReaderProtocol.GetSerialNumber(); }
    }
}
