using System;

namespace Modbus
{
    /// <summary>
    /// Raised when the device refuses or does not acknowledge a VModem request. The code is the
    /// second byte of the device's reply, so its members carry the standard Modbus exception
    /// numbers listed in Exceptions.
    /// </summary>
    public class VModemException : Exception
    {
        public enum VModemExceptionCode
        {
            ILLEGAL_DATA_ADDRESS = (int)Exceptions.Illegal_Data_Address,
            SLAVE_DEVICE_FAILURE = (int)Exceptions.Server_Device_Failure,
        }

        public VModemExceptionCode ExceptionCode { get; }

        public VModemException(VModemExceptionCode code) : base("VModem exception code " + (int)code)
        {
            ExceptionCode = code;
        }
    }
}
