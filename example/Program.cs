/*
 * Runs the bridge and reader libraries end to end from the console. It searches for bridges over
 * SPP or BLE, connects the first one found, asks it for battery and version details, then runs an
 * inventory, a barcode decode and a user memory read before disconnecting. The library callbacks
 * only add text to a blocking queue, and Print drains that queue on the main thread between steps,
 * so the output appears in step order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using FenviRix;
using JaldeNor;

namespace Example
{
    /// <summary>
    /// Finds a bridge (SPP, or BLE when given "BLE"), connects the reader behind it, prints the bridge's
    /// information, runs a tag inventory, scans a barcode, reads one tag's memory and disconnects.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// All delegate callbacks and Print share this queue. It is never completed, so each wait
        /// ends through a TryTake timeout.
        /// </summary>
        private static readonly BlockingCollection<string> messages = new BlockingCollection<string>();

        public static int Main(string[] args)
        {
            // Only an exact first argument "BLE" selects BLE; any other argument, or none,
            // searches over SPP.
            Types.BluetoothType type = args.Length > 0 && args[0] == "BLE" ? Types.BluetoothType.BluetoothBLE : Types.BluetoothType.BluetoothSPP;
            BlockingCollection<List<BluetoothDevice>> found = new BlockingCollection<List<BluetoothDevice>>();
            DalreNorManager manager = DalreNorManager.SharedDalreNorManager();
            // Each report carries the whole device list, so only the newest one matters.
            manager.whenReceivedDalreNorList = found.Add;
            manager.StartSearching(type);
            List<BluetoothDevice> devices = null;
            // Lists are taken until one second passes with no new report. For example, reports at
            // 0.2 s and 0.9 s end the search at about 1.9 s, holding the second list.
            while (found.TryTake(out List<BluetoothDevice> latest, 1000))
            {
                devices = latest;
            }
            manager.StopSearching();
            // Exit code 1 means no bridge was found.
            if (devices == null || devices.Count == 0)
            {
                Console.WriteLine("No bridge found over " + type);
                return 1;
            }
            foreach (BluetoothDevice device in devices)
            {
                Console.WriteLine("Found " + device.DeviceName + " (" + device.DeviceBluetoothType + ")");
            }

            AsReader reader = AsReader.SharedAsReader();
            reader.SetAsreaderDelegate(new AsReaderDelegate
            {
                deviceConnected = (connected, accessory) => messages.Add(connected ? "Reader: " + accessory : "No reader attached"),
                whenReceivedDalreNorBattery = battery => messages.Add("Battery: " + battery + "%"),
                whenReceivedDalreNorFirmWareVersion = version => messages.Add("Firmware version: " + version),
                whenReceivedDalreNorHardWareVersion = version => messages.Add("Hardware version: " + version),
                whenReceivedDalreNorSerialNumber = serialNumber => messages.Add("Serial number: " + serialNumber),
                readTag = tag => messages.Add("Tag: " + tag),
                detectBarcodeUsedASCII = (barcodeType, codeId, barcode) => messages.Add("Barcode (" + reader.GetBarcodeString(barcodeType) + ", code id " + codeId + "): " + barcode),
                readMemory = memory => messages.Add("Memory of " + memory.tag + ": " + BitConverter.ToString(memory.words).Replace("-", " "))
            });

            Console.WriteLine("Connecting " + devices[0].DeviceName);
            // Only the first bridge in the list is used.
            reader.Connect(new DalreNorDevice(devices[0]));
            // The longer quiet time gives the connection and the attached reader time to be
            // reported.
            Print(2000);
            reader.GetDalreNorBattery();
            reader.GetFirmwareVersion();
            reader.GetHardwareVersion();
            reader.GetSerialNumber();
            Print(500);

            Console.WriteLine("Inventory: " + AsReader.GetEnumValue(reader.Inventory()));
            Print(500);
            // Stop ends the inventory once its tags have been printed.
            reader.Stop();

            // Barcode mode is set for the decode and RFID mode is restored afterwards, before the
            // tag memory read.
            reader.SetScanMode(AsPacket.ScanMode.BarcodeScanMode);
            Console.WriteLine("Barcode decode: " + AsReader.GetEnumValue(reader.StartDecode()));
            Print(500);
            reader.SetScanMode(AsPacket.ScanMode.RFIDScanMode);

            // The arguments are the bank, the offset, the length and the access password, as
            // bytes: user bank, offset 0, length 0x0004 words and a four-byte password.
            AsPacket.ResultCode read = reader.ReadMemory(new List<byte> { (byte)AsPacket.MemoryBank.Bank_User }, new List<byte> { 0, 0 },
                new List<byte> { 0, 4 }, new List<byte> { 0, 0, 0, 0 });
            Console.WriteLine("Read 4 words of user memory: " + AsReader.GetEnumValue(read));
            Print(500);

            reader.Disconnect();
            Console.WriteLine("Disconnected");
            return 0;
        }

        /// <summary>
        /// Prints what the libraries report until they have been quiet for a while.
        /// </summary>
        private static void Print(int quietMilliseconds)
        {
            // Returns once no message has arrived for quietMilliseconds.
            while (messages.TryTake(out string message, quietMilliseconds))
            {
                Console.WriteLine(message);
            }
        }
    }
}
