using System;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using Dormelia.Utils;
using Dormelia.WinUSB;
using static Dormelia.CX.CXFramer;

namespace Dormelia.CX
{
    // =========================================================================
    /// <summary>
    /// CXException, CXCom exception are always CXException exception classes.
    /// </summary>
    // =========================================================================
    public class CXException : Exception
    {
        /// <summary>
        /// CXException
        /// Constructor
        /// </summary>
        public CXException(string Format, params object[] Args)
            : base(String.Format(Format, Args))
        { }

        /// <summary>
        /// CXException.ToString
        /// Override method ToString
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return "CXException: " + this.Message;
        }
    }

    // =========================================================================
    /// <summary>
    /// CXUSBAsync
    /// Utilizes CXWinUsb to provide an asynchronous class for communication to a 
    /// device.
    /// </summary>
    // =========================================================================
    internal class CXUSBAsync
    {
        // ---- constants ----------------------------------------------------------
        private const int KeepAliveSendInterval = 2500;

        // ---- private data members -----------------------------------------------
        private CXWinUsb cx = new CXWinUsb();                       // Cy to USB interface class
        private Thread ReadProc = null;                             // Read data thread
        private ManualResetEvent ReadShutdown = new ManualResetEvent(false); // Read auto reset event
        private List<byte[]> RXList = new List<byte[]>();      // List of RX data 
        /// <summary>
        /// Guards cx, RXList and the timer across the caller, the reader thread and the keep-alive
        /// callback.
        /// </summary>
        private object USBLock = new object();                      // Lock
        /// <summary>
        /// Manual reset event: the reader sets it when a chunk is queued, and only ReceiveData
        /// resets it, when it drains the list.
        /// </summary>
        private ManualResetEvent RXSem = new ManualResetEvent(false);// Used to signal the mail thread
        private System.Threading.Timer TXKeepAlive = null;          // TX keep alive message

        private CXWinUsb.CXOverlapped[] BGReaderOverlapped = null;  // Background reader data

        // ---- public static methods ----------------------------------------------
        /// <summary>
        /// IsConnected
        /// Returns connected state of USB Device
        /// </summary>
        /// <returns>T=Device connectected, F=Device not connected</returns>
        public bool IsConnected()
        {
            lock (USBLock)
            {
                return (cx.Connected);
            }
        }

        /// <summary>
        /// TestDisconnect
        /// Checks the connection state, and aborts the read thread if failed.
        /// </summary>
        /// <returns></returns>
        private bool TestDisconnect()
        {
            // A link counts as up only while the read thread is alive and has not signalled
            // shutdown. That thread signals shutdown when it times out or a read fails, and a
            // failed keep-alive write signals it too, so any of these makes the link down here.
            if ((IsConnected() && (ReadProc != null) && ReadProc.IsAlive)
                && (!ReadShutdown.WaitOne(0, false)))
            {
                return true;
            }
            else
            {
                // A half-dead link is torn down, so the next Connect starts clean instead of
                // failing with "already connected".
                Disconnect();
                return false;
            }
        }

        /// <summary>
        /// ThreadExit
        /// Force the read thread to an exit.
        /// </summary>
        private void ThreadExit()
        {
            ReadShutdown.Set();
        }

        // ---- Connect management -------------------------------------------------
        /// <summary>
        /// Connect
        /// Connect to a device
        /// </summary>
        /// <param name="Device"></param>
        public void Connect(string Device)
        {
            byte[] Buf;

            if (TestDisconnect())
                throw new CXException("CXUSBAsync.Connect: Device already connected.");

            SRDebug.DebugPrint(1, "CXUSBAsync.Connect: Device = {0}", Device);

            lock (USBLock)
            {
                try
                {
                    // Connect to device
                    cx.Connect(Device);
                    SRDebug.DebugPrint(1, "CXUSBAsync.Connect: Connected to = {0}", Device);

                    // Send Connect request
                    Buf = cx.ControlRead(CXWinUsb.ControlType.Vendor, CXWinUsb.ControlRecipient.Device, 1, 1, 0);
                    SRDebug.DebugDumpHex(2, "CXUSBAsync.Connect: connect vendor resuest", Buf);

                    // Check response
                    if (Buf.Length < 1)
                    {
                        throw new CXException("CXUSBAsync.Connect: Timeout connecting to device.");
                    }
                    if (Buf[0] != 1)
                        throw new CXException("CXUSBAsync.Connect: Could not connect to device, device busy.");
                    SRDebug.DebugPrint(1, "CXUSBAsync.Connect: ControlRead = {0}", Buf[0]);

                    // The queue and both events are reset before the thread starts. A stale RXSem
                    // or ReadShutdown left from a previous session would otherwise wake
                    // ReceiveData with no data or stop the new reader at once.
                    RXList.Clear();
                    // Four overlapped reads stay pending so data keeps arriving while one
                    // completed buffer is handled. ReadThread fills the slots.
                    BGReaderOverlapped = new CXWinUsb.CXOverlapped[4];
                    RXSem.Reset();
                    ReadShutdown.Reset();
                    ReadProc = new Thread(new ThreadStart(ReadThread));
                    // A background thread never keeps the process alive.
                    ReadProc.IsBackground = true;
                    ReadProc.Start();
                    SRDebug.DebugPrint(1, "CXUSBAsync.Connect: ReadProc");
                    // This is a one-shot timer with its period set to Infinite. It is re-armed
                    // after each write, so a keep-alive goes out only after 2500 ms with no
                    // transmit.
                    TXKeepAlive = new System.Threading.Timer(new TimerCallback(SendKeepAlive), null, KeepAliveSendInterval, System.Threading.Timeout.Infinite);
                    SRDebug.DebugPrint(1, "CXUSBAsync.Connect: TXKeepAlive");
                }
                catch (Exception ex)
                {
                    // The partial setup (timer, thread, handle) is undone before rethrowing.
                    // Calling Disconnect re-enters USBLock, which Monitor allows on the same
                    // thread.
                    Disconnect();
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Disconnect
        /// Disconnect from device.
        /// Disconnect device and clear receive buffer.
        /// Stop read thread.
        /// </summary>
        public void Disconnect()
        {
            int i;

            // The keep-alive timer is stopped first so it cannot fire during teardown.
            lock (USBLock)
            {
                if (TXKeepAlive != null)
                {
                    TXKeepAlive.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                    TXKeepAlive.Dispose();
                    TXKeepAlive = null;
                }

                // The close request is best effort. A failure is only logged, because the device
                // may already be gone.
                if (cx.Connected)
                {
                    try
                    {
                        cx.ControlRead(CXWinUsb.ControlType.Vendor, CXWinUsb.ControlRecipient.Device, 1, 0, 0);
                    }
                    catch (Exception ex)
                    {
                        SRDebug.DebugPrint(1, "CXUSBAsync.Disconnect: {0}", ex.Message);
                    }
                }
            }

            // The reader is joined outside USBLock because ReadThread takes USBLock for every
            // completed read; holding the lock here could stall it until the 2000 ms limit. After
            // that limit the thread is aborted.
            if (ReadProc != null)
            {
                ReadShutdown.Set();
                if (!ReadProc.Join(2000))
                {
                    ReadProc.Abort();
                }
                // Abort only requests termination, so this unbounded join waits until the finally
                // block in ReadThread has run AbortInPipe and signalled shutdown.
                ReadProc.Join();
                ReadProc = null;
            }

            lock (USBLock)
            {
                RXList.Clear();
                cx.Disconnect();

                // The overlapped structures are disposed only after the reader has ended and the
                // in pipe was aborted.
                if (BGReaderOverlapped != null)
                {
                    for (i = 0; i < BGReaderOverlapped.Length; i++)
                    {
                        if (BGReaderOverlapped[i] != null)
                            BGReaderOverlapped[i].Dispose();
                    }
                    BGReaderOverlapped = null;
                }
            }
        }

        // ---- I/O management -----------------------------------------------------
        /// <summary>
        /// TransmittData
        /// Write data to device.
        /// </summary>
        /// <param name="Data">Data to write to USB device.</param>
        public int TransmittData(byte[] Data, int count)
        {
            int ret = 0;

            if (!TestDisconnect())
                throw new CXException("CXUSBAsync.TransmittData: Device not connected.");

            lock (USBLock)
            {
                ret = cx.WritePipe(Data, count);
                // Any transmit counts as traffic and pushes the next keep-alive back by a full
                // interval.
                TXKeepAlive.Change(KeepAliveSendInterval, System.Threading.Timeout.Infinite);
            }

            return ret;
        }

        /// <summary>
        /// ReceiveData
        /// Receive data from USB device.
        /// </summary>
        /// <returns>Data read from device</returns>
        public byte[] ReceiveData()
        {
            // Each pass re-checks the link, so a reader that exits during the wait becomes a "not
            // connected" error instead of a hang.
            while (true)
            {
                byte[] ReturnData;

                if (!TestDisconnect()) 
                    throw new CXException("CXUSBAsync.ReceiveData: Device not connected.");

                lock (USBLock)
                {
                    // All queued chunks come back as one joined array, and the USB read boundaries
                    // are not kept.
                    if (RXList.Count != 0)
                    {
                        ReturnData = DeQueueReceiveData();
                        // Reset and clear run under the same lock the reader holds while it adds a
                        // chunk and sets RXSem. A chunk that arrives later sets RXSem again, so a
                        // wakeup is never lost.
                        RXSem.Reset();
                        RXList.Clear();
                        return ReturnData;
                    }
                }

                // Each pass waits at most 5 s. With no data in that time the call throws.
                if (!RXSem.WaitOne(5000, false))
                    throw new CXException("CXUSBAsync.ReceiveData: Timeout waiting for data.");
            }
        }

        /// <summary>
        /// ReceiveAvailable
        /// Returns data count available for Receive
        /// </summary>
        /// <returns>Count of data in buffer</returns>
        public int ReceiveAvailable()
        {
            int ret = 0;

            if (!TestDisconnect())
                throw new CXException("CXUSBAsync.ReceiveAvailable: Device not connected.");

            lock (USBLock)
            {
                // This counts queued read chunks, not bytes.
                ret = RXList.Count;
            }

            return ret;
        }

        /// <summary>
        /// DeQueueReceiveData
        /// Dequeue all received data from our RX queue and return it together
        /// Note that this requires RXList queue to be locked.
        /// </summary>
        /// <returns>Array of exited data</returns>
        private byte[] DeQueueReceiveData()
        {
            byte[] ret = new byte[0];
            int mloc = 0;
            int i;

            // Compute total RX data length
            for (i = 0; i < RXList.Count; i++)
            {
                mloc += RXList[i].Length;
            }
            // Chunks of 64 and 12 bytes give one 76-byte array, with the second chunk starting at
            // offset 64. An empty list gives a zero-length array.
            Array.Resize(ref ret, mloc);

            mloc = 0;
            for (i = 0; i < RXList.Count; i++)
            {
                Array.Copy(RXList[i], 0, ret, mloc, RXList[i].Length);
                mloc += RXList[i].Length;
            }

            return ret;
        }

        /// <summary>
        /// ReadThread
        /// Reads data from USB device and periodically writes data to device. Data is stored in
        /// read queue. To stop this thread signal the shutdown signale (ReadShutdown). When the 
        /// shutdown signal is set this thread will exit. 
        /// </summary>
        private void ReadThread()
        {
            byte[] RetData;
            byte[] PipeData;
            WaitHandle[] handles = new WaitHandle[2];
            int Over = 0;

            SRDebug.DebugPrint(1, "CXUSBAsync.ReadThread: Enter");
            try
            {
                // The shutdown event sits in slot 0. WaitAny reports the lowest signalled index,
                // so shutdown wins over a completed read.
                handles[0] = ReadShutdown;

                // All four reads are queued before the first wait. Each one is issued under
                // USBLock because callers and the keep-alive timer use the same device object.
                for (Over = 0; Over < BGReaderOverlapped.Length; Over++)
                {
                    BGReaderOverlapped[Over] = new CXWinUsb.CXOverlapped();
                    lock (USBLock)
                    {
                        PipeData = cx.ReadPipeOverlapped(BGReaderOverlapped[Over]);
                        if (PipeData.Length > 0)
                        {
                            SRDebug.DebugPrint(1, "CXUSBAsync.ReadThread: ReadPipeOverlapped = {0}", PipeData.Length);
                        }
                    }
                }

                Over = 0;

                // Completions are taken round robin, 0,1,2,3,0 and on, in the order the reads were
                // queued, so RXList keeps that order.
                while (true)
                {
                    handles[1] = BGReaderOverlapped[Over].OverlappedEvent;

                    // If the current slot gets no completion within 5 s, the thread ends, and
                    // TestDisconnect then treats the link as down.
                    int IDX = WaitHandle.WaitAny(handles, 5000);
                    if (IDX == WaitHandle.WaitTimeout)
                    {
                        SRDebug.DebugPrint(1, "CXUSBAsync.ReadThread: Timeout");
                        break;
                    }
                    if (IDX == 0)
                    {
                        SRDebug.DebugPrint(1, "CXUSBAsync.ReadThread: Shutdown");
                        break;
                    }

                    lock (USBLock)
                    {
                        RetData = cx.GetOverlappedResult(BGReaderOverlapped[Over]);
                        // A zero-length result counts as a failed read and ends the thread.
                        if (RetData.Length == 0)
                        {
                            SRDebug.DebugPrint(1, "CXUSBAsync.ReadThread: Timeout2");
                            break;
                        }

                        RXList.Add(RetData);
                        // The event is set after the add and under the same lock, so ReceiveData
                        // never sees RXSem without the data behind it.
                        RXSem.Set();

                        // The same slot is re-queued at once, so four reads stay outstanding.
                        PipeData = cx.ReadPipeOverlapped(BGReaderOverlapped[Over]);
                        if (PipeData.Length > 0)
                        {
                            SRDebug.DebugPrint(1, "CXUSBAsync.ReadThread: ReadPipeOverlapped = {0}", PipeData.Length);
                        }
                    }
                    SRDebug.DebugPrint(2, "CXUSBAsync.ReadThread: Over = {0} Buffer = {1}", Over, RetData.Length);
                    SRDebug.DebugDumpHex(3, "CXUSBAsync.ReadThread", RetData);

                    Over++;
                    if (Over >= BGReaderOverlapped.Length)
                        Over = 0;
                }
            }
            catch (ThreadAbortException ex)
            {
                // Just an exit from our read
                SRDebug.DebugPrint(1, "CXUSBAsync.ReadThread: {0}", ex.Message);
            }
            catch (Exception ex)
            {
                SRDebug.DebugPrint(1, "CXUSBAsync.ReadThread: Exception: {0}", ex.ToString());
            }
            finally
            {
                try
                {
                    // Reads still pending on the in pipe are cancelled before Disconnect disposes
                    // their overlapped structures.
                    cx.AbortInPipe();
                }
                catch (Exception ex)
                {
                    SRDebug.DebugPrint(1, "CXUSBAsync.ReadThread: Finally Exception: {0}", ex.ToString());
                }

                // Shutdown is signalled on every exit path, so TestDisconnect sees the link as
                // down whatever ended the thread.
                ThreadExit();
            }
            SRDebug.DebugPrint(1, "CXUSBAsync.ReadThread: Exit");
        }
        /// <summary>
        /// SendKeepAlive
        /// Send keep alive message to firmware to keep alive connection.
        /// </summary>
        /// <param name="state"></param>
        private void SendKeepAlive(Object state)
        {
            lock (USBLock)
            {
                if (cx.Connected)
                {
                    try
                    {
                        SRDebug.DebugPrint(1, "SendKeepAlive:");
                        // The keep-alive is the single byte 0xF0, written raw without the framer.
                        // It runs on a timer thread, so it takes USBLock like every other write.
                        cx.WritePipe(new byte[] { CXFrameEncoder.ALIVE_BYTE });
                        TXKeepAlive.Change(KeepAliveSendInterval, System.Threading.Timeout.Infinite);
                    }
                    catch (Exception ex)
                    {
                        SRDebug.DebugPrint(1, "SendKeepAlive: Exception: {0}", ex.ToString());
                        // A failed keep-alive write stops the reader, so the next call sees the
                        // link as down.
                        ThreadExit();
                    }
                }
            }
        }
    }

    // =========================================================================
    /// <summary>
    /// CXBaseCom
    /// Communications base class for communicating with a device.
    /// Communications are synchronous command response.
    /// </summary>
    // =========================================================================
    public class CXBaseCom
    {
        // ---- constants ----------------------------------------------------------
        private const ushort CMD_PING = 1;              // Ping command, tests device command response
        private const ushort CMD_IDENTIFY = 2;          // Identify device

        // ---- references ---------------------------------------------------------
        public CXDevice ConnectedDevice { get { return (_ConnectedDevice); } }   // Currently connected device
        public bool CacheEnable
        {
            get { return (_ResponseCache.Enabled); }
            set { _ResponseCache.Enabled = value; }
        }

        // ---- Data Members -------------------------------------------------------
        protected ResponseCache _ResponseCache = new ResponseCache();   // Allows for caching commands for faster access.

        private CXInterface cx = new CXInterface();                     // Cy interface class
        private CXFramer.CXFrameDecoder FrameParser = new CXFramer.CXFrameDecoder(); // Data parser
        private Queue<SampleFrame> Samples = new Queue<SampleFrame>();  // Sample Q
        private Queue<BaseFrame> Responses = new Queue<BaseFrame>();    // Response Q
        private CXDevice _ConnectedDevice = null;                       // Connected device
        /// <summary>
        /// Running byte count of sample payloads since the queue was last handed out or reset.
        /// </summary>
        private int SamplesQSize = 0;                                   // Current sample buffer size

        /// <summary>
        /// CommandBase
        /// Abstract base for classes that encode command data and decode response data.
        /// </summary>
        public abstract class CommandBase
        {
            internal abstract int PacketDecode(byte[] data, int idx);
            internal abstract byte[] PacketEncode();
        }

        // ---- Public methods -----------------------------------------------------
        /// <summary>
        /// IsConnected
        /// Returns connected state of device, T=connected, F=not connected
        /// </summary>
        public bool IsConnected()
        {
            return (cx.IsConnected());
        }

        /// <summary>
        /// Connect(void)
        /// Basic connection. Will use the first device in the list of 
        /// devices. 
        /// </summary>
        public void Connect()
        {
            // An empty search string is the same one ListDevices() passes to list every device.
            Connect("");
        }

        /// <summary>
        /// Connect(search)
        /// Connection based on search. Only device found in the search string
        /// will be connected too. The first didevice found will be the 
        /// connect device. 
        /// </summary>
        /// <param name="Search"></param>
        public void Connect(string Search)
        {
            List<CXDevice> Found = cx.ListDevices(Search);
            if (Found.Count == 0)
                throw new CXException("CXBaseCom.Connect: No device found.");

            Connect(Found[0]);
        }

        /// <summary>
        /// ResetSampleBuffer
        /// Resets the sample buffer.
        /// </summary>
        protected void ResetSampleBuffer()
        {
            FrameParser.Reset();
            Samples.Clear();
            SamplesQSize = 0;
        }

        /// <summary>
        /// Connect(Device)
        /// Connects a CX communications to a device through USB.
        /// First will attempt to connect and then reset all internal buffers.
        /// If an exception occures during connect, will disconnect from the
        /// device.
        /// Once internal buffers are cleared it will run the Identification
        /// command.
        /// </summary>
        /// <param name="Device">Device to connect too</param>
        public void Connect(CXDevice Device)
        {
            try
            {
                SRDebug.DebugPrint(1, "CXBaseCom.Connect: pre connect");
                cx.Connect(Device);
                SRDebug.DebugPrint(1, "CXBaseCom.Connect: post connect");
                ResetSampleBuffer();
                Responses.Clear();
                // This is set before Identify so ConnectedDevice is valid during the first
                // command.
                _ConnectedDevice = Device;
                SRDebug.DebugPrint(1, "CXBaseCom.Connect: pre verify");
                // Identify goes through the response cache. If ProcString or SerialNumber differ
                // from the listed device, the link is closed and the call returns without an
                // exception.
                if (!VerifyDevice(Identify(), Device))
                {
                    Disconnect();
                }
            }
            catch (Exception ex)
            {
                // A failed connect closes the USB link before rethrowing.
                cx.Disconnect();
                throw ex;
            }
        }

        /// <summary>
        /// DeviceConnect
        /// Connect to a USB Device.
        /// </summary>
        /// <param name="DevicePath"></param>
        internal void DeviceConnect(string DevicePath)
        {
            try
            {
                cx.Connect(DevicePath);
                FrameParser.Reset();
                Samples.Clear();
                Responses.Clear();
                // Connecting by path skips Identify and verification, and the device record holds
                // only the path.
                _ConnectedDevice = new CXDevice(CXDevice.enDeviceInterface.USB);
                _ConnectedDevice.USB_DevicePath = DevicePath;
                SamplesQSize = 0;
            }
            catch (Exception ex)
            {
                cx.Disconnect();
                throw ex;
            }
        }

        /// <summary>
        /// Disconnect
        /// Disconnect from a connected device. This closes the USB connection and clears
        /// all receive buffers and the response cache.
        /// </summary>
        public void Disconnect()
        {
            FrameParser.Reset();
            Samples.Clear();
            Responses.Clear();
            _ResponseCache = new ResponseCache() { Enabled = _ResponseCache.Enabled };
            cx.Disconnect();
            _ConnectedDevice = null;
        }

        /// <summary>
        /// ListDevices(search)
        /// Returns a list of USB devices found. The search string
        /// may include a serial number, or a device model.
        /// 
        /// Devices returned will be in descending revision order.
        /// </summary>
        /// <param name="search">Device search string</param>
        /// <returns>List of devices found, ordered by revision number</returns>
        public List<CXDevice> ListDevices(string search)
        {
            return (cx.ListDevices(search));
        }

        /// <summary>
        /// ListDevices(void)
        /// Returns a list of all USB devices found.
        /// </summary>
        /// <returns>List of devices, ordered by revision number</returns>
        public List<CXDevice> ListDevices()
        {
            return (cx.ListDevices(""));
        }

        /// <summary>
        /// ToString
        /// ToString method override 
        /// Returns a print string of the object
        /// </summary>
        /// <returns>Object as string</returns>
        public override string ToString()
        {
            StringBuilder pb = new StringBuilder();
            pb.AppendFormat("Connected     = {0}\n", cx.IsConnected());
            pb.AppendFormat("Responses     = {0}\n", Responses.Count);
            pb.AppendFormat("Samples       = {0}\n", Samples.Count);
            pb.AppendFormat("ResponseCache = {0}\n", _ResponseCache.Enabled);

            if (cx.IsConnected())
            {
                // ConnectedDevice is read only while connected.
                pb.AppendFormat("ConnectedDevice:\n{0}", _ConnectedDevice.ToString());
            }

            if (_ResponseCache.Enabled)
            {
                pb.AppendFormat("ResponseCache:\n{0}", _ResponseCache.ToString());
            }

            return (pb.ToString());
        }

        // ---- Communication Command ----------------------------------------------

        /// <summary>
        /// SendCommand(Command, Data, Name)
        /// Execute a command that is NOT cachable. Accepts the command ID, a string
        /// used to identify the command for debug purposes, and a byte data string.
        /// Data string may be null.
        /// 
        /// CommandString should be a N* byte pair command to write to the firmware.
        /// This includes the command port (2 bytes) and a data string (N bytes). Note 
        /// that a command data length of 0 is allowed (no data string).
        /// 
        /// An invalid response will throw CXException.
        /// 
        /// Returns the response packet only, stripped of command port
        /// </summary>
        /// <param name="Command">Command port</param>
        /// <param name="Data">Command data, may be null</param>
        /// <param name="Name">Command name for debugging</param>
        /// <returns>Response data only (stripped of command port)</returns>
        protected byte[] SendCommand(ushort Command, byte[] Data, string Name)
        {
            ResponseFrame RespFrame;

            if (!IsConnected())
                throw new CXException(Name + ": Device not connected.");

            TransmittCommand(Command, Data);

            RespFrame = ReceiveResponse() as ResponseFrame;
            // The response must carry the command number sent. ReceiveResponse() without flags
            // skips progress frames and throws on error frames.
            if ((RespFrame == null) || (RespFrame.Response != Command))
                throw new CXException(Name + ": Invalid response received.");
            SRDebug.DebugPrintHex(2, Name, RespFrame.Payload);
            return RespFrame.Payload;
        }

        /// <summary>
        /// DeviceProgress
        /// Progress callback delegate for SendCommand
        /// Parameters are Progress, a number between 1 and 0, and context, a generic
        /// context data object. The second return of TRUE indicates to cancel the command,
        /// and the result will always be undefined.
        /// </summary>
        /// <param name="Progress">Progress number between 1..0, 1=complete</param>
        /// <param name="Context">Generic context data</param>
        /// <returns>0=continue, 1=cancel</returns>
        public delegate bool DeviceProgress(double Progress, object Context);

        /// <summary>
        /// SendCommand
        /// Same as the other version of SendCommand except this version has a progress callback that
        /// is called when the device sends progress frames during the command run. This is used to 
        /// provide progress information to the calling application.
        /// </summary>
        /// <param name="Command">Command to send</param>
        /// <param name="Data">Optional data to send (may be null)</param>
        /// <param name="Name">String name to print for debugging</param>
        /// <returns>Response data, may be null on an error</returns>
        protected byte[] SendCommand(ushort Command, byte[] Data, string Name, DeviceProgress ProgressCB, object Context)
        {
            BaseFrame RespFrame;

            if (!IsConnected())
                throw new CXException(Name + ": Device not connected.");

            TransmittCommand(Command, Data);

            while (true)
            {
                // Progress frames are returned here so the callback sees them. Error frames still
                // throw inside ReceiveResponse.
                RespFrame = ReceiveResponse(true, false);
                if ((RespFrame == null) || ((RespFrame is ResponseFrame) && (((ResponseFrame)RespFrame).Response != Command)))
                    throw new CXException(Name + ": Invalid response received.");

                if (RespFrame is ResponseFrame)
                {
                    SRDebug.DebugPrintHex(2, Name, ((ResponseFrame)RespFrame).Payload);
                    return ((ResponseFrame)RespFrame).Payload;
                }
                else if (RespFrame is ProgressFrame)
                {
                    if (ProgressCB != null)
                    {
                        if (ProgressCB(((ProgressFrame)RespFrame).Progress, Context))
                        {
                            // Cancel
                        }
                    }
                }
                else
                {
                    throw new CXException(Name + ": Invalid response received.");
                }
            }
        }

        /// <summary>
        /// SendCommand(Command, Name, Cached)
        /// Execute a cachable command with no data arguments. Accepts the command ID, a string
        /// used to identify the command for debug purposes, and a cached response flag.
        /// 
        /// If the cached response flag is set, and the cache is enabled, this command will
        /// check to see if the response is in cache and return the cached response instead of
        /// actually communicating with the device.
        /// 
        /// CommandBase is an abstract type the defines a class for decoding response data.
        /// The base command class creates entities of type COmmandBase.
        /// 
        /// All error checking is handled in this method. If an error is detected then CXException
        /// is thrown.
        /// </summary>
        /// <typeparam name="Rout">CommandBase type</typeparam>
        /// <param name="Command">Command port</param>
        /// <param name="Name">Description name</param>
        /// <param name="Cached">T=Check cache first, add response to cache</param>
        /// <returns>Class with decode response data</returns>
        protected Rout SendCommand<Rout>(ushort Command, string Name, bool Cached) where Rout : CXBaseCom.CommandBase, new()
        {
            return (SendCommand<Rout>(Command, (byte[])null, Name, Cached));
        }

        /// <summary>
        /// SendCommand(Command, Data, Name, Cached)
        /// Execute a cachable command with data arguments. Accepts the command ID, a string
        /// used to identify the command for debug purposes, and a cached response flag.
        /// 
        /// If the cached response flag is set, and the cache is enabled, this command will
        /// check to see if the response is in cache and return the cached response instead of
        /// actually communicating with the device.
        /// 
        /// CommandBase is an abstract type the defines a class for decoding response data.
        /// The base command class creates entities of type COmmandBase.
        /// 
        /// All error checking is handled in this method. If an error is detected then CXException
        /// is thrown.
        /// </summary>
        /// <typeparam name="Rout">CommandBase type</typeparam>
        /// <param name="Command">Command port</param>
        /// <param name="Data">Command data</param>
        /// <param name="Name">Description name</param>
        /// <param name="Cached">T=Check cache first, add response to cache</param>
        /// <returns>Class with decode response data</returns>
        protected Rout SendCommand<Rout>(ushort Command, CommandBase Data, string Name, bool Cached) where Rout : CXBaseCom.CommandBase, new()
        {
            // Data must be non-null here. The no-data overload passes a null byte[] directly.
            return (SendCommand<Rout>(Command, Data.PacketEncode(), Name, Cached));
        }

        /// <summary>
        /// SendCommand(Command, Data, Name, Cached)
        /// The real work horese of response cacheable commands.
        /// </summary>
        /// <typeparam name="Rout">CommandBase type</typeparam>
        /// <param name="Command">Command port</param>
        /// <param name="Data">Command data</param>
        /// <param name="Name">Description name</param>
        /// <param name="Cached">T=Check cache first, add response to cache</param>
        /// <returns>Class with decode response data</returns>
        protected Rout SendCommand<Rout>(ushort Command, byte[] Data, string Name, bool Cached) where Rout : CXBaseCom.CommandBase, new()
        {
            Rout retObj;
            ResponseFrame RespFrame;

            if (!IsConnected())
                throw new CXException(Name + ": Device not connected.");

            retObj = default(Rout);

            // The cache is keyed by Name alone, not by Data, so calls with different Data under
            // one name share an entry.
            if (Cached)
                retObj = _ResponseCache.GetCachedResponse(Name) as Rout;

            // An entry of another type becomes null in the "as" cast, and the command is then sent
            // to the device.
            if (retObj != null)
                return (retObj);

            retObj = new Rout();

            TransmittCommand(Command, Data);

            RespFrame = ReceiveResponse() as ResponseFrame;
            if ((RespFrame == null) || (RespFrame.Response != Command))
                throw new CXException(Name + ": Invalid response received.");
            SRDebug.DebugPrintHex(2, Name, RespFrame.Payload);
            // Decoding comes before caching, so a response that fails to decode throws and is
            // never cached.
            retObj.PacketDecode(RespFrame.Payload, 0);

            if (Cached)
                _ResponseCache.SetCachedResponse(Name, retObj);

            return retObj;
        }

        /// <summary>
        /// TransmittCommand
        /// Encodes a command frame and transmitts it to the connected device. This method
        /// returns immediately, and will not wait for a response.
        /// 
        /// This method is used internally to retrieve data in an asynchronous way.
        /// </summary>
        /// <param name="Command">Command port</param>
        /// <param name="Payload">Data to send</param>
        protected void TransmittCommand(ushort Command, byte[] Payload)
        {
            if (!IsConnected())
                throw new CXException("CXBaseCom.TransmittCommand: Device not connected.");

            CommandFrame cfr = new CommandFrame();
            cfr.Command = Command;
            cfr.Payload = Payload;
            cx.TransmittData(CXFrameEncoder.EncodeFrame(cfr));
        }

        /// <summary>
        /// ReceiveSampleQ
        /// Receives the next sample frame as a Queue of frames.
        /// </summary>
        /// <returns>Queue of received sample frames</returns>
        internal Queue<SampleFrame> ReceiveSampleQ()
        {
            if (!IsConnected())
                throw new CXException("CXBaseCom.ReceiveSampleQ: Device not connected.");

            RunFrameParser();

            // With no samples this returns null, not an empty queue.
            if (Samples.Count == 0)
                return null;

            // The queue object itself is handed over and replaced with a new one, so the caller
            // owns it, and the size count restarts at zero.
            Queue<SampleFrame> RetSamples = Samples;
            Samples = new Queue<SampleFrame>();
            SamplesQSize = 0;
            return RetSamples;
        }

        /// <summary>
        /// ReceiveResponse
        /// Receive a response to a command. May return null if there is no response available.
        /// </summary>
        /// <returns></returns>
        internal BaseFrame ReceiveResponse()
        {
            return ReceiveResponse(false, false);
        }

        /// <summary>
        /// ReceiveResponse
        /// Direct response frame processing. The obove two methods handle the connected device
        /// cases. 
        /// </summary>
        /// <param name="ReturnProgress">T=Return ProgressFrame, F=Progress frames are handled internally</param>
        /// <returns>BaseFrame or null if no frame available</returns>
        internal BaseFrame ReceiveResponse(bool ReturnProgress, bool ReturnError)
        {
            if (!IsConnected())
                throw new CXException("CXBaseCom.ReceiveResponse: Device not connected.");

            // The 5 s timeout counts from the last dequeued frame. A long command that keeps
            // sending progress frames never times out here.
            DateTime Start = DateTime.Now;
            while (true)
            {
                RunFrameParser();

                if (Responses.Count > 0)
                {
                    BaseFrame retResponse = Responses.Dequeue();

                    if (retResponse is ResponseFrame)
                    {
                        return (retResponse);
                    }
                    else if (retResponse is ProgressFrame)
                    {
                        // Without ReturnProgress, progress frames are discarded and the wait goes
                        // on.
                        if (ReturnProgress)
                            return (retResponse);
                    }
                    else if (retResponse is ErrorFrame)
                    {
                        if (ReturnError)
                        {
                            return (retResponse);
                        }
                        else
                        {
                            // A device-reported error becomes a CXException unless the caller
                            // asked for error frames.
                            throw new CXException("CXBaseCom.ReceiveResponse: Error response received, {0} : {1}.", ((ErrorFrame)retResponse).Code, ((ErrorFrame)retResponse).Message);
                        }
                    }
                    else
                        throw new CXException("CXBaseCom.ReceiveResponse: Invalid response received.");

                    Start = DateTime.Now;
                }
                else
                {
                    // This blocks for data, and ReceiveData itself throws after 5 s with nothing
                    // received.
                    FrameParser.AddData(cx.ReceiveData());
                }

                TimeSpan OperationTime = DateTime.Now - Start;
                if (OperationTime.TotalMilliseconds > 5000.0)
                {
                    throw new CXException("CXBaseCom.ReceiveResponse: Timeout waiting for response.");
                }
            }
        }

        /// <summary>
        /// RunFrameParser
        /// Runs the frame parser that reads in the all received data and processes it. This
        /// method creates the response and sample Queues.
        /// </summary>
        private void RunFrameParser()
        {
            BaseFrame PollFrame;

            while (true)
            {
                // What the reader has collected is drained before parsing. The loop ends when the
                // parser has no buffered data or cannot yet form a frame.
                if (cx.ReceiveAvailable())
                {
                    FrameParser.AddData(cx.ReceiveData());
                }

                if (FrameParser.BufferedData())
                {
                    PollFrame = FrameParser.Parse();
                    // Null means the buffered bytes do not yet hold a complete frame.
                    if (PollFrame == null)
                        return;

                    if (PollFrame is SampleFrame)
                    {
                        SamplesQSize += ((SampleFrame)PollFrame).Payload.Length;

                        // Queue sample frame if we have queue space
                        if (SamplesQSize <= 2000000)
                        {
                            Samples.Enqueue((SampleFrame)PollFrame);
                        }
                    }
                    else
                    {
                        // Process response here
                        Responses.Enqueue(PollFrame);
                    }
                }
                else
                    return;
            }
        }

        /// <summary>
        /// VerifyDevice
        /// Called when the device is connected to verify the device ProcString and 
        /// device serial number.
        /// </summary>
        /// <param name="id">Device identify decode data</param>
        /// <param name="Device">Device searching for</param>
        /// <returns>T=All good, F Error on search</returns>
        private bool VerifyDevice(DeviceIdentify id, CXDevice Device)
        {
            if (id.ProcString != Device.ProcString)
                return (false);

            if (id.SerialNumber != Device.SerialNumber)
                return (false);

            return (true);
        }

        // ---- Ping command: Test device command ----------------------------------
        public void Ping()
        {
            Ping(null);
        }
        /// <summary>
        /// Ping
        /// Sends a ping command to the device with data. Data should be a maximum of 56 bytes 
        /// of data. The device will echo back a response of the inputed data. The contents
        /// of the response is verified to make sure the data content matches the inputed data.
        /// </summary>
        /// <param name="TestData">Ping data</param>
        public void Ping(byte[] TestData)
        {
            // Null TestData sends no payload and skips the echo check.
            byte[] RespData = SendCommand(CMD_PING, TestData, "Ping");

            if (TestData != null)
            {
                // The echo must match the sent data exactly in length and content.
                if (RespData.Length != TestData.Length)
                    throw new CXException("CXBaseCom.Ping: Response length did not match sent data length.");

                for (int i = 0; i < TestData.Length; i++)
                    if (RespData[i] != TestData[i])
                        throw new CXException("CXBaseCom.Ping: Response data did not match sent data.");
            }
        }

        /// <summary>
        /// DeviceIdentify
        /// Class to decode the DeviceIdentify response pacakge.
        /// 
        /// The decoded strings are used to create proper device name strings (Model)
        /// for the devices.
        /// </summary>
        public class DeviceIdentify : CommandBase
        {
            /// <summary>
            /// Model and Revision are derived from ProcString on every get.
            /// </summary>
            public string Model { get { return (CXProcNumber.ModelName(_ProcString)); } }
            public string SerialNumber { get { return (_SerialNumber); } }
            public int Revision { get { return (ProcNumber.Revision(_ProcString)); } }
            public string FirmwareVersion { get { return (_FirmwareVersion); } }
            public string ProcString { get { return (_ProcString); } }

            public override string ToString()
            {
                StringBuilder pb = new StringBuilder();

                pb.AppendFormat("Model           = {0}\n", this.Model);
                pb.AppendFormat("SerialNumber    = {0}\n", _SerialNumber);
                pb.AppendFormat("Revision        = {0}\n", this.Revision);
                pb.AppendFormat("FirmwareVersion = {0}\n", _FirmwareVersion);
                pb.AppendFormat("ProcString      = {0}\n", _ProcString);

                return (pb.ToString());
            }

            public override bool Equals(object obj)
            {
                if (obj == null)
                    return (false);

                DeviceIdentify p = obj as DeviceIdentify;
                // This uses the overloaded ==, which settles null by reference checks without
                // calling Equals.
                if (p == (DeviceIdentify)null)
                    return (false);

                if (_SerialNumber != p._SerialNumber)
                    return (false);

                if (_FirmwareVersion != p._FirmwareVersion)
                    return (false);

                if (_ProcString != p._ProcString)
                    return (false);

                return (true);
            }

            /// <summary>
            /// The hash uses ProcString alone, which agrees with Equals because equal objects share
            /// ProcString.
            /// </summary>
            public override int GetHashCode()
            {
                return (_ProcString.GetHashCode());
            }

            private string _SerialNumber = "";
            private string _FirmwareVersion = "";
            private string _ProcString = "";

            internal override int PacketDecode(byte[] data, int idx)
            {
                PacketDecoder pd = new PacketDecoder();
                byte Version;
                int v1, v2, v3;

                // The layout totals 53 bytes: a 1-byte version, a 32-byte proc string, a 16-byte
                // serial, then 1 + 1 + 2 bytes of firmware version.
                if (!pd.SetData(data, idx, 53))
                    throw new CXException("DeviceIdentify.PacketDecode: Invalid parameter data length.");

                Version = pd.Extract_U8();
                if (Version != 0x01)
                    throw new CXException("DeviceIdentify.PacketDecode: Unsupported packet format.");

                _ProcString = pd.Extract_String(32);
                _SerialNumber = pd.Extract_String(16);
                v1 = pd.Extract_U8();
                v2 = pd.Extract_U8();
                v3 = pd.Extract_U16();
                // Bytes 2 and 1 followed by a U16 of 37 give "2.1.37".
                _FirmwareVersion = String.Format("{0}.{1}.{2}", v1, v2, v3);

                return (53);
            }

            internal override byte[] PacketEncode()
            {
                throw new CXException("DeviceIdentify.PacketEncode: Packet encoding not supported.");
            }

            public static bool operator ==(DeviceIdentify T1, DeviceIdentify T2)
            {
                // Reference checks come first, so a null operand never reaches Equals.
                if (Object.ReferenceEquals(T1, T2))
                    return (true);

                if ((Object.ReferenceEquals(T1, null)) || (Object.ReferenceEquals(T2, null)))
                    return (false);

                return (T1.Equals(T2));
            }

            public static bool operator !=(DeviceIdentify T1, DeviceIdentify T2)
            {
                return (!(T1 == T2));
            }
        }

        /// <summary>
        /// Identify
        /// Called to identify the device ID and device firmware version, and return
        /// a DeviceIdentify decode class.
        /// </summary>
        /// <returns>Decoded device identification</returns>
        public DeviceIdentify Identify()
        {
            // With the cache enabled, the result is stored under this name, and later calls return
            // it without querying the device.
            return (SendCommand<DeviceIdentify>(CMD_IDENTIFY, "CXBaseCom.DeviceIdentify", true));
        }
    }
}
