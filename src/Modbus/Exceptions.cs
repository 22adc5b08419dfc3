/*
 * Modbus exception codes, numbered as the protocol defines them, so values 7 and 9 are skipped.
 */
namespace Modbus
{
    public enum Exceptions
    {
        Illegal_Function = 1,
        Illegal_Data_Address = 2,
        Illegal_Data_Value = 3,
        Server_Device_Failure = 4,
        Acknowledge = 5,
        Server_Device_Busy = 6,
        Memory_Parity_Error = 8,
        Gateway_Path_Unavailable = 10,
        Gateway_Target_Device_Failed_To_Respond = 11
    }
}
