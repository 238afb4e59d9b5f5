/*
 * Shows the shop settings in text boxes and writes them back to the single config row. The
 * constructor loads the config once and keeps that object. Saving copies the boxes into it and
 * passes the whole object back, so fields without a box, such as the licence key, are saved with
 * the value they were read with.
 */
using System.Windows;

namespace Posmin
{
    // 店舗設定ウィンドウ
    public partial class ConfigWindow : Window
    {
        // 読み込んだ設定をそのまま保存に使う（LicenseKey はここでは変更しない）
        private readonly ShopConfig _config;

        public ConfigWindow()
        {
            InitializeComponent();
            _config = Database.GetConfig();
            txtShopName.Text = _config.ShopName;
            txtAddress.Text = _config.Address;
            txtPhone.Text = _config.Phone;
            txtTaxRate.Text = _config.TaxRate.ToString();
            txtReceiptMessage.Text = _config.ReceiptMessage;
            txtStartTime.Text = _config.StartTime;
            txtEndTime.Text = _config.EndTime;
            txtBackupPath.Text = _config.BackupPath;
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // Rejects anything int.TryParse cannot read, such as 8.5 or an empty box, before any
            // field changes; negative whole numbers are accepted.
            if (!int.TryParse(txtTaxRate.Text, out int taxRate)) { MessageBox.Show("消費税率は整数で入力してください"); return; }

            _config.ShopName = txtShopName.Text;
            _config.Address = txtAddress.Text;
            _config.Phone = txtPhone.Text;
            _config.TaxRate = taxRate;
            _config.ReceiptMessage = txtReceiptMessage.Text;
            _config.StartTime = txtStartTime.Text;
            _config.EndTime = txtEndTime.Text;
            _config.BackupPath = txtBackupPath.Text;
            Database.SaveConfig(_config);
            Close();
        }

        private void BtnLogo_Click(object sender, RoutedEventArgs e) => new LogoPreviewWindow().ShowDialog();
    }
}
