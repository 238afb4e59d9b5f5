/*
 * Shows whether the app is licensed, based on LicenseManager and the key stored in the shop
 * config, and lets the user activate it by entering a key. A valid key is written into the config
 * and the window closes; an invalid one leaves everything unchanged.
 */
using System.Windows;
using System.ComponentModel;

namespace Posmin
{
    public partial class LicenseWindow : Window
    {
        public LicenseWindow()
        {
            InitializeComponent();
            LoadStatus();
        }

        void LoadStatus()
        {
            // Paksa baca DB
            ShopConfig conf = Database.GetConfig();
            // The stored key is shown in either state.
            txtLicenseKey.Text = conf.LicenseKey;

            if (LicenseManager.IsLicensed())
            {
                txtStatus.Text = "STATUS: TERDAFTAR (FULL VERSION)";
                txtStatus.Foreground = System.Windows.Media.Brushes.Green;
                txtWarning.Visibility = Visibility.Collapsed;
                txtMessageCenter.Text = "Terima kasih telah menjadi pelanggan setia kami.";
                // Once licensed, the key box is disabled, so a new key cannot be typed in here.
                txtLicenseKey.IsEnabled = false; // Lock input
            }
            else
            {
                txtStatus.Text = "STATUS: BELUM TERDAFTAR (TRIAL)";
                txtStatus.Foreground = System.Windows.Media.Brushes.Red;
                txtWarning.Visibility = Visibility.Visible;
		txtWarning.Text = "Versi Trial dibatasi hanya " + 5 + " baris (Item). Silakan aktifkan lisensi untuk akses penuh.";
                txtMessageCenter.Text = "Aplikasi dalam mode trial. Mohon masukkan Kunci Lisensi untuk mengaktifkan fitur penuh.";
                txtMessageCenter.Foreground = System.Windows.Media.Brushes.Red;
            }
        }

        void Activate_Click(object sender, RoutedEventArgs e)
        {
            // Whitespace around the key is trimmed before both validation and storage.
            string input = txtLicenseKey.Text.Trim();
            if (LicenseManager.ValidateKey(input))
            {
                // Simpan via Database Update Config
                ShopConfig conf = Database.GetConfig();
                // The config is read again just before saving, so only LicenseKey changes and the
                // other settings are written back as stored.
                conf.LicenseKey = input;
                Database.SaveConfig(conf);

                MessageBox.Show("Terima kasih! Aplikasi berhasil diaktifkan.", "Sukses", MessageBoxButton.OK, MessageBoxImage.Information);
                this.Close();
            }
            else
            {
                MessageBox.Show("Kunci Lisensi Salah! Silakan periksa kembali.", "Gagal", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        void Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
