/*
 * Lists all customers, shows the selected customer's details and visit history, and passes edits,
 * deletions and new registrations to Database. Every change reloads the whole list from the
 * database, which creates new Customer objects, so the selection is restored by id rather than by
 * object.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Posmin
{
    // 顧客管理ウィンドウ
    public partial class CustomerWindow : Window
    {
        public CustomerWindow(int customerId)
        {
            InitializeComponent();
            LoadCustomers(customerId);
        }

        // 一覧を読み直し、指定IDの顧客を選択する（-1 なら選択なし）
        private void LoadCustomers(int selectId)
        {
            var customers = Database.GetCustomers();
            CustomerListBox.ItemsSource = customers;
            CustomerListBox.SelectedItem = customers.FirstOrDefault(c => c.Id == selectId);
            if (CustomerListBox.SelectedItem != null) CustomerListBox.ScrollIntoView(CustomerListBox.SelectedItem);
            ShowSelected();
        }

        private void CustomerListBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => ShowSelected();

        // 選択中の顧客の内容と来店履歴を表示する
        private void ShowSelected()
        {
            // With no selection every box gets empty text and the history grid is emptied.
            var c = CustomerListBox.SelectedItem as Customer;
            txtName.Text = c?.Name ?? "";
            txtFurigana.Text = c?.Furigana ?? "";
            txtPhone.Text = c?.Phone ?? "";
            txtPostalCode.Text = c?.PostalCode ?? "";
            txtAddress.Text = c?.Address ?? "";
            txtEmail.Text = c?.Email ?? "";
            txtMemo.Text = c?.Memo ?? "";
            DgHistory.ItemsSource = c != null ? Database.GetHistoryByCustomer(c.Id) : null;
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            if (CustomerListBox.SelectedItem is not Customer c) return;
            if (string.IsNullOrWhiteSpace(txtName.Text)) { MessageBox.Show("名前は必須です"); return; }

            // Edits go into the listed object itself, which is then saved as an update of its
            // existing id.
            c.Name = txtName.Text;
            c.Furigana = txtFurigana.Text;
            c.Phone = txtPhone.Text;
            c.PostalCode = txtPostalCode.Text;
            c.Address = txtAddress.Text;
            c.Email = txtEmail.Text;
            c.Memo = txtMemo.Text;
            Database.SaveCustomer(c, false);
            LoadCustomers(c.Id);
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (CustomerListBox.SelectedItem is not Customer c) return;
            if (MessageBox.Show($"{c.Name} を削除しますか？（来店履歴も削除されます）", "確認", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                // Removes the customer's visits too, as the confirmation text warns.
                Database.DeleteCustomer(c.Id);
                LoadCustomers(-1);
            }
        }

        private void BtnNew_Click(object sender, RoutedEventArgs e)
        {
            var win = new RegisterCustomerWindow();
            if (win.ShowDialog() == true)
            {
                // Read before the reload, so the customer selected before registering stays
                // selected; the newly registered one is not selected.
                int selectId = (CustomerListBox.SelectedItem as Customer)?.Id ?? -1;
                LoadCustomers(selectId);
            }
        }
    }
}
