// Stand-in input: the simulated bridges that the stand-in for Windows' Bluetooth stack finds, and the
// tags and barcodes that the reader module behind a bridge sees. They come from the text file that the
// environment variable BLUETOOTH_STANDIN_FILE names, one line each (see Add), and from the calls below.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;

namespace BluetoothStandIn
{
    internal enum DeviceChange
    {
        Added,
        Updated,
        Removed
    }

    public static class StandIn
    {
        public const string FileSetting = "BLUETOOTH_STANDIN_FILE";

        internal static readonly List<SimulatedBridge> Bridges = new List<SimulatedBridge>();
        internal static readonly List<Dictionary<string, string>> Tags = new List<Dictionary<string, string>>();
        internal static readonly List<Dictionary<string, string>> Barcodes = new List<Dictionary<string, string>>();
        private static readonly List<DeviceWatcher> watchers = new List<DeviceWatcher>();
        private static Task events = Task.FromResult(0);

        static StandIn()
        {
            string path = Environment.GetEnvironmentVariable(FileSetting);
            if (!string.IsNullOrEmpty(path))
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    Add(line);
                }
            }
        }

        /// <summary>
        /// Takes one line of words key=value (no spaces inside a value), after its kind:
        /// "bridge name= type=SPP|BLE paired=true|false services= battery= firmware= hardware= serial=
        /// accessory= sleep= autooff= calibrate=" (no accessory: no reader behind it; services: serial
        /// services, 2 when not given), "tag epc= password= memory=" (hex) or "barcode type= codeid= data=".
        /// A bridge whose name is known already takes the new values. Blank lines and '#' lines are skipped.
        /// </summary>
        public static void Add(string line)
        {
            string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#"))
            {
                return;
            }
            Dictionary<string, string> values = words.Skip(1).Select(word => word.Split(new[] { '=' }, 2))
                .ToDictionary(pair => pair[0], pair => pair.Length > 1 ? pair[1] : "");
            lock (Bridges)
            {
                switch (words[0])
                {
                    case "tag":
                        Tags.Add(values);
                        break;
                    case "barcode":
                        Barcodes.Add(values);
                        break;
                    case "bridge":
                        SimulatedBridge bridge = Bridges.Find(b => b.Name == values["name"]);
                        if (bridge == null)
                        {
                            bridge = new SimulatedBridge(values);
                            Bridges.Add(bridge);
                            Report(bridge, DeviceChange.Added);
                        }
                        else
                        {
                            foreach (KeyValuePair<string, string> pair in values)
                            {
                                bridge.State[pair.Key] = pair.Value;
                            }
                            Report(bridge, DeviceChange.Updated);
                        }
                        break;
                    default:
                        throw new FormatException("Not a stand-in line: " + line);
                }
            }
        }

        /// <summary>
        /// The bridge goes away: watchers report it removed, and its open link is lost.
        /// </summary>
        public static void Remove(string name)
        {
            lock (Bridges)
            {
                SimulatedBridge bridge = Bridges.Find(b => b.Name == name);
                if (bridge != null)
                {
                    Bridges.Remove(bridge);
                    Report(bridge, DeviceChange.Removed);
                    bridge.Lose();
                }
            }
        }

        public static void Clear()
        {
            foreach (SimulatedBridge bridge in Bridges.ToList())
            {
                Remove(bridge.Name);
            }
            Tags.Clear();
            Barcodes.Clear();
        }

        /// <summary>
        /// The bridge sends the notice it sends when it restarts.
        /// </summary>
        public static void SendReboot(string name)
        {
            Bridges.Find(b => b.Name == name).Send("AT+REBOOT");
        }

        /// <summary>
        /// Every reader presses (or lets go of) a key: 'T' trigger, 'L' left mode key, 'R' right mode key.
        /// </summary>
        public static void PressKey(char key, bool pressed)
        {
            SendFromReaders("k" + key + "," + (pressed ? "1" : "0"));
        }

        /// <summary>
        /// Every reader reports a state, as a result code such as 0xFFFE (low battery).
        /// </summary>
        public static void SendReaderState(int code)
        {
            SendFromReaders("e" + code.ToString("X4"));
        }

        private static void SendFromReaders(string line)
        {
            foreach (SimulatedBridge bridge in Bridges.Where(b => b.Value("accessory") != ""))
            {
                bridge.Send(line);
            }
        }

        internal static SimulatedBridge Find(string id)
        {
            lock (Bridges)
            {
                SimulatedBridge bridge = Bridges.Find(b => b.Id == id);
                if (bridge == null)
                {
                    throw new ArgumentException("No such device: " + id);
                }
                return bridge;
            }
        }

        internal static void Watch(DeviceWatcher watcher)
        {
            lock (Bridges)
            {
                watchers.Add(watcher);
                foreach (SimulatedBridge bridge in Bridges.Where(b => b.Matches(watcher.Selector)))
                {
                    Post(() => watcher.Report(bridge, DeviceChange.Added));
                }
                Post(() =>
                {
                    if (watcher.Status == DeviceWatcherStatus.Started)
                    {
                        watcher.Status = DeviceWatcherStatus.EnumerationCompleted;
                    }
                });
            }
        }

        private static void Report(SimulatedBridge bridge, DeviceChange change)
        {
            watchers.RemoveAll(w => w.Status == DeviceWatcherStatus.Stopped);
            foreach (DeviceWatcher watcher in watchers.Where(w => bridge.Matches(w.Selector)))
            {
                Post(() => watcher.Report(bridge, change));
            }
        }

        /// <summary>
        /// Devices speak one after another, on a thread of their own, never inside the caller's call.
        /// </summary>
        internal static void Post(Action action)
        {
            lock (watchers)
            {
                events = events.ContinueWith(done => action(), TaskScheduler.Default);
            }
        }
    }
}
