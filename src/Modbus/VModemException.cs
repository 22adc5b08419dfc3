using System;

namespace Modbus
{
    /// <summary>
    /// Raised when the device refuses or does not acknowledge a VModem request, with the second
    /// byte of its reply as the code, or stops answering during a transfer. Its members carry the
    /// standard Modbus exception numbers listed in Exceptions.
    /// </summary>
    public class VModemException : Exception
    {
        public enum VModemExceptionCode
        {
            ILLEGAL_DATA_ADDRESS = (int)Exceptions.Illegal_Data_Address,
            SLAVE_DEVICE_FAILURE = (int)Exceptions.Server_Device_Failure,
            GATEWAY_TARGET_DEVICE_FAILED_TO_RESPOND = (int)Exceptions.Gateway_Target_Device_Failed_To_Respond,
        }

        public VModemExceptionCode ExceptionCode { get; }

        public VModemException(VModemExceptionCode code) : base("VModem exception code " + (int)code)
        {
            ExceptionCode = code;
        }
    }
}
