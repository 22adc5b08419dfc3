/*
 * Runs each job of the tool against AfdauUnit through a real ModbusClient, and also through a
 * second client that the tests expect to get no reply. UnitJobTests takes the unit and both
 * clients from the fixture, so any unit field that a test changes is put back in a finally block,
 * and the cancel flag is cleared in the constructor. WithCompletion wraps a transfer to record the
 * status and message from TransferComplete. FileJobTests uses no unit and works only on in-memory
 * firmware images and ConfigProtocolModel JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AFDAU_LogSet;
using Checksum;
using Modbus;
using Stubs;
using Xunit;

namespace AFDAU_Config_Tool.Tests
{
    /// <summary>One test a job, each against the stand-in unit.</summary>
    [Collection("unit")]
    public class UnitJobTests
    {
        /// <summary>
        /// Setting the unit's public fields decides how it answers the next request.
        /// </summary>
        readonly AfdauUnit unit;
        readonly ModbusClient modbus;
        readonly ModbusClient unanswered;

        public UnitJobTests(UnitFixture fixture)
        {
            unit = fixture.Unit;
            modbus = fixture.Modbus;
            unanswered = fixture.Unanswered;
            // Cleared for every test because the cancel test sets it on the shared client.
            modbus.LoadingBarCancelFlag = false;
        }

        /// <summary>
        /// Built with the same CRC arguments as AfdauUnit.Crc32, so both give the same value for
        /// the same bytes.
        /// </summary>
        internal static uint Crc32(byte[] data)
        {
            CRC crc = new CRC(32, 0x04C11DB7, 0xFFFFFFFF, true, true, 0xFFFFFFFF);
            foreach (byte b in data)
                crc.ComputeNext(b);
            return crc.GetChecksum();
        }

        /// <summary>A firmware image: the 28-byte header in a 128-byte region, then the application.</summary>
        internal static byte[] Image(uint device_id, uint version, int size)
        {
            // The application bytes run as (i * 7 + 3) cut to a byte: 3, 10, 17, and so on, with i
            // = 37 giving 262, which wraps to 6.
            byte[] app = Enumerable.Range(0, size).Select(i => (byte)(i * 7 + 3)).ToArray();
            // The application starts at offset 128; a 1500-byte application gives a 1628-byte
            // image.
            byte[] image = new byte[128 + size];
            // Fields are written in machine byte order: 1 at offset 0, the device id at 4, the
            // version at 16, the size at 20 and the application's CRC at 24; everything else
            // before 128 stays zero.
            BitConverter.GetBytes(1).CopyTo(image, 0);
            BitConverter.GetBytes(device_id).CopyTo(image, 4);
            BitConverter.GetBytes(version).CopyTo(image, 16);
            BitConverter.GetBytes(size).CopyTo(image, 20);
            BitConverter.GetBytes(Crc32(app)).CopyTo(image, 24);
            app.CopyTo(image, 128);
            return image;
        }

        /// <summary>A file whose contents can be checked but not read in chunks, as a failing disk gives.</summary>
        class UnreadableStream : MemoryStream
        {
            public UnreadableStream(byte[] data) : base(data) { }
            /// <summary>
            /// Every Read throws, while the data and Length of the MemoryStream stay in place.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count) => throw new IOException("Device not ready");
        }

        static string Text(Stream stream)
        {
            // Rewinds so the text is read from the start, wherever the transfer left the position.
            stream.Position = 0;
            return new StreamReader(stream, Encoding.ASCII).ReadToEnd();
        }

        string WithCompletion(Action transfer, out ModbusClient.TransferStatus status)
        {
            // Starts as Failed with a null message, so a transfer that never raises
            // TransferComplete reads as failed.
            ModbusClient.TransferStatus result = ModbusClient.TransferStatus.Failed;
            string message = null;
            Action<ModbusClient.TransferStatus, uint, uint, string> complete = (s, crc_expected, crc_result, msg) => { result = s; message = msg; };
            modbus.TransferComplete += complete;
            try
            {
                // Runs on the test thread; the handler is removed even when the transfer throws,
                // so later tests' events do not land in these locals.
                transfer();
            }
            finally
            {
                modbus.TransferComplete -= complete;
            }
            status = result;
            return message;
        }

        [Fact]
        public void Connect_identifies_the_unit_and_its_firmware_generation()
        {
            // The unit answers the identification request with these three strings as objects 0, 1
            // and 2, starting at the object id the request asks for.
            unit.VendorName = "Vendor Ltd";
            unit.ProductCode = "AFDAU-200";
            unit.SoftwareVersion = "v1.2-rc2";
            Device device = new Device(modbus);
            List<byte> changed = new List<byte>();
            device.DeviceIdentificationChanged += changed.Add;

            Assert.True(device.Detect());
            Assert.Equal("Vendor Ltd", device.VendorName);
            Assert.Equal("AFDAU-200", device.PartNumber);
            Assert.Equal("v1.2-rc2", device.FirmwareVersion);
            // One change event per object id is expected, in order.
            Assert.Equal(new byte[] { 0, 1, 2 }, changed);
            Assert.True(device.IsLegacyFirmware());

            // Only the rc number differs between the two detects; the test expects it to move the
            // unit out of the legacy generation and to become the third part of the version.
            unit.SoftwareVersion = "v1.2-rc3";
            Assert.True(device.Detect());
            Assert.False(device.IsLegacyFirmware());
            Assert.Equal(new Version(1, 2, 3), device.GetFirmwareVersion());

            // With no reply, Detect is expected to return false rather than throw.
            Assert.False(new Device(unanswered).Detect());
        }

        [Fact]
        public void Install_firmware_sends_the_image_in_bursts_and_reports_the_units_verdict()
        {
            // The unit keeps a written file only when its length and CRC match and the final
            // status is 0xFF.
            byte[] image = Image(7, 0x00030001, 1500);
            string message = WithCompletion(() => modbus.SendFirmware(new MemoryStream(image)), out var status);
            Assert.Equal(ModbusClient.TransferStatus.Success, status);
            Assert.Equal("Write Successful", message);
            Assert.Equal(image, unit.Firmware);

            // Forces status 0x01 on the next write, so the unit's TakeFile returns null and
            // Firmware keeps the first image, as checked below.
            unit.WriteStatus = 0x01;
            try
            {
                message = WithCompletion(() => modbus.SendFirmware(new MemoryStream(Image(7, 0x00030002, 200))), out status);
            }
            finally
            {
                unit.WriteStatus = null;
            }
            Assert.Equal(ModbusClient.TransferStatus.Failed, status);
            Assert.Equal("Error 0x01: Unsuccessful write, application error detected", message);
            Assert.Equal(image, unit.Firmware);

            // The read failure is expected to surface as a Failed status carrying the
            // IOException's text, not as an exception out of SendFirmware.
            message = WithCompletion(() => modbus.SendFirmware(new UnreadableStream(Image(7, 0x00030003, 200))), out status);
            Assert.Equal(ModbusClient.TransferStatus.Failed, status);
            Assert.Contains("Device not ready", message);
            Assert.Equal(image, unit.Firmware);
        }

        [Fact]
        public void Write_config_stores_the_models_json_on_the_unit()
        {
            // A negative volume offset is among the values that must reach the unit unchanged.
            ConfigProtocolModel model = new ConfigProtocolModel();
            model.Reset();
            model.RS232Port1 = model.V2TrackProtocol;
            model.V2TrackProtocol.Enable(RS232_PORTS.PORT_1);
            model.VolumeOffset = -12;
            string json = model.GetJSON();

            // The unit stores the bytes only after an EOF frame with status 0xFF, so the equality
            // below also shows the write was accepted.
            string message = WithCompletion(() => modbus.SendConfig(new MemoryStream(Encoding.ASCII.GetBytes(json))), out var status);

            Assert.Equal("Write Successful", message);
            Assert.Equal(json, Encoding.ASCII.GetString(unit.Config));
        }

        [Fact]
        public void Read_config_gives_the_units_config_on_both_firmware_generations()
        {
            ConfigProtocolModel written = new ConfigProtocolModel();
            written.Reset();
            written.ReabeProtocol.Enable(RS232_PORTS.PORT_3);
            written.VolumeOffset = 250;
            written.AssetConfigurationSelected = written.HelicopterAssetConfig;
            string json = written.GetJSON();
            // The unit acknowledges a multi-byte VSCR request before sending and sends at once for
            // a single byte; both reads are expected to give the same JSON.
            unit.Config = Encoding.ASCII.GetBytes(json);

            MemoryStream stream = new MemoryStream();
            string message = WithCompletion(() => modbus.ReadConfig(stream), out var status);
            Assert.Equal((ModbusClient.TransferStatus.Success, "Read Complete"), (status, message));
            Assert.Equal(json, Text(stream));

            MemoryStream legacy = new MemoryStream();
            message = WithCompletion(() => modbus.LegacyReadConfig(legacy), out status);
            Assert.Equal((ModbusClient.TransferStatus.Success, "Read Complete"), (status, message));
            Assert.Equal(json, Text(legacy));

            // A unit that stops before its EOF frame: both reads give up instead of waiting on.
            unit.DropEof = true;
            try
            {
                foreach (Action<Stream> read in new Action<Stream>[] { modbus.ReadConfig, modbus.LegacyReadConfig })
                {
                    // Record.Exception turns the throw into the task's result, and running it on a
                    // task makes a read that never returns fail the ten-second Wait instead of
                    // hanging the run.
                    Task<Exception> reading = Task.Run(() => Record.Exception(() => read(new MemoryStream())));
                    Assert.True(reading.Wait(10000));
                    Assert.Equal(VModemException.VModemExceptionCode.GATEWAY_TARGET_DEVICE_FAILED_TO_RESPOND, Assert.IsType<VModemException>(reading.Result).ExceptionCode);
                }
            }
            finally
            {
                unit.DropEof = false;
            }

            // Only Enable(PORT_3) was called on the written model, yet RS232Port3 is expected to
            // come back as the Reabe protocol.
            ConfigProtocolModel model = new ConfigProtocolModel();
            model.LoadJson(Text(stream));
            Assert.Same(model.ReabeProtocol, model.RS232Port3);
            Assert.Equal(250, model.VolumeOffset);
            Assert.Same(model.HelicopterAssetConfig, model.AssetConfigurationSelected);
        }

        [Fact]
        public void Diagnostics_stream_carries_the_units_telemetry_until_stopped()
        {
            // Each value is stored as the BitConverter bytes of its own type: 4 bytes for the ints
            // and the uint, 1 byte for each bool and 8 for the double; the unit sends each one as
            // its 4-byte key, a length byte, then these bytes.
            unit.Telemetry = new Dictionary<uint, byte[]>
            {
                [0x01] = BitConverter.GetBytes(1500),
                [0x02] = BitConverter.GetBytes(true),
                [0x17] = BitConverter.GetBytes(false),
                [0x08] = BitConverter.GetBytes(49.25),
                [0x0D] = BitConverter.GetBytes(9),
                [0x16] = BitConverter.GetBytes(0x0F0u),
            };
            ModbusClient.Telemetery? received = null;
            ManualResetEventSlim got = new ManualResetEventSlim();
            // The unit sends a telemetry frame every 300 ms while diagnostics are on, so the first
            // update ends the wait.
            Action<ModbusClient.Telemetery> update = t => { received = t; got.Set(); };
            modbus.TelemetryUpdate += update;
            try
            {
                modbus.StartDiagnosticsStream();
                Assert.True(got.Wait(5000));
            }
            finally
            {
                // Stopped in finally so the unit does not keep streaming into later tests.
                modbus.StopDiagnosticStream(true);
                modbus.TelemetryUpdate -= update;
            }

            ModbusClient.Telemetery telem = received.Value;
            Assert.Equal(1500, telem.volume);
            Assert.True(telem.airborne);
            Assert.False(telem.pump_on);
            Assert.Equal(49.25, telem.gps_lat);
            // The int 9 is expected to arrive as 9.0 in gps_satellites.
            Assert.Equal(9.0, telem.gps_satellites);
            Assert.Equal(0x0F0u, telem.discrete_inputs);
            Assert.False(modbus.DiagnosticStreamActive);
        }

        [Fact]
        public void Port_monitor_shows_each_ports_traffic_until_stopped()
        {
            // The port 0 text is 39 characters and the unit sends at most 30 per port per frame,
            // so it arrives as 30 and then 9; the clone matters because the unit consumes PortText
            // as it sends.
            string[] expected = { "$GPGGA,123519,4807.038,N,01131.000,E*47", "", "VOL=0123.5", "AT+SBDIX" };
            unit.PortText = (string[])expected.Clone();
            StringBuilder[] shown = expected.Select(_ => new StringBuilder()).ToArray();
            ManualResetEventSlim all = new ManualResetEventSlim();
            Action<ModbusClient.PortMonitor> update = m =>
            {
                byte[][] ports = { m.port_0, m.port_1, m.port_2, m.port_3 };
                for (int i = 0; i < 4; i++)
                    if (ports[i][0] != 0)
                        shown[i].Append(Encoding.ASCII.GetString(ports[i]).TrimEnd('\0'));
                // Waiting on port 0 alone is enough, because the other texts fit in one 30-byte
                // block and so arrive in the first frame.
                if (shown[0].Length == expected[0].Length)
                    all.Set();
            };
            modbus.PortMonitorUpdate += update;
            try
            {
                modbus.StartPortMonitorStream();
                Assert.True(all.Wait(5000));
            }
            finally
            {
                modbus.StopPortMonitorStream(true);
                modbus.PortMonitorUpdate -= update;
            }

            Assert.Equal(expected, shown.Select(s => s.ToString()));
            Assert.False(modbus.PortMonitorStreamActive);
        }

        [Fact]
        public void Log_list_gives_the_header_and_names_that_the_logs_page_reads()
        {
            // Twelve names from 20261201_0800 to 20261212_0800, each 13 characters, so the unit's
            // record length is 13; the logs are empty because only their names are listed.
            string[] names = Enumerable.Range(1, 12).Select(i => $"202612{i:00}_0800").ToArray();
            unit.EventLogs = names.ToDictionary(n => n, n => "");

            MemoryStream stream = new MemoryStream();
            modbus.ReadLogList(stream, ModbusClient.MB_CMD.VSLS_CMD);

            // As MainWindow.LoadLogSets reads it.
            stream.Position = 0;
            // The header is the file count as two bytes with the high byte first, then the record
            // length, then a byte that is skipped.
            int file_no = (stream.ReadByte() << 8) | stream.ReadByte();
            int log_set_length = stream.ReadByte();
            stream.ReadByte();
            string directory_string = new StreamReader(stream, Encoding.ASCII).ReadToEnd();
            Assert.Equal(12, file_no);
            // Twelve records of 13 characters make 156 characters, which are sliced back into the
            // names in order.
            Assert.Equal(names, Enumerable.Range(0, file_no).Select(i => directory_string.Substring(i * log_set_length, log_set_length)));
        }

        [Fact]
        public void Log_download_saves_each_set_where_LogSet_puts_it()
        {
            // The second log comes to 888 bytes (12 + 9 × 13 + 50 × 14 characters plus 59
            // newlines), so the unit sends it as a 585-byte burst and then 303 bytes.
            unit.EventLogs = new Dictionary<string, string>
            {
                ["20261201_0800"] = "time,event\n08:00,ENGINE_ON\n",
                ["20261202_0930"] = string.Join("\n", Enumerable.Range(0, 60).Select(i => $"09:{i:00},DROP,{i * 10}")),
            };
            // A fresh id gives each run its own folder, which the finally block deletes.
            string device_id = "test-" + Guid.NewGuid().ToString("N");
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\AFDAU Logs\\" + device_id;
            List<LogSet> sets = unit.EventLogs.Keys.Select(n => new LogSet(n, LogType.EVENT)).ToList();
            sets.ForEach(s => s.SetDeviceID(device_id));
            try
            {
                string message = WithCompletion(() => modbus.RequestLogs(sets), out var status);
                Assert.Equal("Read Complete", message);
                foreach (var log in unit.EventLogs)
                    Assert.Equal(log.Value, File.ReadAllText(folder + "/" + log.Key + "/event_log.csv"));

                // The unit does not have this name, so it answers with the Illegal_Data_Address
                // code, which RequestLogs is expected to throw as a VModemException.
                LogSet unknown = new LogSet("20991231_2359", LogType.EVENT);
                unknown.SetDeviceID(device_id);
                VModemException refused = Assert.Throws<VModemException>(() => modbus.RequestLogs(new List<LogSet> { unknown }));
                Assert.Equal(VModemException.VModemExceptionCode.ILLEGAL_DATA_ADDRESS, refused.ExceptionCode);

                LogSet boot = new LogSet("20261203_0600", LogType.BOOT);
                boot.SetDeviceID(device_id);
                // A boot log is saved from a buffer without the unit, and is expected as
                // boot_log.txt in the same folder layout.
                boot.SaveLogBuffer(new MemoryStream(Encoding.ASCII.GetBytes("boot,ok\n")));
                boot.SaveLogFile();
                Assert.Equal("boot,ok\n", File.ReadAllText(folder + "/20261203_0600/boot_log.txt"));
            }
            finally
            {
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void Open_storage_reaches_the_unit_and_fails_when_nothing_answers()
        {
            // Cleared first because the unit is shared; it sets the flag when it receives
            // VS_OPEN_AF.
            unit.OpenRequested = false;
            modbus.OpenAFDAU();
            Assert.True(unit.OpenRequested);

            Assert.Throws<VModemException>(() => unanswered.OpenAFDAU());
        }

        [Fact]
        public void Input_registers_come_back_big_endian_in_order()
        {
            // Reading 3 registers from 1 passes the unit's check (1 + 3 ≤ 4); it returns 6 bytes
            // with each register's high byte first.
            unit.InputRegisters = new ushort[] { 0x1234, 0xABCD, 0x0007, 0xF77F };

            List<ModbusClient.InputReg> regs = modbus.ReadInputRegistry(1, 3);

            Assert.Equal(new ushort[] { 1, 2, 3 }, regs.Select(r => r.addr));
            Assert.Equal(new ushort[] { 0xABCD, 0x0007, 0xF77F }, regs.Select(r => r.value));
            // A count of 0 also passes the check (0 + 0 ≤ 4) and yields a reply with byte count 0,
            // which is expected to give an empty list.
            Assert.Empty(modbus.ReadInputRegistry(0, 0));
        }

        [Fact]
        public void Cancel_turns_a_running_read_into_a_cancelled_transfer()
        {
            // With 700 bytes, the unit's GiveFile sends a 585-byte burst and then 115 bytes.
            unit.Config = Encoding.ASCII.GetBytes(new string('x', 700));
            // The flag is already set when the read starts.
            modbus.LoadingBarCancelFlag = true;

            string message = WithCompletion(() => modbus.ReadConfig(new MemoryStream()), out var status);

            Assert.Equal(ModbusClient.TransferStatus.Cancelled, status);
            Assert.Equal("Transfer Cancelled", message);
        }
    }

    /// <summary>The jobs that work on files alone.</summary>
    public class FileJobTests
    {
        [Fact]
        public void Firmware_file_is_checked_before_install()
        {
            // The expected Device_id and printed version strings follow from the header fields
            // that Image writes.
            byte[] image = UnitJobTests.Image(0x2A, 0x81020003, 300);
            FileType.Afdau afdau = new FileType.Afdau(new MemoryStream(image));
            Assert.Equal(0x2Au, afdau.Device_id);
            Assert.Equal("v3.2-rc1", FileType.Afdau.PrintVersion(afdau.Version));
            Assert.Equal("v1.4", FileType.Afdau.PrintVersion(0x00040001));

            byte[] bad_crc = (byte[])image.Clone();
            // Offset 200 lies inside the application (bytes 128 to 427), so the CRC at offset 24
            // no longer matches.
            bad_crc[200] ^= 0x01;
            Assert.Throws<InvalidDataException>(() => new FileType.Afdau(new MemoryStream(bad_crc)));
            // Dropping the last byte leaves 299 application bytes against a size field of 300.
            Assert.Throws<InvalidDataException>(() => new FileType.Afdau(new MemoryStream(image.Take(image.Length - 1).ToArray())));
        }

        [Fact]
        public void Save_open_and_clear_a_configuration()
        {
            ConfigProtocolModel saved = new ConfigProtocolModel();
            saved.Reset();
            saved.RS232Port0 = saved.RockairProtocol;
            saved.RockairProtocol.Enable(RS232_PORTS.PORT_0);
            saved.RS232Port2 = saved.MSIProtocol;
            saved.MSIProtocol.Enable(RS232_PORTS.PORT_2);
            saved.LegacyLoadCell = saved.MSI150XMLoadCell;
            saved.MSI150XMLoadCell.Enabled = true;
            saved.EngineOnSwitch.Input = DISCRETE_INPUTS.GPI_3;
            saved.EngineOnSwitch.isInverted = true;
            saved.EngineOnSwitch.Debounce = 1500;
            saved.VolumeOffset = 42;
            saved.AssetConfigurationSelected = saved.AT802FAssetConfig;

            ConfigProtocolModel opened = new ConfigProtocolModel();
            opened.LoadJson(saved.GetJSON());

            Assert.Same(opened.RockairProtocol, opened.RS232Port0);
            // Port 1 was never assigned after Reset, so it is expected to load as the first
            // protocol in the list.
            Assert.Same(opened.RS232Protocols[0], opened.RS232Port1);
            Assert.Same(opened.MSIProtocol, opened.RS232Port2);
            Assert.Same(opened.MSI150XMLoadCell, opened.LegacyLoadCell);
            Assert.Equal((DISCRETE_INPUTS.GPI_3, true, 1500u), (opened.EngineOnSwitch.Input, opened.EngineOnSwitch.isInverted, opened.EngineOnSwitch.Debounce));
            Assert.Equal(DISCRETE_INPUTS.NONE, opened.AirborneSwitch.Input);
            Assert.Equal(42, opened.VolumeOffset);
            Assert.Same(opened.AT802FAssetConfig, opened.AssetConfigurationSelected);

            // Reset on a loaded model is expected to restore every default: the first protocol and
            // load cell, an unset engine switch with debounce 2000, offset 0 and the first asset.
            opened.Reset();
            Assert.Same(opened.RS232Protocols[0], opened.RS232Port0);
            Assert.Same(opened.LegacyLoadCellProtocols[0], opened.LegacyLoadCell);
            Assert.Equal((DISCRETE_INPUTS.NONE, false, 2000u), (opened.EngineOnSwitch.Input, opened.EngineOnSwitch.isInverted, opened.EngineOnSwitch.Debounce));
            Assert.Equal(0, opened.VolumeOffset);
            Assert.Same(opened.AssetConfigurations[0], opened.AssetConfigurationSelected);

            // The JSON is cut off; ThrowsAny also accepts any type derived from JsonException.
            Assert.ThrowsAny<System.Text.Json.JsonException>(() => opened.LoadJson("{ \"CONFIG_ROCKAIR\": "));
        }

        [Fact]
        public void Open_routes_the_old_container_keys_by_the_enabled_gauge()
        {
            // Old container keys under an enabled C39; SENSE is given as 1 in one key and false in
            // the other.
            string file = @"{
                ""CONFIG_C39"": { ""ENABLED"": true },
                ""CONFIG_CONTAINER_OPEN"": { ""INPUT"": 7, ""SENSE"": 1, ""DEBOUNCE"": 0 },
                ""CONFIG_ADDITIVE_INJECT"": { ""INPUT"": 8, ""SENSE"": false, ""DEBOUNCE"": 250 },
                ""CONFIG_VOLUME_OFFSET"": 5, ""CONFIG_ASSET"": 2 }";
            ConfigProtocolModel model = new ConfigProtocolModel();
            // As the page's load cell box does when the model selects a load cell.
            model.PropertyChanged += (s, e) => { if (e.PropertyName == "LegacyLoadCell") model.LegacyLoadCell.Enabled = model.LegacyLoadCell.Name != null; };

            // The handler above enables whichever load cell LoadJson selects, just as the page
            // does, while the keys are read.
            model.LoadJson(file);

            // CONTAINER_OPEN is expected to land on the bucket door switch and ADDITIVE_INJECT on
            // the bucket additive pump, with the tank door left unset and CONFIG_ASSET 2 picking
            // the AT802 configuration.
            Assert.Equal((DISCRETE_INPUTS.GPI_1, true), (model.BucketDoorOpenSwitch.Input, model.BucketDoorOpenSwitch.isInverted));
            Assert.Equal((DISCRETE_INPUTS.GPI_2, 250u), (model.BucketAdditivePumpSwitch.Input, model.BucketAdditivePumpSwitch.Debounce));
            Assert.Equal(DISCRETE_INPUTS.NONE, model.TankDoorOpenSwitch.Input);
            Assert.Same(model.AT802AssetConfig, model.AssetConfigurationSelected);
        }
    }
}
