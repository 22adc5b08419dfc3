/*
 * Unit tests check CRC results, serial framing over a socat pty pair, and how ConfigProtocolModel
 * turns enabled protocols and sensor settings into saved JSON fields. The framing test opens both
 * ends of one PtyPair and sends from the tool end to the unit end. The model tests change
 * protocols on a fresh model and reparse GetJSON through Saved after each change.
 */
using System.Linq;
using System.Text;
using System.Text.Json;
using Checksum;
using Modbus;
using Xunit;

namespace AFDAU_Config_Tool.Tests
{
    /// <summary>The rules the jobs rest on.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Feeds the ASCII bytes of the text one at a time and returns the finished checksum.
        /// </summary>
        static uint Checksum(CRC crc, string text)
        {
            // Resets the running value first, so a CRC object can be reused across calls without
            // carrying state from an earlier run.
            crc.Initialize();
            foreach (byte b in Encoding.ASCII.GetBytes(text))
                crc.ComputeNext(b);
            return crc.GetChecksum();
        }

        [Fact]
        public void Crc32_and_the_frame_crc16_give_their_check_values()
        {
            // These settings should give the well-known CRC-32 check value for "123456789".
            CRC crc32 = new CRC(32, 0x04C11DB7, 0xFFFFFFFF, true, true, 0xFFFFFFFF);
            Assert.Equal(0xCBF43926u, Checksum(crc32, "123456789"));
            // Repeating the call on the same object checks that Initialize fully resets it between
            // runs.
            Assert.Equal(0xCBF43926u, Checksum(crc32, "123456789"));
            // With polynomial 0x1021, zero init, no reflection and no final XOR, these match
            // CRC-16/XMODEM, whose check value for "123456789" is 0x31C3.
            Assert.Equal(0x31C3u, Checksum(new CRC(16, 0x1021, 0, false, false, 0), "123456789"));
        }

        [Fact]
        public void Frames_escape_the_marker_bytes_and_refuse_a_bad_crc()
        {
            // The using block kills socat and deletes the temporary link directory even when an
            // assertion fails.
            using (PtyPair pair = new PtyPair())
            {
                SerialFrame tool = pair.Open<SerialFrame>();
                SerialFrame unit = pair.Open<SerialFrame>(pair.Unit);
                // Larger than any payload sent here, so only the short-buffer case below is
                // refused for size.
                byte[] rx = new byte[64];
                try
                {
                    // Each marker byte appears inside the payload, so a round trip only matches if
                    // they are escaped on send and restored on receive.
                    byte[] payload = { 0x01, SerialFrame.START_OF_FRAME, SerialFrame.END_OF_FRAME, SerialFrame.ESC, 0xD7, 0x20 };
                    Assert.True(tool.Send(payload, payload.Length));
                    Assert.Equal(payload.Length, unit.Receive(rx, rx.Length, 1000));
                    Assert.Equal(payload, rx.Take(payload.Length));

                    // A bad CRC, then a payload longer than the caller's array: both give nothing.
                    tool.Write(new byte[] { 0xF7, 0x01, 0x02, 0x00, 0x00, 0x7F }, 0, 6);
                    // The receiver drops this frame rather than returning its bytes.
                    Assert.Equal(0, unit.Receive(rx, rx.Length, 1000));
                    tool.Send(payload, payload.Length);
                    Assert.Equal(0, unit.Receive(rx, 2, 1000));

                    // A good frame after the two refusals must still arrive, showing the receiver
                    // picks up again at the next frame.
                    tool.Send(new byte[] { 0x42 }, 1);
                    Assert.Equal(1, unit.Receive(rx, rx.Length, 1000));
                    Assert.Equal(0x42, rx[0]);

                    // A buffer longer than the count: only the counted bytes go, under their own CRC.
                    tool.Send(new byte[] { 0x43, 0x99 }, 1);
                    Assert.Equal(1, unit.Receive(rx, rx.Length, 1000));
                    Assert.Equal(0x43, rx[0]);
                }
                finally
                {
                    // The ports are closed here, before the using block disposes the pair and
                    // kills socat.
                    tool.Close();
                    unit.Close();
                }
            }
        }

        /// <summary>
        /// Reparses the model's saved text so each test reads the fields the file would hold.
        /// </summary>
        static JsonElement Saved(ConfigProtocolModel model)
        {
            return JsonDocument.Parse(model.GetJSON()).RootElement;
        }

        [Fact]
        public void Saved_file_derives_the_sensor_and_modem_fields_from_the_enabled_protocols()
        {
            ConfigProtocolModel model = new ConfigProtocolModel();
            Assert.False(model.HasModem());
            model.RemoteProtocol.Enable(RS232_PORTS.PORT_1);
            model.RockairProtocol.Enable(RS232_PORTS.PORT_0);
            JsonElement root = Saved(model);
            Assert.Equal((int)TANK_SENSOR_TYPE.REMOTE, root.GetProperty("CONFIG_TANK_SENSOR").GetInt32());
            Assert.Equal((int)BUCKET_SENSOR_TYPE.REMOTE, root.GetProperty("CONFIG_BUCKET_SENSOR").GetInt32());
            Assert.Equal((int)GPS_SENSOR_TYPE.REMOTE, root.GetProperty("CONFIG_GPS_SENSOR").GetInt32());
            Assert.Equal((int)MODEM_DEVICE_TYPE.ROCKAIR, root.GetProperty("CONFIG_MODEM_DEVICE").GetInt32());
            // HasModem turns true once Rockair is enabled.
            Assert.True(model.HasModem());

            model.RemoteProtocol.Disable();
            model.MSIProtocol.Enable(RS232_PORTS.PORT_1);
            model.C39LoadCell.Enabled = true;
            model.ReabeProtocol.Enable(RS232_PORTS.PORT_2);
            root = Saved(model);
            Assert.Equal((int)BUCKET_SENSOR_TYPE.MSI_1, root.GetProperty("CONFIG_BUCKET_SENSOR").GetInt32());
            Assert.Equal((int)TANK_SENSOR_TYPE.REABE, root.GetProperty("CONFIG_TANK_SENSOR").GetInt32());
            // With Remote disabled and Rockair still enabled, GPS now comes from the modem.
            Assert.Equal((int)GPS_SENSOR_TYPE.MODEM, root.GetProperty("CONFIG_GPS_SENSOR").GetInt32());
            // The MSI protocol's port is written under CONFIG_MSI1 as a number.
            Assert.Equal(1, root.GetProperty("CONFIG_MSI1").GetProperty("PORT").GetInt32());

            model.RockairProtocol.Disable();
            root = Saved(model);
            // Once Rockair is disabled, the modem field and the GPS source both fall back to NONE.
            Assert.Equal((int)MODEM_DEVICE_TYPE.NONE, root.GetProperty("CONFIG_MODEM_DEVICE").GetInt32());
            Assert.Equal((int)GPS_SENSOR_TYPE.NONE, root.GetProperty("CONFIG_GPS_SENSOR").GetInt32());
        }

        [Fact]
        public void A_protocol_keeps_its_port_only_while_enabled()
        {
            RS232Protocol protocol = new RS232Protocol("Reabe Gauge", PROTOCOL_TYPE.GAUGE);
            protocol.Enable(RS232_PORTS.PORT_3);
            Assert.Equal((true, RS232_PORTS.PORT_3), (protocol.Enabled, protocol.Port));
            // Enabling again moves the protocol to the new port; GetPort returns the same value as
            // Port.
            protocol.Enable(RS232_PORTS.PORT_1);
            Assert.Equal(RS232_PORTS.PORT_1, protocol.GetPort());
            protocol.Disable();
            // Disable clears the port back to PORT_0 as well as the flag.
            Assert.Equal((false, RS232_PORTS.PORT_0), (protocol.Enabled, protocol.Port));
        }

        [Fact]
        public void A_sensor_whose_debounce_is_not_editable_keeps_its_default()
        {
            ConfigProtocolModel model = new ConfigProtocolModel();
            model.BucketDoorOpenSwitch.Debounce = 500;
            model.EngineOnSwitch.Debounce = 500;
            // The bucket door switch ignores the set and stays at 0, while the engine switch takes
            // 500.
            Assert.Equal((0u, 500u), (model.BucketDoorOpenSwitch.Debounce, model.EngineOnSwitch.Debounce));

            // Loading JSON sets the input but also ignores the DEBOUNCE value for this switch.
            model.LoadJson("{ \"CONFIG_TANK_OPEN\": { \"INPUT\": 9, \"SENSE\": true, \"DEBOUNCE\": 300 } }");
            Assert.Equal((DISCRETE_INPUTS.GPI_3, 0u), (model.TankDoorOpenSwitch.Input, model.TankDoorOpenSwitch.Debounce));
        }
    }
}
