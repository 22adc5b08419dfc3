/*
 * Drives a configuration tool for a device reached over a serial Modbus link. It finds COM ports,
 * connects, shows live telemetry and port traffic, reads and writes configuration, installs
 * firmware, and lists and downloads log sets. One ModbusClient is created in the constructor and
 * handed to the App, to the LoadFirmware installer and to Device, so every transfer goes through
 * that one port. Most device actions first check that CommPortText reads "CONNECTED", a text that
 * ConnectToModBus and UpdateCOMPortDescription set. Client events reach the window through
 * Dispatcher.Invoke, and the visible page and diagnostics tab decide which stream is started or
 * stopped.
 */
using AFDAU_LogSet;
using Modbus;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;


namespace AFDAU_Config_Tool
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The single client for the whole window; the App, the installer and the device object all
        /// receive this same instance in the constructor, so closing or reopening it affects every
        /// one of them.
        /// </summary>
        ModbusClient modbus;

        public bool LoadingBarCancelFlag;

        #region App Constants
        //From message.h
        const int WM_DEVICECHANGE = 0x0219;             // device change event      
        const int DBT_DEVICEARRIVAL = 0x8000;          // device is connected
        const int DBT_DEVICEREMOVEPENDING = 0x8003;    // device is being removed
        const int DBT_DEVICEREMOVECOMPLETE = 0x8004;   // device is removed
        const int DBT_DEVTYP_PORT = 0x00000003;            // serial, parallel
        const int LEGACY_FIRMWARE_GUARD = 123;
        #endregion

        /// <summary>
        /// Firmware older than this disables writing configuration. Version comparison treats a
        /// missing part as -1, so a device reporting 1.2 compares below 1.2.3 (build -1 &lt; 3) and
        /// is blocked, while 1.2.3 and 1.3 pass.
        /// </summary>
        Version LEGACY_FIRMWARE_VERSION = new Version(1, 2, 3);
        /// <summary>
        /// Firmware older than this disables the log features. A device at 1.2.9 is below 1.3 and
        /// blocked; a device at 1.3.0 compares above 1.3, because the build 0 beats the missing
        /// build of 1.3, and is allowed.
        /// </summary>
        Version LS_FEATURE_MIN_VERSION_REQ = new Version(1, 3);

        /// <summary>
        /// One dialog is kept for the window's lifetime: SelectFirmwareButton_Click shows it,
        /// InstallFirmwareButton_Click reopens whatever file it last named, and
        /// ResetFirmwareSelection clears that name after a bad file.
        /// </summary>
        Microsoft.Win32.OpenFileDialog firmware_file = new Microsoft.Win32.OpenFileDialog();

        /// <summary>
        /// Performs every file transfer on the shared client: firmware, configuration read and
        /// write, the log list and log downloads. Callers read the stream right after Start
        /// returns, so they rely on the transfer being finished by then.
        /// </summary>
        LoadFirmware installer;

        /// <summary>
        /// The same list instance is cleared and refilled by LoadLogSets and then bound to the
        /// event list view.
        /// </summary>
        List<LogSet> logs = new List<LogSet>();

        // device info
        Device device;

        /// <summary>
        /// These delegate types let client events be passed to Dispatcher.Invoke, so the matching
        /// update method runs on the window's thread.
        /// </summary>
        public delegate void ParamsUpdated(ModbusClient.Telemetery telemetry);
        public delegate void ConnectionChanged(ModbusClient.COM_Description description);
        public delegate void PortMonitorChanged(ModbusClient.PortMonitor monitor);
        public delegate void AppClosed();

        /// <summary>
        /// Created in the constructor before the client events are subscribed, because the event
        /// handlers hand these delegates to the dispatcher.
        /// </summary>
        public ParamsUpdated paramsDelegate;
        public ConnectionChanged serialDelegate;
        public PortMonitorChanged portMonitorDelegate;
        public AppClosed appDelegate;

        private void Modbus_ErrorReceived(object sender, EventArgs ev)
        {
            Console.WriteLine("Modbus error received");
        }

        /// <summary>
        /// Shared by the RS232, GPI and legacy loadcell combo handlers. It is false only while a
        /// handler resets a combo's selection itself, so the SelectionChanged raised by that reset
        /// neither releases nor enables anything.
        /// </summary>
        private bool handle_selection_change = true;

        /// <summary>
        /// Filled by SetupDiscreteLEDS; UpdateTelemeteryParams reads each rectangle's Uid as a
        /// 1-based bit number into the discrete input word.
        /// </summary>
        private List<Rectangle> rectList;

        /// <summary>
        /// The most recent connection task; StartConnectionAttempt looks at it so that a new
        /// attempt begins only after the previous one has finished.
        /// </summary>
        private Task reconnect;

        /// <summary>
        /// Gives other code the same client instance the window uses.
        /// </summary>
        public ModbusClient GetModbus()
        {
            return modbus;
        }

        #region MainWindow Initilizations 
        /// <summary>
        /// The order matters: the client must exist before the installer and Device are built with
        /// it, and the update delegates must exist before the client events are subscribed. The
        /// configuration page's DataContext must already be a ConfigProtocolModel, or the cast
        /// throws.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            App Current_App = Application.Current as App;


            // Starts with every page hidden; InitializeConfigPage then makes the configuration
            // page the visible one.
            ContentPages_HideAll();


            modbus = new ModbusClient();
            Current_App.SetModbus(modbus);
            firmware_file.FileName = "app";
            firmware_file.DefaultExt = ".afdau";
            firmware_file.Filter = "DRADEREX Firmware (.afdau) | *.afdau";
            // The installer and the device object are built on the same client, so their traffic
            // shares the one open port.
            this.installer = new LoadFirmware(modbus);

            device = new Device(modbus);
            device.DeviceIdentificationChanged += OnDeviceIdentificationChanged;


            paramsDelegate = new ParamsUpdated(UpdateTelemeteryParams);
            portMonitorDelegate = new PortMonitorChanged(UpdatePortMonitor);
            serialDelegate = new ConnectionChanged(UpdateCOMPortDescription);
            
            // These three client events are the only paths by which the client updates the window;
            // each handler marshals the update to the UI thread.
            modbus.TelemetryUpdate += OnVolumeParamChanged;
            modbus.PortMonitorUpdate += OnPortMonitorChanged;
            modbus.ConnectionUpdate += OnConnectionStatusChanged;
            // The device-id line stays hidden until a firmware file has been parsed successfully.
            this.SelectedFirmwareVersionDeviceIdLabel.Visibility = Visibility.Hidden;

            InitializeConfigPage();

            ConfigProtocolModel data_context = (ConfigProtocolModel)this.PageConfigure.DataContext;

            // The airframe inputs grid binds to the discrete sensor collection of the same model
            // that the GPI combos edit.
            this.Airframe_Inputs_DataGrid.DataContext = data_context.DiscreteSensors;
            
            // The LED list must exist before the first telemetry update, because
            // UpdateTelemeteryParams walks rectList.
            SetupDiscreteLEDS();
        }

        void CloseHandler()
        {
        }

        /// <summary>
        /// Tags each RS232 combo with the port it stands for; RS232_ComboBox_SelectionChanged casts
        /// Tag back to RS232_PORTS to learn which port is being set.
        /// </summary>
        private void InitializeConfigPage()
        {

            this.PageConfigure.Visibility = Visibility.Visible;
            RS232_0_ComboBox.Tag = RS232_PORTS.PORT_0;
            RS232_1_ComboBox.Tag = RS232_PORTS.PORT_1;
            RS232_2_ComboBox.Tag = RS232_PORTS.PORT_2;
            RS232_3_ComboBox.Tag = RS232_PORTS.PORT_3;

        }

        #endregion

        /// <summary>
        /// Keeps each RS232 protocol on at most one port: it disables the protocol that is
        /// deselected, rejects a protocol already enabled elsewhere and restores the previous
        /// selection, or else frees this port and enables the new protocol on it. Example: A and B
        /// share a type and A is enabled on PORT_0; choosing B on PORT_1 finds A enabled on another
        /// port with the same type, so B is refused and the PORT_1 combo reverts.
        /// </summary>
        private void RS232_ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (handle_selection_change)
            {
                ComboBox cb = sender as ComboBox;

                // Index 0 or -1 counts as "no protocol": the protocol that was shown before is
                // disabled and nothing new is enabled.
                if (cb.SelectedIndex < 1 && e.RemovedItems.Count > 0)
                {
                    (e.RemovedItems[0] as RS232Protocol).Disable();
                    return;
                }

                RS232Protocol rs232 = cb.SelectedValue as RS232Protocol;

                if (rs232.Enabled && rs232.Type != PROTOCOL_TYPE.NONE)
                {
                    // Setting the selection from inside this handler raises SelectionChanged
                    // again. The flag makes that nested call skip all handling, and the final
                    // line then re-arms it.
                    handle_selection_change = false;
                    if (e.RemovedItems.Count > 0)
                    {
                        cb.SelectedItem = e.RemovedItems[0];
                    }
                    else
                    {
                        cb.SelectedIndex = -1;
                    }

                    MessageBox.Show("This RS232 Protocol is already configured on another port", "Invalid Selection", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }
                else
                {
                    // Gauge protocols skip the same-type check, so several gauges can be enabled;
                    // for a gauge, the loop only disables whichever enabled protocol already sits
                    // on this port. For other types, an enabled protocol of the same type on this
                    // port is disabled to make room, and one on any other port causes a rejection.
                    foreach (RS232Protocol i in cb.ItemsSource)
                    {
                        if (i.Enabled && i.Name != rs232.Name && rs232.Type != PROTOCOL_TYPE.GAUGE)
                        {
                            if (i.GetPort() != (RS232_PORTS)cb.Tag && i.Type == rs232.Type)
                            {
                                handle_selection_change = false;
                                if (e.RemovedItems.Count > 0)
                                {
                                    cb.SelectedItem = e.RemovedItems[0];
                                }
                                else
                                {
                                    cb.SelectedIndex = -1;
                                }

                                MessageBox.Show("This RS232 Protocol is already configured on another port", "Invalid Selection", MessageBoxButton.OK, MessageBoxImage.Exclamation);

                                return;
                            }
                            else
                            {
                                if (i.GetPort() == (RS232_PORTS)cb.Tag && i.Type == rs232.Type)
                                {
                                    i.Disable();
                                    break;
                                }
                            }
                        }
                        else
                        {
                            if (i.Enabled && i.GetPort() == (RS232_PORTS)cb.Tag)
                            {
                                i.Disable();
                                break;
                            }
                        }
                    }

                    // Enabled only once no conflict was found; the combo's Tag gives the port.
                    rs232.Enable((RS232_PORTS)cb.Tag);
                }
            }

            // Runs on every path that reaches the end, including the nested call that was told to
            // skip, so the flag is armed again for the next user change.
            handle_selection_change = true;
        }

        private void GPI_ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox cb = sender as ComboBox;

            DiscreteSensor discrete_sensor = cb.SelectedValue as DiscreteSensor;

            // The sensor that was previously selected is always released first, even when the new
            // choice is later rejected. A rejected choice therefore leaves this input with no
            // sensor. The nested call that clearing a rejected choice raises releases nothing.
            if (handle_selection_change && e.RemovedItems.Count > 0)
            {

                (e.RemovedItems[0] as DiscreteSensor).Input = DISCRETE_INPUTS.NONE;
            }

            // Index 0 or -1 means no sensor. A sensor whose Input is already set belongs to
            // another input and is refused. Example: sensor S is on input 1; picking S on the
            // input 2 combo finds S.Input set, clears the combo to -1 and warns.
            if (cb.SelectedIndex >= 1)
            {
                if (discrete_sensor.Input != DISCRETE_INPUTS.NONE)
                {
                    // Without this, the nested SelectionChanged would see S in RemovedItems and
                    // set its Input to NONE, freeing it from the input that really holds it.
                    handle_selection_change = false;
                    cb.SelectedIndex = -1;
                    handle_selection_change = true;
                    MessageBox.Show("This Discrete Sensor is already configured on another port", "Invalid Selection", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }

                // The combo's Tag holds the DISCRETE_INPUTS value for this input, and the sensor
                // records it as its owner.
                discrete_sensor.Input = (DISCRETE_INPUTS)cb.Tag;
            }
        }

        /// <summary>
        /// Same pattern as the GPI handler, using the protocol's Enabled flag as ownership, so a
        /// loadcell can be selected on only one combo at a time.
        /// </summary>
        private void LegacyLoadCell_ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox cb = sender as ComboBox;

            LegacyLoadCellProtocol ll = cb.SelectedValue as LegacyLoadCellProtocol;

            // The deselected loadcell is disabled before the new choice is checked, so a refused
            // choice leaves this combo with no loadcell.
            if (handle_selection_change && e.RemovedItems.Count > 0)
            {
                (e.RemovedItems[0] as LegacyLoadCellProtocol).Enabled = false;
            }


            if (cb.SelectedIndex >= 1)
            {

                if (ll.Enabled == true)
                {
                    // This keeps the nested call from disabling the loadcell that is still enabled
                    // on the other combo.
                    handle_selection_change = false;
                    cb.SelectedIndex = -1;
                    handle_selection_change = true;
                    MessageBox.Show("This Loadcell is already configured on another port", "Invalid Selection", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }

                ll.Enabled = true;
            }
        }

        #region Window Message Listeners

        /// <summary>
        /// The HwndSource exists only once the window handle has been created, so the message hook
        /// is added here and not in the constructor.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            HwndSource source = (HwndSource)PresentationSource.FromVisual(this);
            source.AddHook(WndProc);
        }

        /// <summary>
        /// Watches WM_DEVICECHANGE for serial and parallel port arrival and removal. It returns
        /// zero and never sets handled, so WPF still processes every message. On removal it also
        /// stops whichever stream the visible page uses.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_DEVICECHANGE)
            {
                switch (wParam.ToInt32())
                {
                    case DBT_DEVICEARRIVAL:     // device connected
                        // lParam points to a DEV_BROADCAST_HDR; offset 4 skips the 4-byte size
                        // field and reads the device type, so only port devices trigger a refresh.
                        if (Marshal.ReadInt32(lParam, 4) == DBT_DEVTYP_PORT)
                        {
                            // Refreshes the port list without resetting the connection; an
                            // arriving port does not trigger a connection attempt.
                            PortsAvailableUpdater(false);
                        }
                        break;

                    case DBT_DEVICEREMOVECOMPLETE:
                        if (Marshal.ReadInt32(lParam, 4) == DBT_DEVTYP_PORT)
                        {
                            PortsAvailableUpdater(false);
                            // Shows the disconnected state directly; that call also blanks every
                            // diagnostic field.
                            UpdateCOMPortDescription(ModbusClient.COM_Description.DISCONNECTED);

                            // Tab 0 is the telemetry stream and tab 1 is the port monitor, the
                            // same mapping used in ConnectToModBus and
                            // DiagnosticsTabSelectionChanged.
                            if (PageDiagnostics.IsVisible && DiagnosticsTabControl.SelectedIndex == 0)
                            {
                                modbus.StopDiagnosticStream(true);
                            } 
                            else if (PageDiagnostics.IsVisible && DiagnosticsTabControl.SelectedIndex == 1)
                            {
                                modbus.StopPortMonitorStream(true);
                            }
                            else if (PageLogs.IsVisible)
                            {
                                OpenAFDAUButton.IsEnabled = false;
                            }
                        }
                        break;
                }
            }
            return IntPtr.Zero;
        }
        #endregion

        #region Query For COM Ports
        // Function pointer to helper method

        private delegate List<string> GetSerialPortsListDelegate();

        /// <summary>
        /// Asks WMI for every Plug and Play device and keeps the COM name from names shaped like
        /// "USB Serial Port (COM7)": the regex captures the text inside the parentheses, so "COM7"
        /// is added. Devices without "(COM" in their name are skipped, and the result is empty when
        /// none match.
        /// </summary>
        private List<string> GetSerialPortList()
        {
            // get ports availble 
            List<string> ports_available = new List<string>();

            ManagementObjectSearcher com_ports = new ManagementObjectSearcher("root\\CIMV2", "Select * from Win32_PnPEntity");

            foreach (ManagementObject com_port in com_ports.Get())
            {
                string description = (string) com_port["Name"];
                if (description != null && description.Contains("(COM"))
                {
                    Match match = Regex.Match(description, @"\((COM\d*)\)");

                    if (match.Groups.Count >= 2)
                    {
                        ports_available.Add(match.Groups[1].Value);
                    }
                }
            }

            // Releases the WMI searcher once the device list has been read.
            com_ports.Dispose(); // can't leave this lying about!

            return ports_available;
        }

        /// <summary>
        /// Rebinds the port combo to a fresh list and, when asked, resets the connection if the
        /// port shown in the combo has disappeared.
        /// </summary>
        private void PortsAvailableUpdater(bool reset_connection = true)
        {
            GetSerialPortsListDelegate getSerialPort = new GetSerialPortsListDelegate(GetSerialPortList);

            IAsyncResult serialPortTask = getSerialPort.BeginInvoke(null, null);

            // EndInvoke blocks until GetSerialPortList has returned, so the calling thread waits
            // for the WMI query.
            List<string> ports_available = getSerialPort.EndInvoke(serialPortTask);

            if (ports_available != null)
            {
                bool connection_lost = false;

                SerialPortNameComboBox.ItemsSource = ports_available;

                // The flag named connection_lost becomes true when the combo's current text is
                // still among the listed ports.
                foreach (string port in ports_available)
                {
                    if (SerialPortNameComboBox.Text.Equals(port))
                    {
                        connection_lost = true;
                    }
                }

                // Example: the combo shows COM3 and the new list holds only COM4. The flag stays
                // false, so with reset_connection true the controls are reset, a new attempt is
                // started and the device info is cleared.
                if (!connection_lost && reset_connection)
                {
                    SerialPortNameComboBox.IsEnabled = true;

                    ResetSerialConnectionControls(reset_connection);

                    device.Clear();
                }
            }
        }
        #endregion

        #region Handle Device Identification Events

        /// <summary>
        /// Subscribed to Device in the constructor; the debug line prints the stored DeviceId next
        /// to the incoming id.
        /// </summary>
        private void OnDeviceIdentificationChanged(byte id)
        {
            Debug.WriteLine("Device Identification Changed from: " + device.DeviceId.ToString() + ", to: " + id.ToString());

            // Only the software version object updates the shown firmware version. Other ids are
            // logged and otherwise ignored.
            if (id == (byte)ModbusClient.Device.Identification.ObjectIds.SOFTWARE_VERSION)
            {
                DeviceFirmwareVersionLabel_UpdateText(device.FirmwareVersion);
            }
        }

        #endregion

        #region Connectivity and Serial Port Controls 

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.FindResource("serialPortViewSource");
        }


        /// <summary>
        /// Picking a port stores its name on the client and starts a background connection attempt.
        /// A selection that becomes -1 resets the controls without reconnecting and clears the
        /// device info.
        /// </summary>
        private void SerialPortNameComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                modbus.PortName = e.AddedItems[0].ToString();

                StartConnectionAttempt();
            }

            ComboBox comboBox = e.Source as ComboBox;

            if (comboBox.SelectedIndex == -1)
            {
                ResetSerialConnectionControls(false);

                device.Clear();
            }
        }


        /// <summary>
        /// Refreshes the list each time the drop-down opens, so newly plugged ports appear; the
        /// connection is not reset here.
        /// </summary>
        private void SerialPortNameComboBox_Open(object sender, EventArgs e)
        {
            PortsAvailableUpdater(false);
        }

        //This is the cooked version of attempting to connect to MODBUS.
        public void ConnectToModBus()
        {
            // Runs on the UI thread, posted by ResetConnection. With the port closed and a name
            // set, it opens the port and probes the device; called while the port is already open,
            // it closes it and shows disconnected. After a successful probe it starts the stream
            // for the visible diagnostics tab and applies the firmware version gates for the logs
            // and configuration pages.
            if (modbus.IsOpen == false && modbus.PortName != null)
            {
                try
                {
                    modbus.Open();

                    // A failed probe leaves the port open until the else branch closes it and
                    // shows FAILED.
                    if (device.Detect())
                    {
                        // This text is what the other handlers test to decide whether a device is
                        // connected.
                        CommPortText.Text = "CONNECTED";
                        SerialPortNameComboBox.IsEnabled = false;
                        CommPortText.Background = Brushes.Green;

                        CheckFirmwareCompatability();

                        FirmwareLabel.Content = device.FirmwareVersion;

                        if (PageDiagnostics.IsVisible && DiagnosticsTabControl.SelectedIndex == 0)
                        {
                            modbus.StartDiagnosticsStream();
                        }

                        if (PageDiagnostics.IsVisible && DiagnosticsTabControl.SelectedIndex == 1)
                        {
                            modbus.StartPortMonitorStream();
                        }

                        if (PageLogs.IsVisible)
                        {
                            // Example: a device reporting 1.2.5 is below 1.3, so the warning is
                            // shown, the Open button is disabled and no log list is requested.
                            if (device.GetFirmwareVersion().CompareTo(LS_FEATURE_MIN_VERSION_REQ) < 0)
                            {
                                MessageBox.Show("The version of firmware currently loaded on this device (v" + device.GetFirmwareVersion().ToString() + ") does not support this feature. Please update to the latest firmware to access logs.\r\n\r\nContact sales@vendor.example for the latest firmware.", "Firmware Version Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                OpenAFDAUButton.IsEnabled = false;
                            }
                            else
                            {
                                OpenAFDAUButton.IsEnabled = true;

                                this.LoadLogSets(LogType.EVENT);
                            }
                        }
                        
                        if (PageConfigure.IsVisible)
                        {
                            // The same gate as in ConfigurePage_Button_Click: firmware below 1.2.3
                            // disables the write button, and anything else enables it again.
                            if (device.GetFirmwareVersion().CompareTo(LEGACY_FIRMWARE_VERSION) < 0)
                            {
                                MessageBox.Show("Configuration files generated by this version of the AFDAU Config Tool are not compatible with the firmware version (v" + device.GetFirmwareVersion().ToString() + ") currently loaded on this device. Please update to the latest firmware version to make changes to your configuration.\r\n\r\nContact sales@vendor.example for the latest firmware.", "Firmware Version Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                ConfigWrite_Button.IsEnabled = false;
                            }
                            else
                            {
                                ConfigWrite_Button.IsEnabled = true;
                            }
                        }
                        
                    }
                    else
                    {
                        UpdateCOMPortDescription(ModbusClient.COM_Description.FAILED_TO_CONNECT);
                        //Failed to connect.
                        
                        modbus.Close();
                        ClearDiagnosticTools();
                    }

                }
                catch (Exception)
                {
                    // Any exception in the block, even one thrown after the status already reads
                    // CONNECTED, replaces the status with FAILED, closes the port and blanks the
                    // diagnostics.
                    UpdateCOMPortDescription(ModbusClient.COM_Description.FAILED_TO_CONNECT);
                    //Failed to connect.
                    modbus.Close();
                    ClearDiagnosticTools();

                }
            }

            else
            {
                // This branch also covers a missing port name, which is reported as disconnected
                // and not as failed.
                UpdateCOMPortDescription(ModbusClient.COM_Description.DISCONNECTED);
                //Disconnected.
                modbus.Close();
                ClearDiagnosticTools();
            }
        }

        /// <summary>
        /// A true state paints the LED green, a false one white; UpdateTelemeteryParams paints
        /// inactive LEDs light grey instead.
        /// </summary>
        public void SetDiscreteInputState(Rectangle obj, bool state)
        {
            if (state == true)
            {
                obj.Fill = Brushes.Green;
            }
            else
            {
                obj.Fill = Brushes.White;
            }
        }

        public void SetDiscreteOutputState(TextBox tb, string text, Brush colour)
        {
            tb.Text = text;
            tb.Background = colour;
        }

        /// <summary>
        /// Blanks every LED, status box, GPS field and the volume, so no stale readings remain
        /// after a disconnect or a failed connection.
        /// </summary>
        public void ClearDiagnosticTools()
        {

            SetDiscreteInputState(K1_LED, false);
            SetDiscreteInputState(K2_LED, false);
            SetDiscreteInputState(K3_LED, false);
            SetDiscreteInputState(K4_LED, false);
            SetDiscreteInputState(K5_LED, false);
            SetDiscreteInputState(K6_LED, false);

            SetDiscreteInputState(GPI1_LED, false);
            SetDiscreteInputState(GPI2_LED, false);
            SetDiscreteInputState(GPI3_LED, false);
            SetDiscreteInputState(GPI4_LED, false);
            SetDiscreteInputState(GPI5_LED, false);
            SetDiscreteInputState(GPI6_LED, false);

            SetDiscreteOutputState(Param_EngineState_TextBox, "", Brushes.White);
            SetDiscreteOutputState(Param_AirborneState_TextBox, "", Brushes.White);
            SetDiscreteOutputState(Param_ContainerDoorOpenState_TextBox, "", Brushes.White);
            SetDiscreteOutputState(Param_ContainerTypeState_TextBox, "", Brushes.White);
            SetDiscreteOutputState(Param_PremixSelectState_TextBox, "", Brushes.White);
            SetDiscreteOutputState(Param_AdditiveSelectState_TextBox, "", Brushes.White);
            SetDiscreteOutputState(Param_AdditiveInjectState_TextBox, "", Brushes.White);
            SetDiscreteOutputState(Param_LandingGearUpState_TextBox, "", Brushes.White);
            SetDiscreteOutputState(Param_PumpState_TextBox, "", Brushes.White);

            SetDiscreteOutputState(Param_Latitude_TextBox, "", Brushes.White);
            SetDiscreteOutputState(Param_Longitude_TextBox, "", Brushes.White);
            SetDiscreteOutputState(Param_GPSCourse_TextBox, "", Brushes.White);
            SetDiscreteOutputState(Param_GPSSpeed_TextBox, "", Brushes.White);
            SetDiscreteOutputState(Param_GPSAltitude_TextBox, "", Brushes.White);
            SetDiscreteOutputState(Param_GPSQuality_TextBox, "", Brushes.White);
            SetDiscreteOutputState(Param_Satellites_TextBox, "", Brushes.White);
            SetDiscreteOutputState(Param_GPSHDop_TextBox, "", Brushes.White);

            Param_Volume.Text = "";

        }

        /// <summary>
        /// Returns the connection controls to the disconnected look and unlocks the port combo.
        /// When start_connection is true, it also starts a new background attempt with the port
        /// name set here.
        /// </summary>
        public void ResetSerialConnectionControls(bool start_connection)
        {
            // trigger disconnected
            modbus.Close();
            modbus.Close();

            //Reset the Connection text status.
            CommPortText.Text = "DISCONNECTED";
            SerialPortNameComboBox.IsEnabled = true;
            // The same disconnected colour that UpdateCOMPortDescription uses.
            CommPortText.Background = (SolidColorBrush)(new BrushConverter().ConvertFrom("#FFDEDE00"));

            // The port name is set to COM0 and the firmware label to "-" until the next successful
            // connection.
            modbus.PortName = "COM0";
            FirmwareLabel.Content = "-";

            if (start_connection)
            {
                StartConnectionAttempt();
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread through StartConnectionAttempt and checks IsOpen there. It
        /// then posts ConnectToModBus to the UI thread, because that method touches controls.
        /// Awaiting the dispatcher operation keeps this task incomplete until the connection
        /// attempt has finished on the UI thread.
        /// </summary>
        public async Task ResetConnection()
        {
            //Bodge and a half here
            if (modbus.IsOpen == false)
            {
                 await this.Dispatcher.BeginInvoke((Action)(() =>
               {
                   ConnectToModBus();
               }));
            }
        }

        //Teardown a existing and do a new connect.
        public void StartConnectionAttempt()
        {
            // A task that reports IsCompleted has already left the running and waiting states, so
            // the test comes down to "no task yet, or the last one has finished". Example: two
            // quick port selections; the second call finds the first task still awaiting its
            // dispatcher call and starts nothing.
            if (reconnect == null || (reconnect.IsCompleted && reconnect.Status != TaskStatus.Running && reconnect.Status != TaskStatus.WaitingToRun && reconnect.Status != TaskStatus.WaitingForActivation))
            {
                reconnect = Task.Run(() => ResetConnection());
            }
        }


        #endregion

        #region Firmware Loading Controls 

        /// <summary>
        /// Parses the chosen file with FileType.Afdau only to check it and to show its version and
        /// device id. The install button is enabled only after a successful parse.
        /// FileNotFoundException is caught before the more general IOException it derives from, and
        /// other exception types are not caught here.
        /// </summary>
        private void SelectFirmwareButton_Click(object sender, RoutedEventArgs e)
        {
            bool? showDialogResult = firmware_file.ShowDialog();

            if (showDialogResult == true)
            {
                try
                {
                    // The stream is disposed right after parsing; installing later opens the file
                    // again from the dialog's FileName.
                    using (Stream filestream = firmware_file.OpenFile())
                    {
                        FileType.Afdau afdau_file = new FileType.Afdau(filestream);

                        this.InstallFirmwareButton.IsEnabled = true;

                        this.SelectedFirmwareVersionLabel.Text = FileType.Afdau.PrintVersion(afdau_file.Version);
                        this.SelectedFirmwareVersionDeviceIdLabel.Visibility = Visibility.Visible;
                        this.SelectedFirmwareVersionDeviceIdLabel.Text = "Device Id: " + afdau_file.Device_id.ToString();
                    }
                }
                catch (FileNotFoundException)
                {
                    MessageBox.Show("The file was not found", "Invalid File", MessageBoxButton.OK, MessageBoxImage.Hand);
                    ResetFirmwareSelection(firmware_file);
                }
                catch (IOException)
                {
                    MessageBox.Show("Unable to load file, invalid format", "Invalid File", MessageBoxButton.OK, MessageBoxImage.Hand);
                    ResetFirmwareSelection(firmware_file);
                }
                catch (InvalidDataException)
                {
                    MessageBox.Show("Unable to load file, invalid format", "Invalid File", MessageBoxButton.OK, MessageBoxImage.Hand);
                    ResetFirmwareSelection(firmware_file);
                }
            }
        }

        /// <summary>
        /// Disables install, restores the placeholder text and hides the device-id line after a
        /// file fails to load.
        /// </summary>
        private void ResetFirmwareSelection(Microsoft.Win32.OpenFileDialog firmware_file)
        {
            this.InstallFirmwareButton.IsEnabled = false;
            this.SelectedFirmwareVersionLabel.Text = "<select file>";
            this.SelectedFirmwareVersionDeviceIdLabel.Visibility = Visibility.Hidden;
            firmware_file.FileName = null;
        }

        /// <summary>
        /// Needs the status to read CONNECTED. It opens the last chosen file read-only and sends it
        /// with the FIRMWARE file type. A VModemException is reported as a write failure; any other
        /// exception shows its message.
        /// </summary>
        private void InstallFirmwareButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (CommPortText.Text != "CONNECTED")
                {
                    MessageBox.Show("No Device Connected. Unable to install firmware. Please connect to a device and try again.", "Error - Installation Failed", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    if (firmware_file.FileName != null)
                    {
                        Stream firmware_stream = firmware_file.OpenFile();
                        this.InstallFirmwareButton.Content = "INSTALLING...";
                        this.SelectFirmwareButton.IsEnabled = false;
                        SelectFirmwareButton.Foreground = Brushes.Black;
                        this.InstallFirmwareButton.IsEnabled = false;
                        InstallFirmwareButton.Foreground = Brushes.Black;
                        // installer.Start runs synchronously here. The buttons are disabled before
                        // it and restored after it, and the stream closed, even if it throws.
                        try
                        {
                            installer.Start(firmware_stream, LoadFirmware.FILE_TYPE.FIRMWARE);
                        }
                        finally
                        {
                            this.InstallFirmwareButton.Content = "INSTALL";
                            this.SelectFirmwareButton.IsEnabled = true;
                            SelectFirmwareButton.Foreground = Brushes.White;
                            this.InstallFirmwareButton.IsEnabled = true;
                            InstallFirmwareButton.Foreground = Brushes.White;
                            firmware_stream.Close();
                        }
                    }
                }
            }
            catch (VModemException ex)
            {
                HandleVModemException(ModbusClient.OperationType.WRITE, ex);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Unable to install firmware.\r\n" + ex.Message, "Error - Installation Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion


        /// <summary>
        /// Turns a VModemException into a message. For a read, ILLEGAL_DATA_ADDRESS is shown as
        /// file not found and every other code as a storage fault; a write is always shown as a
        /// storage fault, whatever the code. The full exception goes to debug output first.
        /// </summary>
        private void HandleVModemException(ModbusClient.OperationType op_type, VModemException ex)
        {
            Debug.WriteLine(ex.ToString());
            switch (op_type)
            {
                case ModbusClient.OperationType.READ:
                    switch (ex.ExceptionCode)
                    {
                        case VModemException.VModemExceptionCode.ILLEGAL_DATA_ADDRESS:
                            MessageBox.Show("Read Failed.\r\nError Code: FILE NOT FOUND", "VModem Exception", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                            break;

                        default:
                            MessageBox.Show("Read Failed.\r\nError Code: INTERNAL STORAGE FAULT", "VModem Exception", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                            break;
                    }
                    break;

                case ModbusClient.OperationType.WRITE:
                    MessageBox.Show("Write Failed.\r\nError Code: INTERNAL STORAGE FAULT", "VModem Exception", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                    break;

                default:
                    MessageBox.Show("VModem Exception\r\nError Code: INTERNAL STORAGE FAULT", "VModem Exception", MessageBoxButton.OKCancel, MessageBoxImage.Error);
                    break;
            }
        }

        #region Config Controls 
        /// <summary>
        /// Needs the status to read CONNECTED. It asks for confirmation when the model has no modem
        /// or no asset type, and answering No returns before anything is sent. The model's JSON is
        /// then written into a memory stream and sent with the CONFIG_WRITE file type. Only
        /// VModemException is caught here.
        /// </summary>
        private void WriteConfigButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (CommPortText.Text != "CONNECTED")
                {
                    MessageBox.Show("No Device Connected. Unable to write config. Please connect to a device and try again.", "Error - Write Failed", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MemoryStream stream = new MemoryStream();
                    StreamWriter sw = new StreamWriter(stream);

                    // serialize
                    ConfigProtocolModel config = this.PageConfigure.DataContext as ConfigProtocolModel;

                    if (!config.HasModem() ) {
                        if (MessageBox.Show("You are trying to configure the AFDAU without a modem.\r\n\r\nDo you wish to proceed?", "Config Warning", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.No)
                        {
                            return;
                        }
                    }

                    if (!config.HasAsset())
                    {
                        if (MessageBox.Show("You are trying to configure the AFDAU without an Asset Type.\r\n\r\nDo you wish to proceed?", "Config Warning", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.No)
                        {
                            return;
                        }
                    }

                    sw.Write(config.GetJSON());
                    // Flushing pushes the buffered text into the memory stream. The writer leaves
                    // the position at the end, so it is rewound to 0 for the installer to read the
                    // JSON from the start.
                    sw.Flush();
                    stream.Position = 0;

                    installer.Start(stream, LoadFirmware.FILE_TYPE.CONFIG_WRITE);

                    stream.Close();
                }
            }
            catch (VModemException ex)
            {
                HandleVModemException(ModbusClient.OperationType.WRITE, ex);
            }
        }
        #endregion
        /// <summary>
        /// Enables the label as well, since it is filled in only once a version has been
        /// identified.
        /// </summary>
        private void DeviceFirmwareVersionLabel_UpdateText(string val)
        {
            this.DeviceFirmwareVersionLabel.Text = val;
            this.DeviceFirmwareVersionLabel.IsEnabled = true;
        }

        /// <summary>
        /// Each page button calls this before showing its own page. Hiding PageDiagnostics this way
        /// raises its IsVisibleChanged, which stops the stream that was running.
        /// </summary>
        private void ContentPages_HideAll()
        {
            foreach (UIElement ctrl in Content.Children)
            {
                ctrl.Visibility = Visibility.Hidden;
            }
        }

        private void FirmwarePage_Button_Click(object sender, RoutedEventArgs e)
        {
            ContentPages_HideAll();
            this.PageLoadFirmware.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Starts the stream for the selected tab only when a device is connected; leaving for
        /// another page stops it again through PageDiagnostics_IsVisibleChanged.
        /// </summary>
        private void DiagnosticsPage_Button_Click(object sender, RoutedEventArgs e)
        {


            ContentPages_HideAll();

            PageDiagnostics.Visibility = Visibility.Visible;
            if (CommPortText.Text == "CONNECTED")
            {
                if (DiagnosticsTabControl.SelectedIndex == 0)
                {
                    modbus.StartDiagnosticsStream();
                }
                else
                {
                    modbus.StartPortMonitorStream();
                }
            }

        }

        /// <summary>
        /// Applies the same connection and firmware gates as ConnectToModBus does for the logs
        /// page. The log list is requested only when the device is connected and runs at least 1.3.
        /// </summary>
        private void LogsPage_Button_Click(object sender, RoutedEventArgs e)
        {
            ContentPages_HideAll();

            PageLogs.Visibility = Visibility.Visible;

            if (CommPortText.Text != "CONNECTED")
            {
                MessageBox.Show("No Device Connected. Unable to request logs. Please connect to a device and try again.", "Error - Request Failed", MessageBoxButton.OK, MessageBoxImage.Information);
                OpenAFDAUButton.IsEnabled = false;
            }
            else
            {

                if (device.GetFirmwareVersion().CompareTo(LS_FEATURE_MIN_VERSION_REQ) < 0)
                {
                    MessageBox.Show("The version of firmware currently loaded on this device (v" + device.GetFirmwareVersion().ToString() + ") does not support this feature. Please update to the latest firmware to access logs.\r\n\r\nContact sales@vendor.example for the latest firmware.", "Firmware Version Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    OpenAFDAUButton.IsEnabled = false;
                }
                else
                {
                    OpenAFDAUButton.IsEnabled = true;

                    LoadLogSets(LogType.EVENT);
                }
            }
        }

        /// <summary>
        /// IsVisibleChanged fires both when the page is shown and when it is hidden, and only
        /// hiding stops a stream; starting is done by the page button and by ConnectToModBus.
        /// </summary>
        private void PageDiagnostics_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (PageDiagnostics.IsVisible == false)
            {
                if (DiagnosticsTabControl.SelectedIndex == 0)
                {
                    modbus.StopDiagnosticStream(true);
                }
                else if (DiagnosticsTabControl.SelectedIndex == 1)
                {
                    modbus.StopPortMonitorStream(true);
                }
            }
        }

        #region ConfigPage Helpers 

        /// <summary>
        /// The write button is disabled only when connected to firmware older than 1.2.3. Without a
        /// connection it stays enabled, and WriteConfigButton_Click then refuses because of its own
        /// connection check.
        /// </summary>
        private void ConfigurePage_Button_Click(object sender, RoutedEventArgs e)
        {
            ContentPages_HideAll();
            this.PageConfigure.Visibility = Visibility.Visible;

            if (CommPortText.Text == "CONNECTED" && device.GetFirmwareVersion().CompareTo(LEGACY_FIRMWARE_VERSION) < 0)
            {
                MessageBox.Show("Configuration files generated by this version of the AFDAU Config Tool are not compatible with the firmware version (v" + device.GetFirmwareVersion().ToString() + ") currently loaded on this device. Please update to the latest firmware version to make changes to your configuration. \r\n\r\nContact sales@vendor.example for the latest firmware.", "Firmware Version Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                ConfigWrite_Button.IsEnabled = false;
            }
            else
            {
                ConfigWrite_Button.IsEnabled = true;
            }
        }

        /// <summary>
        /// Saves the current model's JSON to the chosen file, overwriting it if present. On failure
        /// the exception, concatenated as ex.ToString() with its stack trace, is shown in the
        /// message box.
        /// </summary>
        private void ConfigSaveButton_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog config_file = new Microsoft.Win32.SaveFileDialog();
            config_file.FileName = "config";
            config_file.DefaultExt = ".cfg";
            config_file.Filter = "DRADEREX Config File (.cfg) | *.cfg";

            bool? showDialogResult = config_file.ShowDialog();

            if (showDialogResult == true)
            {
                ConfigProtocolModel ProtocolDataModel = this.PageConfigure.DataContext as ConfigProtocolModel;

                try
                {
                    File.WriteAllText(config_file.FileName, ProtocolDataModel.GetJSON());
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error Saving Configuration:" + ex, "Invalid File", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
        }

        /// <summary>
        /// Loads a configuration file into the model. Any exception from reading or from LoadJson
        /// is reported with the same invalid-file message.
        /// </summary>
        private void ConfigOpenButton_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog config_file = new Microsoft.Win32.OpenFileDialog();

            config_file.DefaultExt = ".cfg";
            config_file.Filter = "DRADEREX Config File (.cfg) | *.cfg";

            bool? showDialogResult = config_file.ShowDialog();

            if (showDialogResult == true)
            {
                ConfigProtocolModel config = this.PageConfigure.DataContext as ConfigProtocolModel;

                try
                {
                    string Json = File.ReadAllText(config_file.FileName);
                    config.LoadJson(Json);
                }
                catch (Exception)
                {
                    MessageBox.Show("Invalid Config File", "Invalid File", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
        }

        /// <summary>
        /// Needs the status to read CONNECTED. It picks the legacy or current configuration read
        /// type from the device's firmware, lets the installer fill a memory stream, and loads the
        /// result into the model. A VModemException from the transfer is reported as a read
        /// failure; a parse failure shows its own message.
        /// </summary>
        private void ReadConfigButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (CommPortText.Text != "CONNECTED")
                {
                    MessageBox.Show("No Device Connected. Unable to read config. Please connect to a device and try again.", "Error - Read Failed", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MemoryStream stream = new MemoryStream();
                    stream.Position = 0;

                    //Read in new config or old config depending on if the device is being upgraded or has just been installed.
                    if (device.IsLegacyFirmware())
                    {
                        installer.Start(stream, LoadFirmware.FILE_TYPE.LEGACY_CONFIG_READ);
                    }
                    else
                    {
                        installer.Start(stream, LoadFirmware.FILE_TYPE.CONFIG_READ);
                    }

                    stream.Flush();
                    // Rewinds so the reader starts at the first byte the installer wrote.
                    stream.Position = 0;

                    ConfigProtocolModel model = this.PageConfigure.DataContext as ConfigProtocolModel;
                    try
                    {
                        // ASCII decoding turns any byte above 0x7F into '?', so the configuration
                        // is expected to be plain ASCII JSON.
                        string Json = (new StreamReader(stream, Encoding.ASCII)).ReadToEnd();
                        stream.Position = 0;    // Reset after reading to string.
                        model.LoadJson(Json);
                    }
                    catch (Exception)
                    {
                        MessageBox.Show("Invalid Config File", "Invalid Configuration", MessageBoxButton.OK, MessageBoxImage.Hand);
                    }

                    stream.Close();
                }
            }
            catch (VModemException ex)
            {
                HandleVModemException(ModbusClient.OperationType.READ, ex);
            }
        }

        #endregion



        #region Diagnostic Tools 
        /// <summary>
        /// Dispatcher.Invoke runs the update on the window's thread and blocks the raising thread
        /// until it finishes; the other two handlers below work the same way.
        /// </summary>
        private void OnVolumeParamChanged(ModbusClient.Telemetery telem)
        {
            this.Dispatcher.Invoke(paramsDelegate, telem);
        }

        private void OnPortMonitorChanged(ModbusClient.PortMonitor monitor)
        {
            this.Dispatcher.Invoke(portMonitorDelegate, monitor);
        }

        private void OnConnectionStatusChanged(ModbusClient.COM_Description description)
        {
            this.Dispatcher.Invoke(serialDelegate, description);
        }

        /// <summary>
        /// The list order does not matter for display, because each rectangle's bit comes from its
        /// Uid and not from its position.
        /// </summary>
        private void SetupDiscreteLEDS()
        {

            rectList = new List<Rectangle>();
            rectList.Add(K1_LED);
            rectList.Add(K2_LED);
            rectList.Add(K3_LED);
            rectList.Add(K4_LED);
            rectList.Add(K5_LED);
            rectList.Add(K6_LED);
            rectList.Add(GPI1_LED);
            rectList.Add(GPI2_LED);
            rectList.Add(GPI3_LED);
            rectList.Add(GPI4_LED);
            rectList.Add(GPI5_LED);
            rectList.Add(GPI6_LED);
            
        }

        /// <summary>
        /// Only the disconnected state also blanks the diagnostics; a value outside the three
        /// handled cases leaves the status as it was.
        /// </summary>
        private void UpdateCOMPortDescription(ModbusClient.COM_Description description)
        {
            switch (description)
            {
                case ModbusClient.COM_Description.CONNECTED:
                    CommPortText.Text = "CONNECTED";
                    CommPortText.Background = Brushes.Green;
                    break;
                case ModbusClient.COM_Description.DISCONNECTED:
                    CommPortText.Text = "DISCONNECTED";
                    CommPortText.Background = (SolidColorBrush)(new BrushConverter().ConvertFrom("#FFDEDE00"));
                    ClearDiagnosticTools();
                    break;
                case ModbusClient.COM_Description.FAILED_TO_CONNECT:
                    CommPortText.Text = "FAILED";
                    CommPortText.Background = (SolidColorBrush)(new BrushConverter().ConvertFrom("#CD2C2E"));
                    break;
            }
        }
        /// <summary>
        /// Appends each port's buffer as ASCII text and scrolls that port's view to the end. A
        /// buffer whose first byte is zero is treated as carrying no new data and is skipped.
        /// </summary>
        private void UpdatePortMonitor(ModbusClient.PortMonitor monitor)
        {
            if (monitor.port_0[0] != 0)
            {
                Port0.Text += Encoding.ASCII.GetString(monitor.port_0);
                Port0_ScrollView.ScrollToBottom();
            }
            if (monitor.port_1[0] != 0)
            {
                Port1.Text += Encoding.ASCII.GetString(monitor.port_1);
                Port1_ScrollView.ScrollToBottom();
            }
            if (monitor.port_2[0] != 0)
            {
                Port2.Text += Encoding.ASCII.GetString(monitor.port_2);
                Port2_ScrollView.ScrollToBottom();
            }
            if (monitor.port_3[0] != 0)
            {
                Port3.Text += Encoding.ASCII.GetString(monitor.port_3);
                Port3_ScrollView.ScrollToBottom();
            }
        }
        /// <summary>
        /// Copies the telemetry values into the diagnostics page; the numbers are formatted by
        /// ToString with the current culture.
        /// </summary>
        private void UpdateTelemeteryParams(ModbusClient.Telemetery telem)
        {

            // update params
            Param_Volume.Text = telem.volume.ToString();
            Param_Latitude_TextBox.Text = telem.gps_lat.ToString();
            Param_Longitude_TextBox.Text = telem.gps_long.ToString();
            Param_GPSCourse_TextBox.Text = telem.gps_course.ToString();
            Param_GPSSpeed_TextBox.Text = telem.gps_speed.ToString();
            Param_GPSQuality_TextBox.Text = telem.gps_quality.ToString();
            Param_GPSAltitude_TextBox.Text = telem.gps_altitude.ToString();
            Param_GPSHDop_TextBox.Text = telem.gps_hdop.ToString();
            Param_Satellites_TextBox.Text = telem.gps_satellites.ToString();

            // A Uid of n selects bit n-1; a cleared bit shows the LED green and a set bit light
            // grey. Example: discrete_inputs = 5 (binary 101) gives Uid 1 grey, Uid 2 green and
            // Uid 3 grey. A Uid that is not a number makes Convert.ToInt32 throw.
            foreach (Rectangle obj in rectList)
            {
                UInt16 bit_value = (UInt16) ((telem.discrete_inputs >> (Convert.ToInt32(obj.Uid) - 1)) & 1);
                if (bit_value <= 0)
                {
                    SetDiscreteInputState(obj, true);
                } else
                {
                    obj.Fill = Brushes.LightGray;
                }
            }

            //Telemeteric Output States

            //STATUS BOX DISCRETE OUTPUTS
            if (telem.airborne == true)
            {
                // Each status flag picks one of two fixed texts and colours; ClearDiagnosticTools
                // blanks these same boxes on disconnect.
                SetDiscreteOutputState(Param_AirborneState_TextBox, "In Air", Brushes.Navy);
            }
            else
            {
                SetDiscreteOutputState(Param_AirborneState_TextBox, "On Ground", Brushes.Brown);
            }
            if (telem.engine_on == true)
            {
                SetDiscreteOutputState(Param_EngineState_TextBox, "Running", Brushes.Green);
            }
            else
            {
                SetDiscreteOutputState(Param_EngineState_TextBox, "Stopped", Brushes.Brown);
            }
            if (telem.container_door_open == true)
            {
                SetDiscreteOutputState(Param_ContainerDoorOpenState_TextBox, "Open", Brushes.Blue);
            }
            else
            {
                SetDiscreteOutputState(Param_ContainerDoorOpenState_TextBox, "Closed", Brushes.Brown);
            }
            if (telem.landing_gear_up == true)
            {
                SetDiscreteOutputState(Param_LandingGearUpState_TextBox, "Up", Brushes.Blue);
            }
            else
            {
                SetDiscreteOutputState(Param_LandingGearUpState_TextBox, "Down", Brushes.Brown);
            }
            if (telem.additive_inject == true)
            {
                SetDiscreteOutputState(Param_AdditiveInjectState_TextBox, "Running", Brushes.Blue);
            }
            else
            {
                SetDiscreteOutputState(Param_AdditiveInjectState_TextBox, "Stopped", Brushes.Brown);
            }
            if (telem.additive_selected == true)
            {
                SetDiscreteOutputState(Param_AdditiveSelectState_TextBox, "Gel", Brushes.Blue);
            }
            else
            {
                SetDiscreteOutputState(Param_AdditiveSelectState_TextBox, "Foam", Brushes.Brown);
            }
            if (telem.premix_selected == true)
            {
                SetDiscreteOutputState(Param_PremixSelectState_TextBox, "Retardant", Brushes.Blue);
            }
            else
            {
                SetDiscreteOutputState(Param_PremixSelectState_TextBox, "Water", Brushes.Brown);
            }
            if (telem.container_type == true)
            {
                SetDiscreteOutputState(Param_ContainerTypeState_TextBox, "Tank", Brushes.Blue);
            }
            else
            {
                SetDiscreteOutputState(Param_ContainerTypeState_TextBox, "Bucket", Brushes.Brown);
            }

            //HIGH-SIDE Control outputs.
            if (telem.pump_on == true)
            {
                // The pump box is filled the same way as the status boxes above, from pump_on.
                SetDiscreteOutputState(Param_PumpState_TextBox, "On", Brushes.Green);
            }
            else
            {
                SetDiscreteOutputState(Param_PumpState_TextBox, "Off", Brushes.Brown);
            }


        }
        #endregion

        private void Clear_Config_Button_Click(object sender, RoutedEventArgs e)
        {
            ConfigProtocolModel config = this.PageConfigure.DataContext as ConfigProtocolModel;
            // Restores the model's defaults; the bound controls follow the model.
            config.Reset();
        }

        private void ListViewSelectionChangedHandler(object sender, SelectionChangedEventArgs e)
        {
            // The download button is enabled once any log set is selected.
            if (LogSetList_Events.SelectedItems.Count > 0)
            {
                DownloadEventLogButton.IsEnabled = true;
            }
            // Marking the routed event handled stops it from bubbling on to ancestor elements.
            e.Handled = true;
        }

        /// <summary>
        /// Needs the status to read CONNECTED. It requests the device's log directory and parses it
        /// into LogSet entries. The list is sorted with unnamed entries first and then by name from
        /// high to low, and is bound only for the EVENT type. Any failure in the transfer or
        /// parsing shows one error box.
        /// </summary>
        private void LoadLogSets(LogType type)
        {
            if (CommPortText.Text == "CONNECTED")
            {
                // Unbinding first makes the view drop the old list. Reassigning the same list
                // instance afterwards makes the view rebuild from its new contents.
                LogSetList_Events.ItemsSource = null;

                if (logs.Count > 0)
                {
                    logs.Clear();
                }
                MemoryStream stream = new MemoryStream();
                stream.Position = 0;
                try
                {
                    installer.Start(stream, LoadFirmware.FILE_TYPE.LOG_LS);
                    stream.Flush();
                    stream.Position = 0;

                    // Header layout: two bytes for the entry count, high byte first, then one byte
                    // for each entry's length and one byte that is skipped. An empty stream reads
                    // -1 from every ReadByte, giving a count of -1, so the loop below adds
                    // nothing.
                    int file_no = (stream.ReadByte() << 8) | stream.ReadByte();
                    int log_set_length = stream.ReadByte();
                    stream.ReadByte();

                    string directory_string = (new StreamReader(stream, Encoding.ASCII)).ReadToEnd();
                    stream.Position = 0;



                    // grab all serial numbers
                    for (int i = 0; i < file_no; ++i)
                    {
                        // Entries are fixed-width slices of the directory text. Example: a count
                        // of 3 and a length of 12 take characters 0-11, 12-23 and 24-35. A
                        // directory shorter than count times length makes Substring throw, which
                        // the catch reports.
                        logs.Add(new LogSet(directory_string.Substring(i * log_set_length, log_set_length), type));
                    }

                    // sort
                    logs.Sort((LogSet x, LogSet y) =>
                    {
                        if (x.Name == null && y.Name == null)
                        {
                            return 0;
                        }
                        else if (x.Name == null)
                        {
                            return -1;
                        }
                        else if (y.Name == null)
                        {
                            return 1;
                        }
                        else
                        {
                            // descreasing date
                            return y.Name.CompareTo(x.Name);
                        }
                    });

                    // output 
                    if (type == LogType.EVENT)
                    {
                        LogSetList_Events.ItemsSource = logs;
                    }
                }
                catch (Exception)
                {
                    MessageBox.Show("Log List Request Failed", "Unable to request a list of the logs on the device", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                stream.Close();
            }
        }

        private void PageConfigure_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            CheckFirmwareCompatability();
        }

        private void CheckFirmwareCompatability()
        {
        }
        #region Logs Controls

        private void OpenAFDAU_Handler(object sender, RoutedEventArgs e)
        {
            try { 
                // The device is only opened after the user confirms the warning about deleting
                // files. A slave device failure is reported as a storage fault, other VModem
                // codes by their code.
                if (MessageBox.Show("Do not delete any files from the AFDAU device. Doing this could cause all configuration data to be permanently lost", "Warning!", MessageBoxButton.OKCancel, MessageBoxImage.Exclamation) == MessageBoxResult.OK)
                {
                    // Reached only after the user accepts the warning; other exception types are
                    // not caught here.
                    modbus.OpenAFDAU();
                }
            } catch (VModemException ex1)  {
                if (ex1.ExceptionCode == VModemException.VModemExceptionCode.SLAVE_DEVICE_FAILURE)
                {
                    MessageBox.Show("VModem Exception\r\nError Code: INTERNAL STORAGE FAULT", "VModem Exception", MessageBoxButton.OKCancel, MessageBoxImage.Hand);
                }
                else
                {
                    MessageBox.Show("Open Failed.\r\nError Code: " + ex1.ExceptionCode, "VModem Exception", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        /// <summary>
        /// Gathers the selected log sets and asks for a device id through LogSetDialog. It stamps
        /// every set with that id, downloads them all in one installer call, and then opens the
        /// event log folder of the first set. Cancelling the dialog downloads nothing.
        /// </summary>
        private void DownloadSelectedLogs_Click(object sender, RoutedEventArgs e)
        {

            List<LogSet> logSets = new List<LogSet>();

            LogSetId logSetId = new LogSetId();
            LogSetDialog logSetDialog = new LogSetDialog(logSetId);
            logSetDialog.Owner = this;

            logSets = LogSetList_Events.SelectedItems.OfType<LogSet>().ToList();
            
            // Indexing logSets[0] after the download relies on this check, which guarantees at
            // least one selected set.
            if (logSets.Count > 0)
            {
                bool? showDialogResult = logSetDialog.ShowDialog();

                try
                {
                    if (showDialogResult == true)
                    {
                        foreach (LogSet logSet in logSets)
                        {
                            logSet.SetDeviceID(logSetId.Name);
                        }

                        // A VModemException from the download is reported as a read failure, and
                        // the folder is then not opened.
                        installer.Start(logSets);

                        logSets[0].OpenEventLogDirectory();

                    }
                    else
                    {
                        MessageBox.Show("Log download has been cancelled.", "Download Cancelled", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                catch (VModemException ex)
                {
                    HandleVModemException(ModbusClient.OperationType.READ, ex);
                }


            }
            else
            {
                MessageBox.Show("There are no logs selected. Select 1 or more log sets and try again.", "Log Request Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        #endregion
        /// <summary>
        /// Switching tabs stops one stream and starts the other, whether or not a device is
        /// connected. Tab 1 runs the port monitor and every other index runs the telemetry stream.
        /// </summary>
        private void DiagnosticsTabSelectionChanged(object sender, SelectionChangedEventArgs args)
        {
            if (DiagnosticsTabControl.SelectedIndex == 1)
            {
                modbus.StopDiagnosticStream(true);
                modbus.StartPortMonitorStream();
            }
            else
            {
                modbus.StopPortMonitorStream(true);
                modbus.StartDiagnosticsStream();
            }
        }

        public class AirframeInput
        {
            public String name { get; set; }
            public String input { get; set; }
            public String inverted { get; set; }
            public String debounce { get; set; }
        }
    }
}
