/*
 * Keeps the application's shared Modbus client: on exit it stops any diagnostic or port-monitor
 * stream still running, and it reads and writes the client's loading-bar cancel flag.
 */
using System.Windows;

namespace AFDAU_Config_Tool
{
    public partial class App : Application
    {
        Modbus.ModbusClient modbus;

        public void App_Exit(object sender, ExitEventArgs e)
        {
            if (modbus.DiagnosticStreamActive)
                modbus.StopDiagnosticStream(true);
            if (modbus.PortMonitorStreamActive)
                modbus.StopPortMonitorStream(true);
        }

        /// <summary>
        /// Must be called before exit or before either flag method, since those use the stored
        /// client directly.
        /// </summary>
        public void SetModbus(Modbus.ModbusClient mb)
        {
            modbus = mb;
        }

        public void SetLoadingBarFlag(bool flag)
        {
            modbus.LoadingBarCancelFlag = flag;
        }

        public bool LoadingBarCancelling()
        {
            return modbus.LoadingBarCancelFlag;
        }
    }
}
