using System;
using System.Collections.Generic;
using System.Text;

namespace JaldeNor.DalreNor
{
    /// <summary>
    /// Speaks to the reader module through a Device: requests go out through Device.SendData, and
    /// everything the reader sends comes back through the device's own delegate (USBDevice.SetDelegates
    /// or DalreNorDevice.SetDelegates), whose bridge callbacks are handed on to the AsReaderDelegate.
    ///
    /// Wire format: plain ASCII lines ending CR LF. A request is a head and, after a comma, an argument;
    /// hex fields are the byte values that AsPacket gives:
    ///   C&lt;command&gt;               run a command, e.g. "C66" inventory
    ///   M&lt;memory operation&gt;      on the password, bank, offset and length sent before, e.g. "M00" read
    ///   S&lt;property&gt;,&lt;value&gt;      set a property, e.g. "S62,2" buzzer high
    ///   G&lt;property&gt;[,&lt;index&gt;]    get a property
    ///   D,&lt;scan mode&gt;            0 RFID, 1 barcode
    ///   P,&lt;hex&gt; B,&lt;hex&gt; O,&lt;hex&gt; L,&lt;hex&gt;   access password, memory bank, offset and length in words
    /// The reader answers each request with "=&lt;head&gt;,&lt;answer&gt;": a result code in four hex digits, or
    /// for G the property's value. By itself it sends:
    ///   t&lt;EPC&gt;                             a tag read
    ///   b&lt;barcode type&gt;,&lt;code id&gt;,&lt;hex data&gt;   a barcode read
    ///   a&lt;command&gt;,&lt;result&gt;                the action changed, e.g. "a73,0000" stopped
    ///   w&lt;result&gt;,&lt;EPC&gt;,&lt;hex words&gt;        memory read
    ///   e&lt;result&gt;                          reader state or error
    ///   k&lt;T|L|R&gt;,&lt;1|0&gt;                     trigger, left or right mode key pressed or let go
    /// No line starts with '>' or 'A', which the bridge uses. The mask properties are also kept in
    /// JaldeNor.xml, and read back from there.
    /// </summary>
    public class AsReaderProtocol
    {
        private readonly AsReaderXmlHandler xmlHandler = AsReaderXmlHandler.SharedAsReaderXmlHandler();
        private readonly object requestLocker = new object();
        private AsReaderDelegate readerDelegate;
        private Device device;
        private AsPacket.ScanMode scanMode = AsPacket.ScanMode.RFIDScanMode;
        private AsPacket.CommandType action = AsPacket.CommandType.CommandStop;
        private string received = "";
        private string waitHead;
        private AsReaderResultData waitResult;

        public void SetAsreaderDelegate(AsReaderDelegate readerDelegate)
        {
            this.readerDelegate = readerDelegate;
        }

        public int Connect(Device device)
        {
            this.device = device;
            received = "";
            if (device is USBDevice)
            {
                ((USBDevice)device).SetDelegates(ReceivedData);
            }
            else if (device is DalreNorDevice)
            {
                ((DalreNorDevice)device).SetDelegates(ReceivedData,
                    isConnected => readerDelegate?.dalreNorIsConnected?.Invoke(isConnected),
                    (isConnected, name) => readerDelegate?.deviceConnected?.Invoke(isConnected, name),
                    battery => readerDelegate?.whenReceivedDalreNorBattery?.Invoke(battery),
                    version => readerDelegate?.whenReceivedDalreNorFirmWareVersion?.Invoke(version),
                    version => readerDelegate?.whenReceivedDalreNorHardWareVersion?.Invoke(version),
                    serialNumber => readerDelegate?.whenReceivedDalreNorSerialNumber?.Invoke(serialNumber));
            }
            return device.Connect();
        }

        public int Disconnect()
        {
            return device == null ? 0 : device.DisConnect();
        }

        public void UpdateDeviceErrorState(AsPacket.ResultCode resultCode)
        {
            readerDelegate?.updateDeviceState?.Invoke(resultCode);
        }

        /// <summary>
        /// The mode changes only when the reader takes it.
        /// </summary>
        public void SetScanMode(AsPacket.ScanMode scanMode)
        {
            if (Result(Request("D", ((int)scanMode).ToString())) == AsPacket.ResultCode.ResultNoError)
            {
                this.scanMode = scanMode;
            }
        }

        public AsPacket.ScanMode GetScanMode()
        {
            return scanMode;
        }

        public AsPacket.ResultCode Command(AsPacket.CommandType commandType)
        {
            return Result(Request("C" + ((int)commandType).ToString("X2"), null));
        }

        public AsPacket.ResultCode Command(AsPacket.MemoryType memoryType)
        {
            return Result(Request("M" + ((int)memoryType).ToString("X2"), null));
        }

        /// <summary>
        /// The type's name without its "BarcodeType" prefix, e.g. "QRCode".
        /// </summary>
        public string GetBarcodeString(AsPacket.BarcodeType barcodeType)
        {
            return barcodeType.ToString().Substring("BarcodeType".Length);
        }

        public AsPacket.ResultCode SetAccessPassword(List<byte> password)
        {
            return Result(Request("P", Hex(password)));
        }

        public AsPacket.ResultCode SendBank(List<byte> bank)
        {
            return Result(Request("B", Hex(bank)));
        }

        public AsPacket.ResultCode SendOffset(List<byte> offset)
        {
            return Result(Request("O", Hex(offset)));
        }

        public AsPacket.ResultCode SendLength(List<byte> length)
        {
            return Result(Request("L", Hex(length)));
        }

        /// <summary>
        /// A mask property that the reader takes is kept in JaldeNor.xml too; an EPC mask is added
        /// after those already there.
        /// </summary>
        public AsPacket.ResultCode SetProperty(AsPacket.PropertyType propertyType, string value)
        {
            AsPacket.ResultCode result = Result(Request("S" + ((int)propertyType).ToString("X2"), value, propertyType));
            if (result == AsPacket.ResultCode.ResultNoError)
            {
                string key = XmlKey(propertyType, value.Split(',')[0]);
                if (propertyType == AsPacket.PropertyType.PropertyEpcMaskData)
                {
                    int count = EpcMaskCount();
                    xmlHandler.WriteXmlFile(xmlHandler.defineMaskEPCParam + count, value);
                    xmlHandler.WriteXmlFile(xmlHandler.defineMaskEPCCount, Convert.ToString(count + 1));
                }
                else if (key != null)
                {
                    xmlHandler.WriteXmlFile(key, value);
                }
            }
            return result;
        }

        public string GetProperty(AsPacket.PropertyType propertyType)
        {
            return GetProperty(propertyType, null);
        }

        /// <summary>
        /// Mask properties come from JaldeNor.xml (an EPC mask by its index, and the EPC mask count);
        /// the others from the reader, or null when it does not answer in time.
        /// </summary>
        public string GetProperty(AsPacket.PropertyType propertyType, string index)
        {
            if (propertyType == AsPacket.PropertyType.PropertyEpcMaskData)
            {
                return Convert.ToString(EpcMaskCount());
            }
            if (propertyType == AsPacket.PropertyType.PropertyEpcMask)
            {
                return xmlHandler.ReadXmlFile(xmlHandler.defineMaskEPCParam + index);
            }
            string key = XmlKey(propertyType, index);
            if (key != null)
            {
                return xmlHandler.ReadXmlFile(key);
            }
            return Request("G" + ((int)propertyType).ToString("X2"), index, propertyType);
        }

        public AsPacket.CommandType GetAction()
        {
            return action;
        }

        public void ClearSelectionMask()
        {
            string[] keys = { xmlHandler.defineMaskSelectUse, xmlHandler.defineMaskSelectTarget, xmlHandler.defineMaskSelectAction,
                xmlHandler.defineMaskSelectBank, xmlHandler.defineMaskSelectOffset, xmlHandler.defineMaskSelectMaskData };
            foreach (string key in keys)
            {
                for (int i = 0; i <= 8; i++)
                {
                    if (xmlHandler.ReadXmlFile(key + i) != "")
                    {
                        xmlHandler.WriteXmlFile(key + i, "");
                    }
                }
            }
        }

        public void ClearEPCMask()
        {
            for (int i = EpcMaskCount() - 1; i >= 0; i--)
            {
                xmlHandler.WriteXmlFile(xmlHandler.defineMaskEPCParam + i, "");
            }
            xmlHandler.WriteXmlFile(xmlHandler.defineMaskEPCCount, "0");
        }

        public void GetDalreNorBattery()
        {
            (device as DalreNorDevice)?.GetDalreNorBattery();
        }

        public void GetFirmwareVersion()
        {
            (device as DalreNorDevice)?.GetFirmwareVersion();
        }

        public void GetHardwareVersion()
        {
            (device as DalreNorDevice)?.GetHardwareVersion();
        }

        public void GetSerialNumber()
        {
            (device as DalreNorDevice)?.GetSerialNumber();
        }

        /// <summary>
        /// The selection mask settings are kept one key per index.
        /// </summary>
        private string XmlKey(AsPacket.PropertyType propertyType, string index)
        {
            switch (propertyType)
            {
                case AsPacket.PropertyType.PropertyMaskType: return xmlHandler.defineMaskType;
                case AsPacket.PropertyType.PropertyEpcMaskMode: return xmlHandler.defineMaskEPCMatchMode;
                case AsPacket.PropertyType.PropertyUseSelectionMask: return xmlHandler.defineMaskSelectFlag;
                case AsPacket.PropertyType.PropertyMaskUsed: return xmlHandler.defineMaskSelectUse + index;
                case AsPacket.PropertyType.PropertyMaskTarget: return xmlHandler.defineMaskSelectTarget + index;
                case AsPacket.PropertyType.PropertyMaskAction: return xmlHandler.defineMaskSelectAction + index;
                case AsPacket.PropertyType.PropertyMaskBank: return xmlHandler.defineMaskSelectBank + index;
                case AsPacket.PropertyType.PropertyMaskOffset: return xmlHandler.defineMaskSelectOffset + index;
                case AsPacket.PropertyType.PropertyMask: return xmlHandler.defineMaskSelectMaskData + index;
                default: return null;
            }
        }

        private int EpcMaskCount()
        {
            int count;
            int.TryParse(xmlHandler.ReadXmlFile(xmlHandler.defineMaskEPCCount), out count);
            return count;
        }

        /// <summary>
        /// Sends one request and waits for its answer; null when none comes in time. A request that
        /// is not about a property waits under PropertyInitSuccess. The reader answers after the send
        /// call has returned, and StartWait clears the wait before it polls.
        /// </summary>
        private string Request(string head, string argument, AsPacket.PropertyType propertyType = AsPacket.PropertyType.PropertyInitSuccess)
        {
            lock (requestLocker)
            {
                AsReaderResultData result = new AsReaderResultData(propertyType);
                waitHead = "=" + head + ",";
                waitResult = result;
                device.SendData(Encoding.ASCII.GetBytes(head + (argument == null ? "" : "," + argument) + "\r\n"));
                bool answered = result.StartWait();
                waitResult = null;
                return answered ? result.waitString : null;
            }
        }

        private static AsPacket.ResultCode Result(string answer)
        {
            return answer == null ? AsPacket.ResultCode.ResultTimeout : (AsPacket.ResultCode)Convert.ToInt32(answer, 16);
        }

        private void ReceivedData(byte[] data)
        {
            string[] lines = (received + Encoding.ASCII.GetString(data)).Split(new[] { "\r\n" }, StringSplitOptions.None);
            received = lines[lines.Length - 1];
            for (int i = 0; i < lines.Length - 1; i++)
            {
                if (lines[i].Length > 0)
                {
                    ReceivedLine(lines[i]);
                }
            }
        }

        private void ReceivedLine(string line)
        {
            AsReaderResultData result = waitResult;
            if (result != null && line.StartsWith(waitHead, StringComparison.Ordinal))
            {
                result.waitString = line.Substring(waitHead.Length);
                result.EndWait();
                return;
            }

            AsReaderDelegate callbacks = readerDelegate;
            string[] fields = line.Substring(1).Split(new[] { ',' }, 3);
            switch (line[0])
            {
                case 't':
                    callbacks?.readTag?.Invoke(fields[0]);
                    break;
                case 'b':
                    AsPacket.BarcodeType barcodeType = (AsPacket.BarcodeType)Convert.ToInt32(fields[0]);
                    byte[] barcode = FromHex(fields[2]);
                    callbacks?.detectBarcode?.Invoke(barcodeType, fields[1], barcode);
                    callbacks?.detectBarcodeUsedASCII?.Invoke(barcodeType, fields[1], Encoding.ASCII.GetString(barcode));
                    break;
                case 'a':
                    action = (AsPacket.CommandType)Convert.ToInt32(fields[0], 16);
                    callbacks?.changedActionState?.Invoke(action, Convert.ToInt32(fields[1], 16));
                    break;
                case 'w':
                    AsPacket.ResultCode code = Result(fields[0]);
                    callbacks?.readMemory?.Invoke(new AsReadMemoryParam { code = code, msg = AsReader.GetEnumValue(code), tag = fields[1], words = FromHex(fields[2]) });
                    break;
                case 'e':
                    callbacks?.updateDeviceState?.Invoke(Result(fields[0]));
                    break;
                case 'k':
                    bool pressed = fields[1] == "1";
                    if (fields[0] == "T") callbacks?.onAsReaderTriggerKeyEvent?.Invoke(pressed);
                    if (fields[0] == "L") callbacks?.onAsReaderLeftModeKeyEvent?.Invoke(pressed);
                    if (fields[0] == "R") callbacks?.onAsReaderRightModeKeyEvent?.Invoke(pressed);
                    break;
            }
        }

        private static string Hex(List<byte> bytes)
        {
            return BitConverter.ToString(bytes.ToArray()).Replace("-", "");
        }

        private static byte[] FromHex(string hex)
        {
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return bytes;
        }
    }
}
