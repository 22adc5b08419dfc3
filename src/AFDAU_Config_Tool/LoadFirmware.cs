/*
 * Start maps each FILE_TYPE, or a list of log sets, to one ModbusClient call and hands it to Run.
 * Run blocks the caller inside a modal dialog while the call runs on a pool thread. The client's
 * TransferProgress and TransferComplete events feed the bar and the final message box. The
 * worker's continuation is the only thing that lets the dialog close. Once the dialog closes, Run
 * detaches both handlers, then rethrows the transfer's exception or shows its completion message.
 */
using AFDAU_LogSet;
using Modbus;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace AFDAU_Config_Tool
{
    /// <summary>
    /// Hands each transfer to the ModbusClient call that does it, on a worker thread, while a
    /// modal loading bar shows its progress and offers CANCEL. Start returns once the transfer
    /// has returned, and rethrows what it threw.
    /// </summary>
    public class LoadFirmware
    {
        /// <summary>
        /// Picks which client call Start makes; LOG_LS reads the list of log names with the
        /// VSLS_CMD command.
        /// </summary>
        public enum FILE_TYPE
        {
            FIRMWARE,
            CONFIG_WRITE,
            CONFIG_READ,
            LEGACY_CONFIG_READ,
            LOG_LS,
        }

        private ModbusClient modbus;

        public LoadFirmware(ModbusClient modbus)
        {
            this.modbus = modbus;
        }

        /// <summary>
        /// Returns only after the dialog closes; a type with no case here runs nothing and returns
        /// at once.
        /// </summary>
        public void Start(Stream stream, FILE_TYPE type)
        {
            switch (type)
            {
                case FILE_TYPE.FIRMWARE:
                    Run(() => modbus.SendFirmware(stream));
                    break;
                case FILE_TYPE.CONFIG_WRITE:
                    Run(() => modbus.SendConfig(stream));
                    break;
                case FILE_TYPE.CONFIG_READ:
                    Run(() => modbus.ReadConfig(stream));
                    break;
                case FILE_TYPE.LEGACY_CONFIG_READ:
                    Run(() => modbus.LegacyReadConfig(stream));
                    break;
                case FILE_TYPE.LOG_LS:
                    Run(() => modbus.ReadLogList(stream, ModbusClient.MB_CMD.VSLS_CMD));
                    break;
            }
        }

        /// <summary>
        /// All the chosen log sets go to RequestLogs as one transfer under a single dialog.
        /// </summary>
        public void Start(List<LogSet> log_sets)
        {
            Run(() => modbus.RequestLogs(log_sets));
        }

        private void Run(Action transfer)
        {
            App app = Application.Current as App;
            // Clears the flag that the CANCEL button sets, so a press during an earlier transfer
            // does not carry into this one.
            app.SetLoadingBarFlag(false);

            ProgressBar bar = new ProgressBar { Width = 300, Height = 20, Margin = new Thickness(10) };
            Button cancel = new Button { Content = "CANCEL", Width = 100, Margin = new Thickness(10) };
            cancel.Click += (s, e) => app.SetLoadingBarFlag(true);
            StackPanel panel = new StackPanel();
            panel.Children.Add(bar);
            panel.Children.Add(cancel);
            Window window = new Window
            {
                Title = "Transfer in progress",
                Content = panel,
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = app.MainWindow,
            };

            // These locals are written by the handlers and the continuation, and read after
            // ShowDialog returns; done is what lets Closing pass.
            bool done = false;
            Exception error = null;
            string message = null;
            MessageBoxImage icon = MessageBoxImage.Warning;

            // The window stays until the transfer returns; CANCEL only asks the transfer to stop.
            window.Closing += (s, e) => e.Cancel = !done;
            // The event is raised on the worker thread, so the bar is set through the window's
            // dispatcher; the value is used as is against the bar's default 0 to 100 range.
            Action<int> progress = value => window.Dispatcher.BeginInvoke((Action)(() => bar.Value = value));
            // Only the message and whether the status was Success are kept, and the CRC arguments
            // are ignored; any other status leaves the Warning icon.
            Action<ModbusClient.TransferStatus, uint, uint, string> complete = (status, crc_expected, crc_result, msg) =>
            {
                message = msg;
                if (status == ModbusClient.TransferStatus.Success)
                    icon = MessageBoxImage.Information;
            };
            // The transfer starts only after the dialog has been drawn; the continuation runs
            // whether the task faulted or not, and it sets done on the UI thread before Close so
            // that Closing lets the window go.
            window.ContentRendered += (s, e) => Task.Run(transfer).ContinueWith(t => window.Dispatcher.BeginInvoke((Action)(() =>
            {
                done = true;
                // The faulted task wraps the transfer's exception in an AggregateException, and
                // its inner exception is the one rethrown below; a task that ran to completion
                // leaves this null.
                error = t.Exception?.InnerException;
                window.Close();
            })));

            // The handlers are attached before the dialog shows and removed in finally, so this
            // dialog's handlers do not stay on the client and fire during a later transfer.
            modbus.TransferProgress += progress;
            modbus.TransferComplete += complete;
            try
            {
                window.ShowDialog();
            }
            finally
            {
                modbus.TransferProgress -= progress;
                modbus.TransferComplete -= complete;
            }

            // Capture and Throw keep the transfer's own stack trace; because a thrown error comes
            // first, no message box appears even if TransferComplete had fired.
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
            if (message != null)
                MessageBox.Show(message, "Transfer", MessageBoxButton.OK, icon);
        }
    }
}
