/*
 * Checks a firmware image stream on construction: a 28-byte header at the start of a 128-byte
 * header region, then the firmware body. The constructor reads the header, requires header version
 * 1, and requires the stream length minus 128 to equal the declared firmware size. It then runs a
 * reflected CRC-32 over every byte from offset 128 to the end and compares it with the stored
 * value. Any failed check throws InvalidDataException; on success Device_id and Version hold the
 * header values.
 */
using System;
using System.IO;
using static System.BitConverter;
using static System.Diagnostics.Trace;
using Checksum;

namespace FileType 
{
    /// <summary>
    /// Offset and length in bytes of one field within the header.
    /// </summary>
    public struct AfatItemAttr
    {
        public AfatItemAttr(int position, int bytes)
        {
            this.Position = position;
            this.Bytes = bytes;
        }

        public int Position { get; }
        public int Bytes { get; }
    }

    public class Afdau
    {
        const int SIGNATURE_SIZE    = 128;
        const int HEADER_SIZE       =  28;
        const int HEADER_REGION_SIZE = 128;
        const int APP_START_ADDR = HEADER_REGION_SIZE;
        const int HEADER_VERSION    = 1;

        public static AfatItemAttr AfatVerAttr      = new AfatItemAttr(0,  4);
        public static AfatItemAttr DeviceIdAttr     = new AfatItemAttr(4,  4);
        public static AfatItemAttr BuildDateAttr    = new AfatItemAttr(8,  8);
        public static AfatItemAttr VersionAttr      = new AfatItemAttr(16, 4);
        public static AfatItemAttr FirmwareSizeAttr = new AfatItemAttr(20, 4);
        public static AfatItemAttr CRC32Attr        = new AfatItemAttr(24, 4);

        CRC crc32;

        public uint Device_id { get; }
        public uint Version { get; }

        public static string PrintVersion(uint version)
        {
            string text;
            // Low 16 bits are the major number, bits 16–23 the minor, the top bit a
            // release-candidate flag and the other seven bits of the high byte the rc number:
            // 0x81020003 prints as v3.2-rc1.
            ushort major = (ushort)version;
            byte minor = (byte)(version >> 16);
            byte is_rc  = (byte)((((version >> 24) & 0x80) > 0) ? 1 : 0);
            byte rc = (byte)((version >> 24) ^ 0x80);

            text = "v" + major.ToString() + "." + minor.ToString();
            if (is_rc == 1)
                text = text + "-rc" + rc.ToString();

            return text;
        }

        public Afdau(Stream fw)
        {
            crc32 = new CRC(32, 0x04c11db7, 0xffffffff, true, true, 0xffffffff);
            byte[] buffer = new byte[HEADER_SIZE];
            fw.Read(buffer, 0, HEADER_SIZE);

            uint firmware_size;
            uint crc32_file;

            // Only the first byte of the four-byte header version field is compared; BitConverter
            // reads the other fields in host byte order.
            uint header_version = Convert.ToUInt32(buffer[AfatVerAttr.Position]);
            this.Device_id = BitConverter.ToUInt32(buffer, DeviceIdAttr.Position);
            this.Version = BitConverter.ToUInt32(buffer, VersionAttr.Position);
            crc32_file = BitConverter.ToUInt32(buffer, CRC32Attr.Position);
            firmware_size = BitConverter.ToUInt32(buffer, FirmwareSizeAttr.Position);

            if (header_version != HEADER_VERSION)
            {
                throw new InvalidDataException();
            }

            if (fw.Length - HEADER_REGION_SIZE != firmware_size)
                throw new InvalidDataException();

            // Header bytes past the 28 read, up to offset 128, are skipped and not covered by the
            // CRC.
            fw.Position = HEADER_REGION_SIZE;
            MemoryStream sf = new MemoryStream();
            fw.CopyTo(sf);
            sf.Position = 0;
            while (sf.Position < sf.Length)
            {
                byte this_byte = (byte)sf.ReadByte();
                this.crc32.ComputeNext(this_byte);
            }

            if (crc32.GetChecksum() != crc32_file)
            {
                throw new InvalidDataException();
            }
        }
    }
}
