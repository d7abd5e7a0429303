using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BluetoothStandIn;
using FenviRix;
using JaldeNor;
using Xunit;

namespace Tests
{
    public class JaldeNorTests : Bridge
    {
        private readonly AsReader reader = AsReader.SharedAsReader();
        private readonly BlockingCollection<string> events = new BlockingCollection<string>();
        /// <summary>
        /// Set by ConnectReader and read by tests that check the bridge connection status.
        /// </summary>
        private DalreNorDevice device;

        public JaldeNorTests()
        {
            // Deleting the file gives each test fresh settings, such as the empty MASK_TYPE and
            // the FIRST_LOAD of TRUE that SettingsFileReadsWritesAndAddsKeys expects.
            File.Delete("JaldeNor.xml");
            // N1 is a paired SPP bridge whose reader reports not connected;
            // ReaderThatDoesNotAnswerTimesOut uses it.
            StandIn.Add("bridge name=DalreNor-N1 type=SPP paired=true");
            // Only the first tag has an access password and user memory, which the ReadMemory
            // tests read; both tags answer inventories.
            StandIn.Add("tag epc=E2003411B802011383257A1D password=1234ABCD memory=11112222333344445555");
            StandIn.Add("tag epc=E2FA8B8FFBBD392675077F99");
            StandIn.Add("barcode type=42 codeid=Q data=DN-4711");
            // Each callback adds one plain string, so assertions can compare whole event
            // sequences. The key callbacks also return true.
            reader.SetAsreaderDelegate(new AsReaderDelegate
            {
                dalreNorIsConnected = connected => events.Add("bridge " + connected),
                deviceConnected = (connected, accessory) => events.Add("reader " + connected + " " + accessory),
                readTag = events.Add,
                detectBarcode = (type, codeId, data) => events.Add(type + " " + codeId + " " + string.Join(" ", data)),
                detectBarcodeUsedASCII = (type, codeId, data) => events.Add(type + " " + codeId + " " + data),
                changedActionState = (command, result) => events.Add(command + " " + result),
                updateDeviceState = code => events.Add(code.ToString()),
                readMemory = param => events.Add(param.code + " " + param.tag + " " + string.Join(" ", param.words)),
                onAsReaderTriggerKeyEvent = pressed => { events.Add("trigger " + pressed); return true; },
                onAsReaderLeftModeKeyEvent = pressed => { events.Add("left " + pressed); return true; },
                onAsReaderRightModeKeyEvent = pressed => { events.Add("right " + pressed); return true; },
                whenReceivedDalreNorBattery = battery => events.Add("battery " + battery),
                whenReceivedDalreNorFirmWareVersion = events.Add,
                whenReceivedDalreNorHardWareVersion = events.Add,
                whenReceivedDalreNorSerialNumber = events.Add
            });
        }

        /// <summary>
        /// Connecting must return 0 and raise two events in order: the bridge connection, then the
        /// reader connection with its accessory. For N1 the caller passes "reader False " as the
        /// second event.
        /// </summary>
        private void ConnectReader(string name = "DalreNor-S1", string expected = "reader True HundredU/v4.0")
        {
            device = new DalreNorDevice(Find(Types.BluetoothType.BluetoothSPP, name));
            Assert.Equal(0, reader.Connect(device));
            Assert.Equal("bridge True", Next(events));
            Assert.Equal(expected, Next(events));
        }

        private IEnumerable<string> Take(int count)
        {
            // ToList takes all count events before the comparison runs.
            return Enumerable.Range(0, count).Select(i => Next(events)).ToList();
        }

        [Fact]
        public void ConnectsAReaderThroughTheBridge()
        {
            ConnectReader();
            // The connection status is 2 while connected and 0 after Disconnect, which also brings
            // a "bridge False" event.
            Assert.Equal(2, device.DalreNorConnStatus);
            reader.Disconnect();
            Assert.Equal("bridge False", Next(events));
            Assert.Equal(0, device.DalreNorConnStatus);
        }

        [Fact]
        public void UsbPortThatDoesNotExistGivesZero()
        {
            // A port name that matches no port and an empty name both make Connect return 0.
            Assert.Equal(0, reader.Connect(new USBDevice("COM99")));
            Assert.Equal(0, reader.Connect(new USBDevice("")));
        }

        [Fact]
        public void InventoryReportsEveryTagUntilStopped()
        {
            ConnectReader();
            // Inventory returns NoError, and the delegate then reports the command with result 0
            // followed by each tag once.
            Assert.Equal(AsPacket.ResultCode.ResultNoError, reader.Inventory());
            Assert.Equal(new[] { "CommandInventory 0", "E2003411B802011383257A1D", "E2FA8B8FFBBD392675077F99" }, Take(3));
            // GetAction follows the last command: Inventory, then Stop.
            Assert.Equal(AsPacket.CommandType.CommandInventory, reader.GetAction());
            Assert.Equal(AsPacket.ResultCode.ResultNoError, reader.Stop());
            Assert.Equal("CommandStop 0", Next(events));
            Assert.Equal(AsPacket.CommandType.CommandStop, reader.GetAction());

            // With continuous mode off, StartDecode in the RFID scan mode reads each tag once and
            // ends by itself with CommandStop.
            reader.SetContinuousMoude(false);
            reader.StartDecode();
            Assert.Equal(new[] { "CommandDecodeStart 0", "E2003411B802011383257A1D", "E2FA8B8FFBBD392675077F99", "CommandStop 0" }, Take(4));
        }

        [Fact]
        public void BarcodeModeDecodesBarcodes()
        {
            ConnectReader();
            // In barcode mode the one barcode comes through both barcode callbacks, first as
            // numbers and then as text. Decoding then ends by itself with CommandDecodeStop.
            reader.SetScanMode(AsPacket.ScanMode.BarcodeScanMode);
            Assert.Equal(AsPacket.ScanMode.BarcodeScanMode, reader.GetScanMode());
            Assert.Equal(AsPacket.ResultCode.ResultNoError, reader.StartDecode());
            Assert.Equal(new[] { "CommandDecodeStart 0", "BarcodeTypeQRCode Q 68 78 45 52 55 49 49", "BarcodeTypeQRCode Q DN-4711", "CommandDecodeStop 0" }, Take(4));
            // An explicit StopDecode afterwards still returns NoError and raises another
            // CommandDecodeStop.
            Assert.Equal(AsPacket.ResultCode.ResultNoError, reader.StopDecode());
            Assert.Equal("CommandDecodeStop 0", Next(events));
            // GetBarcodeString gives the type name without its BarcodeType prefix.
            Assert.Equal("QRCode", reader.GetBarcodeString(AsPacket.BarcodeType.BarcodeTypeQRCode));
            reader.SetScanMode(AsPacket.ScanMode.RFIDScanMode);
            Assert.Equal(AsPacket.ScanMode.RFIDScanMode, reader.GetScanMode());
        }

        [Fact]
        public void ReadsTagMemoryWithItsAccessPasswordOnly()
        {
            ConnectReader();
            // Offset bytes 0,1 read as 1 and length bytes 0,2 as 2. Skipping one four-digit word
            // of 11112222333344445555 leaves 2222 and 3333. As bytes these are 0x22 0x22 0x33
            // 0x33, which print in decimal as 34 34 51 51.
            List<byte> user = new List<byte> { 3 }, offset = new List<byte> { 0, 1 }, length = new List<byte> { 0, 2 };
            // The password bytes 12 34 AB CD match the first tag's password 1234ABCD.
            Assert.Equal(AsPacket.ResultCode.ResultNoError, reader.ReadMemory(user, offset, length, new List<byte> { 0x12, 0x34, 0xAB, 0xCD }));
            Assert.Equal("ResultNoError E2003411B802011383257A1D 34 34 51 51", Next(events));
            // A zero password gives InvalidPassword. A length of 9 words from offset 1 runs past
            // the five-word memory and gives MemoryOverrun; neither failure raises a readMemory
            // event.
            Assert.Equal(AsPacket.ResultCode.ResultInvalidPassword, reader.ReadMemory(user, offset, length, new List<byte> { 0, 0, 0, 0 }));
            Assert.Equal(AsPacket.ResultCode.ResultMemoryOverrun, reader.ReadMemory(user, offset, new List<byte> { 0, 9 }, new List<byte> { 0x12, 0x34, 0xAB, 0xCD }));
            Assert.False(events.TryTake(out _, 200));
        }

        [Theory]
        [InlineData(0, AsPacket.ResultCode.ResultSetAccessPasswordError)]
        [InlineData(1, AsPacket.ResultCode.ResultSendBankError)]
        [InlineData(2, AsPacket.ResultCode.ResultSendOffsetError)]
        [InlineData(3, AsPacket.ResultCode.ResultSendLengthError)]
        public void ReadMemoryNamesTheStepThatFailed(int emptyStep, AsPacket.ResultCode expected)
        {
            ConnectReader();
            // steps holds password, bank, offset and length at indexes 0 to 3, while ReadMemory
            // takes them as bank, offset, length, password. Emptying one step yields that step's
            // error; for example, row 2 empties the offset and expects ResultSendOffsetError.
            List<byte>[] steps = { new List<byte> { 0x12, 0x34, 0xAB, 0xCD }, new List<byte> { 3 }, new List<byte> { 0, 1 }, new List<byte> { 0, 2 } };
            steps[emptyStep] = new List<byte>();
            Assert.Equal(expected, reader.ReadMemory(steps[1], steps[2], steps[3], steps[0]));
        }

        [Fact]
        public void ReaderSettingsAreSetAndReadBack()
        {
            ConnectReader();
            reader.SetBuzzerState(AsPacket.BuzzerState.Buzzer_Low);
            reader.SetVibratorState(AsPacket.VibratorState.Vibrator_On);
            reader.SetContinuousMoude(false);
            // Each setter's value must come back from the matching getter, for example power 200.
            reader.SetPower(200);
            reader.SetInventorySession(AsPacket.SessionType.Session_S2);
            reader.SetSessionFlag(AsPacket.SessionFlag.SessionFlag_B);
            Assert.Equal(AsPacket.BuzzerState.Buzzer_Low, reader.GetBuzzerState());
            Assert.Equal(AsPacket.VibratorState.Vibrator_On, reader.GetVibratorState());
            Assert.False(reader.GetContinuosMoude());
            Assert.Equal(200, reader.GetPower());
            Assert.Equal(AsPacket.SessionType.Session_S2, reader.GetInventorySession());
            Assert.Equal(AsPacket.SessionFlag.SessionFlag_B, reader.GetSessionFlag());
        }

        [Fact]
        public void EpcMasksAreKeptInTheSettingsFile()
        {
            ConnectReader();
            reader.SetMaskType(AsPacket.MaskType.MaskType_EPC);
            // The first mask is added as separate values and the second as a parameter object;
            // GetEPCMask(1) returns the second.
            Assert.Equal(AsPacket.ResultCode.ResultNoError, reader.AddEPCMask(48, 96, "E200"));
            reader.AddEPCMask(new AsSelectMaskEPCParam { Offset = 32, Length = 16, Mask = "3411" });
            // SaveEPCMask writes the masks to the settings file. The last assertion reads the
            // entry MASK_EPC_PARAM0 directly through the handler as comma-separated values.
            reader.SaveEPCMask();
            reader.SetEpcMaskMatchMode(true);
            Assert.Equal(AsPacket.MaskType.MaskType_EPC, reader.GetMaskType());
            Assert.Equal(2, reader.GetEPCMaskCount());
            AsSelectMaskEPCParam mask = reader.GetEPCMask(1);
            Assert.Equal("32 16 3411", mask.Offset + " " + mask.Length + " " + mask.Mask);
            Assert.True(reader.GetEpcMaskMatchMode());
            Assert.Equal("32,96,E200", AsReaderXmlHandler.SharedAsReaderXmlHandler().ReadXmlFile("MASK_EPC_PARAM0"));

            // After ClearEPCMask the count is 0, and index 0 gives null.
            reader.ClearEPCMask();
            Assert.Equal(0, reader.GetEPCMaskCount());
            Assert.Null(reader.GetEPCMask(0));
        }

        [Fact]
        public void SelectionMasksAreSetReadUsedRemovedAndCleared()
        {
            ConnectReader();
            // Length is never set, yet it reads back as 32: four bits for each of the eight hex
            // digits of E2003411.
            reader.SetSelectionMask(new AsSelectMaskParam { Index = 2, Target = AsPacket.MaskTargetType.MaskTarget_SL, Action = AsPacket.MaskActionType.MaskAction_NB,
                Bank = AsPacket.MemoryBank.Bank_EPC, Offset = 32, Mask = "E2003411", Used = true });
            reader.SetUseSelectionMask(AsPacket.SelectFlag.SelectFlag_SL);
            AsSelectMaskParam mask = reader.GetSelectionMask(2);
            Assert.Equal("MaskTarget_SL MaskAction_NB Bank_EPC 32 E2003411 32",
                string.Join(" ", mask.Target, mask.Action, mask.Bank, mask.Offset, mask.Mask, mask.Length));
            Assert.True(reader.UsedSelectionMask(2));
            Assert.Equal(AsPacket.SelectFlag.SelectFlag_SL, reader.GetUseSelectionMask());
            // RemoveSelectionMask clears the used state of index 2.
            reader.RemoveSelectionMask(2);
            Assert.False(reader.UsedSelectionMask(2));

            // Index 9 is not stored: its getter returns null and its used state is false.
            reader.SetSelectionMask(new AsSelectMaskParam { Index = 9, Mask = "E2", Used = true });
            Assert.Null(reader.GetSelectionMask(9));
            Assert.False(reader.UsedSelectionMask(9));

            // ClearSelectionMask leaves an entry whose Mask is empty rather than null. It also
            // resets the select flag to NotUsed and the session flag to AB.
            reader.ClearSelectionMask();
            Assert.Equal("", reader.GetSelectionMask(2).Mask);
            Assert.Equal(AsPacket.SelectFlag.SelectFlag_NotUsed, reader.GetUseSelectionMask());
            Assert.Equal(AsPacket.SessionFlag.SessionFlag_AB, reader.GetSessionFlag());
        }

        [Fact]
        public void EmptyRepliesReadAsTheirDefaults()
        {
            ConnectReader();
            // With nothing set beforehand, each getter returns its default: no mask, select flag
            // NotUsed, session flag AB, mask 1 unused and zero EPC masks.
            Assert.Equal(AsPacket.MaskType.MaskType_NO_MASK, reader.GetMaskType());
            Assert.Equal(AsPacket.SelectFlag.SelectFlag_NotUsed, reader.GetUseSelectionMask());
            Assert.Equal(AsPacket.SessionFlag.SessionFlag_AB, reader.GetSessionFlag());
            Assert.False(reader.UsedSelectionMask(1));
            Assert.Equal(0, reader.GetEPCMaskCount());
        }

        [Fact]
        public void ReaderThatDoesNotAnswerTimesOut()
        {
            // N1 connects as a bridge, but its reader reports False with no accessory. Inventory
            // therefore gives ResultTimeout, and ReadMemory fails at its first step, setting the
            // access password.
            ConnectReader("DalreNor-N1", "reader False ");
            Assert.Equal(AsPacket.ResultCode.ResultTimeout, reader.Inventory());
            Assert.Equal(AsPacket.ResultCode.ResultSetAccessPasswordError, reader.ReadMemory(new List<byte> { 3 }, new List<byte> { 0 }, new List<byte> { 1 }, new List<byte> { 0 }));
        }

        [Fact]
        public void ReaderKeysAndStateReachTheDelegate()
        {
            ConnectReader();
            // The letters T, L and R reach the trigger, left and right callbacks with their
            // pressed flag. The state code then arrives in updateDeviceState as ResultLowBattery,
            // all in sending order.
            StandIn.PressKey('T', true);
            StandIn.PressKey('L', true);
            StandIn.PressKey('R', false);
            StandIn.SendReaderState(0xFFFE);
            Assert.Equal(new[] { "trigger True", "left True", "right False", "ResultLowBattery" }, Take(4));
        }

        [Fact]
        public void BridgeInformationComesThroughTheReaderSdk()
        {
            ConnectReader();
            // The bridge information matches what the FenviRix SDK reports for S1, but
            // GetSDKVersion returns the reader SDK's own bare version.
            reader.GetDalreNorBattery();
            reader.GetFirmwareVersion();
            reader.GetHardwareVersion();
            reader.GetSerialNumber();
            Assert.Equal(new[] { "battery 80", "1.0.7", "2.1", "DN0001" }, Take(4));
            Assert.Equal("1.1.0", reader.GetSDKVersion());
            // GetEnumValue gives a text for a result code, and "Unknown Error" for
            // ResultModuleOverHeated.
            Assert.Equal("Low battery", AsReader.GetEnumValue(AsPacket.ResultCode.ResultLowBattery));
            Assert.Equal("Unknown Error", AsReader.GetEnumValue(AsPacket.ResultCode.ResultModuleOverHeated));
        }

        [Fact]
        public void SettingsFileReadsWritesAndAddsKeys()
        {
            // The handler works on JaldeNor.xml, which the constructor has just deleted, so
            // MASK_TYPE reads empty and FIRST_LOAD reads TRUE.
            AsReaderXmlHandler handler = AsReaderXmlHandler.SharedAsReaderXmlHandler();
            Assert.Equal("", handler.ReadXmlFile("MASK_TYPE"));
            Assert.Equal("TRUE", handler.ReadXmlFile("FIRST_LOAD"));
            // Writing an existing key twice leaves a single MASK_TYPE line holding the last value,
            // while AddXmlNode adds a new key.
            handler.WriteXmlFile("MASK_TYPE", "1");
            handler.WriteXmlFile("MASK_TYPE", "2");
            handler.AddXmlNode("EXTRA", "x");
            Assert.Equal("2", handler.ReadXmlFile("MASK_TYPE"));
            Assert.Equal("x", handler.ReadXmlFile("EXTRA"));
            Assert.Single(File.ReadAllLines("JaldeNor.xml"), l => l.Contains("MASK_TYPE"));
        }
    }
}
