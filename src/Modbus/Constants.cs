/*
 * Shared sizing and timing limits for the VStream window, VModem frames and VDAT packets.
 */
using System;

namespace Modbus
{
    static class Constants
    {
        // VStream
        public const Byte VSTREAM_WindowSize = 5;
        public const int VSTREAM_WindowTimeoutMS = 5000; // In Milliseconds

        // VModem
        public const int VMODEM_MaxFrameSize = 256;

        // Protocol
        public const int VMODEM_MaxPDUSize = 125;

        // VDAT
        public const int VDAT_HeaderSize = 8;
        /// <summary>
        /// 125 minus the 8-byte header leaves 117 bytes for a packet.
        /// </summary>
        public const int VDAT_MaxPacketSize = VMODEM_MaxPDUSize - VDAT_HeaderSize;
    }
}
