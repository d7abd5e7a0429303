/*
 * Keeps one shared Bluetooth serial link to a paired device and reports on it through three
 * delegate fields. StartSppDeviceWatcher fills a list of paired devices that match a name prefix,
 * and passes the whole list to whenDeviceWatched after each add, update or removal. ConnectDevice
 * looks the device up and opens a socket to its second RFCOMM service. It then creates the writer
 * and reader and starts ReceiveDataLoop, which hands incoming chunks to whenReceiveData.
 * Connection state goes out through whenDeviceIsConnected, and DisconnectDevice tears the socket
 * objects down. The connection fields are shared instance state, so connect, receive and send each
 * depend on what the others last set.
 */
using System;
using System.Collections.Generic;
using Windows.Foundation;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Storage.Streams;
using Windows.Networking.Sockets;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Devices.Bluetooth;
using System.Threading;

namespace FenviRix
{
    /// <summary>
    /// The constructor is private, so the one instance is obtained through SharedBluetoothSPPCode.
    /// </summary>
    public class BluetoothSPPCode
    {
        /// <summary>
        /// Each callback is optional, and every call site checks it for null first, so leaving one
        /// unset just drops that notification.
        /// </summary>
        public WhenDeviceWatched whenDeviceWatched;
        public WhenReceiveData whenReceiveData;
        public WhenDeviceIsConnected whenDeviceIsConnected;
        public delegate void WhenDeviceWatched(List<DeviceInformation> devices);
        public delegate void WhenReceiveData(byte[] data);
        public delegate void WhenDeviceIsConnected(bool isConnected);
        private Windows.Devices.Bluetooth.BluetoothDevice CurrentDevice { get; set; } = null;
        /// <summary>
        /// Holds the deviceId from the last ConnectDevice call. Failed attempts reset it to empty,
        /// while DisconnectDevice leaves it as it is.
        /// </summary>
        private string currentDeviceMac = "";
        private string CurrentDeviceName = "";
        /// <summary>
        /// Captured after a successful connect; ConnectDevice compares the live socket's name with
        /// it to decide whether the existing link can be kept.
        /// </summary>
        private string currentRemoteServiceName = "";
        private DeviceWatcher deviceWatcher = null;
        private List<DeviceInformation> Devices = new List<DeviceInformation>();
        private StreamSocket chatSocket = null;
        private DataWriter chatWriter = null;
        private DataReader chatReader = null;
        private RfcommDeviceService chatService = null;
        /// <summary>
        /// True from the start of ConnectDevice until the attempt succeeds or fails; a repeat call
        /// for the same device during that time returns at once.
        /// </summary>
        private bool isConnecting = false;

        private static BluetoothSPPCode uniqueInstance;
        private static readonly object locker = new object();

        private BluetoothSPPCode()
        {
        }

        /// <summary>
        /// Double-checked locking: the unlocked check avoids taking the lock once the instance
        /// exists, and the check inside the lock stops two threads that both saw null from each
        /// creating one.
        /// </summary>
        public static BluetoothSPPCode SharedBluetoothSPPCode()
        {
            if (uniqueInstance == null)
            {
                lock (locker)
                {
                    if (uniqueInstance == null)
                    {
                        uniqueInstance = new BluetoothSPPCode();
                    }
                }
            }
            return uniqueInstance;
        }
        

        public void StartSppDeviceWatcher()
        {
            string[] requestedProperties = { "System.Devices.Aep.DeviceAddress", "System.Devices.Aep.IsConnected" };
            // The selector limits results to Bluetooth devices that are already paired, reported
            // as association endpoints.
            deviceWatcher = DeviceInformation.CreateWatcher(
                Windows.Devices.Bluetooth.BluetoothDevice.GetDeviceSelectorFromPairingState(true),
                requestedProperties,
                DeviceInformationKind.AssociationEndpoint);
            // The list is emptied before the watcher starts, so a restart reports every device
            // again from scratch.
            Devices.Clear();

            deviceWatcher.Added += DeviceWatcher_Added;
            deviceWatcher.Updated += DeviceWatcher_Updated;
            deviceWatcher.Removed += DeviceWatcher_Removed;

            Console.WriteLine( "SPP Search Start" );
            deviceWatcher.Start();
        }

        public void StopSppDeviceWatcher()
        {
            // Stop is called only when the watcher is started or has finished enumerating; the
            // field is cleared either way, so the next start creates a fresh watcher.
            if (deviceWatcher != null)
            {
                if (DeviceWatcherStatus.Started == deviceWatcher.Status ||
                     DeviceWatcherStatus.EnumerationCompleted == deviceWatcher.Status)
                {
                    deviceWatcher.Stop();
                }
                deviceWatcher = null;
            }
        }

        private void DeviceWatcher_Added(DeviceWatcher sender, DeviceInformation args)
        {
            // Devices whose name does not start with the fixed prefix are ignored and raise no
            // callback.
            if (!args.Name.StartsWith("DalreNor")) return;
            // A device already listed under the same Id is not added again, but the callback still
            // fires with the current list.
            if (!Devices.Exists(d => d.Id == args.Id))
            {
                Devices.Add(args);
            }
            if (whenDeviceWatched != null)
            {
                whenDeviceWatched(Devices);
            }
        }

        /// <summary>
        /// Only an update for a device already in the list triggers the callback; updates for
        /// unknown or filtered-out devices are dropped.
        /// </summary>
        private void DeviceWatcher_Updated(DeviceWatcher sender, DeviceInformationUpdate args)
        {
            foreach (var d in Devices)
            {
                if (args.Id == d.Id)
                {
                    d.Update(args);
                    if (whenDeviceWatched != null)
                    {
                        whenDeviceWatched(Devices);
                    }
                    break;
                }
            }
        }

        private void DeviceWatcher_Removed(DeviceWatcher sender, DeviceInformationUpdate args)
        {
            foreach (var d in Devices)
            {
                if (args.Id == d.Id)
                {
                    // Breaking right after Remove keeps the foreach from going on over the changed
                    // list, which would throw.
                    Devices.Remove(d);
                    if(whenDeviceWatched != null)
                    {
                        whenDeviceWatched(Devices);
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Returns once the device lookup has been started. The outcome arrives later through
        /// whenDeviceIsConnected: true on success, false on each failure path.
        /// </summary>
        public async Task ConnectDevice(string deviceId)
        {
            // Three guards apply. A pending attempt for the same id is ignored. An open socket
            // whose service name still matches the stored one is kept, whatever id was passed. An
            // open socket with a different name is torn down before reconnecting.
            if (isConnecting && currentDeviceMac == deviceId)
            {
                return;
            }
            else if (currentDeviceMac != "" &&
                chatSocket != null &&
                chatSocket.Information.RemoteServiceName == currentRemoteServiceName)
            {
                return;
            }
            else if (currentDeviceMac != "" &&
                chatSocket != null &&
                chatSocket.Information.RemoteServiceName != currentRemoteServiceName)
            {
                DisconnectDevice();
            }

            currentDeviceMac = deviceId;
            isConnecting = true;

            try
            {
                // The work runs in the Completed handler, so the surrounding try catches only
                // errors raised while starting the lookup, not those inside the handler.
                Windows.Devices.Bluetooth.BluetoothDevice.FromIdAsync(deviceId).Completed = async (asyncInfo, asyncStatus) =>
                {
                    // A lookup that fails or finds no device ends the attempt as not connected.
                    Windows.Devices.Bluetooth.BluetoothDevice device = asyncStatus == AsyncStatus.Completed ? asyncInfo.GetResults() : null;
                    if (device != null)
                    {
                        CurrentDevice = device;
                        CurrentDeviceName = CurrentDevice.Name;
                        RfcommDeviceServicesResult servicesResult = await CurrentDevice.GetRfcommServicesAsync(BluetoothCacheMode.Uncached);

                        // The serial channel is the second service, so a bridge needs at least two.
                        if (servicesResult.Services.Count > 1)
                        {
                            chatService = servicesResult.Services[1];
                            // An existing socket is reused; DisconnectDevice sets the field to
                            // null, so a new socket is made after a teardown.
                            if(chatSocket == null)
                            {
                                chatSocket = new StreamSocket();
                            }
                            try
                            {  
                                await chatSocket.ConnectAsync(chatService.ConnectionHostName, chatService.ConnectionServiceName);
                            }catch(System.InvalidOperationException ex)
                            {
                                Log.Error("SPP: Connect invalid operation exception: " + ex.Message + "(" + CurrentDeviceName + ")");
                                isConnecting = false;
                                currentDeviceMac = "";
                                // DisconnectDevice tells the listeners that the link is down.
                                DisconnectDevice();
                                return;
                            }catch(Exception ex)
                            {
                                // The HResult only selects a more specific log line; every
                                // exception here ends the same way.
                                if(ex.HResult == -2147014788)
                                {
                                    Log.Error("SPP: No such service is known. The service cannot be found in the specified name space(" + CurrentDeviceName + ")");
                                }
                                isConnecting = false;
                                currentDeviceMac = "";
                                // DisconnectDevice tells the listeners that the link is down.
                                DisconnectDevice();
                                return;
                            }
                            isConnecting = false;
                            // Stored so that a later ConnectDevice call can recognise this link as
                            // still live.
                            currentRemoteServiceName = chatSocket.Information.RemoteServiceName;
                            chatWriter = new DataWriter(chatSocket.OutputStream);

                            
                            chatReader = new DataReader(chatSocket.InputStream);
                            // Partial lets LoadAsync complete with whatever bytes have arrived, up
                            // to the requested count, instead of waiting for the full amount.
                            chatReader.InputStreamOptions = InputStreamOptions.Partial;
                            // Started without await, so the handler goes on to report the
                            // connection while reads run in the background.
                            ReceiveDataLoop();

                            // True is reported only when the socket has a remote address.
                            if (chatSocket.Information.RemoteAddress != null)
                            {
                                if (whenDeviceIsConnected != null)
                                {
                                    whenDeviceIsConnected(true);
                                }
                            }

                        }
                        else
                        {
                            //The specified device does not contain the SPP service.
                            isConnecting = false;
                            currentDeviceMac = "";
                            Log.Info("SPP: GetRfcommServicesAsync count = " + servicesResult.Services.Count + "(" + CurrentDeviceName + ")");

                            if (whenDeviceIsConnected != null)
                            {
                                whenDeviceIsConnected(false);
                            }
                        }
                    }
                    else
                    {
                        isConnecting = false;
                        currentDeviceMac = "";
                        Log.Error("SPP: No device found(" + deviceId + ")");
                        if (whenDeviceIsConnected != null)
                        {
                            whenDeviceIsConnected(false);
                        }
                    }
                };
            }
            catch (Exception ex)
            {
                isConnecting = false;
                currentDeviceMac = "";
                Log.Error("SPP: No device found" + ex.ToString());
                if (whenDeviceIsConnected != null)
                {
                    whenDeviceIsConnected(false);
                }
            }
        }
        /// <summary>
        /// Each pass reads one chunk, then starts a fresh call of itself and breaks, so the while
        /// loop runs once per call and a chain of calls does the reading. The chain ends when
        /// chatReader is null, the stream closes, or an error other than the abort code occurs.
        /// </summary>
        private async void ReceiveDataLoop()
        {
            while (true)
            {
                if(chatReader == null) { break; }

                try
                {
                    // Waits for up to 1024 bytes; a result of 0 means the remote side closed the
                    // stream.
                    uint size = await chatReader.LoadAsync(1024);
                    if (size == 0)
                    {
                        DisconnectDevice();
                        break;
                    }

                    byte[] data = new byte[size];

                    int zeroCount = 0;

                    chatReader.ReadBytes(data);
                    foreach (byte ch in data)
                    {
                        if (ch == 0) zeroCount += 1;
                    }
                    // A chunk made only of zero bytes is dropped and the next read starts; for
                    // example, three bytes 0,0,0 give zeroCount 3, which equals the length.
                    if (zeroCount == data.Length)
                    {
                        ReceiveDataLoop();
                        break;
                    }

                    if (whenReceiveData != null)
                    {
                        // This branch runs only while whenReceiveData is set. Chunks starting with
                        // 'A' never reach that callback; they are only compared with one fixed
                        // pattern, written as the dash-separated hex text that
                        // BitConverter.ToString produces.
                        if (data[0] == 'A')
                        {
                            var result = BitConverter.ToString(data);
                            Console.WriteLine(">>>>>>>>>>>>" + result);
                            if (result == "41-54-2B-52-45-42-4F-4F-54-0D-0A")
                            {
                                // On a match, listeners are told after a 4 second pause on a pool
                                // thread that the link is connected; meanwhile the read chain goes
                                // on.
                                Task.Run(() => {
                                    Thread.Sleep(4000);
                                    Console.WriteLine(DateTime.Now.ToString("G") + "reboot");
                                    if (whenDeviceIsConnected != null)
                                    {
                                        whenDeviceIsConnected(true);
                                    }
                                });
                                
                            }

                        }
                        else
                        {
                            whenReceiveData(data);
                        }

                    }


                    ReceiveDataLoop();
                    break;
                }
                catch (Exception ex)
                {
                    // The remote-disconnect code only changes the log line, then falls through to
                    // the common teardown below.
                    if (ex.HResult == -2147014843)
                    {
                        Log.Error("SPP: Disconnect triggered by remote device(" + CurrentDeviceName + ")");
                    }
                    else if(ex.HResult == -2147023901)
                    {
                        Log.Error("SPP: The I/O operation has been aborted because of either a thread exit or an application request(" + CurrentDeviceName + ")");
                        // After an aborted read, a new read is started and this one ends.
                        ReceiveDataLoop();
                        break;
                    }
                    Log.Error("SPP: ReceiveDataLoop error & Disconnect Device(" + CurrentDeviceName + ")");
                    // If DisconnectDevice has already run, chatReader is null, so the loop just
                    // stops instead of tearing down a second time.
                    if (chatReader != null) {
                        DisconnectDevice();
                        break;
                    } else
                    {
                        break;
                    }
                    
                }
            }
        }

        /// <summary>
        /// Disposes reader, socket, writer and service in turn and nulls each field, so repeated
        /// calls are harmless. Every call ends by reporting false to whenDeviceIsConnected, even
        /// when nothing was open.
        /// </summary>
        public void DisconnectDevice()
        {

            if (chatReader != null)
            {
                chatReader.Dispose();
                chatReader = null;
            }
            if (chatSocket != null)
            {
                chatSocket.Dispose();
                chatSocket = null;
            }
            if (chatWriter != null)
            {
                chatWriter.Dispose();
                chatWriter = null;
            }
            if (chatService != null)
            {
                chatService.Dispose();
                chatService = null;
            }

            // Blocks the calling thread for 200 ms before the false notification is sent.
            Thread.Sleep(200);
            if (whenDeviceIsConnected != null)
            {
                whenDeviceIsConnected(false);
            }
        }

        /// <summary>
        /// Empty data or a missing writer returns without sending and without error. A failed write
        /// logs the bytes as ASCII text and tears the link down.
        /// </summary>
        public async Task SendData(byte[] data)
        {
            try
            {
                if (data.Length == 0 || chatWriter == null) return;

                chatWriter.WriteBytes(data);
                // WriteBytes only fills the writer's buffer; StoreAsync pushes those bytes out to
                // the socket.
                await chatWriter.StoreAsync();
            }
            catch (Exception ex)
            {
                Log.Error("SPP: Send data error(" + Encoding.ASCII.GetString(data) + "): " + ex.Message + "(" + CurrentDeviceName + ")");
                DisconnectDevice();
            }
        }
    }
}
