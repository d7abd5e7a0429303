using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BluetoothStandIn;
using FenviRix;
using Xunit;

namespace Tests
{
    public class FenviRixTests : Bridge
    {
        /// <summary>
        /// Both search tests install their list callback on this manager before starting a search,
        /// and they use no other manager.
        /// </summary>
        private readonly DalreNorManager manager = DalreNorManager.SharedDalreNorManager();
        /// <summary>
        /// Collects every device list the manager reports, in arrival order, so each Names call
        /// checks exactly one report.
        /// </summary>
        private readonly BlockingCollection<List<BluetoothDevice>> lists = new BlockingCollection<List<BluetoothDevice>>();

        private List<string> Names()
        {
            // Renders each device in the next report as its name and Bluetooth type, for example
            // "DalreNor-S1 BluetoothSPP", so the assertions compare whole reports as string
            // arrays.
            return Next(lists).Select(d => d.DeviceName + " " + d.DeviceBluetoothType).ToList();
        }

        [Fact]
        public void SppSearchReportsPairedBridgesOnlyThenUpdatesAndRemovals()
        {
            // Headset-9 is paired and DalreNor-U2 is unpaired, yet the first report holds only
            // DalreNor-S1, a bridge this test never adds.
            StandIn.Add("bridge name=Headset-9 type=SPP paired=true");
            StandIn.Add("bridge name=DalreNor-U2 type=SPP paired=false");
            // The callback is installed before StartSearching so that the first report lands in
            // lists.
            manager.whenReceivedDalreNorList = lists.Add;
            manager.StartSearching(Types.BluetoothType.BluetoothSPP);

            Assert.Equal(new[] { "DalreNor-S1 BluetoothSPP" }, Names());
            Assert.Equal(Types.BluetoothType.BluetoothSPP, manager.GetSearchBluetoothType());
            // A battery change on a bridge already listed brings a new report with the same
            // contents, so changes other than joins and removals also report.
            StandIn.Add("bridge name=DalreNor-S1 battery=50");
            Assert.Equal(new[] { "DalreNor-S1 BluetoothSPP" }, Names());
            StandIn.Add("bridge name=DalreNor-S3 type=SPP paired=true");
            Assert.Equal(new[] { "DalreNor-S1 BluetoothSPP", "DalreNor-S3 BluetoothSPP" }, Names());
            // A removal reports the remaining list as a whole rather than a separate removal
            // event.
            StandIn.Remove("DalreNor-S1");
            Assert.Equal(new[] { "DalreNor-S3 BluetoothSPP" }, Names());

            // After StopSearching, adding a paired bridge must bring no report within 300 ms.
            manager.StopSearching();
            StandIn.Add("bridge name=DalreNor-S4 type=SPP paired=true");
            Assert.False(lists.TryTake(out _, 300));
        }

        [Fact]
        public void BleSearchReportsBleBridges()
        {
            manager.whenReceivedDalreNorList = lists.Add;
            manager.StartSearching(Types.BluetoothType.BluetoothBLE);
            try
            {
                // A BLE search reports only the BLE bridge B1, and removing B1 brings a report
                // with an empty list.
                Assert.Equal(new[] { "DalreNor-B1 BluetoothBLE" }, Names());
                StandIn.Remove("DalreNor-B1");
                Assert.Empty(Names());
            }
            finally
            {
                // Stopping in finally keeps a failed assertion from leaving the shared manager
                // searching.
                manager.StopSearching();
            }
        }

        [Theory]
        [InlineData(Types.BluetoothType.BluetoothSPP, "DalreNor-S1")]
        [InlineData(Types.BluetoothType.BluetoothBLE, "DalreNor-B1")]
        public void ConnectsAndDisconnects(Types.BluetoothType type, string name)
        {
            // Connect hands back the device it connected, and the SDK must return that same
            // instance as the current bridge.
            BluetoothDevice device = Connect(type, name);
            Assert.Same(device, DalreNor.GetCurrentConnectedDalreNor());
            DalreNor.Disconnect();
            // Disconnect is confirmed by a false value arriving on Connected.
            Assert.False(Next(Connected));
        }

        [Theory]
        [InlineData("bridge name=DalreNor-S5 type=SPP paired=true services=1", Types.BluetoothType.BluetoothSPP)]
        [InlineData("bridge name=DalreNor-S5 type=BLE services=0", Types.BluetoothType.BluetoothBLE)]
        public void BridgeWithoutSerialServiceReportsNotConnected(string bridge, Types.BluetoothType type)
        {
            // Each row gives one bridge per transport that the connection should fail on; the
            // failure arrives as false on Connected.
            StandIn.Add(bridge);
            DalreNor.Connect(Find(type, "DalreNor-S5"));
            Assert.False(Next(Connected));
        }

        [Fact]
        public void SppBridgeGoneBeforeConnectReportsNotConnectedAndCanConnectLater()
        {
            // The device is found while the bridge exists, so the first Connect uses a handle
            // whose bridge has since been removed.
            BluetoothDevice device = Find(Types.BluetoothType.BluetoothSPP, "DalreNor-S1");
            StandIn.Remove("DalreNor-S1");
            DalreNor.Connect(device);
            Assert.False(Next(Connected));
            // Re-adding the bridge lets the same handle connect, so a failed attempt leaves
            // nothing that blocks a retry.
            StandIn.Add(Spp);
            DalreNor.Connect(device);
            Assert.True(Next(Connected));
        }

        [Fact]
        public void RebootNoticeReportsConnectedAgainAfterFourSeconds()
        {
            Connect(Types.BluetoothType.BluetoothSPP, "DalreNor-S1");
            // The time is taken before the notice is sent, so the measured gap covers the whole
            // reconnect.
            DateTime sent = DateTime.Now;
            StandIn.SendReboot("DalreNor-S1");
            // The wait of 6000 leaves room beyond the four-second reconnect. The 3.9-second floor
            // allows for clock rounding while still ruling out an immediate report.
            Assert.True(Next(Connected, 6000));
            Assert.True(DateTime.Now - sent >= TimeSpan.FromSeconds(3.9));
        }

        [Fact]
        public void LostBleLinkReportsNotConnected()
        {
            Connect(Types.BluetoothType.BluetoothBLE, "DalreNor-B1");
            // Removing a connected BLE bridge must report false unprompted, without any Disconnect
            // call.
            StandIn.Remove("DalreNor-B1");
            Assert.False(Next(Connected));
        }

        [Theory]
        [InlineData(Types.BluetoothType.BluetoothSPP, "DalreNor-S1", "80 1.0.7 2.1 DN0001 True HundredU/v4.0")]
        [InlineData(Types.BluetoothType.BluetoothBLE, "DalreNor-B1", "65 1.1.0 3.0 DN0002 False ")]
        public void ReportsBridgeInformation(Types.BluetoothType type, string name, string expected)
        {
            // All the callbacks write into one collection, so the assertion checks both the values
            // and the order of the requests.
            BlockingCollection<string> values = new BlockingCollection<string>();
            DalreNor.whenReceivedDalreNorBattery = battery => values.Add(battery.ToString());
            DalreNor.whenReceivedDalreNorFirmWareVersion = values.Add;
            DalreNor.whenReceivedDalreNorHardWareVersion = values.Add;
            DalreNor.whenReceivedDalreNorSerialNumber = values.Add;
            // This callback answers GetAccessoryDeviceConnectedType. S1 gives True and
            // HundredU/v4.0, while the BLE bridge gives False and an empty accessory, hence the
            // trailing space in that row.
            DalreNor.whenDeviceConnected = (connected, accessory) => values.Add(connected + " " + accessory);
            Connect(type, name);

            DalreNor.GetBatteryInterval();
            DalreNor.GetFirmwareVersion();
            DalreNor.GetHardwareVersion();
            DalreNor.GetSerialNumber();
            DalreNor.GetAccessoryDeviceConnectedType();
            // Five values are taken in request order: battery 80, firmware 1.0.7, hardware 2.1,
            // serial DN0001, then the connected and accessory pair.
            Assert.Equal(expected, string.Join(" ", Enumerable.Range(0, 5).Select(i => Next(values))));
            Assert.Equal("SDK Version: 1.0.1", DalreNor.GetSDKVersion());
        }

        [Fact]
        public void GetsAndSetsBridgeSettings()
        {
            BlockingCollection<string> values = new BlockingCollection<string>();
            DalreNor.whenReceivedDalreNorSleepTime = time => values.Add("sleep " + time);
            DalreNor.whenSetDalreNorSleepTimeResult = result => values.Add("set sleep " + result);
            DalreNor.whenReceivedDalreNorAutoOffTime = time => values.Add("auto off " + time);
            DalreNor.whenSetDalreNorAutoOffTimeResult = result => values.Add("set auto off " + result);
            DalreNor.whenReceivedDalreNorCalibrateTime = time => values.Add("calibrate " + time);
            DalreNor.whenSetDalreNorCalibrateTimeResult = result => values.Add("set calibrate " + result);
            Connect(Types.BluetoothType.BluetoothSPP, "DalreNor-S1");

            // Three reads give the starting values 1, 5 and 000, three writes report their
            // results, and three more reads confirm the writes, nine values in all.
            DalreNor.GetSleepTime();
            DalreNor.GetAutoOffTime();
            DalreNor.GetCalibrateTime();
            DalreNor.SetSleepTime("2");
            DalreNor.SetAutoOffTime("10");
            DalreNor.SetCalibrateTime("015");
            DalreNor.GetSleepTime();
            DalreNor.GetAutoOffTime();
            DalreNor.GetCalibrateTime();
            // Writing calibrate "015" reports 15 as its result, yet the later read returns "015".
            Assert.Equal(new[] { "sleep 1", "auto off 5", "calibrate 000", "set sleep 2", "set auto off 10", "set calibrate 15",
                "sleep 2", "auto off 10", "calibrate 015" }, Enumerable.Range(0, 9).Select(i => Next(values)));
        }

        [Fact]
        public void RawDataReachesTheBridgeAndEveryPacketComesBack()
        {
            BlockingCollection<string> packets = new BlockingCollection<string>();
            DalreNor.whenReceivedData = data => packets.Add(Encoding.ASCII.GetString(data));
            Connect(Types.BluetoothType.BluetoothSPP, "DalreNor-S1");

            // SendData and SendDataToDalreNor both reach the bridge, and each request brings one
            // packet back. The replies carry 80 and DN0001, the battery and serial values S1
            // reports in ReportsBridgeInformation.
            DalreNor.SendData(Encoding.ASCII.GetBytes(">rE\r\n"));
            Assert.Equal(">re80\r\n", Next(packets));
            DalreNor.SendDataToDalreNor(Encoding.ASCII.GetBytes(">rS\r\n"));
            Assert.Equal(">rsDN0001\r\n", Next(packets));

            DalreNor.Disconnect();
            Assert.False(Next(Connected));
            // Once disconnected, the same request must bring no packet within 300 ms.
            DalreNor.SendData(Encoding.ASCII.GetBytes(">rE\r\n"));
            Assert.False(packets.TryTake(out _, 300));
        }

        [Fact]
        public void LogWritesADatedLineAtOrAboveTheLevelInItsEncoding()
        {
            // The test host's base directory has no closing separator, as a program's has.
            string folder = Log.LogFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");
            string day = DateTime.Now.ToString("dd") + ".log";
            // The day's file is deleted first so that only lines from this run are checked. Its
            // name joins LogFile, the two-digit day and ".log".
            File.Delete(Path.Combine(folder, "Log" + day));
            // At level Info the Debug line is dropped, while the Info, Warning and Error lines are
            // written.
            Log.LogLevel = Log.LogMode.Info;
            Log.Debug("quiet");
            Log.Info("started");
            Log.Warning("low battery");
            Log.Error("接続エラー", new InvalidOperationException("lost"));
            // Debug level, UTF-8 and the file name "Utf" send the Japanese Debug line to a
            // separate file. The name and encoding are then set back, but the level stays Debug.
            Log.LogLevel = Log.LogMode.Debug;
            Log.Encode = Log.EncodeMode.UTF8;
            Log.LogFile = "Utf";
            Log.Debug("接続");
            Log.LogFile = "Log";
            Log.Encode = Log.EncodeMode.SJIS;

            // Lines starting with today's date are log entries, and the text after their first tab
            // is the level tag and message. The exception text must sit on a line without the
            // date, since the Error entry compares equal without it.
            string[] lines = File.ReadAllLines(Path.Combine(folder, "Log" + day), Encoding.GetEncoding("Shift-JIS"));
            string today = DateTime.Now.ToString("yyyy/MM/dd");
            Assert.Equal(new[] { "[Info]started", "[Warning]low battery", "[Error]接続エラー" },
                lines.Where(l => l.StartsWith(today)).Select(l => l.Substring(l.IndexOf('\t') + 1)));
            Assert.Contains(lines, l => l.Contains("InvalidOperationException: lost"));
            Assert.EndsWith("[Debug]接続", File.ReadAllLines(Path.Combine(folder, "Utf" + day), Encoding.UTF8).Last());
        }
    }
}
