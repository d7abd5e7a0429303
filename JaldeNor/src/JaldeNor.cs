/*
 * Provides a polling wait flag for reader replies, a single shared key/value settings store kept
 * in an XML file, plain parameter holders for mask, select and memory-read data, and a serial-port
 * device class. AsReaderResultData.StartWait clears its fields and then polls every 10 ms until
 * another thread calls EndWait or the pass limit is reached. AsReaderXmlHandler's read and write
 * calls first make sure the file exists, then scan its Setting elements for a matching key. Writes
 * that find no match fall back to AddXmlNode, which appends a new entry. USBDevice overrides
 * Device, opens the named port at fixed 115200 8N1 settings, and hands each batch of received
 * bytes to the delegate given to SetDelegates.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Threading;


namespace JaldeNor
{
    #region CLASSES
	/*--------------------------------------------------------------------------------
	* Class Name    : AsReaderResultData
	* -------------------------------------------------------------------------------*/
    internal class AsReaderResultData
    {
        //--------------------------------------------------------------------------------
        //   변수(Variable) 선언
        //--------------------------------------------------------------------------------
        #region VARIABLES
        public int maxWaitPacket = 100;
        /// <summary>
        /// Zero while waiting; any nonzero value, as set by EndWait, ends the StartWait loop with
        /// success.
        /// </summary>
        public int waitPacket;
        public string waitString;
        public byte[] waitBytes;
        /// <summary>
        /// Holds the outcome of the most recent StartWait, the same value that call returned.
        /// </summary>
        public bool isWaitSuccess;
        public AsPacket.PropertyType propertyType;
        #endregion
        //--------------------------------------------------------------------------------
        // 생성자
        //--------------------------------------------------------------------------------
        #region CONSTRUCTOR

        public AsReaderResultData(AsPacket.PropertyType type)
        {
            // maxWaitPacket is set back to 100 here, the same as its initializer, so a different
            // timeout must be assigned after construction.
            waitPacket = 0;
            maxWaitPacket = 100;
            waitString = null;
            waitBytes = null;
            propertyType = type;
        }

        #endregion


        //--------------------------------------------------------------------------------
        // Function Name    : StartWait
        //--------------------------------------------------------------------------------
        public bool StartWait()
        {
            // Blocks the calling thread. With maxWaitPacket at 100, passes i = 1 to 99 each sleep
            // 10 ms, and pass 100 checks the flag and then stops without sleeping, so the wait
            // lasts about 990 ms plus scheduling delay.
            try
            {
                // Clearing waitPacket here means an EndWait made before StartWait starts is lost,
                // so the signal must come after this reset.
                waitPacket = 0;
                waitString = null;
                waitBytes = null;

                int i = 0;
                isWaitSuccess = false;
                while (true)
                {
                    i += 1;
                    // The flag is tested before the limit on each pass, so an EndWait that lands
                    // during the last sleep still counts as success.
                    if (waitPacket != 0)
                    {
                        isWaitSuccess = true;
                        break;
                    }

                    // If maxWaitPacket is 0 or 1, the first pass stops with no sleep, so the call
                    // only succeeds if the flag was already set.
                    if (i >= maxWaitPacket)
                    {
                        isWaitSuccess = false;
                        break;
                    }
                    Thread.Sleep(10);
                }
                return isWaitSuccess;
            }
            catch (Exception ex)
            {
                // Any exception is printed and reported as a failed wait.
                Console.WriteLine("Error: StartWait() - " + ex.ToString());
                return false;
            }
        }

        //--------------------------------------------------------------------------------
        // Function Name    : EndWait()
        //--------------------------------------------------------------------------------
        public void EndWait()
        {

            try
            {
                // Meant to be called from another thread, such as a receive handler; the polling
                // loop in StartWait sees the 1 on its next pass and returns true.
                waitPacket = 1;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: EndWait() - " + ex.ToString());
            }
        }
    }

    /*
    *--------------------------------------------------------------------------------
     * Class Name    : AsReaderXmlHandler
     * -------------------------------------------------------------------------------*/
    public class AsReaderXmlHandler {
        //--------------------------------------------------------------------------------
        //   변수(Variable) 선언
        //--------------------------------------------------------------------------------
        #region VARIABLES
        private static AsReaderXmlHandler _sharedAsReaderXmlHandler = null;

        /// <summary>
        /// A relative name, so the file is looked up in the process's current working directory.
        /// </summary>
        private readonly string defineXmlName = "JaldeNor.xml";

        /// <summary>
        /// Key strings that callers can pass to ReadXmlFile and WriteXmlFile.
        /// </summary>
        public readonly string defineMaskType = "MASK_TYPE";
        public readonly string defineMaskEPCCount = "MASK_EPC_COUNT";
        public readonly string defineMaskEPCParam = "MASK_EPC_PARAM";
        public readonly string defineMaskEPCMatchMode = "MASK_EPC_MATCH_MODE";

        public readonly string defineMaskSelectUse = "MASK_SELECT_USE";
        public readonly string defineMaskSelectTarget = "MASK_SELECT_TARGET";
        public readonly string defineMaskSelectAction = "MASK_SELECT_ACTION";

        public readonly string defineMaskSelectBank = "MASK_SELECT_BANK";
        public readonly string defineMaskSelectOffset = "MASK_SELECT_OFF_SET";
        public readonly string defineMaskSelectMaskData = "MASK_SELECT_MASK_DATA";
        public readonly string defineMaskSelectFlag = "MASK_SELECT_FLAG";
        #endregion


        //--------------------------------------------------------------------------------
        // 생성자
        //--------------------------------------------------------------------------------
        #region CONSTRUCTOR
        private AsReaderXmlHandler()
        {
        }

        #endregion

        //--------------------------------------------------------------------------------
        // Function Name    : SharedAsReaderXmlHandler()
        //--------------------------------------------------------------------------------
        public static AsReaderXmlHandler SharedAsReaderXmlHandler()
        {
            // Creates the single instance on the first call and returns that same instance on
            // every later call.
            if (_sharedAsReaderXmlHandler == null)
            {
                _sharedAsReaderXmlHandler = new AsReaderXmlHandler();
            }
            return _sharedAsReaderXmlHandler;
        }

        //--------------------------------------------------------------------------------
        // Function Name    : public CreateXmlFile(void)
        //--------------------------------------------------------------------------------
        public void CreateXmlFile()
        {
            // A new document is written only when the file is missing. An existing file is left as
            // it is, even if it is malformed, in which case the later Load calls throw and their
            // callers catch the exception.
            try
            {
                    XDocument doc = new XDocument();
                if (File.Exists(defineXmlName) == false)
                {

                    // The saved layout is a Settings root holding Setting elements, each with a
                    // key child and a values child; the first entry has key FIRST_LOAD and value
                    // TRUE.
                    var settings = new XElement("Settings");

                    // The outer XElement constructor copies the inner Setting element, so setting
                    // holds the same content.
                    var setting = new XElement(
                        new XElement("Setting",
                            new XElement("key", "FIRST_LOAD"),
                            new XElement("values", "TRUE")
                            )
                    );

                    settings.Add(setting);
                    doc.Add(settings);
                    doc.Save(defineXmlName);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: CreateXmlFile() - " + ex.ToString());
            }
        }

        //--------------------------------------------------------------------------------
        // Function Name    : public string ReadXmlFile(string key)
        //--------------------------------------------------------------------------------
        public string ReadXmlFile(string key)
        {
            try
            {
                // Because of this call, a first read on a fresh directory creates the file, so
                // ReadXmlFile("FIRST_LOAD") then returns "TRUE".
                CreateXmlFile();

                // Load returns the root Settings element, so Elements("Setting") below yields its
                // direct Setting children.
                XElement doc = XElement.Load(defineXmlName);
                IEnumerable<XElement> result = from ele in doc.Elements("Setting") select ele;

                // The first matching Setting wins; with duplicate keys, later entries are never
                // read.
                foreach (XElement settings in result)
                {
                    // A Setting without a key or values child makes Element return null, and
                    // reading .Value then throws; the catch below turns this into an empty string.
                    if (settings.Element("key").Value == key)
                    {
                        return settings.Element("values").Value;
                    }
                }
                // An empty string is returned both for a missing key and for an error, so the
                // caller cannot tell these apart from a stored empty value.
                return "";
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: ReadXmlFile(" + key + ") - " + ex.ToString());
                return "";
            }
        }

        //--------------------------------------------------------------------------------
        // Function Name    : public WriteXmlFile(string key, string value)
        //--------------------------------------------------------------------------------
        public void WriteXmlFile(string key, string value)
        {
            try
            {
                // As in ReadXmlFile, this makes sure a file exists before it is loaded.
                CreateXmlFile();

                XElement doc = XElement.Load(defineXmlName);
                IEnumerable<XElement> result = from ele in doc.Elements("Setting") select ele;

                bool isSuccess = false;
                // Only the first Setting with a matching key is changed; any duplicates after it
                // keep their old values.
                foreach (XElement settings in result)
                {
                    if (settings.Element("key").Value == key)
                    {
                        settings.Element("values").Value = value;
                        isSuccess = true;
                        // Saving and returning at once means the isSuccess check below is only
                        // reached when no key matched.
                        doc.Save(defineXmlName);
                        return;
                    }
                }

                if (isSuccess == false)
                {
                    // AddXmlNode loads the file from disk again, so the copy loaded here is
                    // discarded; nothing in it was changed.
                    AddXmlNode(key, value);
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: WriteXmlFile(" + key + "," + value + ") - " + ex.ToString());
            }
        }

        //--------------------------------------------------------------------------------
        // Function Name    : public AddXmlNode(string key, string value)
        //--------------------------------------------------------------------------------
        public void AddXmlNode(string key, string value)
        {
            try
            {
                // Does not call CreateXmlFile and does not check for duplicates. Called directly
                // with a missing file, Load throws and the error is printed. Called with a key
                // that already exists, it adds a second Setting, and ReadXmlFile still returns the
                // first one's value.
                XElement doc = XElement.Load(defineXmlName);
                // The outer constructor copies the inner Setting element, as in CreateXmlFile, so
                // the added element carries this key and value.
                XElement setting = new XElement(
                    new XElement("Setting",
                        new XElement("key", key),
                        new XElement("values", value)
                        )
                );
                // The new entry becomes the last child of the Settings root, after all existing
                // entries.
                doc.Add(setting);
                doc.Save(defineXmlName);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: AddXmlNode(" + key + "," + value + ") - " + ex.ToString());
            }
        }
    }

    /*--------------------------------------------------------------------------------
	*  Class Name   : AsSelectMaskEPCParam
	*  Description  : EPC 마스크 정보 파라미터
	* -------------------------------------------------------------------------------*/
    public class AsSelectMaskEPCParam
    {
        //-------------------------------------------------------------------------
        // 변수(Variable) 선언 : AsSelectMaskEPCParam
        //-------------------------------------------------------------------------
        public int Offset { get; set; }
        /// <summary>
        /// Plain data holders with no checks on set, so Offset, Length and Mask may disagree; any
        /// checking is left to the code that uses them.
        /// </summary>
        public int Length { get; set; }
        public string Mask { get; set; }
    }

    /*
	*--------------------------------------------------------------------------------
	*  Class Name : AsReadMemoryParam
	* -------------------------------------------------------------------------------*/
    public class AsReadMemoryParam
    {
        //-------------------------------------------------------------------------
        // 변수(Variable) 선언 : AsReadMemoryParam
        //-------------------------------------------------------------------------
        public string tag { get; set; }
        public string msg { get; set; }
        public Byte[] words { get; set; }
        public AsPacket.ResultCode code { set; get; }
    }

    /*
	*--------------------------------------------------------------------------------
	* Class Name   : AsSelectMaskParam
	* Description  : Register Mask 및 Select 관련 파라미터
	* -------------------------------------------------------------------------------*/
    public class AsSelectMaskParam
    {
        //-------------------------------------------------------------------------
        // 변수(Variable) 선언 : AsSelectMaskParam
        //-------------------------------------------------------------------------
        public int Index { get; set; }
        // Memory의 Offset
        public int Offset { get; set; }
        // Memory Bank 타입
        public AsPacket.MemoryBank Bank { get; set; }
        // Target 타입
        public AsPacket.MaskTargetType Target { get; set; }
        // Action 타입
        public AsPacket.MaskActionType Action { get; set; }
        /// <summary>
        /// As with the other parameter classes, nothing here ties Length to the contents of Mask.
        /// </summary>
        public int Length { get; set; }
        public string Mask { get; set; }
        // SELECT 또는 MASK 사용여부
        public bool Used { get; set; }
    }

    #endregion


    #region DEVICE_CLASS

    /*
	*--------------------------------------------------------------------------------
	* Class Name   : Device
	* Description  : Device 클래스
	* -------------------------------------------------------------------------------*/
    public class Device
    {
        //-------------------------------------------------------------------------
        // Function Name   : Connect()
        // Return       : 
        //                  - int : 
        //-------------------------------------------------------------------------
        public virtual int Connect()
        {
            // The base does nothing and returns 0, the value USBDevice uses for failure, so a
            // plain Device never reports a connection.
            return 0;
        }

        //-------------------------------------------------------------------------
        // Function Name   : DisConnect()
        // Return       : 
        //                  - int : 
        //-------------------------------------------------------------------------
        public virtual int DisConnect()
        {
            // Returns 0 like Connect; USBDevice returns 1 on success.
            return 0;
        }

        //-------------------------------------------------------------------------
        // Function Name   : ReceivedData(byte[])
        // Parameter        : 
        //                  - byte[] : data
        //-------------------------------------------------------------------------
        public virtual void ReceivedData(byte[] data)
        {
        }
        //-------------------------------------------------------------------------
        // Function Name   : SendData(byte[])
        // Parameter        : 
        //                  - byte[] : sendData
        // Return       : 
        //                  - int : 
        //-------------------------------------------------------------------------
        public virtual int SendData(byte[] sendData)
        {
            // Sends nothing and returns 0, the failure value used by USBDevice.
            return 0;
        }
    }


    /*
	*--------------------------------------------------------------------------------
	* Class Name   : UsbDevice
	* Description  : UsbDevice 클래스
	* -------------------------------------------------------------------------------*/
    public class USBDevice : Device
    {
        //--------------------------------------------------------------------------------
        //   변수(Variable) 선언 : USBDevice
        //--------------------------------------------------------------------------------
        #region VARIABLES

        private readonly int CurrentBaud = 115200;
        /// <summary>
        /// Together with CurrentBaud, these fixed fields give 115200 baud, 8 data bits, 1 stop bit
        /// and no parity; they are applied on every Connect.
        /// </summary>
        private readonly int CurrentDataBits = 8;
        private readonly StopBits CurrentStopBits = StopBits.One;
        private readonly Parity CurrentParity = Parity.None;
        /// <summary>
        /// Only overwritten by Connect once portName is found among the system's port names.
        /// </summary>
        private string CurrentPort = "COM1";
        /// <summary>
        /// Stays null until the first Connect that has a non-empty port name; SendData and
        /// DisConnect check for null before using it.
        /// </summary>
        private SerialPort CurrentSerial = null;

        public delegate void ReceivedUSBData(byte[] readData);

        /// <summary>
        /// Invoked from DataReceivedEvent, which SerialPort raises on a worker thread, so the
        /// handler must not assume it runs on the caller's thread.
        /// </summary>
        public ReceivedUSBData receivedUSBData;

        /// <summary>
        /// Fixed at construction; every Connect tries this same name.
        /// </summary>
        private string portName;

        #endregion

        //--------------------------------------------------------------------------------
        // 생성자
        //--------------------------------------------------------------------------------
        #region CONSTRUCTOR
        public USBDevice(string curPortName)
        {
            portName = curPortName;
        }

        #endregion

        //-------------------------------------------------------------------------
        // Function Name   : SetDelegates(ReceivedUSBData)
        // Parameter        : 
        //                  - ReceivedUSBData
        //-------------------------------------------------------------------------
        public void SetDelegates(ReceivedUSBData receivedData)
        {
            // Assigns the handler instead of adding it, so any handler set earlier is replaced;
            // passing null stops delivery.
            receivedUSBData = receivedData;
        }

        //-------------------------------------------------------------------------
        // Function Name   : Connect()
        // Return       : 
        //                  - int : 
        //-------------------------------------------------------------------------
        public override int Connect()
        {
            try
            {
                // A null or empty name returns 0 at once, leaving any existing port untouched.
                if ((portName == null) || (portName.Length == 0))
                {
                    return 0;
                }

                // On reconnect the old port is closed and its object dropped, so event handlers
                // attached to it are not carried over.
                if (CurrentSerial != null)
                {
                    DisConnect();
                    CurrentSerial = null;
                }

                if (CurrentSerial == null)
                {
                    CurrentSerial = new SerialPort();
                }

                bool portFound = false;

                // The names are compared with ==, which is exact and case-sensitive, so "com3"
                // does not match "COM3".
                foreach (string name in SerialPort.GetPortNames())
                {
                    if (portName == name)
                    {
                        portFound = true;
                    }
                }

                // On this path CurrentSerial has already been replaced by a new, unopened
                // SerialPort, so an earlier open port is already closed.
                if (!portFound)
                {
                    return 0;
                }

                CurrentPort = portName;

                // All port settings are assigned before Open, so they take effect when the port
                // opens.
                CurrentSerial.PortName = CurrentPort;
                CurrentSerial.BaudRate = CurrentBaud;
                CurrentSerial.DataBits = CurrentDataBits;
                CurrentSerial.StopBits = CurrentStopBits;
                CurrentSerial.Parity = CurrentParity;
                // The read timeout is infinite. Read in DataReceivedEvent asks only for
                // BytesToRead, so it does not block.
                CurrentSerial.ReadTimeout = SerialPort.InfiniteTimeout; // -1인 경우 TimeOut무시하고 DataReceived return 함

                CurrentSerial.Handshake = Handshake.None;
                // Keeps 0x00 bytes in the received data instead of dropping them, so binary
                // packets arrive whole.
                CurrentSerial.DiscardNull = false;

                // The handlers are attached to the fresh SerialPort object created above, so each
                // port object gets exactly one set.
                CurrentSerial.ErrorReceived += new SerialErrorReceivedEventHandler(ErrorEvent);
                CurrentSerial.DataReceived += new SerialDataReceivedEventHandler(DataReceivedEvent);
                CurrentSerial.PinChanged += new SerialPinChangedEventHandler(PinChangedEvent);

                // Open throws if the port is in use or cannot be opened; the catch below then
                // returns 0.
                CurrentSerial.Open();

                // Discards anything buffered before or during opening, so the first
                // DataReceivedEvent only delivers data that arrives afterwards.
                CurrentSerial.DiscardInBuffer();
                CurrentSerial.DiscardOutBuffer();

                if (CurrentSerial.IsOpen == false)
                {
                    return 0;
                }
                // Returns 1 for success and 0 for every failure path, matching the other
                // overrides.
                return 1;		// success connect 
            }
            catch (Exception ee)
            {
                Console.WriteLine("Error: USB_Open(" + portName + ") - " + ee.ToString());
                return 0;
            }
        }

        //-------------------------------------------------------------------------
        // Function Name   : DisConnect()
        // Return       : 
        //                  - int : 
        //-------------------------------------------------------------------------
        public override int DisConnect()
        {
            try
            {
                // When no port was ever created, or it is already closed, nothing is done and 1 is
                // still returned, so repeated calls report success.
                if ((CurrentSerial != null) && (CurrentSerial.IsOpen == true))
                {
                    CurrentSerial.DiscardInBuffer();
                    CurrentSerial.DiscardOutBuffer();
                    CurrentSerial.Close();
                }
                return 1;
            }
            catch (Exception ee)
            {
                Console.WriteLine("Error: USB_Close() - " + ee.ToString());
                return 0;
            }
        }

        //-------------------------------------------------------------------------
        // Function Name   : SendData(byte[])
        // Parameter        : 
        //                  - byte[] : sendData
        // Return       : 
        //                  - int : 
        //-------------------------------------------------------------------------
        public override int SendData(byte[] buffer)
        {
            try
            {
                if ((CurrentSerial != null) && (CurrentSerial.IsOpen == true))
                {
                    // Sends the whole buffer. A null buffer throws on Length inside the try, so
                    // the call prints an error and returns 0.
                    CurrentSerial.Write(buffer, 0, buffer.Length);
                }
                else
                {
                    // Returns 0 when Connect has not succeeded or the port was closed.
                    return 0;
                }
            }
            catch (Exception ee)
            {
                Console.WriteLine("Error: USB_Write(" + buffer + ") - " + ee.ToString());
                return 0;
            }
            return 1;
        }

        //-------------------------------------------------------------------------
        // Function Name   : ErrorEvent(object sender, SerialErrorReceivedEventArgs e)
        //-------------------------------------------------------------------------
        public void ErrorEvent(object sender, SerialErrorReceivedEventArgs e)
        {
            // Serial line errors are only printed; nothing is reported to the receive delegate.
            Console.WriteLine("ErrorEvent  " + e);
        }

        //-------------------------------------------------------------------------
        // Function Name   : DataReceivedEvent(object sender, SerialDataReceivedEventArgs e)
        //-------------------------------------------------------------------------
        public void DataReceivedEvent(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // The count is taken once, so bytes that arrive later are delivered by a later
                // event. No framing is done here, so one packet may be split across calls, or
                // several may arrive in one.
                int nMaxSize = CurrentSerial.BytesToRead;

                // For example, if BytesToRead is 12 and Read returns 12, the handler gets all 12
                // bytes; if Read returns fewer, the resize below trims the array to that count.
                byte[] readBuffer = new byte[nMaxSize];

                // Only the bytes Read returns are passed on, and when BytesToRead is 0 an empty
                // array is passed.
                Array.Resize(ref readBuffer, CurrentSerial.Read(readBuffer, 0, nMaxSize));

                // The handler runs on the serial event thread; any exception it throws is caught
                // and printed below, so it is not passed on to SerialPort.
                if (receivedUSBData != null)
                {
                    receivedUSBData?.Invoke(readBuffer);
                }
            }
            catch (Exception ee)
            {
                Console.WriteLine("Error: DataReceivedEvent() - " + ee.ToString());
            }
        }
        //-------------------------------------------------------------------------
        // Function Name   : PinChangedEvent(object sender, SerialPinChangedEventArgs e)
        //-------------------------------------------------------------------------
        public void PinChangedEvent(object sender, SerialPinChangedEventArgs e)
        {
            // Pin changes are only printed and have no other effect on the connection.
            Console.WriteLine("PinChangedEvent  " + e);
        }
    }

    #endregion
}
