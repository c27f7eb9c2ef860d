/*
 * Drives a line-based AT command protocol to an IR device over a serial port and reports the
 * answers as events. SendCommand and the Command* wrappers only queue packets. A reader thread
 * started by Open writes one queued packet at a time and collects the reply lines into a buffer. A
 * line starting with '#' or 'System Ready' ends the reply: it raises PacketAnswerReceived with
 * args chosen by packet type, and then the next packet is sent. Separately, StartDetectDevices
 * probes every system serial port with AT+INIT in parallel and passes the ports that answered
 * '#OK' to a callback on the WPF dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ZalraRo.Ports;

namespace ZalraRo.IRLib
{
    #region EventArgs
    /// <summary>
    /// AT packet receiving event arguments
    /// </summary>
    public class PacketEventArgs : EventArgs
    {
        /// <summary>
        /// Result of operation
        /// </summary>
        public IRResult Result = IRResult.Error;
        /// <summary>
        /// Response lines from device.
        /// </summary>
        public List<string> ResponseLines;
        /// <summary>
        /// Packet type that received answer for.
        /// </summary>
        public IRPacketType Type;

        /// <summary>
        /// Constructor of args.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="result"></param>
        /// <param name="response"></param>
        internal PacketEventArgs(IRPacketType type, IRResult result, List<string> response = null)
        {
            Type = type;
            Result = result;
            // A null response becomes an empty list, so handlers can read ResponseLines without a
            // null check.
            ResponseLines = response ?? new List<string>();
        }
    }

    /// <summary>
    /// AT+SEND command answer event arguments
    /// </summary>
    public class SendPacketEventArgs : PacketEventArgs
    {
        /// <summary>
        /// Command ID that answer was for. (1-65535)
        /// </summary>
        public Int32 CommandID;

        /// <summary>
        /// Create 
        /// </summary>
        /// <param name="type"></param>
        /// <param name="result"></param>
        /// <param name="response"></param>
        /// <param name="packet"></param>
        internal SendPacketEventArgs(IRPacketType type, IRResult result, List<string> response = null, IRConnection.IRPacket packet = null) : base(type, result, response)
        {
            // CommandID comes from the first packet argument, which CommandSend fills with N;
            // Int32.Parse throws if it is not an integer. Without a packet or arguments, CommandID
            // stays 0.
            if (packet != null && packet.Arguments.Count > 0)
                CommandID = Int32.Parse(packet.Arguments[0]);
        }
    }

    /// <summary>
    /// AT+SCAN command answer event arguments
    /// </summary>
    public class ScanPacketEventArgs : PacketEventArgs
    {
        /// <summary>
        /// Command ID that answer was for. (1-65535)
        /// </summary>
        public Int32 CommandID;

        /// <summary>
        /// Create 
        /// </summary>
        /// <param name="type"></param>
        /// <param name="result"></param>
        /// <param name="response"></param>
        /// <param name="packet"></param>
        internal ScanPacketEventArgs(IRPacketType type, IRResult result, List<string> response = null, IRConnection.IRPacket packet = null) : base(type, result, response)
        {
            // Same rule as for SendPacketEventArgs: the first argument is the N given to
            // CommandScan, otherwise 0.
            if (packet != null && packet.Arguments.Count > 0)
                CommandID = Int32.Parse(packet.Arguments[0]);
        }
    }

    /// <summary>
    /// AT+WRPRN command answer event arguments
    /// </summary>
    public class ProntoWritePacketEventArgs : PacketEventArgs
    {
        /// <summary>
        /// Command ID that answer was for. (1-65535)
        /// </summary>
        public Int32 CommandID;

        /// <summary>
        /// Create 
        /// </summary>
        /// <param name="type"></param>
        /// <param name="result"></param>
        /// <param name="response"></param>
        /// <param name="packet"></param>
        internal ProntoWritePacketEventArgs(IRPacketType type, IRResult result, List<string> response = null, IRConnection.IRPacket packet = null) : base(type, result, response)
        {
            // The first argument is the N given to CommandWritePronto; the Pronto text in the
            // second argument is not kept here.
            if (packet != null && packet.Arguments.Count > 0)
                CommandID = Int32.Parse(packet.Arguments[0]);
        }
    }

    /// <summary>
    /// AT+RDPRN command answer event arguments
    /// </summary>
    public class ProntoReadPacketEventArgs : PacketEventArgs
    {
        /// <summary>
        /// Command ID that answer was for. (1-65535)
        /// </summary>
        public Int32 CommandID;

        /// <summary>
        /// Raw Pronto command string.
        /// </summary>
        public String CommandBody = "";

        /// <summary>
        /// Create 
        /// </summary>
        /// <param name="type"></param>
        /// <param name="result"></param>
        /// <param name="response"></param>
        /// <param name="packet"></param>
        internal ProntoReadPacketEventArgs(IRPacketType type, IRResult result, List<string> response = null, IRConnection.IRPacket packet = null) : base(type, result, response)
        {
            // The body is read only when a packet with arguments is given. The reader thread
            // always passes its non-null receive buffer as response.
            if (packet != null && packet.Arguments.Count > 0)
            {
                CommandID = Int32.Parse(packet.Arguments[0]);
                // The first collected reply line is taken as the Pronto string; an empty reply
                // leaves CommandBody as "".
                if (response.Count > 0)
                    CommandBody = response[0];
            }
        }
    }
    #endregion EventArgs

    /// <summary>
    /// Connection to IR device
    /// </summary>
    public class IRConnection
    {
        /// <summary>
        /// Probe command used by CheckPort and as the IRPacketType.Init text.
        /// </summary>
        const string AT_INIT = "AT+INIT";
        /// <summary>
        /// Exact reply that marks a port as a device; IRSerialThread also maps it to IRResult.OK.
        /// </summary>
        const string AT_INIT_RESPONSE = "#OK";
        private SerialPort _serialPort;
        /// <summary>
        /// Packet written and still awaiting its terminator line, or null when idle. It is only
        /// assigned by the reader thread.
        /// </summary>
        private IRPacket _currentPacket;
        private Thread _readerThread;

        /// <summary>
        /// Static, so one detection runs per process no matter how many connections exist.
        /// </summary>
        internal static bool isDetectionStarted = false;

        /// <summary>
        /// Opens the port at 9600 baud, writes AT+INIT and reads up to 10 lines looking for exactly
        /// '#OK', skipping any other lines such as echoes. Returns the port name paired with
        /// whether that reply was seen. Every failure, including an exception from opening, yields
        /// false, and the port is closed in all cases.
        /// </summary>
        private static Tuple<string, bool> CheckPort(string portName)
        {
            var retval = false;
            SerialPort port = null;
            try
            {
                port = new SerialPort(portName, 9600, 100);
                var j = 10;
                port.NewLine = "\r\n";
                port.WriteLine(AT_INIT);
                // j counts down from 10 to 1, so there are ten read attempts in total.
                for(; j > 0; j--)
                {
                    try
                    {

                        var inData = port.ReadLine();
                        Console.WriteLine("{0} Answer: {1}", portName, inData);
                        if (inData == AT_INIT_RESPONSE)
                        {
                            retval = true;
                            break;
                        }
                    }
                    catch (TimeoutException ex)
                    {
                        // A timeout on attempts 10 to 2 just moves on to the next read; only the
                        // last one is rethrown so the outer handler logs it.
                        if (j == 1)
                            throw ex;
                    }
                }
            }
            catch (TimeoutException)
            {
                Console.WriteLine("{0} timed out.", portName);
            }
            catch (Exception)
            {
            }
            finally
            {
                // port is still null when the constructor itself threw.
                if (port != null)
                    port.Close();
            }
            return new Tuple<string, bool>(portName, retval);
        }

        internal static Task<Tuple<string, bool>> CheckPortAsync(string portName)
        {
            // Runs the blocking probe on a thread-pool task so that detectDevices can check all
            // ports at once.
            return Task.Factory.StartNew(() =>
            {
                return CheckPort(portName);
            });
        }

        /// <summary>
        /// Starts one probe per port name, then loops until no task is Running, collecting the
        /// ports whose probe succeeded. The list goes to the callback on the UI thread, and the
        /// detection flag is cleared last.
        /// </summary>
        internal static void detectDevices(Action<List<string>> finishCallback)
        {
            var portNames = System.IO.Ports.SerialPort.GetPortNames();
            var tasks = new List<Task<Tuple<string, bool>>>();
            var goodPorts = new List<string>();

            // Stays false when the system reports no ports, so the wait loop is skipped and the
            // callback gets an empty list.
            var isActive = false;
            foreach (var name in portNames)
            {
                tasks.Add(CheckPortAsync(name));
                isActive = true;
            }

            while (isActive)
            {
                isActive = false;
                foreach (var t in tasks)
                {
                    // A task that is not Running, including one still waiting to start, is read
                    // through Result, which blocks until it finishes. Finished tasks are seen
                    // again on every pass, so Contains keeps each port listed once.
                    if (t.Status != TaskStatus.Running)
                    {
                        if (t.Result.Item2 && !goodPorts.Contains(t.Result.Item1))
                        {
                            goodPorts.Add(t.Result.Item1);
                            Console.WriteLine(t.Result);
                        }
                    }
                    else
                        isActive = true;

                }
                // Yields the rest of the time slice between polls of task status.
                Thread.Sleep(0);
            }

            // Without a WPF Application the callback is not invoked, but the flag below is still
            // cleared.
            if (finishCallback != null && Application.Current != null)
                Application.Current.Dispatcher.Invoke(new Action(() => finishCallback.Invoke(goodPorts)));

            isDetectionStarted = false;
        }

        /// <summary>
        /// Returns false when a detection is already running; the flag is set before the thread
        /// starts and cleared by the worker, without locking.
        /// </summary>
        public static bool StartDetectDevices(Action<List<string>> finishCallback)
        {
            if (isDetectionStarted)
                return false;

            isDetectionStarted = true;
            // Detection runs on its own thread so the caller is not held up by the polling loop.
            var thread = new Thread(() =>
            {
                detectDevices(finishCallback);
            });
            thread.Start();
            return true;
        }

        /// <summary>
        /// All three events are raised through Application.Current.Dispatcher.Invoke from the
        /// reader thread. Handlers therefore run on the UI thread, and only when an Application
        /// exists.
        /// </summary>
        public event EventHandler<PacketEventArgs> PacketAnswerReceived;
        public event EventHandler<PacketEventArgs> PacketSent;
        public event EventHandler ConnectionLost;
        
        /// <summary>
        /// Opens the port if it is closed and starts a reader thread unless one is still running.
        /// </summary>
        public void Open()
        {
            if (_serialPort != null && !_serialPort.IsOpen())
                _serialPort.Open();

            if (_readerThread != null && _readerThread.IsAlive)
                return;

            // The thread body loops only while the port reports open, so it ends by itself after
            // Close.
            var thread = new Thread(() =>
            {
                IRSerialThread();
            });
            thread.Start();
            _readerThread = thread;
        }

        /// <summary>
        /// Closing makes IRSerialThread leave its loop; queued packets and the outstanding packet
        /// are left in place.
        /// </summary>
        public void Close()
        {
            if (_serialPort != null && _serialPort.IsOpen())
                _serialPort.Close();
        }
        
        #region Serial operations

        /// <summary>
        /// Deadline for the outstanding packet, restarted each time a packet is written.
        /// </summary>
        private DateTime _timeoutTime = DateTime.Now;
        /// <summary>
        /// Reply window for every command except AT+SCAN, which gets the 35 s period below.
        /// </summary>
        private TimeSpan timeoutPeriod = TimeSpan.FromSeconds(4);
        private TimeSpan timeoutScanPeriod = TimeSpan.FromSeconds(35);
        /// <summary>
        /// Shared between callers of SendCommand/ClearQueue and the reader thread; enqueue, dequeue
        /// and clear take its lock.
        /// </summary>
        private Queue<IRPacket> _packetQueue = new Queue<IRPacket>();

        /// <summary>
        /// Lines collected for the outstanding packet. After each answer it is replaced by a new
        /// list rather than cleared, because the event args keep a reference to it.
        /// </summary>
        private List<string> _recvBuffer = new List<string>();
        /// <summary>
        /// Command text per packet type. IRPacket.ToString uses it both for the line sent and for
        /// spotting repeated commands in replies. A type missing here, such as Other, makes
        /// ToString throw KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<IRPacketType, String> _typeDictionary = new Dictionary<IRPacketType, String>()
        {
            {IRPacketType.Init, AT_INIT},           //Check if module works
            {IRPacketType.Identificator, "ATI"},    //Get device identificator
            {IRPacketType.IdentificatorVersion, "ATI1"},     //Get version
            {IRPacketType.SetFrequency, "AT+SETFR"},       //Set IR frequency
            {IRPacketType.ReadFrequency, "AT+RDFR"},       //Get IR frequency
            {IRPacketType.SendCommand, "AT+SEND"},         //Send command with 500 ms timeout
            {IRPacketType.ScanCommand, "AT+SCAN"},         //Scan for command, 35 s timeout
            {IRPacketType.WriteShort, "AT+WRCOM"},     //Save short format command to device.
            {IRPacketType.ReadShort, "AT+RDCOM"},       //Read short format command from device
            {IRPacketType.WritePronto, "AT+WRPRN"},    //Save pronto format command to device
            {IRPacketType.ReadPronto, "AT+RDPRN"},      //Read pronto format command from device
        };
        #region Commands

        /// <summary>
        /// One queued command: its type plus arguments already converted to strings.
        /// </summary>
        internal class IRPacket
        {
            public IRPacketType Type;
            public List<String> Arguments;

            public IRPacket(IRPacketType type, params String[] arguments)
            {
                Type = type;
                Arguments = new List<string>(arguments);
            }

            public override String ToString()
            {
                // For example, SendCommand with arguments "3" and "500" becomes "AT+SEND=3,500".
                // Without arguments, only the command text is returned.
                if (Arguments.Count > 0)
                    return String.Format("{0}={1}", _typeDictionary[Type], String.Join(",", Arguments));
                else
                    return String.Format("{0}", _typeDictionary[Type]);
            }
        }
        #endregion Commands

        public IRConnection(string portName)
        {
            // Lines end in "\r\n" for both ReadLine and WriteLine. Queued commands are written
            // only after Open has started the reader thread.
            _serialPort = new SerialPort(portName, 9600, 800);
            _serialPort.NewLine = "\r\n";
        }

        public void ClearQueue()
        {
            lock (_packetQueue)
                _packetQueue.Clear();
        }

        public int PacketsInQueue()
        {
            lock (_packetQueue)
                return _packetQueue.Count;
        }

        /// <summary>
        /// Polling loop that both receives and sends. Each pass reads at most one line and handles
        /// it, then writes a packet if the connection is idle or the current deadline has passed.
        /// </summary>
        void IRSerialThread()
        {
            var receivedPacketQueue = new Queue<String>();
            
            while (_serialPort.IsOpen())
            {
                try
                {
                    // Reads only when bytes are waiting, so the loop keeps checking the queue and
                    // deadlines.
                    if (_serialPort.Available() > 0)
                        receivedPacketQueue.Enqueue(_serialPort.ReadLine());

                    if (receivedPacketQueue.Count > 0)
                    {
                        var packet = receivedPacketQueue.Dequeue();
                        Console.WriteLine("RECV>{0}", packet);
                        // continue also skips the send step below for this pass.
                        if (String.IsNullOrEmpty(packet)) continue;

                        if (packet.StartsWith("#") || packet.StartsWith("System Ready"))
                        {
                            // A terminator with no outstanding packet, such as an unprompted
                            // 'System Ready', is dropped.
                            if (_currentPacket != null)
                            {
                                // '#OK' and '#EMPTY' map to OK and '#ERROR' to Error. Any other
                                // '#' line, or 'System Ready', maps to UnexpectedReset.
                                var res = packet.Equals(AT_INIT_RESPONSE) || packet.Equals("#EMPTY") ? IRResult.OK : (packet.Equals("#ERROR") ? IRResult.Error : IRResult.UnexpectedReset);
                                // The args class is chosen by packet type so that CommandID or
                                // CommandBody gets filled. Invoke blocks until handlers return, so
                                // the lambdas still see _currentPacket before it is cleared below.
                                if (_currentPacket.Type == IRPacketType.ScanCommand)
                                {
                                    if (Application.Current != null)
                                        Application.Current.Dispatcher.Invoke(new Action(() => OnPacketAnswerReceived((new ScanPacketEventArgs(_currentPacket.Type, res, _recvBuffer, _currentPacket)))));
                                }
                                else if(_currentPacket.Type == IRPacketType.SendCommand)
                                {
                                    if (Application.Current != null)
                                        Application.Current.Dispatcher.Invoke(new Action(() => OnPacketAnswerReceived((new SendPacketEventArgs(_currentPacket.Type, res, _recvBuffer, _currentPacket)))));
                                }
                                else if(_currentPacket.Type == IRPacketType.ReadPronto)
                                {
                                    if (Application.Current != null)
                                        Application.Current.Dispatcher.Invoke(new Action(() => OnPacketAnswerReceived((new ProntoReadPacketEventArgs(_currentPacket.Type, res, _recvBuffer, _currentPacket)))));
                                }
                                else if(_currentPacket.Type == IRPacketType.WritePronto)
                                {
                                    if (Application.Current != null)
                                        Application.Current.Dispatcher.Invoke(new Action(() => OnPacketAnswerReceived((new ProntoWritePacketEventArgs(_currentPacket.Type, res, _recvBuffer, _currentPacket)))));
                                }
                                else
                                {
                                    if (Application.Current != null)
                                        Application.Current.Dispatcher.Invoke(new Action(() => OnPacketAnswerReceived((new PacketEventArgs(_currentPacket.Type, res, _recvBuffer)))));
                                }
                                
                                // Reached even when no Application exists: the packet counts as
                                // answered and the next one can be sent.
                                _recvBuffer = new List<string>(); 
                                _currentPacket = null;
                            }
                        }
                        else if (_currentPacket != null)
                            //Некоторые ответы могут повторяться. Убираем дубликаты.
                            //Например: устройство повторно отвечает на AT+RDFR=T или AT+RDPRN=1.
                            //Проверим, нет ли совпадений с отправленной уже командой 
                            if (!_currentPacket.ToString().Equals(packet)) _recvBuffer.Add(packet);
                    }

                }
                catch (TimeoutException ex)
                {
                    // A read timeout is only logged and the loop goes on.
                    Console.WriteLine(ex.ToString());
                }
                catch (Exception ex)
                {
                    // Other errors raise ConnectionLost on the UI thread and the loop continues
                    // while the port stays open. Without an Application the thread exits instead.
                    Console.WriteLine(ex.ToString());
                    if (Application.Current != null)
                    {
                        Application.Current.Dispatcher.Invoke(new Action(() => OnConnectionLost()));
                    }
                    else break;
                }

                // Runs when idle with packets queued, or when the outstanding packet's deadline
                // has passed. In the second case the same packet is written again and its deadline
                // restarted. For example, an AT+SEND with no terminator line is resent every 4 s.
                if ((_packetQueue.Count > 0 && _currentPacket == null) || (_currentPacket != null && _timeoutTime <= DateTime.Now))
                {
                    //Packet is in queue
                    lock (_packetQueue)
                        if (_packetQueue.Count > 0 && _currentPacket == null)
                            _currentPacket = _packetQueue.Dequeue();
                    // ClearQueue may have emptied the queue since the check above.
                    if (_currentPacket == null) continue;

                    // AT+SCAN gets the 35 s window; every other type gets 4 s.
                    if (_currentPacket.Type == IRPacketType.ScanCommand)
                        _timeoutTime = DateTime.Now + timeoutScanPeriod;
                    else 
                        _timeoutTime = DateTime.Now + timeoutPeriod;

                    Console.WriteLine("SENT>{0}", _currentPacket.ToString());
                    // Written with the "\r\n" NewLine set in the constructor.
                    _serialPort.WriteLine(_currentPacket.ToString());

                    // Raised with IRResult.None and empty ResponseLines, and raised again on every
                    // resend.
                    if (Application.Current != null)
                        Application.Current.Dispatcher.Invoke(new Action(() => OnPacketSent((new PacketEventArgs(_currentPacket.Type, IRResult.None, null)))));
                }
            }
        }

        /// <summary>
        /// Only enqueues; the reader thread writes the packet once every earlier one has been
        /// answered. Null arguments are dropped and the rest become strings with ToString.
        /// </summary>
        public void SendCommand(IRPacketType type, params Object[] arguments)
        {
            var packet = new IRPacket(type, arguments.Where((x) => x != null).Select((x) => x.ToString()).ToArray());
            lock (_packetQueue)
                _packetQueue.Enqueue(packet);
            
        }

        public void CommandInit()
        {
            SendCommand(IRPacketType.Init);
        }

        public void CommandGetIdentification()
        {
            SendCommand(IRPacketType.Identificator);
        }

        public void CommandGetVersion()
        {
            SendCommand(IRPacketType.IdentificatorVersion);
        }

        public void CommandSetFrequency(int frequency)
        { 
            SendCommand(IRPacketType.SetFrequency, frequency);
        }

        public void CommandGetFrequency()
        {
            SendCommand(IRPacketType.ReadFrequency);
        }

        /// <summary>
        /// For example, CommandSend(3) queues "AT+SEND=3,500", with time always sent as the second
        /// argument.
        /// </summary>
        public void CommandSend(Int32 N, Int32 time = 500)
        {
            SendCommand(IRPacketType.SendCommand, N, time);
        }

        /// <summary>
        /// The answer can take up to the 35 s scan window before the packet is resent.
        /// </summary>
        public void CommandScan(Int32 N)
        {
            SendCommand(IRPacketType.ScanCommand, N);
        }
        
        /// <summary>
        /// commandString follows N after a comma; if it is null, SendCommand drops it and only N is
        /// sent.
        /// </summary>
        public void CommandWriteShort(Int32 N, string commandString)
        {
            SendCommand(IRPacketType.WriteShort, N, commandString);
        }

        public void CommandReadShort(Int32 N)
        {
            SendCommand(IRPacketType.ReadShort, N);
        }

        /// <summary>
        /// Same layout as CommandWriteShort, for example "AT+WRPRN=2,&lt;text&gt;". The answer
        /// arrives as ProntoWritePacketEventArgs.
        /// </summary>
        public void CommandWritePronto(Int32 N, string commandString)
        {
            SendCommand(IRPacketType.WritePronto, N, commandString);
        }

        /// <summary>
        /// The first reply line of this command becomes ProntoReadPacketEventArgs.CommandBody.
        /// </summary>
        public void CommandReadPronto(int N)
        {
            SendCommand(IRPacketType.ReadPronto, N);
        }
        #endregion

        #region Events

        protected virtual void OnPacketAnswerReceived(PacketEventArgs e)
        {
            // The handler is copied to a local so that an unsubscribe between the null check and
            // the call cannot leave it null.
            EventHandler<PacketEventArgs> handler = PacketAnswerReceived;
            if (handler != null)
                handler(this, e);
        }

        protected virtual void OnPacketSent(PacketEventArgs e)
        {
            EventHandler<PacketEventArgs> handler = PacketSent;
            if (handler != null)
                handler(this, e);
        }

        protected virtual void OnConnectionLost()
        {
            // Called on the UI thread by IRSerialThread with empty EventArgs.
            EventHandler handler = ConnectionLost;
            if (handler != null) handler(this, new EventArgs());
        }
        #endregion
    }
    /// <summary>
    /// Types the reader thread and IRPacket dispatch on. Other has no command text in
    /// _typeDictionary.
    /// </summary>
    public enum IRPacketType
    {
        Other = 0,

        Init = 1,
        Identificator = 2,
        IdentificatorVersion = 3,

        SetFrequency = 4,
        ReadFrequency = 5,

        SendCommand = 6,
        ScanCommand = 7,

        WriteShort = 8,
        ReadShort = 9,

        WritePronto = 10,
        ReadPronto = 11,
    }
    /// <summary>
    /// None is used only for PacketSent; answers carry OK, Error or UnexpectedReset.
    /// </summary>
    public enum IRResult
    { 
        OK, Error, UnexpectedReset, None
    }
}
