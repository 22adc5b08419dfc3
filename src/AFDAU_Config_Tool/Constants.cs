/*
 * Enumerations that name the tool's configuration choices: asset type, bucket, tank and GPS sensor
 * sources, modem device, protocol, RS-232 port, and discrete inputs with their active sense.
 */
namespace AFDAU_Config_Tool
{
    public enum ASSET_CONFIG_TYPE
    {
        NONE,
        HELICOPTER,
        AT802,
        AT802F_FIREBOSS,
    }

    public enum BUCKET_SENSOR_TYPE
    {
        NONE,
        C39,
        MSI_150XM,
        MSI_1,
        REMOTE,
        C40,
        MSI_DSC,
    }

    public enum DISCRETE_INPUTS
    {
        /// <summary>
        /// Names after NONE count up from 1: K4=1 through K3=6, then GPI_1=7 through GPI_6=12.
        /// </summary>
        NONE = 0x0000,
        // DIs
        K4, K5, K6, K1, K2, K3, // GPOs
        GPI_1, GPI_2, GPI_3, GPI_4, GPI_5, GPI_6, // GPIs
    }

    public enum DISCRETE_INPUTS_SENSE
    {
        [System.ComponentModel.Description("Low When Active")]
        LOW_WHEN_ACTIVE,
        [System.ComponentModel.Description("High When Active")]
        HIGH_WHEN_ACTIVE
    }

    public enum GPS_SENSOR_TYPE
    {
        NONE,
        MODEM,
        REMOTE,
    }

    public enum MODEM_DEVICE_TYPE
    {
        NONE,
        ROCKAIR,
        V2TRACK,
        DZM,
        SERIAL_API,
    }

    public enum PROTOCOL_TYPE
    {
        NONE,
        MODEM,
        GAUGE,
    }

    /// <summary>
    /// This enum has no NONE member, so its default value is PORT_0.
    /// </summary>
    public enum RS232_PORTS
    {
        PORT_0,
        PORT_1,
        PORT_2,
        PORT_3,
    }

    public enum TANK_SENSOR_TYPE
    {
        NONE,
        REABE,
        HELITAK,
        REMOTE,
    }
}
