/*
 * Wraps the object returned by FenviRix.DalreNor.SharedDalreNor so that one Bluetooth device works
 * through the Device base class. Connect attaches private handlers to that object and then asks it
 * to connect. Each Connect call overwrites the handlers set by any earlier assignment on the same
 * object. The handlers pass events on to the public delegate fields, which SetDelegates fills in,
 * and they update a connection status number. Incoming data is checked against a list of reply
 * prefixes: matching replies are dropped and everything else goes to the caller unchanged.
 */
using System;

using FenviRix;
using JaldeNor;

namespace JaldeNor
{
	public class DalreNorDevice: Device
	{
		public delegate void WhenReceivedBridgeData(byte[] data);

		public delegate void WhenDalreNorDeviceIsConnected(bool isConnected);

		public delegate void WhenDeviceConnected(bool isConnected,string accessoryDeviceName);

		public delegate void WhenReceivedDalreNorBattery(int battery);

		public delegate void WhenReceivedDalreNorFirmWareVersion(string firmWareVersion);

		public delegate void WhenReceivedDalreNorHardWareVersion(string hardWareVersion);

		public delegate void WhenReceivedDalreNorSerialNumber(string serialNumber);

		// WhenReceivedBridgeData
		public WhenReceivedBridgeData receivedDalreNorData;

		// WhenDalreNorDeviceIsConnected
		public WhenDalreNorDeviceIsConnected whenDalreNorDeviceIsConnected;

		// WhenReceivedDalreNorBattery
		public WhenReceivedDalreNorBattery whenReceivedDalreNorBattery;

		// WhenReceivedDalreNorFirmWareVersion
		public WhenReceivedDalreNorFirmWareVersion whenReceivedDalreNorFirmWareVersion;

		// WhenReceivedDalreNorHardWareVersion
		public WhenReceivedDalreNorHardWareVersion whenReceivedDalreNorHardWareVersion;

		// WhenReceivedDalreNorSerialNumber
		public WhenReceivedDalreNorSerialNumber whenReceivedDalreNorSerialNumber;

		// WhenDeviceConnected
		public WhenDeviceConnected whenDeviceConnected;

		/// <summary>
		/// Holds the device given to the constructor; it is used only when Connect runs.
		/// </summary>
		private FenviRix.BluetoothDevice CurrentBluetoothDevice;
		/// <summary>
		/// Set to 1 by Connect and 3 by DisConnect. It becomes 2 only when DeviceConnected reports
		/// true, and 0 when either connection callback reports false.
		/// </summary>
		private int _connectStatus;
		/// <summary>
		/// Field initializers run before the constructor body, so the instance is fetched before
		/// CurrentBluetoothDevice is assigned.
		/// </summary>
		private FenviRix.DalreNor DalreNorInstance = FenviRix.DalreNor.SharedDalreNor();

		public int DalreNorConnStatus {
			get {
				return _connectStatus;
			}
		}

		public DalreNorDevice (FenviRix.BluetoothDevice bluetoothDevice):base()
		{
			CurrentBluetoothDevice = bluetoothDevice;
		}

		/// <summary>
		/// Replaces all seven delegates at once. A null argument clears that delegate, and the
		/// matching handler then skips forwarding because each one checks for null.
		/// </summary>
		public void SetDelegates(WhenReceivedBridgeData receivedDalrenorData,WhenDalreNorDeviceIsConnected dalreNorDeviceIsConnected,
			                        WhenDeviceConnected deviceConnected,WhenReceivedDalreNorBattery receivedDalreNorBattery,
			                        WhenReceivedDalreNorFirmWareVersion receivedDalreNorFirmWareVersion,WhenReceivedDalreNorHardWareVersion receivedDalreNorHardWareVersion,
			                        WhenReceivedDalreNorSerialNumber receivedDalreNorSerialNumber)
		{
			receivedDalreNorData = receivedDalrenorData;
			whenDalreNorDeviceIsConnected = dalreNorDeviceIsConnected;
			whenDeviceConnected = deviceConnected;
			whenReceivedDalreNorBattery = receivedDalreNorBattery;
			whenReceivedDalreNorFirmWareVersion = receivedDalreNorFirmWareVersion;
			whenReceivedDalreNorHardWareVersion = receivedDalreNorHardWareVersion;
			whenReceivedDalreNorSerialNumber = receivedDalreNorSerialNumber;
		}

		/// <summary>
		/// The handlers are attached before DalreNorInstance.Connect so that callbacks raised while
		/// connecting reach this object. The method returns 0 without checking anything.
		/// </summary>
		public override int Connect()
		{
			_connectStatus = 1;
			DalreNorInstance.whenReceivedData = new FenviRix.DalreNor.WhenReceivedData (WhenReceivedData);
			DalreNorInstance.whenDalreNorIsConnected = new FenviRix.DalreNor.WhenDalreNorIsConnected (WhenIsConnected);
			DalreNorInstance.whenDeviceConnected = new FenviRix.DalreNor.WhenDeviceConnected (DeviceConnected);
			DalreNorInstance.whenReceivedDalreNorBattery = new FenviRix.DalreNor.WhenReceivedDalreNorBattery (ReceivedDalreNorBattery);
			DalreNorInstance.whenReceivedDalreNorFirmWareVersion = new FenviRix.DalreNor.WhenReceivedDalreNorFirmWareVersion (ReceivedDalreNorFirmWareVersion);
			DalreNorInstance.whenReceivedDalreNorHardWareVersion = new FenviRix.DalreNor.WhenReceivedDalreNorHardWareVersion (ReceivedDalreNorHardWareVersion);
			DalreNorInstance.whenReceivedDalreNorSerialNumber = new FenviRix.DalreNor.WhenReceivedDalreNorSerialNumber (ReceivedDalreNorSerialNumber);
			DalreNorInstance.Connect(CurrentBluetoothDevice);
			return 0;
		}

		public override int DisConnect()
		{
			// If a false connection callback arrives later, it will overwrite this 3 with 0.
			_connectStatus = 3;
			DalreNorInstance.Disconnect();
			return 0;
		}

		public override int SendData(byte[] sendData)
		{
			// Logs the outgoing bytes as hex, and the method returns 1 without checking anything.
			System.Console.WriteLine("S: " + BitConverter.ToString(sendData));
			DalreNorInstance.SendData(sendData);
			return 0x01;
		}
			
		/// <summary>
		/// This calls the bridge's battery interval request. The value arrives later through
		/// whenReceivedDalreNorBattery.
		/// </summary>
		public void GetDalreNorBattery()
		{
			DalreNorInstance.GetBatteryInterval();
		}

		public void GetFirmwareVersion()
		{
			DalreNorInstance.GetFirmwareVersion();
		}

		public void GetHardwareVersion()
		{
			DalreNorInstance.GetHardwareVersion();
		}

		public void GetSerialNumber()
		{
			DalreNorInstance.GetSerialNumber();
		}


		/// <summary>
		/// The caller's delegate runs before the status changes. This callback never sets status 2;
		/// only DeviceConnected does.
		/// </summary>
		private void WhenIsConnected(bool isConnected)
		{
			if (whenDalreNorDeviceIsConnected != null)
			{
				whenDalreNorDeviceIsConnected(isConnected);
			}

			if (!isConnected)
			{
				_connectStatus = 0;
			}
			if (isConnected)
			{
				// Blocks the thread that delivered the callback for one second before sending
				// ">dS\r\n". The reply to it begins with ">dS" and is dropped by WhenReceivedData.
				System.Threading.Thread.Sleep(1000);
				SendData(new byte[]
				{
					(byte)'>',(byte)'d', (byte)'S', (byte)'\r', (byte)'\n'
				});
			}
		}

		private void WhenReceivedData(byte[] data) 
		{
			// Prints the bytes as spaced hex, so the bytes 0x3E 0x72 appear as "3E 72".
			System.Console.WriteLine(BitConverter.ToString(data).Replace("-"," "));

			string readerDataString = System.Text.Encoding.ASCII.GetString(data);
			// Drops any chunk that starts with one of these twelve three-character prefixes. The
			// comparison is case-sensitive, which is why ">ds" and ">dS" are listed separately.
			// For example, ">rv..." is dropped while ">f..." is forwarded.
			if (readerDataString.StartsWith(">rv") || readerDataString.StartsWith(">re") || readerDataString.StartsWith(">rh") || 
				readerDataString.StartsWith(">rs") || readerDataString.StartsWith(">rY") || readerDataString.StartsWith(">Wy") || 
				readerDataString.StartsWith(">rT") || readerDataString.StartsWith(">Wt") || readerDataString.StartsWith(">rK") || 
				readerDataString.StartsWith (">Wk") ||readerDataString.StartsWith (">ds") || readerDataString.StartsWith (">dS")) {
				return;
			}
			if (receivedDalreNorData != null)
			{
				receivedDalreNorData(data);
			}
		}

		/// <summary>
		/// The caller's delegate runs first, then the status becomes 2 on true and 0 on false.
		/// </summary>
		private void DeviceConnected(bool isConnected, string deviceName)
		{
			if (whenDeviceConnected != null)
			{
				whenDeviceConnected(isConnected,deviceName);
			}

			if (!isConnected)
			{
				_connectStatus = 0;
			}
			else
			{
				_connectStatus = 2;
			}
		}

		private void ReceivedDalreNorBattery(int battery)
		{
			if (whenReceivedDalreNorBattery != null)
			{
				whenReceivedDalreNorBattery(battery);
			}
		}

		private void ReceivedDalreNorFirmWareVersion(string firmWareVersion)
		{
			if(whenReceivedDalreNorFirmWareVersion != null)
			{
				// Logging happens only when a delegate is set, because it sits inside the null
				// check.
				System.Console.WriteLine ("ReceivedDalreNorFirmWareVersion: " + firmWareVersion);
				whenReceivedDalreNorFirmWareVersion(firmWareVersion);
			}
		}

		private void ReceivedDalreNorHardWareVersion(string hardWareVersion)
		{
			if (whenReceivedDalreNorHardWareVersion != null) {
				whenReceivedDalreNorHardWareVersion(hardWareVersion);
			}
		}

		private void ReceivedDalreNorSerialNumber(string serialNumber)
		{
			if (whenReceivedDalreNorSerialNumber != null) {
				whenReceivedDalreNorSerialNumber (serialNumber);
			}
		}


	}
}
