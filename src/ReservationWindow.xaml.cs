/*
 * Books a reservation for a chosen customer on the date given by the caller. The constructor fills
 * half-hour slot lists, proposes an end one hour after the suggested start, loads customers and
 * staff, and preselects the requested staff member. The customer list is fetched once and kept, so
 * the search box filters it in memory. Saving checks the times, then writes a visit with reserved
 * status and closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;


namespace Posmin
{
    // 予約登録ウィンドウ
    public partial class ReservationWindow : Window
    {
        /// <summary>
        /// Used as the visit date on save, since the combos only choose times.
        /// </summary>
        private string _date;
        private List<Customer>? _customers;

        public ReservationWindow(string date, string startAt, int staffId)
        {
            InitializeComponent();
            _date = date;
            
            // 時間リスト作成 (9:00-21:00, 30分刻み)
            var times = new List<string>();
            // 09:00 to 21:00 inclusive in 30-minute steps gives 25 slots.
            for (var t = DateTime.Parse("09:00"); t <= DateTime.Parse("21:00"); t = t.AddMinutes(30))
            {
                times.Add(t.ToString("HH:mm"));
            }
            cmbStart.ItemsSource = times;
            cmbEnd.ItemsSource = times;
            
            cmbStart.SelectedItem = startAt;
            
            // 終了時間は開始時間の1時間後
            try
            {
                // A start of 10:00 gives 11:00. Otherwise the fallback picks the slot two places
                // later, which is also one hour later. If startAt does not parse, the empty catch
                // leaves the end unselected.
                string end = DateTime.Parse(startAt).AddHours(1).ToString("HH:mm");
                if (times.Contains(end)) cmbEnd.SelectedItem = end;
                else cmbEnd.SelectedIndex = cmbStart.SelectedIndex + 2;
            }
            catch { }

            LoadCustomerList();
            LoadStaffList(staffId);
        }

        private void LoadCustomerList()
        {
            _customers = Database.GetCustomers();
            listCust.ItemsSource = _customers;
        }
        
        private void LoadStaffList(int selectedId)
        {
            var staffs = Database.GetStaffs();
            cmbStaff.ItemsSource = staffs;
            // The first staff member is the default and stays selected unless one matches the
            // requested ID.
            cmbStaff.SelectedIndex = 0;
             
            foreach (var s in staffs)
            {
                if (s.Id == selectedId) 
                {
                    cmbStaff.SelectedItem = s;
                    break;
                }
            }
        }

        private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The key is trimmed, so a key of only spaces clears the filter.
            string key = txtSearch.Text.Trim();
            
            // 読み込み前は何もしない
            if (_customers == null) return;

            if (string.IsNullOrEmpty(key))
            {
                // フィルタ解除
                listCust.ItemsSource = _customers;
                return;
            }

            // (※元のリストは保持しているのでMemory Filteringが可能)
            var filtered = _customers.Where(c => 
                c.Name.Contains(key) || 
                c.Furigana.Contains(key) ||
                c.Id.ToString().Contains(key)
            ).ToList();

            // Matching is a substring test on name, furigana or ID digits, so "12" matches IDs 12
            // and 112.
            listCust.ItemsSource = filtered;
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            if (listCust.SelectedItem is Customer c)
            {
                string st = cmbStart.Text;
                string et = cmbEnd.Text;
                string mem = txtMemo.Text;
                
                int sid = 0;
                var s = cmbStaff.SelectedItem as Staff;
                // With no staff selected, the visit is saved with staff ID 0.
                if (s != null) sid = s.Id;
                
                // A late start slot may leave a combo with nothing selected, and its empty text
                // does not parse.
                if (!DateTime.TryParse(st, out DateTime start) || !DateTime.TryParse(et, out DateTime end))
                {
                    MessageBox.Show("開始時間と終了時間を選択してください");
                    return;
                }

                // 終了時間チェック
                if (start >= end)
                {
                    MessageBox.Show("終了時間は開始時間より後にしてください");
                    return;
                }
                
                // 予約登録 (AddVisitWithStaff)
                Database.AddVisitWithStaff(c.Id, sid, mem, 0, 0, 0, st, et, _date, Database.RESERVED);
                this.Close();
            }
            else
            {
                // Nothing is saved and the window stays open until a customer is selected.
                MessageBox.Show("予約に使うお客様のIDを選択してください（選択するとハイライトされます）");
            }
        }
    }
}
