/*
 * A settings page that lists the installed printers and saves the printer choice, its use and the
 * ticket width into the shared configuration. LoadSetting must run before the page is shown so
 * that the list and choices are current. Saving reports the outcome and, if no one is logged in,
 * sends the session back to login.
 */
using System;
using System.Drawing.Printing;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace LoginQueryTicketPrinting.control
{
    /// <summary>
    /// SoftWareSetting.xaml 的交互逻辑
    /// </summary>
    public partial class SoftWareSetting : UserControl
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public SoftWareSetting()
        {
            InitializeComponent();
        }

        public SessionLogin SettingSessionLogin { get; set; }

        public void LoadSetting()
        {
            LocalConfigureFileMeta.ConfigureFile storedMsg = LocalConfigureFileMeta.GetObject().StoredMsg;
            PrinterName_Box.Items.Clear();
            foreach (string printer in PrinterSettings.InstalledPrinters)
            {
                PrinterName_Box.Items.Add(printer);
            }
            UsePrinter_Box.IsChecked = storedMsg.use_printer;
            // Setting SelectedItem to a name that is not in the list leaves nothing selected, and
            // a save then stores a null printer name.
            PrinterName_Box.SelectedItem = storedMsg.printer_name;
            // Only 80 selects the second entry. Any other stored width, including 0, shows the
            // first entry.
            PrintWidth_Box.SelectedIndex = storedMsg.print_width_type == 80 ? 1 : 0;
        }

        private void SaveSetting_Click(object sender, RoutedEventArgs e)
        {
            LocalConfigureFileMeta localcfm = LocalConfigureFileMeta.GetObject();
            localcfm.StoredMsg.use_printer = UsePrinter_Box.IsChecked == true;
            localcfm.StoredMsg.printer_name = PrinterName_Box.SelectedItem as string;
            // The reverse of LoadSetting: the second entry saves 80 and anything else saves 58.
            localcfm.StoredMsg.print_width_type = PrintWidth_Box.SelectedIndex == 1 ? 80 : 58;
            try
            {
                localcfm.Store();
            }
            catch (Exception ex)
            {
                log.Error("保存配置失败：" + ex.Message);
                MessageBox.Show("保存配置失败：" + ex.Message);
                // A failed write returns before the login check, so the page stays where it is.
                return;
            }
            MessageBox.Show("保存成功");
            // Runs only after a successful save.
            if (SettingSessionLogin.CurrentState != LoginState.LOGINSUCCSEE)
            {
                SettingSessionLogin.JumpLogin();
            }
        }
    }
}
