/*
 * Registers a new customer from the form, optionally under an ID the user types. A blank ID is
 * saved as 0. A typed ID must be numeric and is checked against existing customers. If that ID is
 * taken, the user may move the existing customer to the next automatic ID before the new one is
 * saved. Declining stops without saving.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Posmin
{
    // 新規顧客登録ウィンドウ
    public partial class RegisterCustomerWindow : Window
    {
        public RegisterCustomerWindow()
        {
            InitializeComponent();
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // Name is the only required field, and text of only spaces counts as empty.
            if (string.IsNullOrWhiteSpace(txtName.Text)) { MessageBox.Show("名前は必須です"); return; }

            int customId = 0;
            if (!string.IsNullOrWhiteSpace(txtCustomId.Text))
            {
                if (!int.TryParse(txtCustomId.Text, out customId)) { MessageBox.Show("任意IDは数値で入力してください"); return; }
                
                // 数値IDの競合チェックとシフト処理
                var existing = Database.GetCustomers().FirstOrDefault(c => c.Id == customId);
                if (existing != null)
                {
                    var result = MessageBox.Show($"IDが重複しています。指定のID{customId}の会員「{existing.Name}」が存在します。\n任意のIDを優先し、会員「{existing.Name}」を自動割当IDに変更して登録しますか？", "確認", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                    if (result == MessageBoxResult.Yes)
                    {
                        // 自動割当IDから検索して空いている番号へ
                        int newShiftedId = Database.GetNextCustomerId();
                        // Keeps the existing customer from being given the same number they are
                        // being moved off.
                        if (newShiftedId == customId) newShiftedId++; // 念のため
                        // The move is written before the new customer is saved, so a failed save
                        // below still leaves the existing customer under the new ID.
                        Database.ChangeCustomerId(existing.Id, newShiftedId);
                        MessageBox.Show($"会員「{existing.Name}」のIDを {existing.Id} → {newShiftedId} に変更しました。");
                    }
                    else return;
                }
            }

            var c = new Customer
            {
                Id = customId,
                Name = txtName.Text,
                Furigana = txtFurigana.Text, 
                Phone = txtPhone.Text,
                PostalCode = txtPostalCode.Text,
                Address = txtAddress.Text,
                Email = txtEmail.Text,
                Memo = txtMemo.Text
            };

            try
            {
                Database.SaveCustomer(c, true);
                MessageBox.Show("登録しました");
                // DialogResult becomes true only after a successful save, so the opener can tell a
                // registration apart from a cancel or an error.
                DialogResult = true;
                Close();
            }
            catch (Exception ex) { MessageBox.Show("保存エラー: " + ex.Message); }
        }
        private void BtnCancel_Click(object sender, RoutedEventArgs e) => Close();
    }
}
