// Stand-in for the AFDAU unit, for the tests only; it is not the unit's firmware. It opens the
// other end of a pseudo-terminal pair and answers what ModbusClient sends, frame by frame through
// the tool's own SerialFrame, building every answer from the request and the plain state below.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Checksum;
using Modbus;
using static Modbus.ModbusClient;

namespace Stubs
{
    public class AfdauUnit : IDisposable
    {
        public string VendorName = "";
        public string ProductCode = "";
        public string SoftwareVersion = "";
        public byte[] Firmware = new byte[0];
        public byte[] Config = new byte[0];
        /// <summary>Event logs by name, in the order the unit lists them.</summary>
        public Dictionary<string, string> EventLogs = new Dictionary<string, string>();
        /// <summary>Diagnostics stream values by key, each in the bytes the tool reads.</summary>
        public Dictionary<uint, byte[]> Telemetry = new Dictionary<uint, byte[]>();
        /// <summary>Traffic still to be shown on each of the four ports.</summary>
        public string[] PortText = { "", "", "", "" };
        public ushort[] InputRegisters = new ushort[0];
        /// <summary>When set, the status the unit gives at the end of a write instead of its own.</summary>
        public byte? WriteStatus;
        /// <summary>When set, the unit stops a file it sends before its EOF frame.</summary>
        public bool DropEof;
        public bool OpenRequested;

        const byte ACK = 0x05;
        const int CHUNK = 117;
        const int BURST = 5;
        const int STREAM_PERIOD_MS = 300;

        readonly SerialFrame port = new SerialFrame();
        readonly Thread thread;
        volatile bool running = true;
        bool diagnostics;
        bool port_monitor;
        DateTime next_stream_frame;

        public AfdauUnit(string path)
        {
            port.PortName = path;
            // A pty has no modem lines.
            port.DtrEnable = false;
            port.RtsEnable = false;
            port.Open();
            thread = new Thread(Serve) { IsBackground = true };
            thread.Start();
        }

        public void Dispose()
        {
            running = false;
            thread.Join();
            port.Close();
        }

        void Serve()
        {
            while (running)
            {
                byte[] request = Next(20);
                if (request != null)
                    Answer(request);
                if ((diagnostics || port_monitor) && DateTime.Now >= next_stream_frame)
                {
                    Send(diagnostics ? TelemetryFrame() : PortMonitorFrame());
                    next_stream_frame = DateTime.Now.AddMilliseconds(STREAM_PERIOD_MS);
                }
            }
        }

        /// <summary>The next frame from the tool, or null when none comes within timeout_ms.</summary>
        byte[] Next(int timeout_ms)
        {
            byte[] rx = new byte[SerialFrame.RX_FRAME_LENGTH];
            DateTime deadline = DateTime.Now.AddMilliseconds(timeout_ms);
            while (running && DateTime.Now < deadline)
            {
                if (port.BytesToRead == 0)
                {
                    Thread.Sleep(1);
                    continue;
                }
                int length = port.Receive(rx, rx.Length, 50);
                if (length > 0)
                    return rx.Take(length).ToArray();
            }
            return null;
        }

        void Send(IEnumerable<byte> payload)
        {
            byte[] frame = payload.ToArray();
            port.Send(frame, frame.Length);
        }

        void Answer(byte[] request)
        {
            switch (request[0])
            {
                case 0x2B:
                    ReadDeviceIdentification(request);
                    break;
                case 0x04:
                    ReadInputRegisters(request);
                    break;
                case (byte)MB_CMD.VSF_CMD:
                    Firmware = TakeFile(request) ?? Firmware;
                    break;
                case (byte)MB_CMD.VSCW_CMD:
                    Config = TakeFile(request) ?? Config;
                    break;
                case (byte)MB_CMD.VSCR_CMD:
                    // The 125-byte command is acknowledged first; the legacy single byte is not.
                    if (request.Length > 1)
                        Reply(request[0], ACK);
                    GiveFile(request[0], Config);
                    break;
                case (byte)MB_CMD.VSLS_CMD:
                    Reply(request[0], ACK);
                    GiveLogList();
                    break;
                case (byte)MB_CMD.VSTL_EV_CMD:
                    string name = Encoding.ASCII.GetString(request, 2, request.Length - 2).TrimEnd('\0');
                    if (EventLogs.TryGetValue(name, out string log))
                    {
                        Reply(request[0], ACK);
                        GiveFile(request[0], Encoding.ASCII.GetBytes(log));
                    }
                    else
                    {
                        Reply(request[0], (byte)Exceptions.Illegal_Data_Address);
                    }
                    break;
                case (byte)MB_CMD.VS_OPEN_AF:
                    OpenRequested = true;
                    Reply(request[0], ACK);
                    break;
                case (byte)MB_CMD.VMDS_CMD:
                    diagnostics = request[1] == 1;
                    break;
                case (byte)MB_CMD.VMPM_CMD:
                    port_monitor = request[1] == 1;
                    break;
            }
        }

        /// <summary>A Modbus exception-style reply: the command with its high bit set, then a code.</summary>
        void Reply(byte command, byte code)
        {
            Send(new byte[] { (byte)(command | 0x80), code });
        }

        void ReadDeviceIdentification(byte[] request)
        {
            string[] values = { VendorName, ProductCode, SoftwareVersion };
            List<byte> objects = new List<byte>();
            int count = 0;
            for (int id = request[3]; id < values.Length; id++, count++)
            {
                byte[] value = Encoding.ASCII.GetBytes(values[id]);
                objects.Add((byte)id);
                objects.Add((byte)value.Length);
                objects.AddRange(value);
            }
            // Function, MEI type, category, conformity level, more follows, next object id, count.
            Send(new byte[] { 0x2B, 0x0E, request[2], 0x01, 0x00, 0x00, (byte)count }.Concat(objects));
        }

        void ReadInputRegisters(byte[] request)
        {
            int start = request[1] << 8 | request[2];
            int count = request[3] << 8 | request[4];
            if (start + count > InputRegisters.Length)
            {
                Reply(request[0], (byte)Exceptions.Illegal_Data_Address);
                return;
            }
            List<byte> reply = new List<byte> { 0x04, (byte)(2 * count) };
            foreach (ushort value in InputRegisters.Skip(start).Take(count))
            {
                reply.Add((byte)(value >> 8));
                reply.Add((byte)value);
            }
            Send(reply);
        }

        /// <summary>Takes a file the tool writes; returns it when the unit accepts it, else null.</summary>
        byte[] TakeFile(byte[] request)
        {
            int length = BitConverter.ToInt32(request, 1);
            MemoryStream received = new MemoryStream();
            Reply(request[0], ACK);
            while (true)
            {
                byte[] frame = Next(6000);
                if (frame == null)
                    return null;
                if (frame[0] == (byte)MB_CMD.VS_DAT)
                {
                    int position = BitConverter.ToInt32(frame, 1);
                    int chunk_length = BitConverter.ToInt16(frame, 5);
                    if (position == received.Length)
                        received.Write(frame, 8, chunk_length);
                    else
                        Send(new byte[] { (byte)MB_CMD.VS_POS }.Concat(BitConverter.GetBytes((int)received.Length)));
                    if (frame[7] == 1)
                        Send(new byte[] { 0xC2, 0x05 });
                }
                else if (frame[0] == (byte)MB_CMD.VS_EOF)
                {
                    byte[] data = received.ToArray();
                    uint crc = Crc32(data);
                    byte status = 0xFF;
                    if (data.Length != length || BitConverter.ToInt32(frame, 1) != data.Length)
                        status = 0x00;
                    else if (BitConverter.ToUInt32(frame, 5) != crc)
                        status = 0x02;
                    status = WriteStatus ?? status;
                    Send(new byte[] { (byte)MB_CMD.VS_EOF }.Concat(BitConverter.GetBytes(data.Length)).Concat(BitConverter.GetBytes(crc)).Append(status));
                    return status == 0xFF ? data : null;
                }
                else
                {
                    // A new request ends the write the tool gave up.
                    Answer(frame);
                    return null;
                }
            }
        }

        /// <summary>
        /// Sends a file to the tool: its length, then after the tool's go-ahead VS_DAT chunks in
        /// bursts, each burst's last chunk flagged and answered by the tool, then VS_EOF.
        /// </summary>
        void GiveFile(byte command, byte[] data)
        {
            Send(new byte[] { command }.Concat(BitConverter.GetBytes(data.Length)));
            if (Next(2000) == null)
                return;
            int position = 0;
            while (position < data.Length)
            {
                int burst_end = Math.Min(data.Length, position + BURST * CHUNK);
                while (position < burst_end)
                {
                    short length = (short)Math.Min(CHUNK, burst_end - position);
                    byte end = (byte)(position + length == burst_end ? 1 : 0);
                    Send(new byte[] { (byte)MB_CMD.VS_DAT }.Concat(BitConverter.GetBytes(position)).Concat(BitConverter.GetBytes(length))
                        .Append(end).Concat(data.Skip(position).Take(length)));
                    position += length;
                }
                byte[] answer = Next(2000);
                if (answer == null)
                    return;
                if (answer[0] == (byte)MB_CMD.VS_POS)
                    position = BitConverter.ToInt32(answer, 1);
            }
            if (!DropEof)
                Send(new byte[] { (byte)MB_CMD.VS_EOF }.Concat(BitConverter.GetBytes(data.Length)).Concat(BitConverter.GetBytes(Crc32(data))).Append((byte)0xFF));
        }

        /// <summary>
        /// The log names as fixed-length records: after the go-ahead, VSLS frames of the total
        /// (low byte first), the records in this frame, the record length and a more-follows flag.
        /// </summary>
        void GiveLogList()
        {
            string[] names = EventLogs.Keys.ToArray();
            int record_length = names.Length == 0 ? 0 : names.Max(n => n.Length);
            int per_frame = Math.Max(1, (Constants.VMODEM_MaxPDUSize - 6) / Math.Max(1, record_length));
            Send(new byte[] { (byte)MB_CMD.VSLS_CMD }.Concat(BitConverter.GetBytes(names.Length * record_length)));
            if (Next(2000) == null)
                return;
            int sent = 0;
            do
            {
                string[] records = names.Skip(sent).Take(per_frame).ToArray();
                sent += records.Length;
                byte more = (byte)(sent < names.Length ? 1 : 0);
                Send(new byte[] { (byte)MB_CMD.VSLS_CMD, (byte)names.Length, (byte)(names.Length >> 8), (byte)records.Length, (byte)record_length, more }
                    .Concat(records.SelectMany(n => Encoding.ASCII.GetBytes(n.PadRight(record_length, '\0')))));
            }
            while (sent < names.Length);
        }

        byte[] TelemetryFrame()
        {
            List<byte> frame = new List<byte> { (byte)MB_CMD.VMDS_CMD, 0x01, (byte)Telemetry.Count };
            foreach (KeyValuePair<uint, byte[]> value in Telemetry)
                frame.AddRange(BitConverter.GetBytes(value.Key).Append((byte)value.Value.Length).Concat(value.Value));
            return frame.ToArray();
        }

        /// <summary>Up to 30 bytes of each port's pending text; a block of zeros is a quiet port.</summary>
        byte[] PortMonitorFrame()
        {
            List<byte> frame = new List<byte> { (byte)MB_CMD.VMPM_CMD, 0x01, 0x00 };
            for (int i = 0; i < PortText.Length; i++)
            {
                string text = PortText[i].Substring(0, Math.Min(30, PortText[i].Length));
                PortText[i] = PortText[i].Substring(text.Length);
                frame.AddRange(Encoding.ASCII.GetBytes(text.PadRight(30, '\0')));
            }
            return frame.ToArray();
        }

        static uint Crc32(byte[] data)
        {
            CRC crc = new CRC(32, 0x04C11DB7, 0xFFFFFFFF, true, true, 0xFFFFFFFF);
            foreach (byte b in data)
                crc.ComputeNext(b);
            return crc.GetChecksum();
        }
    }
}
