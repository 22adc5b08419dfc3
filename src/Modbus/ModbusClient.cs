/*
 * Drives a serial device over a framed Modbus link. It moves files to and from the device in
 * windowed, position-checked data frames with a CRC check, reads identification objects and input
 * registers with standard Modbus requests, and runs two thread-pool listeners that decode streamed
 * telemetry and port-monitor frames. Almost every exchange clears stale input, sends a command
 * through Send, then waits for replies through Receive with RX_TIMEOUT. Results leave the class
 * through events, except for the two Modbus reads, which return lists. Both listeners share the
 * single cts field, so starting a second stream replaces the source that would cancel the first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.IO;
using System.IO.Ports;
using System.Text;
using Checksum;
using AFDAU_LogSet;

namespace Modbus
{
    /// <summary>
    /// No method here locks the port, so a running stream listener and a transfer started at the
    /// same time can take each other's frames from the same Receive calls.
    /// </summary>
    public class ModbusClient : SerialFrame
    {
        /// <summary>
        /// Carries a transfer percentage. SendFile rounds its value, while SendCommand and
        /// RequestLogs truncate theirs with a cast, and ProcessEOF sends a literal 100.
        /// </summary>
        public event Action<int> TransferProgress;
        /// <summary>
        /// Raised when a transfer ends, with a status, two CRC values and a text message. For log
        /// reads it is held back on every set but the final one.
        /// </summary>
        public event Action<TransferStatus, uint, uint, string> TransferComplete;
        public enum TransferStatus
        {
            Failed = 0,
            Success = 1,
            Cancelled = 2
        }
        /// <summary>
        /// Receive timeout in milliseconds, used for every single-frame read in the class,
        /// including each poll of the stream listeners.
        /// </summary>
        private int RX_TIMEOUT = 500; //ms

        /// <summary>
        /// Set from outside to cancel. RequestLogs checks it before each log set and clears it,
        /// SendCommand checks it when an EOF frame arrives, and ProcessEOF reports Cancelled while
        /// it is set.
        /// </summary>
        public bool LoadingBarCancelFlag;
        public bool PortMonitorStreamActive { get; set; }
        public bool DiagnosticStreamActive { get; set; }

        /// <summary>
        /// One-byte header prefix for SendFile. SendConfig and SendFirmware overwrite its only byte
        /// before sending. A direct call to SendFile uses whichever byte was stored last, which is
        /// VSF_CMD before either is called.
        /// </summary>
        private byte[] firmware_header = { (byte)MB_CMD.VSF_CMD };
        /// <summary>
        /// Name of the log set being requested. RequestLogs stores it and BuildCommandArray copies
        /// its ASCII bytes into VSTL_EV_CMD commands.
        /// </summary>
        private char[] log_name;
        private int log_count;
        /// <summary>
        /// Set by StopPortMonitorStream and cleared by StartPortMonitorStream. While it is true,
        /// the port monitor listener skips its reads but still checks for cancellation.
        /// </summary>
        private bool monitor_closing;
        /// <summary>
        /// Cancellation source shared by both stream listeners. Each Start method replaces it, so
        /// only the most recently started listener can be cancelled through SendCancelationToken.
        /// </summary>
        private CancellationTokenSource cts;

        /// <summary>
        /// Command bytes placed first in request frames. ConfirmAck accepts a reply whose first
        /// byte is the command with its top bit set; for example, VSCR_CMD 0x46 is acknowledged as
        /// 0xC6.
        /// </summary>
        public enum MB_CMD
        {
            VSF_CMD = 0x41,
            VS_DAT = 0x42,
            VS_EOF = 0x43,
            VS_POS = 0x44,
            VSCW_CMD = 0x45,
            VSCR_CMD = 0x46,
            VMDS_CMD = 0x47,
            VSLS_CMD = 0x48,
            VSTL_EV_CMD = 0x49,
            VS_OPEN_AF = 0x4A,
            VMPM_CMD = 0x4B,
        }
        public enum OperationType
        {
            READ,
            WRITE
        }
        /// <summary>
        /// Connection states handed to OnConnectionChanged when a stream listener loses the port or
        /// fails.
        /// </summary>
        public enum COM_Description
        {
            CONNECTED,
            DISCONNECTED,
            FAILED_TO_CONNECT
        }

        //Diagnostic Stream Keys
        private const uint volume_key = 0x01;
        /// <summary>
        /// Each key is compared with the 32-bit key that MonitorDiagStream reads with BitConverter,
        /// in host byte order, from a diagnostic frame entry. ProcessParam ignores any key not
        /// listed here.
        /// </summary>
        private const uint airborne_key = 0x02;
        private const uint engine_on_key = 0x03;
        private const uint container_door_open_key = 0x04;
        private const uint landing_gear_up_key = 0x05;
        // GPS
        private const uint gps_long_key = 0x07;
        private const uint gps_lat_key = 0x08;
        private const uint gps_course_key = 0x09;
        private const uint gps_speed_key = 0x0A;
        private const uint gps_altitude_key = 0x0B;
        /// <summary>
        /// ProcessParam decodes the quality and satellite entries as 32-bit integers and stores
        /// them in double fields, while the other GPS entries are read as 8-byte doubles.
        /// </summary>
        private const uint gps_quality_key = 0x0C;
        private const uint gps_satellites_key = 0x0D;
        private const uint gps_hdop_key = 0x0E;
        // Transferfunction
        private const uint additive_inject_key = 0x12;
        private const uint additive_select_key = 0x13;
        private const uint premix_select_key = 0x14;
        private const uint container_type_key = 0x15;
        private const uint discrete_inputs_key = 0x16;
        private const uint pump_on_key = 0X17;
        /// <summary>
        /// Telemetry snapshot built up across frames by ProcessParam. An entry missing from a frame
        /// leaves the previous value in place, and each decoded frame hands a copy to
        /// TelemetryUpdate.
        /// </summary>
        private Telemetery telem;

        //Port Monitor Stream Keys
        private PortMonitor monitor;

        /// <summary>
        /// Serial settings are fixed here rather than passed in. A device at another rate needs the
        /// inherited properties changed by the caller.
        /// </summary>
        public ModbusClient()
        {
            BaudRate = 9600;
            Parity = Parity.None;
            DataBits = 8;
            StopBits = StopBits.One;
        }

        /// <summary>
        /// Holds one decoded value per diagnostic key. All fields are value types, so each copy
        /// handed to TelemetryUpdate is unaffected by later frames.
        /// </summary>
        public struct Telemetery
        {
            public Int32 volume;
            public bool airborne;
            public bool engine_on;
            public bool container_door_open;
            public bool landing_gear_up;
            public bool additive_inject;
            public bool additive_selected;
            public bool premix_selected;
            public bool container_type;
            public bool pump_on;
            public double gps_long;
            public double gps_lat;
            public double gps_course;
            public double gps_speed;
            public double gps_altitude;
            public double gps_quality;
            public double gps_satellites;
            public double gps_hdop;
            public UInt32 discrete_inputs;
        }

        /// <summary>
        /// Holds the four 30-byte port blocks cut from each port monitor frame by MonitorPMStream.
        /// </summary>
        public struct PortMonitor
        {
            public byte[] port_0;
            public byte[] port_1;
            public byte[] port_2;
            public byte[] port_3;
        }

        /// <summary>
        /// Both events are raised from the thread-pool listener threads, so handlers run there
        /// rather than on the thread that started the stream.
        /// </summary>
        public event Action<Telemetery> TelemetryUpdate;
        public event Action<PortMonitor> PortMonitorUpdate;

        private void OnTelemetryChanged(Telemetery telem)
        {
            TelemetryUpdate?.Invoke(telem);
        }

        private void OnPortMonitorChanged(PortMonitor monitor)
        {
            PortMonitorUpdate?.Invoke(monitor);
        }

        private void OnTransferProgressChanged(int progress)
        {
            TransferProgress?.Invoke(progress);
        }

        private void OnTransferComplete(TransferStatus status, uint crc_expected, uint crc_result, string msg)
        {
            TransferComplete?.Invoke(status, crc_expected, crc_result, msg);
        }

        /// <summary>
        /// Marks the stream active, drops stale input, sends the start command, then queues
        /// MonitorDiagStream with a fresh token. When the port is closed nothing happens and
        /// DiagnosticStreamActive keeps its old value.
        /// </summary>
        public void StartDiagnosticsStream()
        {
            if (IsOpen == true)
            {
                DiagnosticStreamActive = true;

                DiscardInBuffer();
                /*Construct and send the start stream telemetry command*/
                byte[] start_stream = { (byte)MB_CMD.VMDS_CMD, 0x01, 0x00 };
                // The start and stop commands differ only in their second byte: one here and zero
                // in StopDiagnosticStream.
                Send(start_stream, start_stream.Count());
                /* CancellationTokenSource provides the CancellationToken that is handed to
                 * the listener queued on the ThreadPool, which runs the stream listener function
                 * until the token saved in the local CancellationTokenSource is cancelled */
                cts = new CancellationTokenSource();
                ThreadPool.QueueUserWorkItem(new WaitCallback(MonitorDiagStream), cts.Token);
            }
        }
        /// <summary>
        /// Input is discarded both before and after the stop command, so frames already in flight
        /// are dropped. DiagnosticStreamActive is cleared even when the port is closed and no
        /// command could be sent.
        /// </summary>
        public void StopDiagnosticStream(bool cancel_token = true)
        {
            if (IsOpen == true)
            {
                DiscardInBuffer();

                byte[] stop_stream = { (byte)MB_CMD.VMDS_CMD, 0x00, 0x00 };
                Send(stop_stream, stop_stream.Count());
                DiscardInBuffer();
            }

            if (cancel_token)
            {
                SendCancelationToken();
            }
            DiagnosticStreamActive = false;
        }
        /// <summary>
        /// Follows the same sequence as StartDiagnosticsStream but with VMPM_CMD. It also clears
        /// monitor_closing so the new listener reads from its first poll.
        /// </summary>
        public void StartPortMonitorStream()
        {
            if (IsOpen == true)
            {
                PortMonitorStreamActive = true;
                monitor_closing = false;
                DiscardInBuffer();
                byte[] start_stream = { (byte)MB_CMD.VMPM_CMD, 0x01, 0x00 };
                Send(start_stream, start_stream.Count());
                /* CancellationTokenSource provides the CancellationToken that is handed to
                 * the listener queued on the ThreadPool, which runs the stream listener function
                 * until the token saved in the local CancellationTokenSource is cancelled */
                cts = new CancellationTokenSource();
                ThreadPool.QueueUserWorkItem(new WaitCallback(MonitorPMStream), cts.Token);
            }
        }
        /// <summary>
        /// Unlike StopDiagnosticStream, this leaves monitor_closing true after it returns, until
        /// StartPortMonitorStream clears it.
        /// </summary>
        public void StopPortMonitorStream(bool cancel_token = true)
        {
            if (IsOpen == true)
            {
                /* We need to clear out the buffer and set 'Closing' to true.
                 * This is a workaround to prevent the Monitor Stream listener thread
                 * from trying to read from the empty buffer until all the latent data has been cleared*/
                DiscardInBuffer();
                monitor_closing = true;

                byte[] stop_stream = { (byte)MB_CMD.VMPM_CMD, 0x00, 0x00 };
                Send(stop_stream, stop_stream.Count());
                DiscardInBuffer();
            }

            if (cancel_token)
            {
                SendCancelationToken();
            }
            PortMonitorStreamActive = false;
        }

        /// <summary>
        /// Does nothing when no stream was started or the source is already cancelled. Otherwise it
        /// cancels, waits 2.5 s so a listener inside Receive or its 125 ms sleep can see the flag,
        /// then disposes the source. The calling thread blocks for those 2.5 s, including a
        /// listener that calls this from its own error path.
        /// </summary>
        public void SendCancelationToken()
        {
            if (cts != null && cts.IsCancellationRequested == false)
            {
                /*Send the cancellation token to the spun off stream listener thread*/
                cts.Cancel();
                System.Console.WriteLine("Cancellation set in token source...");
                Thread.Sleep(2500);
                cts.Dispose();
            }
        }

        /// <summary>
        /// Decodes one entry's value bytes from offset zero into the telemetry field for its key.
        /// Booleans are true for any nonzero first byte. A value shorter than its type, such as
        /// fewer than 8 bytes for a double, makes BitConverter throw, which MonitorDiagStream
        /// handles as a disconnect.
        /// </summary>
        private void ProcessParam(uint key, byte[] bytes)
        {
            switch (key)
            {
                case volume_key:
                    telem.volume = BitConverter.ToInt32(bytes, 0);
                    break;
                case airborne_key:
                    telem.airborne = BitConverter.ToBoolean(bytes, 0);
                    break;
                case engine_on_key:
                    telem.engine_on = BitConverter.ToBoolean(bytes, 0);
                    break;
                case container_door_open_key:
                    telem.container_door_open = BitConverter.ToBoolean(bytes, 0);
                    break;
                case landing_gear_up_key:
                    telem.landing_gear_up = BitConverter.ToBoolean(bytes, 0);
                    break;

                case additive_inject_key:
                    telem.additive_inject = BitConverter.ToBoolean(bytes, 0);
                    break;
                case additive_select_key:
                    telem.additive_selected = BitConverter.ToBoolean(bytes, 0);
                    break;
                case premix_select_key:
                    telem.premix_selected = BitConverter.ToBoolean(bytes, 0);
                    break;
                case container_type_key:
                    telem.container_type = BitConverter.ToBoolean(bytes, 0);
                    break;

                case gps_lat_key:
                    telem.gps_lat = BitConverter.ToDouble(bytes, 0);
                    break;
                case gps_long_key:
                    telem.gps_long = BitConverter.ToDouble(bytes, 0);
                    break;
                case gps_course_key:
                    telem.gps_course = BitConverter.ToDouble(bytes, 0);
                    break;
                case gps_speed_key:
                    telem.gps_speed = BitConverter.ToDouble(bytes, 0);
                    break;
                case gps_altitude_key:
                    telem.gps_altitude = BitConverter.ToDouble(bytes, 0);
                    break;
                case gps_quality_key:
                    telem.gps_quality = BitConverter.ToInt32(bytes, 0);
                    break;
                case gps_satellites_key:
                    telem.gps_satellites = BitConverter.ToInt32(bytes, 0);
                    break;
                case gps_hdop_key:
                    telem.gps_hdop = BitConverter.ToDouble(bytes, 0);
                    break;
                case discrete_inputs_key:
                    telem.discrete_inputs = BitConverter.ToUInt32(bytes, 0);
                    break;
                case pump_on_key:
                    telem.pump_on = BitConverter.ToBoolean(bytes, 0);
                    break;
            }
        }

        /// <summary>
        /// Polls the port every 125 ms until cancelled, slicing each received frame into the four
        /// port blocks and raising PortMonitorUpdate. Any exception ends the listener. It reports
        /// FAILED_TO_CONNECT when the port is closed; otherwise it stops the stream and reports
        /// DISCONNECTED.
        /// </summary>
        private void MonitorPMStream(object obj)
        {
            try
            {
                CancellationToken token = (CancellationToken)obj;
                // The four arrays are allocated once and refilled in place, so the struct handed
                // to handlers points at the same arrays that the next frame overwrites.
                monitor.port_0 = new byte[30];
                monitor.port_1 = new byte[30];
                monitor.port_2 = new byte[30];
                monitor.port_3 = new byte[30];
                // Frames are read into a 253-byte buffer, but only bytes 3 to 122 are used, as
                // four 30-byte blocks.
                int rx_frame_size = 253;
                
                while (true)
                {
                    byte[] response = new byte[rx_frame_size];
                    if (monitor_closing == false)
                    {
                        /*Read response from the port*/
                        if (Receive(response, response.Length, RX_TIMEOUT) > 0)
                        {
                            Console.WriteLine(String.Format("Bytes in inBuffer: {0}", this.BytesToRead));
                            // When 1024 or more bytes are waiting, the backlog is dropped so the
                            // listener jumps to fresh frames instead of falling further behind.
                            // The frame just read is still used.
                            if (BytesToRead >= 1024)
                            {
                                DiscardInBuffer();
                                Console.WriteLine("InBuffer full. Discarding");
                            }
                            // Offsets 3, 33, 63 and 93 place the four blocks back to back after
                            // the first three bytes. The buffer is new on each pass, so a short
                            // frame leaves zeros in the later blocks.
                            System.Buffer.BlockCopy(response, 3, monitor.port_0, 0, 30);
                            System.Buffer.BlockCopy(response, 33, monitor.port_1, 0, 30);
                            System.Buffer.BlockCopy(response, 63, monitor.port_2, 0, 30);
                            System.Buffer.BlockCopy(response, 93, monitor.port_3, 0, 30);

                            OnPortMonitorChanged(monitor);
                        }
                    }

                    // Cancellation is checked after every poll, including passes skipped while
                    // monitor_closing is set. The input buffer is cleared on exit only when the
                    // port is still open.
                    if (token.IsCancellationRequested)
                    {
                        Console.WriteLine("\r\n Port Monitor Stream Listener has been cancelled");
                        if (IsOpen == true)
                        {
                            DiscardInBuffer();
                            break;
                        }
                        else
                        {
                            break;
                        }
                    }
                    Thread.Sleep(125);
                }
            }
            catch (Exception)
            {
                if (IsOpen == false)
                {
                    OnConnectionChanged(COM_Description.FAILED_TO_CONNECT);
                }
                else
                {
                    StopPortMonitorStream(true);
                    OnConnectionChanged(COM_Description.DISCONNECTED);
                }
            }
        }

        /// <summary>
        /// Reads frames until cancelled and decodes each VMDS_CMD frame as a run of key, length and
        /// value entries starting at byte 3. It raises TelemetryUpdate once per decoded frame with
        /// the accumulated snapshot. A closed port or any exception stops the stream and reports
        /// DISCONNECTED.
        /// </summary>
        private void MonitorDiagStream(object obj)
        {
            try {                 
                CancellationToken token = (CancellationToken)obj;
                int rx_frame_size = 253;

                do{
                    byte[] response = new byte[rx_frame_size];
                    int bytes_read = 0;
                    /*Read response from the port*/
                    if (IsOpen) 
                    {
                        bytes_read = Receive(response, response.Length, RX_TIMEOUT);
                    }
                    else 
                    {
                        // A closed port ends the listener from inside. StopDiagnosticStream skips
                        // the stop command but still cancels the shared token and waits 2.5 s on
                        // this thread before the event is raised.
                        StopDiagnosticStream(true);
                        OnConnectionChanged(COM_Description.DISCONNECTED);
                        return;
                    }

                    // Only frames that start with VMDS_CMD are parsed; other frames are skipped.
                    if (bytes_read > 0 && response[0] == (byte)MB_CMD.VMDS_CMD)
                    {
                        // Worked example: bytes 3 to 6 hold key 1, byte 7 holds length 4, and
                        // bytes 8 to 11 hold the volume. i moves 3, 7, 8, 12, and the next entry
                        // starts at 12. An entry running past the 253-byte buffer throws into the
                        // handler below.
                        int i = 3;
                        while (i < bytes_read)
                        {
                            uint key = BitConverter.ToUInt32(response, i);
                            i += 4;
                            int len = response[i];
                            i += 1;
                            byte[] param = new byte[len];
                            Array.Copy(response, i, param, 0, len);
                            i += len;
                            ProcessParam(key, param);
                        }

                        // Raised even when the frame held no entries past byte 3, so handlers can
                        // receive an unchanged snapshot.
                        OnTelemetryChanged(telem);
                    }
                }
                while (!token.IsCancellationRequested);
                Console.WriteLine("\r\n Diagnositcs Stream Listener has been cancelled");
            }
            catch (Exception) {                
                // The stop command is attempted only while the port is open, but DISCONNECTED is
                // reported either way, including for a malformed frame on a live port.
                if (IsOpen == true)
                {
                    StopDiagnosticStream(true);
                } 
                OnConnectionChanged(COM_Description.DISCONNECTED);
            }
        }
        /// <summary>
        /// Switches the header byte to VSCW_CMD before SendFile builds its header from it. SendFile
        /// computes the CRC from the stream's current position and then rewinds the stream to zero.
        /// </summary>
        public void SendConfig(Stream file)
        {
            firmware_header[0] = (byte)MB_CMD.VSCW_CMD;
            SendFile(file);
        }

        /// <summary>
        /// Sends a full-size command frame and collects the reply through SendCommand's
        /// acknowledged, position-checked read. Because ignore_complete is false, TransferComplete
        /// is raised from the EOF frame.
        /// </summary>
        public void ReadConfig(Stream file)
        {
            byte[] command_array = BuildCommandArray((byte)MB_CMD.VSCR_CMD);
            SendCommand(file, MB_CMD.VSCR_CMD, command_array, false);
        }
        /// <summary>
        /// Older single-byte request path. ReadFile expects the device to answer with a VSCR_CMD
        /// header frame rather than an acknowledgement.
        /// </summary>
        public void LegacyReadConfig(Stream file)
        {
            ReadFile(file, (byte)MB_CMD.VSCR_CMD);
        }

        /// <summary>
        /// Same as SendConfig but with VSF_CMD as the header byte.
        /// </summary>
        public void SendFirmware(Stream file)
        {
            firmware_header[0] = (byte)MB_CMD.VSF_CMD;
            SendFile(file);
        }
        /// <summary>
        /// The command frame carries cmd, but SendCommand is given VSLS_CMD. The acknowledgement
        /// must therefore echo VSLS_CMD with its top bit set, whatever cmd was, and the list
        /// arrives through SendCommand's VSLS_CMD branch.
        /// </summary>
        public void ReadLogList(Stream file, MB_CMD cmd)
        {
            Console.WriteLine("Requesting Log List");
            byte[] command_array = BuildCommandArray((byte)cmd);
            SendCommand(file, MB_CMD.VSLS_CMD, command_array, false);
        }
        /// <summary>
        /// Waits only for the acknowledgement and reads no data. A missing or wrong acknowledgement
        /// throws VModemException.
        /// </summary>
        public void OpenAFDAU()
        {
            MB_CMD cmd = MB_CMD.VS_OPEN_AF;
            byte[] command_array = BuildCommandArray((byte)cmd);
            SendCommandNoResponse(cmd, command_array);
        }
        /// <summary>
        /// Fetches each log set in order into its own memory stream, then has the set save that
        /// buffer and its file. last_log is passed as ignore_complete and stays true for every set
        /// but the final one, so ProcessEOF raises TransferComplete only after the last set unless
        /// a cancel is pending. Progress is i out of Count, so three sets report 0, 33 and 66.
        /// </summary>
        public void RequestLogs(List<LogSet> log_sets)
        {
            bool last_log = true;

            MB_CMD cmd;
            for (int i = 0; i < log_sets.Count; i++)
            {
                // A cancel seen before the first set is cleared and the first set is still
                // fetched. From the second set on, the method returns, keeping the sets already
                // saved.
                if (LoadingBarCancelFlag)
                {
                    LoadingBarCancelFlag = false;
                    if(i > 0) 
                    {
                        /* Save and return if there has already been at least one set transfered */
                        return;
                    }
                }
                MemoryStream log_buffer = new MemoryStream(); //Contents of transfered file/s
                // Both branches select VSTL_EV_CMD, so every log type is requested with the same
                // command.
                switch (log_sets[i].GetType())
                {
                    case LogType.EVENT:
                        cmd = MB_CMD.VSTL_EV_CMD;
                        break;
                    default:
                        cmd = MB_CMD.VSTL_EV_CMD;
                        break;
                }
                if (i == log_sets.Count - 1)
                {
                    last_log = false;
                }
                // BuildCommandArray reads log_name, so the name must be stored before the command is
                // built.
                log_name = log_sets[i].Name.ToCharArray();
                byte[] command_array = BuildCommandArray((byte)cmd);
                // SendCommand throws VModemException on a missing acknowledgement, a missing
                // header or a timeout, which ends this loop and leaves later sets unfetched.
                SendCommand(log_buffer, cmd, command_array, last_log);
                log_sets[i].SaveLogBuffer(log_buffer);
                log_sets[i].SaveLogFile();

                // Update loading bar progress
                float logrequestprogress = ((float)i / log_sets.Count) * 100;
                OnTransferProgressChanged((int)logrequestprogress);

            }
        }
        /// <summary>
        /// Any other command yields a frame holding just the command byte and zeros. For
        /// VSTL_EV_CMD, byte 1 is set to one and the log name's ASCII bytes follow from byte 2. A
        /// name longer than 123 bytes makes Array.Copy throw, and a null log_name throws before
        /// anything is sent.
        /// </summary>
        public byte[] BuildCommandArray(byte command)
        {
            // The command is always VMODEM_MaxPDUSize (125) bytes, matching the size of a data
            // frame in SendFile: 1 + 4 + 2 + 1 header bytes plus 117 data bytes.
            byte[] command_array = new byte[Constants.VMODEM_MaxPDUSize]; 
            command_array[0] = command;
            if(command == (byte)MB_CMD.VSTL_EV_CMD)
            {
                command_array[1] = 1; 
                Array.Copy(Encoding.ASCII.GetBytes(log_name), 0, command_array, 2, Encoding.ASCII.GetByteCount(log_name));
            }
            return command_array;
        }

        /// <summary>
        /// Reads one frame into res_pdu and accepts it only when the first byte is cmd with its top
        /// bit set. No reply and a wrong first byte both return false, and the frame stays in
        /// res_pdu for the caller's exception code.
        /// </summary>
        private bool ConfirmAck(byte[] res_pdu, byte cmd)
        {
            if (Receive(res_pdu, res_pdu.Length, RX_TIMEOUT) > 0) 
            {
                if(res_pdu[0] == (cmd | 0x80))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Reads the next frame and returns bytes 1 to 4 as an int in host byte order, which
        /// SendCommand uses as the total length to expect. It returns -1 when nothing arrived, and
        /// the frame's type byte is not examined.
        /// </summary>
        private int ValidHeader(byte[] res_pdu, byte cmd, byte[] header)
        {
            if (Receive(res_pdu, res_pdu.Length, RX_TIMEOUT) > 0) 
            {
                Array.Copy(res_pdu, 1, header, 0, 4);
                return BitConverter.ToInt32(header, 0);
            }
            return -1;
        }
        /// <summary>
        /// Checks an EOF frame against the data collected in buffer: bytes 1 to 4 give the expected
        /// length and bytes 5 to 8 the expected CRC. The CRC is recomputed over the whole buffer
        /// from position zero. When both checks fail, the length message replaces the CRC message.
        /// With ignore_complete true nothing is raised; otherwise LoadingBarCancelFlag decides
        /// between a Cancelled result and a final progress of 100.
        /// </summary>
        private void ProcessEOF(byte[] res_pdu, Stream buffer, bool ignore_complete)
        {
            UInt32 crc_expected = BitConverter.ToUInt32(res_pdu, 5);
            UInt32 file_length_expected = BitConverter.ToUInt32(res_pdu, 1);
            CRC upgrade_file_checksum = new CRC(32, 0x04C11DB7, 0xFFFFFFFF, true, true, 0xFFFFFFFF);
            int file_length = (int)buffer.Length;
            buffer.Position = 0;
            // Reads byte by byte to the end, leaving the stream positioned at its end for the
            // caller.
            while (buffer.Position != file_length)
            {
                upgrade_file_checksum.ComputeNext((byte)buffer.ReadByte());
            }
            UInt32 crc_result = upgrade_file_checksum.GetChecksum();
            TransferStatus status_msg = TransferStatus.Success;
            string msg = "Read Complete";
            if (crc_result != crc_expected)
            {
                status_msg = TransferStatus.Failed;
                msg = "CRC Missmatch";
            }
            if (file_length_expected != file_length)
            {
                status_msg = TransferStatus.Failed;
                msg = "File Length Missmatch";
            }
            if(ignore_complete == false) 
            {
                if(LoadingBarCancelFlag == false) 
                {
                    OnTransferProgressChanged(100);
                }
                else 
                {
                    msg = "Transfer Cancelled";
                    status_msg = TransferStatus.Cancelled;
                }
                OnTransferComplete(status_msg, crc_result, crc_expected, msg);
            }
        }
        /// <summary>
        /// Sends a command and requires only an acknowledgement. When none arrives, byte 1 of
        /// whatever was received is cast to a VModemException code.
        /// </summary>
        public void SendCommandNoResponse(MB_CMD mb_cmd, byte[] command_array)
        {
            DiscardInBuffer();
            byte cmd = (byte)mb_cmd;
            byte[] res_pdu = new byte[253];
            Send(command_array, command_array.Count());
            //Wait for ack_pdu response
            if (ConfirmAck(res_pdu, cmd) == false)
            {
                Console.WriteLine("No Ack Received");
                throw new VModemException((VModemException.VModemExceptionCode)res_pdu[1]);
            }
        }
        /// <summary>
        /// Runs an acknowledged read. It sends the command, expects an acknowledgement, then a
        /// header frame whose bytes 1 to 4 give the total length, replies with valid_Pdu, and
        /// gathers data frames into buffer. Data frames are accepted only in order: a frame whose
        /// position differs from the bytes already stored gets a VS_POS reply naming cur_pos, so
        /// the device resends from there.
        /// </summary>
        public void SendCommand(Stream buffer, MB_CMD mb_cmd, byte[] command_array, bool ignore_complete)
        {
            DiscardInBuffer();
            byte cmd = (byte)mb_cmd;
            byte[] res_pdu = new byte[253];
            // Sent after the header and again after each data frame flagged eof. It is the same
            // pair SendFile waits for from the device before it sends its next window.
            byte[] valid_Pdu = { 0xC2, 0x05 };
            Send(command_array, command_array.Count());
            //Wait for ack_pdu response
            if (ConfirmAck(res_pdu, cmd) == false)
            {
                Console.WriteLine("No Ack received");
                throw new VModemException((VModemException.VModemExceptionCode)res_pdu[1]);
            }
            byte[] header = new byte[4];
            int res = 0;
            // A header that never arrives throws with byte 1 of the buffer as its code, and a
            // header whose length field reads as -1 is treated the same way.
            if ((res = ValidHeader(res_pdu, cmd, header)) == -1)
            {
                throw new VModemException((VModemException.VModemExceptionCode)res_pdu[1]);
            }
            Send(valid_Pdu, valid_Pdu.Count());
            int cur_pos = 0;
            Stopwatch sw = Stopwatch.StartNew();
            while (true)
            {
                // The loop leaves on an EOF frame or a final log-list frame, and throws once the
                // device has sent nothing for VSTREAM_WindowTimeoutMS.
                if (BytesToRead > 0)
                {
                    // The stopwatch restarts whenever input is waiting, so the timeout measures
                    // silence rather than total transfer time. While nothing is waiting, the loop
                    // spins without sleeping.
                    sw.Restart();
                    if (Receive(res_pdu, res_pdu.Length, RX_TIMEOUT) > 0)
                    {
                        Console.WriteLine("Received data from AFDAU");
                        switch (res_pdu[0])
                        {
                            // Log-list frames put a location pair in bytes 1 and 2, a record
                            // length in byte 3, a record count in byte 4 and a continuation flag
                            // in byte 5, with len times count payload bytes from byte 6. The first
                            // frame also writes bytes 2, 1, 4 and 5, in that order, to the front
                            // of buffer as a four-byte prefix.
                            case (byte)MB_CMD.VSLS_CMD:
                                //Get Pos location 
                                int loc_lsb = res_pdu[2];
                                int loc_msb = res_pdu[1];
                                int len = res_pdu[3];
                                int count = res_pdu[4];
                                int end = res_pdu[5];
                                if(cur_pos == 0) 
                                {
                                    buffer.WriteByte((byte)loc_lsb);
                                    buffer.WriteByte((byte)loc_msb);
                                    buffer.WriteByte((byte)(count));
                                    buffer.WriteByte((byte)(end));
                                }
                                // In this branch cur_pos advances by one record length per frame
                                // and feeds only the progress figure.
                                cur_pos += len;

                                buffer.Write(res_pdu, 6, len * count);

                                // Example: with byte 2 equal to 1 and byte 1 equal to 0, the
                                // divisor is 1 << 8 | 0 = 256, so a cur_pos of 64 reports 25.
                                float progress_pos = ((float)cur_pos / (loc_lsb << 8 | loc_msb)) * 100;
                                OnTransferProgressChanged((int)progress_pos);
                                // A nonzero flag means more frames follow. Zero ends the read with
                                // progress 100 and no CRC check.
                                if(end >= 1) 
                                {
                                    continue;
                                }
                                OnTransferProgressChanged(100);
                                return;
                            case (byte)MB_CMD.VS_EOF:
                                // A pending cancel forces ignore_complete to false, so the
                                // Cancelled result is raised even for a log set that would
                                // otherwise stay silent.
                                if (LoadingBarCancelFlag) 
                                { 
                                    ProcessEOF(res_pdu, buffer, false); 
                                    return; 
                                }
                                ProcessEOF(res_pdu, buffer, ignore_complete);
                                return;

                            // Echoes of the log request command are skipped without being stored.
                            case ((byte)MB_CMD.VSTL_EV_CMD):
                                continue;

                            default:
                                // Data frame layout, shared with ReadFile and SendFile: bytes 1 to
                                // 4 hold the position, bytes 5 and 6 the length, byte 7 the end
                                // flag, and the payload starts at byte 8.
                                int pos = BitConverter.ToInt32(res_pdu, 1);
                                int len_2 = BitConverter.ToInt16(res_pdu, 5);
                                int eof = res_pdu[7];

                                // Example: with 117 bytes stored, a frame at position 117 with
                                // length 117 is appended and cur_pos becomes 234. A frame at
                                // position 0 instead triggers a VS_POS request for 117.
                                if (pos == cur_pos && len_2 > 0)
                                {
                                    buffer.Write(res_pdu, 8, len_2);
                                    cur_pos = (int)buffer.Position;
                                    if (eof == 1)
                                    {
                                        Send(valid_Pdu, valid_Pdu.Count());
                                    }
                                    if (cur_pos > res) 
                                    {
                                        break;
                                    }
                                }
                                else
                                {
                                    // The VS_POS request is five bytes: the command followed by
                                    // cur_pos in host byte order.
                                    IEnumerable<byte> pos_req_pdu= new List<byte> { (byte)MB_CMD.VS_POS }.Concat(BitConverter.GetBytes(cur_pos));
                                    Send(pos_req_pdu.ToArray(), pos_req_pdu.Count());
                                }
                                continue;
                        }
                    }
                }
                else if (sw.ElapsedMilliseconds > Constants.VSTREAM_WindowTimeoutMS)
                {
                    throw new VModemException(VModemException.VModemExceptionCode.GATEWAY_TARGET_DEVICE_FAILED_TO_RESPOND);
                }
            }
        }
        /// <summary>
        /// Older read path with no acknowledgement step. The first reply must be a VSCR_CMD frame
        /// whose bytes 1 to 4 give the length; any other reply returns without reading or raising
        /// anything, and no reply at all throws VModemException. It then collects VS_DAT frames in
        /// order, as SendCommand does, and after a VS_EOF frame checks length and CRC and raises
        /// TransferComplete.
        /// </summary>
        public void ReadFile(Stream file, byte command)
        {
            DiscardInBuffer();
            byte[] res_pdu = new byte[253];
            byte[] header_req = { command };
            byte[] valid_Pdu = { 0xC2, 0x05 };
            Send(header_req, header_req.Count());
            if (Receive(res_pdu, res_pdu.Length, RX_TIMEOUT) > 0)
            {
                if (res_pdu[0] == (byte)MB_CMD.VSCR_CMD)
                {
                    byte[] header_res = new byte[4];
                    Array.Copy(res_pdu, 1, header_res, 0, 4);
                    int length = BitConverter.ToInt32(header_res, 0);
                    Send(valid_Pdu, valid_Pdu.Count());
                    int cur_pos = 0;
                    Stopwatch sw = Stopwatch.StartNew();
                    while (true)
                    {
                        if (BytesToRead > 0)
                        {
                            sw.Restart();
                            if (Receive(res_pdu, res_pdu.Length, RX_TIMEOUT) > 0)
                            {
                                if (res_pdu[0] == (byte)MB_CMD.VS_DAT)
                                {
                                    int pos = BitConverter.ToInt32(res_pdu, 1);
                                    int len = BitConverter.ToInt16(res_pdu, 5);
                                    int eof = res_pdu[7];

                                    if (pos == cur_pos && len > 0)
                                    {
                                        file.Write(res_pdu, 8, len);
                                        cur_pos = (int)file.Position;
                                        if (eof == 1)
                                        {
                                            Send(valid_Pdu, valid_Pdu.Count());
                                        }
                                        // Returning here, once more than length bytes are stored,
                                        // skips the CRC check and the completion event.
                                        if (cur_pos > length) return;
                                    }
                                    else
                                    {
                                        IEnumerable<byte> pos_req_pdu = new List<byte> { (byte)MB_CMD.VS_POS }.Concat(
                                            BitConverter.GetBytes(cur_pos));
                                        Send(pos_req_pdu.ToArray(), pos_req_pdu.Count());
                                    }
                                }
                                else if (res_pdu[0] == (byte)MB_CMD.VS_EOF)
                                    break;
                            }
                        }
                        else if (sw.ElapsedMilliseconds > Constants.VSTREAM_WindowTimeoutMS)
                        {
                            throw new VModemException(VModemException.VModemExceptionCode.GATEWAY_TARGET_DEVICE_FAILED_TO_RESPOND);
                        }
                    }
                    /*Checksum*/
                    UInt32 crc_expected = BitConverter.ToUInt32(res_pdu, 5);
                    UInt32 file_length_expected = BitConverter.ToUInt32(res_pdu, 1);
                    CRC upgrade_file_checksum = new CRC(32, 0x04C11DB7, 0xFFFFFFFF, true, true, 0xFFFFFFFF);
                    int file_length = (int)file.Length;
                    file.Position = 0;
                    while (file.Position != file_length)
                    {
                        upgrade_file_checksum.ComputeNext((byte)file.ReadByte());
                    }
                    UInt32 crc_result = upgrade_file_checksum.GetChecksum();
                    TransferStatus status_msg = TransferStatus.Success;
                    string msg = "Read Complete";
                    if (crc_result != crc_expected)
                    {
                        status_msg = TransferStatus.Failed;
                        msg = "CRC Missmatch";
                    }
                    if (file_length_expected != file_length)
                    {
                        status_msg = TransferStatus.Failed;
                        msg = "File Length Missmatch";
                    }
                    OnTransferComplete(status_msg, crc_result, crc_expected, msg);
                }
            }
            else
            {
                throw new VModemException((VModemException.VModemExceptionCode)res_pdu[1]);
            }
        }
        /// <summary>
        /// Uploads file in VS_DAT packets after a header made of the command byte and the 4-byte
        /// stream length. Sending pauses when a window is full and resumes on a 0xC2 0x05 reply. A
        /// VS_POS reply moves the stream back to the requested offset, and a VS_EOF reply carrying
        /// the device CRC and a result code ends the transfer. If Send fails or no reply follows
        /// the header, the method returns without raising any event.
        /// </summary>
        public void SendFile(Stream file)
        {
            UInt32 crc = 0;
            CRC upgrade_file_checksum = new CRC(32, 0x04C11DB7, 0xFFFFFFFF, true, true, 0xFFFFFFFF);
            int file_length = (int)file.Length;
            while (file.Position != file_length)
            {
                upgrade_file_checksum.ComputeNext((byte)file.ReadByte());
            }
            crc = upgrade_file_checksum.GetChecksum();
            file.Position = 0;
            IEnumerable<byte> vs_file_length = BitConverter.GetBytes((int)file.Length);
            byte[] data_Pdu = new byte[] { (byte)MB_CMD.VS_DAT };
            byte[] end_Pdu = new byte[] { (byte)MB_CMD.VS_EOF };
            IEnumerable<byte> send_file_header = firmware_header.Concat(vs_file_length);
            byte[] res_pdu = new byte[253];

            /*Discard any latent data in receive/transmit buffers*/
            if (IsOpen == true) 
            {
                DiscardInBuffer();
                DiscardOutBuffer();
            }
            
            /*Send the file transfer header*/
            if (Send(send_file_header.ToArray(), send_file_header.Count()))
            {
                /*Now listen for a response from the device*/
                if (Receive(res_pdu, res_pdu.Length, RX_TIMEOUT) > 0)
                {
                    /*If the response is an ACK pdu and the 1st byte matches the command-byte of the request, proceed*/
                    if (res_pdu[0] == (byte)(firmware_header[0] | 0xC1) && res_pdu[1] == 0x05)
                    {
                        // next_addr is the offset of the next packet, and the final VS_EOF frame
                        // also sends it as the total number of bytes sent.
                        int next_addr = 0;
                        short length = 0;
                        // Each packet carries up to VDAT_MaxPacketSize bytes read straight from
                        // the stream.
                        byte[] data = new byte[Constants.VDAT_MaxPacketSize];

                        bool canRead = true;
                        int write_count = 0;
                        Stopwatch sw = new Stopwatch();
                        int write_num = 0;
                        try
                        {
                            while (true)
                            {
                                // New packets are read only while the stream has not ended and
                                // fewer than VSTREAM_WindowSize packets await acknowledgement.
                                // Otherwise this pass only checks the timeout and polls for
                                // replies.
                                if (canRead == true && write_count < Constants.VSTREAM_WindowSize)
                                {
                                    length = (short)file.Read(data, 0, Constants.VDAT_MaxPacketSize);
                                    if (length > 0)
                                    {
                                        IEnumerable<byte> next_addr_b = BitConverter.GetBytes(next_addr);
                                        IEnumerable<byte> length_b = BitConverter.GetBytes(length);
                                        byte end = 0x00;

                                        // The fifth packet of each window, sent when write_count
                                        // is 4, carries end flag 0x01.
                                        if (write_count == 4) 
                                        {
                                            write_num++;
                                            end = 0x01;
                                        }
                                        // Packet layout is VS_DAT, a 4-byte offset, a 2-byte
                                        // length, the end flag, then exactly length data bytes.
                                        // The last packet is shorter when the file does not fill
                                        // it.
                                        IEnumerable<byte> data_b = data_Pdu.Concat(next_addr_b).Concat(length_b)
                                            .Append(end).Concat(data.Take(length));
                                        
                                        Send(data_b.ToArray(), data_b.Count());
                                        next_addr = (int)file.Position;
                                        // Example: after 2340 of 4680 bytes, the handler receives
                                        // 50.
                                        float progress = (((float)file.Position / file.Length) * 100);
                                        OnTransferProgressChanged(Convert.ToInt32(progress));
                                        write_count++;

                                        sw.Restart();
                                    }
                                    else if (length == 0)
                                    {
                                        /*Send end of stream*/
                                        byte command = 0xFF;
                                        // The closing frame is VS_EOF, the 4-byte offset reached,
                                        // the 4-byte CRC computed above and a trailing 0xFF.
                                        // canRead then stays false, so no more packets are read.
                                        IEnumerable<byte> next_addr_b = BitConverter.GetBytes(next_addr);
                                        IEnumerable<byte> data_b = (end_Pdu.Concat(next_addr_b)).Concat(BitConverter.GetBytes(crc)).Append(command);
                                        Send(data_b.ToArray(), data_b.Count());
                                        canRead = false;
                                    }
                                }
                                else if (sw.ElapsedMilliseconds > Constants.VSTREAM_WindowTimeoutMS) 
                                {
                                    // The Failed result on timeout passes zero in place of the
                                    // device CRC.
                                    OnTransferComplete(TransferStatus.Failed, crc, 0, "Error 0x03: Timout occurred - no response from the device");
                                    break;
                                }

                                // Replies are polled on every pass after any send, so a VS_POS or
                                // an acknowledgement is handled before the next window is read.
                                if (BytesToRead > 0)
                                {
                                    if (Receive(res_pdu, res_pdu.Length, RX_TIMEOUT) > 0)
                                    {
                                        /*Device accepted portions of the request, but is now sending a position pdu*/
                                        if (res_pdu[0] == (byte)MB_CMD.VS_POS)
                                        {
                                            byte[] pos = new byte[4];
                                            Array.Copy(res_pdu, 1, pos, 0, 4);
                                            // The device's offset replaces both next_addr and the
                                            // stream position, so the packets that follow resend
                                            // from there.
                                            next_addr = BitConverter.ToInt32(pos, 0);
                                            file.Position = next_addr;

                                        }
                                        /*File transfer completed and W/ CRC - we are ready to commit a new firmware/image*/
                                        else if (res_pdu[0] == (byte)MB_CMD.VS_EOF)
                                        {
                                            byte[] crc_bytes = new byte[4];
                                            Array.Copy(res_pdu, 5, crc_bytes, 0, 4);
                                            TransferStatus status = TransferStatus.Failed;
                                            // Byte 9 is the device's result code, and only 0xFF
                                            // counts as success. The device CRC from bytes 5 to 8
                                            // is reported alongside the one computed here.
                                            int status_code = res_pdu[9];
                                            string status_msg;
                                            switch (status_code)
                                            {
                                                case 0x00:
                                                    status_msg = "Error 0x00: Unsuccessful write due to an incomplete file transfer";
                                                    break;
                                                case 0x01:
                                                    status_msg = "Error 0x01: Unsuccessful write, application error detected";
                                                    break;
                                                case 0x02:
                                                    status_msg = "Error 0x02: Unsuccessful write, CRC check failed";
                                                    break;
                                                case 0xFF:
                                                    status_msg = "Write Successful";
                                                    status = TransferStatus.Success;
                                                    break;
                                                default:
                                                    status_msg = "Error 0x" + status_code.ToString("X2") + ": Fault detected during write, please contact authorized repair centre for support";
                                                    break;
                                            }
                                            OnTransferComplete(status, crc, BitConverter.ToUInt32(crc_bytes, 0), status_msg);
                                            break;
                                        }
                                        /*Device likes our request - can keep sending portions of the image*/
                                        else if (res_pdu[0] == 0xC2)
                                        {
                                            if (res_pdu[1] == 0x05)
                                            {
                                                // Resetting write_count reopens the window, and the
                                                // stopwatch is cleared for the next round.
                                                sw.Stop();
                                                sw.Reset();
                                                write_count = 0;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Exceptions in the send loop end the transfer as a Failed event
                            // instead of reaching the caller, unlike a rejected header, which
                            // throws.
                            OnTransferComplete(TransferStatus.Failed, crc, 0, "Error: " + ex.Message);
                        }
                    }
                    else
                    {
                        // Reached when the reply's first byte is not the header byte ORed with
                        // 0xC1 (0xC1 for VSF_CMD 0x41, 0xC5 for VSCW_CMD 0x45) or its byte 1 is
                        // not 0x05. The exception code is taken from byte 1.
                        throw new VModemException((VModemException.VModemExceptionCode)res_pdu[1]);
                    }
                }
            }
        }
        /// <summary>
        /// Sends a Modbus Read Device Identification request (function 0x2B, type 0x0E) with the
        /// category and starting object id, then parses the object list from the reply. An empty
        /// list comes back on a send failure, no reply, an exception reply, a different function or
        /// category, or a first object id outside ObjectIds.
        /// </summary>
        public List<ObjectId> ReadDeviceId(Device.Identification.Category cat, byte object_id)
        {
            List<ObjectId> oid = new List<ObjectId>();
            if (object_id < 255 || object_id == 255)
            {
                byte[] message = new byte[] { 0x2b, 0x0E, (byte)cat, object_id };
                byte[] response = new byte[253];

                /*Discard any latent data in receive/transmit buffers*/
                if (this.IsOpen == true)
                {
                    DiscardInBuffer();
                    DiscardOutBuffer();
                }
                /*Send the Read Device ID Request to Figure out what type of 
                 * signal conditioner that we are communicating with*/
                if (Send(message, message.Length))
                {
                    /*Now listen for a response from the device*/
                    if (Receive(response, response.Length, RX_TIMEOUT) > 0)
                    {
                        /*If the response is not an exception pdu, proceed*/
                        if (response[0] != (byte)(response[0] | 0x80))
                        {
                            // The test above passes only when the top bit of byte 0 is clear,
                            // which is how Modbus marks a normal reply rather than an exception.
                            if (response[0] == 0x2B && response[1] == 0x0E)
                            {
                                // Byte 6 gives the object count and objects start at byte 7, each
                                // as an id, a length and that many single-byte characters.
                                // Example: id 0x00 with length 3 and three characters moves it
                                // from 7 to 12.
                                int num_objects = response[6];
                                int it = 7;
                                if (response[2] == (byte)cat)
                                {
                                    // Parsing stops early at an unknown id and returns the objects
                                    // read so far. A length running past the 253-byte buffer makes
                                    // Array.Copy throw to the caller.
                                    while (oid.Count() < num_objects)
                                    {
                                        if (Enum.IsDefined(typeof(Device.Identification.ObjectIds), response[it]))
                                        {
                                            ObjectId c_id;
                                            c_id.id = response[it];
                                            c_id.length = response[it + 1];

                                            char[] value_string = new char[c_id.length];
                                            Array.Copy(response, it + 2, value_string, 0, c_id.length);
                                            c_id.value = new string(value_string, 0, c_id.length);
                                            oid.Add(c_id);
                                            it = it + 2 + c_id.length;
                                        }
                                        else
                                        {
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return oid;
        }

        /// <summary>
        /// One identification object: its id from ObjectIds, its byte length, and its characters
        /// copied byte for byte into the string.
        /// </summary>
        public struct ObjectId
        {
            public byte id;
            public byte length;
            public string value;
        }

        /// <summary>
        /// One input register: its computed address and its 16-bit value, assembled high byte
        /// first.
        /// </summary>
        public struct InputReg
        {
            public ushort addr;
            public ushort value;
        }

        /// <summary>
        /// Category values go into byte 2 of the identification request and must be echoed in the
        /// reply. ObjectIds lists the only ids ReadDeviceId accepts.
        /// </summary>
        public class Device
        {
            public class Identification
            {
                public enum Category : byte
                {
                    BASIC = 0x01,
                    REGULAR = 0x02,
                    EXTENDED = 0x03,
                    SPECIFIC = 0x04
                }
                public enum ObjectIds : byte
                {
                    VENDOR_NAME = 0x00,
                    PRODUCT_CODE = 0x01,
                    SOFTWARE_VERSION = 0x02
                }
            }
        }

        /// <summary>
        /// Sends a Modbus Read Input Registers request (function 0x04) with a big-endian start
        /// address and count, then returns one entry per register from the reply, numbered upward
        /// from start_address. Counts outside 1 to 125 (0x7D) return an empty list without sending
        /// anything.
        /// </summary>
        public List<InputReg> ReadInputRegistry(ushort start_address, ushort range)
        {
            List<InputReg> iregs = new List<InputReg>();
            if (range > 0x00 && range <= 0x7D)
            {
                byte sa_msb = (byte)(start_address >> 8);
                byte sa_lsb = (byte)(start_address);
                
                byte rg_msb = (byte)(range >> 8);
                byte rg_lsb = (byte)(range);
                byte[] message = new byte[] { 0x04, sa_msb, sa_lsb, rg_msb, rg_lsb };
                byte[] response = new byte[253];

                /*Discard any latent data in receive/transmit buffers*/
                if (this.IsOpen == true)
                {
                    DiscardInBuffer();
                    DiscardOutBuffer();
                }
                /*Send the Read Input Registers request*/
                if (Send(message, message.Length))
                {
                    /*Now listen for a response from the device*/
                    if (Receive(response, response.Length, RX_TIMEOUT) > 0)
                    {
                        /*If the response is not an exception pdu, proceed*/
                        if (response[0] != (byte)(response[0] | 0x80))
                        {
                            if (response[0] == 0x04)
                            {
                                // Byte 1 is the byte count and registers follow big-endian from
                                // byte 2. Example: a count of 4 reads bytes 2–3 and 4–5 as two
                                // registers, then it reaches 6 and the loop stops.
                                int num_bytes = response[1];
                                int it = 2;
                                while(it <= num_bytes)
                                {
                                    InputReg i_reg;
                                    // addr is the start address plus the register's index. Because
                                    // start_address is a ushort, a start near 0xFFFF wraps to
                                    // zero.
                                    i_reg.addr = start_address;
                                    i_reg.value = (ushort)(response[it] << 8);
                                    i_reg.value = (ushort)(i_reg.value | response[it+1]);
                                    start_address += 1;
                                    it += 2;
                                    iregs.Add(i_reg);
                                }
                            }
                        }
                    }
                }
            }
            return iregs;
        }
    }
}
