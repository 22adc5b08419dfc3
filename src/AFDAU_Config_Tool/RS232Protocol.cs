/*
 * Holds the settings of one serial protocol: a name and protocol type kept out of JSON, and an
 * enabled flag and RS232 port written as ENABLED and PORT. The port has no public setter. Enable
 * sets it and marks the protocol enabled, Disable puts it back to PORT_0 and clears the flag, and
 * ToString returns the name for display.
 */
using System;
using static System.Diagnostics.Trace;
using Modbus;
using System.Windows;
using System.Text.Json.Serialization;

#pragma warning disable IDE1006 // Naming Styles

namespace AFDAU_Config_Tool
{
    public class RS232Protocol
    {
        [JsonIgnore]
        public PROTOCOL_TYPE Type { get; set; }
        [JsonIgnore]
        public string Name { get; set; }
        public RS232Protocol()
        {
            Name = null;
            _port = RS232_PORTS.PORT_0;
            Enabled = false;
            Type = PROTOCOL_TYPE.NONE;
        }

        public RS232Protocol(string name, PROTOCOL_TYPE type)
        {
            Name = name;
            _port = RS232_PORTS.PORT_0;
            Enabled = false;
            Type = type;
        }

        [JsonPropertyName("ENABLED")]
        public bool Enabled { get; set; }
        RS232_PORTS _port { get; set; }
        [JsonPropertyName("PORT")]
        public RS232_PORTS Port { get { return _port; } }

        public void Enable(RS232_PORTS port)
        {
            // Enabling again on the port already in use changes nothing.
            if (_port == port && Enabled)
                return;

            _port = port;
            Enabled = true;
        }

        public void Disable()
        {
            _port = RS232_PORTS.PORT_0;
            Enabled = false;
        }

        public RS232_PORTS GetPort()
        {
            return _port;
        }

        public override string ToString()
        {
            return Name;
        }

    }
}
