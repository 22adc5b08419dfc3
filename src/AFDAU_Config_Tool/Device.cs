/*
 * Reads a Modbus device's identification and parses its firmware version. Detect requests the
 * basic identification objects from the vendor name onward. It stores the vendor, product code and
 * software version strings and raises DeviceIdentificationChanged for each. GetFirmwareVersion
 * turns the stored version string into a Version, which IsLegacyFirmware compares with 1.2.2.
 */
using Modbus;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using static Modbus.ModbusClient.Device.Identification;

namespace AFDAU_Config_Tool
{
    public class Device
    {
        private ModbusClient _modbus;

        public string PartNumber;
        public string FirmwareVersion;
        public string VendorName;
        /// <summary>
        /// Id of the identification object last received; it is updated after subscribers run.
        /// </summary>
        public byte DeviceId;

        public event Action<byte> DeviceIdentificationChanged;

        /// <summary>
        /// Handlers run before DeviceId is updated, so inside a handler DeviceId still holds the
        /// previous id and the new one is the argument.
        /// </summary>
        private void OnDeviceIdentificationChanged(byte id)
        {
            DeviceIdentificationChanged?.Invoke(id);
            DeviceId = id;
        }
        /// <summary>
        /// Versions up to and including 1.2.2 count as legacy. For example, "v1.2" parses to 1.2.0,
        /// which is below 1.2.2, so the result is true.
        /// </summary>
        public bool IsLegacyFirmware()
        {
            Version current = GetFirmwareVersion();
            Version legacy = new Version(1, 2, 2);
            if (current.CompareTo(legacy) <= 0)
                return true;
            return false;
        }
        /// <summary>
        /// Splits on '.' and '-', strips 'v' from the major part and 'r' and 'c' from the third
        /// part. For example, "v1.3.0-rc2" gives 1.3.0, and "v1.2-rc3" gives 1.2.3. FirmwareVersion
        /// must hold a parsable string, because the empty value left by Clear makes Int32.Parse
        /// throw.
        /// </summary>
        public Version GetFirmwareVersion()
        {
            var parts = FirmwareVersion.Split('.', '-');
            int major = Int32.Parse(parts[0].Replace("v", ""));
            int minor = Int32.Parse(parts[1]);
            int patch = 0;
            if (parts.Length > 2)
            {
                patch = Int32.Parse(parts[2].Replace("r", "").Replace("c", ""));
            }
            return new Version(major, minor, patch);
        }
        /// <summary>
        /// Returns true whenever any object comes back, even if none is one of the three handled
        /// ids. Unmatched ids are ignored.
        /// </summary>
        public bool Detect()
        {
            List<ModbusClient.ObjectId> lst = _modbus.ReadDeviceId(ModbusClient.Device.Identification.Category.BASIC, (byte)ModbusClient.Device.Identification.ObjectIds.VENDOR_NAME);
            if (lst.Count() > 0)
            {
                lst.ForEach(id =>
                {
                    switch (id.id)
                    {
                        case (byte)ModbusClient.Device.Identification.ObjectIds.VENDOR_NAME:
                            VendorName = id.value;
                            OnDeviceIdentificationChanged(id.id);
                            break;
                        case (byte)ModbusClient.Device.Identification.ObjectIds.PRODUCT_CODE:
                            PartNumber = id.value;
                            OnDeviceIdentificationChanged(id.id);
                            break;
                        case (byte)ModbusClient.Device.Identification.ObjectIds.SOFTWARE_VERSION:
                            FirmwareVersion = id.value;
                            OnDeviceIdentificationChanged(id.id);
                            break;
                        default:
                            break;
                    }
                });
                return true;
            }
            return false;
        }

        public void Clear()
        {
            PartNumber = "";
            FirmwareVersion = "";
            VendorName = "";
        }

        public Device(ModbusClient modbus)
        {
            _modbus = modbus;
        }
    }
}
