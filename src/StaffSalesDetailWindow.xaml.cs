/*
 * Lists one staff member's visits in a month, sorted by date and then time; a double-click moves
 * the main window to that visit's date and closes this window.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Posmin
{
    public partial class StaffSalesDetailWindow : Window
    {
        private int staffId;
        private string targetMonth;

        public StaffSalesDetailWindow(int staffId, string staffName, string month)
        {
            InitializeComponent();
            this.staffId = staffId;
            this.targetMonth = month;
            TxtTitle.Text = staffName + Texts.StaffDetailTitleSuffix + month + Texts.ParserEnd;
            LoadData();
        }

        /// <summary>
        /// The whole month is loaded and then filtered in memory by staff id.
        /// </summary>
        private void LoadData()
        {
            // Filter by Staff
            var filtered = Database.GetVisitsByMonth(targetMonth)
                                 .Where(v => v.StaffId == staffId)
                                 .OrderBy(v => v.VisitDate)
                                 .ThenBy(v => v.VisitTime)
                                 .ToList();

            DgHistory.ItemsSource = filtered;
        }

        private void DgHistory_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var visit = DgHistory.SelectedItem as Visit;
            if (visit != null)
            {
                // When the application's main window is not a MainWindow, nothing happens and this
                // window stays open.
                var mainWin = Application.Current.MainWindow as MainWindow;
                if (mainWin != null)
                {
                    mainWin.JumpToDate(visit.VisitDate);
                    mainWin.Activate();
                    if (mainWin.WindowState == WindowState.Minimized) mainWin.WindowState = WindowState.Normal;
                    
                    // A true dialog result is set before closing, so a ShowDialog caller can tell
                    // that a jump happened.
                    this.DialogResult = true;
                    this.Close();
                }
            }
        }
    }
}
