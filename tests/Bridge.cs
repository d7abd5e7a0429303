using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using BluetoothStandIn;
using FenviRix;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Sets the stand-in's bridges, finds and connects them as a program does, and waits for callbacks.
    /// </summary>
    public class Bridge : IDisposable
    {
        public const string Spp = "bridge name=DalreNor-S1 type=SPP paired=true battery=80 firmware=1.0.7 hardware=2.1 serial=DN0001 accessory=HundredU/v4.0 sleep=1 autooff=0005 calibrate=000";
        public const string Ble = "bridge name=DalreNor-B1 type=BLE battery=65 firmware=1.1.0 hardware=3.0 serial=DN0002";

        public readonly DalreNor DalreNor = DalreNor.SharedDalreNor();
        public readonly BlockingCollection<bool> Connected = new BlockingCollection<bool>();

        public Bridge()
        {
            StandIn.Clear();
            StandIn.Add(Spp);
            StandIn.Add(Ble);
            // DalreNor's connected callback feeds the collection that Connect reads, and Connect
            // expects true from it.
            DalreNor.whenDalreNorIsConnected = Connected.Add;
        }

        public static T Next<T>(BlockingCollection<T> callbacks, int milliseconds = 3000)
        {
            T value;
            // A callback that does not come within the timeout (3000 ms unless given) fails the
            // test here rather than hanging.
            Assert.True(callbacks.TryTake(out value, milliseconds), "no callback came");
            return value;
        }

        public static BluetoothDevice Find(Types.BluetoothType type, string name)
        {
            DalreNorManager manager = DalreNorManager.SharedDalreNorManager();
            BlockingCollection<List<BluetoothDevice>> lists = new BlockingCollection<List<BluetoothDevice>>();
            manager.whenReceivedDalreNorList = lists.Add;
            manager.StartSearching(type);
            try
            {
                // A list that lacks the name is dropped and the next is awaited, so a device that
                // never appears ends the loop through Next's failed assertion.
                while (true)
                {
                    BluetoothDevice device = Next(lists).FirstOrDefault(d => d.DeviceName == name);
                    if (device != null)
                    {
                        return device;
                    }
                }
            }
            finally
            {
                // Runs on success and on failure, so the search stops and later lists are not
                // added to a collection that no one reads.
                manager.StopSearching();
                manager.whenReceivedDalreNorList = null;
            }
        }

        public BluetoothDevice Connect(Types.BluetoothType type, string name)
        {
            BluetoothDevice device = Find(type, name);
            DalreNor.Connect(device);
            Assert.True(Next(Connected));
            return device;
        }

        public void Dispose()
        {
            DalreNor.Disconnect();
        }
    }
}
