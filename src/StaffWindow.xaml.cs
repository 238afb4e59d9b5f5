/*
 * A WPF window that lists staff from Database and lets the user add, delete and reorder them. Add
 * and delete write to Database and then reload the whole list. Moves change the in-memory list,
 * save its full order and rebind the list box. The staff with Id 0 cannot be deleted, and the
 * entry at index 0 is never moved.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Posmin
{
    public partial class StaffWindow : Window
    {
        /// <summary>
        /// The same list instance is bound as ItemsSource, so reordering it changes what the list
        /// box shows.
        /// </summary>
        private List<Staff> _staffs;

        public StaffWindow()
        {
            InitializeComponent();
            LoadStaffs();
        }

        private void LoadStaffs()
        {
            _staffs = Database.GetStaffs();
            StaffListBox.ItemsSource = _staffs;
        }

        private void AddStaff_Click(object sender, RoutedEventArgs e)
        {
            // Whitespace-only names are ignored, and other names are saved untrimmed.
            if (string.IsNullOrWhiteSpace(StaffNameTextBox.Text)) return;
            Database.SaveStaff(StaffNameTextBox.Text);
            StaffNameTextBox.Text = "";
            LoadStaffs();
        }

        private void DeleteStaff_Click(object sender, RoutedEventArgs e)
        {
            if (StaffListBox.SelectedItem is Staff staff)
            {
                // The block depends on Id 0, not on the entry's position in the list.
                if (staff.Id == 0) { MessageBox.Show("システムデフォルトは削除できません。"); return; }
                if (MessageBox.Show($"{staff.Name} を削除しますか？", "確認", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    Database.DeleteStaff(staff.Id);
                    LoadStaffs();
                }
            }
        }

        private void MoveUp_Click(object sender, RoutedEventArgs e)
        {
            // With nothing selected this is -1, which also fails the check below.
            int i = StaffListBox.SelectedIndex;
            if (i > 1) // 0番目（システムデフォルト）より上には戻さない
            {
                var staff = _staffs[i];
                _staffs.RemoveAt(i);
                _staffs.Insert(i - 1, staff);
                Database.SaveStaffOrder(_staffs); // 順番を保存
                // Clearing ItemsSource first makes the list box re-read the same list, because
                // assigning the same reference again would not refresh it.
                StaffListBox.ItemsSource = null;
                StaffListBox.ItemsSource = _staffs;
                // Reselecting the moved entry lets repeated clicks keep moving it.
                StaffListBox.SelectedIndex = i - 1;
            }
        }

        private void MoveDown_Click(object sender, RoutedEventArgs e)
        {
            int i = StaffListBox.SelectedIndex;
            // -1 (nothing selected), the system default at 0 and the last entry are excluded.
            if (i > 0 && i < _staffs.Count - 1)
            {
                // For example, with 5 entries only indexes 1 to 3 pass, and index 3 moves to 4.
                var staff = _staffs[i];
                _staffs.RemoveAt(i);
                _staffs.Insert(i + 1, staff);
                Database.SaveStaffOrder(_staffs); // 順番を保存
                StaffListBox.ItemsSource = null;
                StaffListBox.ItemsSource = _staffs;
                StaffListBox.SelectedIndex = i + 1;
            }
        }
    }
}
