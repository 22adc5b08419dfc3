using System.Windows;

namespace AFDAU_Config_Tool
{
    /// <summary>
    /// Asks for the name of a log download and writes it to the given LogSetId on OK.
    /// </summary>
    public partial class LogSetDialog : Window
    {
        private LogSetId log_set_id;

        public LogSetDialog(LogSetId logSetId)
        {
            InitializeComponent();
            log_set_id = logSetId;
        }

        private void OK_Button_Click(object sender, RoutedEventArgs e)
        {
            log_set_id.Name = LogSetName_TextBox.Text;
            DialogResult = true;
        }
    }
}
