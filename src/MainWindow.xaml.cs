/*
 * Drives the main screen. For the chosen date it loads visits from Database, lists them, and sums
 * menu, option and total sales for the day, month and year. It also builds a per-staff grid of
 * 30-minute slots from the shop's opening hours. Calendar changes, dialogs and deletions all end
 * by calling LoadReservationData, which rebuilds every view from the database rather than patching
 * it. A booked block can be dragged onto another slot to move the visit, or stretched at a rounded
 * end to resize it. The mouse handlers share the drag start point, drag flag, resize mode and the
 * visit and slot list being resized; the resize preview edits slot objects in place until
 * button-up saves the new range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input; 
using System.Windows.Media;

namespace Posmin
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The day every view shows. It is formatted as yyyy-MM-dd for Database and child windows,
        /// and JumpToDate strips any time part with .Date before storing it.
        /// </summary>
        private DateTime _targetDate = DateTime.Today;

        // 商品情報のキャッシュ
        private List<Item> _menus;       
        /// <summary>
        /// Refetched on every LoadReservationData. CalculateSalesForPeriod looks a name up in
        /// _menus first and falls back to this list only if it is missing there, so a name present
        /// in both counts as menu sales.
        /// </summary>
        private List<Item> _optionMenus;

        /// <summary>
        /// Window-relative point where the button went down on a slot. MouseMove compares against
        /// it and needs a move of more than 5 pixels before a drag or resize starts.
        /// </summary>
        private Point _dragStartPoint;
        /// <summary>
        /// Set by MouseMove once a booked slot has moved past the threshold. Button-up saves a
        /// resize only when this is true, so a plain click on a block end changes nothing.
        /// </summary>
        private bool _isDraggingSlot = false;
        
        /// <summary>
        /// Which end of a booked block is being stretched, chosen in PreviewMouseDown from where
        /// inside the slot the press landed.
        /// </summary>
        private enum ResizeMode { None, ExtendTop, ExtendBottom }
        private ResizeMode _resizeMode = ResizeMode.None;
        /// <summary>
        /// Read back from the database at press time, so PreviewResizeRange starts from the stored
        /// start and end rather than from the edited slots.
        /// </summary>
        private Visit _resizingVisit;
        /// <summary>
        /// The pressed staff member's slot list, taken from the bound schedules. The preview
        /// mutates these objects directly, and LoadReservationData replaces them with fresh ones.
        /// </summary>
        private List<TimeSlot> _resizingSlots;

        public MainWindow()
        {
            // InitializeComponent must run first so that CalController, VList and the text blocks
            // exist before LoadReservationData writes to them.
            InitializeComponent();
            
            // データベース初期化
            Database.Init();

            // Database.Init has already run, so this first load can read items, visits, staff and
            // config.
            LoadReservationData();
        }

        // 指定した日付にジャンプするメソッド
        public void JumpToDate(string dateStr)
        {
            DateTime date;
            // Only a parsable string changes the date; otherwise the call does nothing and the
            // current view stays.
            if (DateTime.TryParse(dateStr, out date))
            {
                _targetDate = date.Date;
                
                // カレンダーのUI選択状態を更新
                CalController.SelectedDate = _targetDate;
                // DisplayDate moves the visible month so the selection is on screen. Setting
                // SelectedDate may already reload through CalController_SelectedDatesChanged, and
                // the explicit reload below refreshes the view even when the selection did not
                // change.
                CalController.DisplayDate = _targetDate;

                // 予約データを再読み込みして表示を更新
                LoadReservationData();
            }
        }

        /// <summary>
        /// Releases any mouse capture a slot may still hold from PreviewMouseDown, then returns
        /// both the calendar and the view to today.
        /// </summary>
        private void BtnBackToToday(object sender, MouseButtonEventArgs e)
        {
            // マウス入力のキャプチャーを強制的に解除
            if (Mouse.Captured != null)
            {
                Mouse.Captured.ReleaseMouseCapture();
            }

            // 月表示も今日の月に強制リセット
            CalController.DisplayDate = DateTime.Today;
            
            // If today is already selected, setting SelectedDate again would not raise
            // SelectedDatesChanged, so the view is reloaded directly. Otherwise setting the date
            // lets CalController_SelectedDatesChanged update _targetDate and reload.
            if (CalController.SelectedDate != null && CalController.SelectedDate.Value == DateTime.Today)
            {
                LoadReservationData();
            }
            else
            {
                CalController.SelectedDate = DateTime.Today;
            }

            e.Handled = true; // ボタンのクリックイベントが重複して処理されるのを防ぐ
        }

        /// <summary>
        /// Rebuilds every part of the screen for _targetDate. Every edit path calls it afterwards,
        /// so what the user sees always comes from the database, never from the preview state.
        /// </summary>
        private void LoadReservationData()
        {
            // The day, month and year keys all come from _targetDate, so the monthly and yearly
            // totals always contain the selected day.
            string dateStr = _targetDate.ToString("yyyy-MM-dd");
            string targetMonth = _targetDate.ToString("yyyy-MM");
            string targetYear = _targetDate.ToString("yyyy");

            // The title text depends on the license check, and both forms end with the shown date.
            if (LicenseManager.IsLicensed())
            {
                Title = "ポスクマ：上司が凄い - " + dateStr;
            }
            else
            {
                Title = "ポスクマ：お局と言われて - " + dateStr;
            }

            TxtDateHeader.Text = $"{dateStr} (Today)";
            TxtTimelineTitle.Text = $"■ {dateStr}の全スタッフ予約状況";

            // 商品リストの事前取得
            _menus = Database.GetItems("Menu", false, true);
            // Both item lists must be loaded before CalculateSales and the period sums below,
            // which look up menu names in them.
            _optionMenus = Database.GetItems("Product", false, true);

            // 日次の売上・報酬の算出
            List<Visit> dayVisits = Database.GetVisitsForDate(dateStr);
            // The list's SelectedItem drives the edit and delete buttons.
            VList.ItemsSource = dayVisits;
            
            // Day totals use the same routine as the month and year totals, through
            // CalculateSales.
            CalculateSales(dayVisits);
            // The timeline is built from the same day list, after the item caches are refreshed.
            UpdateStaffTimeline(dayVisits);

            // 月次の売上・報酬の算出
            List<Visit> monthVisits = Database.GetVisitsByMonth(targetMonth);
            CalculateSalesForPeriod(monthVisits, TxtMonthMenu, TxtMonthOption, TxtMonthTotal);

            // 年次の売上・報酬の算出
            List<Visit> yearVisits = Database.GetVisitsByYear(targetYear);
            CalculateSalesForPeriod(yearVisits, TxtYearMenu, TxtYearOption, TxtYearTotal);
        }
        
        /// <summary>
        /// Opens settings modally. The reload after it picks up settings such as opening hours,
        /// which shape the timeline.
        /// </summary>
        private void BtnOpenConfig(object sender, RoutedEventArgs e)
        {
            new ConfigWindow().ShowDialog();
            LoadReservationData();
        }
        private void BtnLicense(object sender, RoutedEventArgs e)
        {
            new LicenseWindow().ShowDialog();
            // The reload shows the title for the license state after the dialog closes.
            LoadReservationData();
        }
        
        /// <summary>
        /// Opens the sale editor for the selected row; with no selection nothing happens.
        /// </summary>
        private void VList_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (VList.SelectedItem is Visit selectedVisit)
            {
                // ShowDialog blocks until the editor closes, so the reload below sees whatever it
                // saved.
                new SalesWindow(_targetDate.ToString("yyyy-MM-dd"), selectedVisit).ShowDialog();
                LoadReservationData();
            }
        }

        private void BtnNewSale(object sender, RoutedEventArgs e)
        {
            // With no visit passed, the sale window opens for a new sale on the shown date.
            new SalesWindow(_targetDate.ToString("yyyy-MM-dd")).ShowDialog();
            LoadReservationData();
        }

        /// <summary>
        /// Deletes only when a row is selected and the user confirms; a No answer leaves the data
        /// and view as they were.
        /// </summary>
        private void BtnDeleteSelected(object sender, RoutedEventArgs e)
        {
            if (VList.SelectedItem is Visit visit)
            {
                if (MessageBox.Show("選択した予約を削除しますか？", "確認", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    Database.DeleteVisit(visit.Id);
                    LoadReservationData();
                }
            }
        }

        private void BtnTodayAnalysis(object sender, RoutedEventArgs e)
        {
            new DailyAnalysisWindow(_targetDate.ToString("yyyy-MM-dd")).ShowDialog();
        }

        /// <summary>
        /// Context-menu handler on a staff header, whose MenuItem DataContext is that column's
        /// StaffSchedule. The full staff list is reread, the staff moved one place earlier, and the
        /// whole order saved.
        /// </summary>
        private void MoveStaffLeft(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem item && item.DataContext is StaffSchedule currentSchedule)
            {
                int currentStaffId = currentSchedule.StaffId;
                List<Staff> staffs = Database.GetStaffs();
                int index = staffs.FindIndex(s => s.Id == currentStaffId);

                // An index of -1 (not found) or 0 (already first) leaves the order unchanged.
                // Example: in A,B,C with B at index 1, removal gives A,C and inserting at 0 gives
                // B,A,C.
                if (index > 0)
                {
                    Staff temp = staffs[index];
                    staffs.RemoveAt(index);
                    staffs.Insert(index - 1, temp);

                    Database.SaveStaffOrder(staffs);
                    LoadReservationData();
                }
            }
        }

        private void MoveStaffRight(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem item && item.DataContext is StaffSchedule currentSchedule)
            {
                int currentStaffId = currentSchedule.StaffId;
                List<Staff> staffs = Database.GetStaffs();
                int index = staffs.FindIndex(s => s.Id == currentStaffId);

                // Mirrors the left move: not found or already last does nothing. With A,B,C and B
                // at index 1, removal gives A,C and inserting at 2 gives A,C,B.
                if (index >= 0 && index < staffs.Count - 1)
                {
                    Staff temp = staffs[index];
                    staffs.RemoveAt(index);
                    staffs.Insert(index + 1, temp);

                    Database.SaveStaffOrder(staffs);
                    LoadReservationData();
                }
            }
        }

        // ==========================================
        // スタッフ別タイムスケジュール生成
        // ==========================================
        private void UpdateStaffTimeline(List<Visit> visits)
        {
            // Builds one StaffSchedule per staff in stored order, each with a slot for every 30
            // minutes of opening hours. It then marks the slots covered by that staff's visits for
            // the day.
            List<Staff> staffs = Database.GetStaffs();
            List<StaffSchedule> schedules = new List<StaffSchedule>();

            ShopConfig config = Database.GetConfig();
            DateTime configStart;
            if (!DateTime.TryParse(config.StartTime, out configStart))
            {
                // An unparsable start falls back to 11:00. Parsing a bare time gives that time on
                // the current day, so slot labels and visit times later parse onto one shared
                // date.
                configStart = DateTime.Parse("11:00");
            }

            DateTime configEnd;
            // The value 24:00 and any unparsable end both become midnight after the start's day,
            // so slots run through 23:30.
            if (config.EndTime == "24:00")
            {
                configEnd = configStart.Date.AddDays(1);
            }
            else if (!DateTime.TryParse(config.EndTime, out configEnd))
            {
                configEnd = configStart.Date.AddDays(1);
            }

            foreach (var staff in staffs)
            {
                StaffSchedule schedule = new StaffSchedule
                {
                    StaffId = staff.Id,
                    StaffName = staff.Name,
                    Slots = new List<TimeSlot>()
                };

                // Example: start 11:00 and end 13:00 give slots 11:00, 11:30, 12:00 and 12:30; the
                // end itself gets no slot. An end at or before the start gives no slots at all.
                for (DateTime time = configStart; time < configEnd; time = time.AddMinutes(30))
                {
                    // Every slot starts empty. Booking fields are filled below, and
                    // UpdateSlotVisuals then sets the shape strings.
                    TimeSlot slot = new TimeSlot
                    {
                        TimeLabel = time.ToString("HH:mm"),
                        StatusColor = "#FFFFFF", 
                        IsBooked = false,
                        StaffId = staff.Id,
                        VisitId = 0,
                        SlotCornerRadius = "0",
                        SlotBorderThickness = "1",
                        SlotMargin = "0"
                    };
                    schedule.Slots.Add(slot);
                }

                // Each visit of this staff is checked against every slot. Where two visits
                // overlap, the later one in the list overwrites the slot's VisitId.
                foreach (var v in visits)
                {
                    if (v.StaffId == staff.Id)
                    {
                        DateTime vStart = DateTime.Parse(v.VisitTime);
                        // A missing end time makes a one-hour visit, which covers two slots.
                        DateTime vEnd = string.IsNullOrEmpty(v.EndTime) ? vStart.AddHours(1) : DateTime.Parse(v.EndTime);
                        // An end before the start, such as "00:00" after the 23:30 slot, falls on
                        // the next day.
                        if (vEnd < vStart) vEnd = vEnd.AddDays(1);

                        foreach (var slot in schedule.Slots)
                        {
                            // Slot labels and visit times are parsed as times of day on the same
                            // date, so a booking past midnight shows only its slots on this day.
                            DateTime slotTime = DateTime.Parse(slot.TimeLabel);
                            // The range is half-open: a 12:00–13:00 visit marks 12:00 and 12:30
                            // but not 13:00.
                            if (slotTime >= vStart && slotTime < vEnd)
                            {
                                slot.IsBooked = true;
                                slot.VisitId = v.Id;
                                // Paid and zero-price visits get two different colors.
                                slot.StatusColor = v.Price > 0 ? "#0ea5e9" : "#007bff";
                                
                                // Only the block's first slot carries the name and menu, so the
                                // label appears once per visit.
                                if (slotTime == vStart)
                                {
                                    // 顧客名から開始時間等の自動タグを除外
                                    string displayName = v.CustomerName;
                                    if (!string.IsNullOrEmpty(displayName))
                                    {
                                        int tagIndex = displayName.IndexOf(" (開始:");
                                        if (tagIndex == -1) tagIndex = displayName.IndexOf(" (終了:");
                                        // Only the first tag found is searched for; a start tag is
                                        // cut without looking for an end tag. A tag at position 0
                                        // leaves the name whole, so the name never becomes empty.
                                        if (tagIndex > 0)
                                        {
                                            displayName = displayName.Substring(0, tagIndex);
                                        }
                                    }

                                    slot.CustomerName = displayName;
                                    slot.Menu = v.Menu;
                                }
                            }
                        }
                    }
                }

                // Shapes are computed only after every visit is marked, because each slot's shape
                // depends on its neighbours.
                UpdateSlotVisuals(schedule.Slots);
                schedules.Add(schedule);
            }

            // Both controls get the same list: one draws the staff headers, the other the slot
            // columns. The resize code reads the slots back from
            // ItemsControlStaffSlots.ItemsSource.
            ItemsControlStaff.ItemsSource = schedules;
            ItemsControlStaffSlots.ItemsSource = schedules;
        }

        private void UpdateSlotVisuals(List<TimeSlot> slots)
        {
            // Shapes each slot by whether its neighbours belong to the same visit, so a visit's
            // slots draw as one rounded block. The corner strings also mark block ends for the
            // resize grip: a value that starts with "4," or equals "4" is a top end, and one that
            // ends with ",4" or equals "4" is a bottom end.
            for (int i = 0; i < slots.Count; i++)
            {
                TimeSlot current = slots[i];
                // Empty slots are reset in full, which also clears the name and color
                // PreviewResizeRange left on slots it released.
                if (!current.IsBooked)
                {
                    current.SlotCornerRadius = "0";
                    current.SlotBorderThickness = "1";
                    current.SlotMargin = "0";
                    current.StatusColor = "#FFFFFF";
                    current.CustomerName = "";
                    continue;
                }

                // Adjacency compares VisitId, so two back-to-back visits draw as separate blocks.
                bool isTopConnected = (i > 0 && slots[i - 1].IsBooked && slots[i - 1].VisitId == current.VisitId);
                bool isBottomConnected = (i < slots.Count - 1 && slots[i + 1].IsBooked && slots[i + 1].VisitId == current.VisitId);

                bool isTopEdge = !isTopConnected;
                bool isBottomEdge = !isBottomConnected;

                // Example: a 30-minute visit is both a top and a bottom edge, so it gets all four
                // corners rounded and can be resized from either end.
                if (isTopEdge && isBottomEdge)
                {
                    current.SlotCornerRadius = "4";
                    current.SlotBorderThickness = "0";
                    current.SlotMargin = "1,0,1,-1";
                }
                else if (isTopEdge)
                {
                    current.SlotCornerRadius = "4,4,0,0";
                    current.SlotBorderThickness = "0";
                    current.SlotMargin = "1,0,1,0";
                }
                else if (isBottomEdge)
                {
                    current.SlotCornerRadius = "0,0,4,4";
                    current.SlotBorderThickness = "0";
                    // Negative vertical margins let neighbouring slots of one block overlap by a
                    // pixel.
                    current.SlotMargin = "1,-1,1,-1";
                }
                else
                {
                    current.SlotCornerRadius = "0";
                    current.SlotBorderThickness = "0";
                    current.SlotMargin = "1,-1,1,-1";
                }
            }
        }

        // ==========================================
        // ★ドラッグ＆ドロップ＆リサイズ処理
        // ==========================================
        private void TimeSlot_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Every press resets the drag state. A resize mode is set only for a booked slot
            // pressed within 10 pixels of a rounded end.
            if (!(sender is Border border)) return;

            _dragStartPoint = e.GetPosition(null);
            _isDraggingSlot = false;
            _resizeMode = ResizeMode.None;

            if (border.DataContext is TimeSlot slot)
            {
                // クリックした時点でマウスをキャプチャし、ウィンドウ外に出てもイベントを受け取れるようにする
                border.CaptureMouse();

                // On the second click of a double-click, an empty slot opens a new reservation for
                // that time and staff. A booked slot only releases capture and returns, so no
                // resize starts.
                if (e.ClickCount == 2)
                {
                    border.ReleaseMouseCapture(); // ダイアログ表示前にマウスキャプチャを解除する
                    if (!slot.IsBooked)
                    {
                        new ReservationWindow(_targetDate.ToString("yyyy-MM-dd"), slot.TimeLabel, slot.StaffId).ShowDialog();
                        LoadReservationData();
                        e.Handled = true;
                    }
                    return;
                }

                if (slot.IsBooked)
                {
                    // Example: in a 30-pixel-high slot, Y from 0 to 10 is the top grip and Y from
                    // 20 to 30 the bottom grip.
                    Point cursorPos = e.GetPosition(border);
                    double height = border.ActualHeight;

                    // 付け根付近(上下10px以内の)クリックのみリサイズと判定
                    if (cursorPos.Y <= 10 && (slot.SlotCornerRadius.StartsWith("4,") || slot.SlotCornerRadius == "4"))
                    {
                        _resizeMode = ResizeMode.ExtendTop;
                    }
                    else if (cursorPos.Y >= height - 10 && (slot.SlotCornerRadius.EndsWith(",4") || slot.SlotCornerRadius == "4"))
                    {
                        _resizeMode = ResizeMode.ExtendBottom;
                    }

                    if (_resizeMode != ResizeMode.None)
                    {
                        string dateStr = _targetDate.ToString("yyyy-MM-dd");
                        var visits = Database.GetVisitsForDate(dateStr);
                        // FirstOrDefault gives null if the visit is gone, and the later null
                        // checks then skip resizing.
                        _resizingVisit = visits.FirstOrDefault(v => v.Id == slot.VisitId);
                        
                        // The slot list is taken from the bound schedules, so the preview edits
                        // the same objects the grid displays.
                        var staffSchedules = ItemsControlStaffSlots.ItemsSource as List<StaffSchedule>;
                        if (staffSchedules != null)
                        {
                            var schedule = staffSchedules.FirstOrDefault(s => s.StaffId == slot.StaffId);
                            if (schedule != null)
                            {
                                _resizingSlots = schedule.Slots;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Button-up always releases capture and clears the drag flag and the resize targets. A
        /// resize is saved only if a drag actually started and both targets were found.
        /// </summary>
        private void TimeSlot_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is Border border)
            {
                border.ReleaseMouseCapture();

                if (_isDraggingSlot && _resizeMode != ResizeMode.None && _resizingVisit != null && _resizingSlots != null)
                {
                    // Ordering by the zero-padded HH:mm label sorts the slots by time within the
                    // day.
                    var bookedSlots = _resizingSlots.Where(s => s.VisitId == _resizingVisit.Id && s.IsBooked).OrderBy(s => s.TimeLabel).ToList();
                    
                    if (bookedSlots.Count > 0)
                    {
                        string newStart = bookedSlots.First().TimeLabel;
                        DateTime endInfo = DateTime.Parse(bookedSlots.Last().TimeLabel);
                        // The new end is the last booked slot plus 30 minutes: slots 12:00 to
                        // 13:30 give start 12:00 and end 14:00. A last slot of 23:30 gives 00:00.
                        endInfo = endInfo.AddMinutes(30);
                        string newEnd = endInfo.ToString("HH:mm");

                        Database.ResizeVisit(_resizingVisit.Id, newStart, newEnd);
                    }
                    // The reload rebuilds the grid from the saved data, replacing the preview
                    // slots.
                    LoadReservationData();
                }
                _isDraggingSlot = false;
                _resizingVisit = null;
                _resizingSlots = null;
            }
        }

        /// <summary>
        /// Handles two jobs: the hover cursor over block ends, and the start and progress of a drag
        /// or resize.
        /// </summary>
        private void TimeSlot_MouseMove(object sender, MouseEventArgs e)
        {
            if (!(sender is Border border)) return;

            TimeSlot slot = border.DataContext as TimeSlot;
            if (slot == null) return;

            // ドラッグ中でない場合、枠の付け根をマウスがホバーしたらカーソルをリサイズ用に変更
            if (slot.IsBooked && !_isDraggingSlot && e.LeftButton != MouseButtonState.Pressed)
            {
                Point cursorPos = e.GetPosition(border);
                double height = border.ActualHeight;

                bool isTopResize = cursorPos.Y <= 10 && (slot.SlotCornerRadius.StartsWith("4,") || slot.SlotCornerRadius == "4");
                bool isBottomResize = cursorPos.Y >= height - 10 && (slot.SlotCornerRadius.EndsWith(",4") || slot.SlotCornerRadius == "4");

                // The cursor shows a vertical-resize arrow over a grip and a hand elsewhere on a
                // booked slot; empty slots keep their cursor.
                border.Cursor = (isTopResize || isBottomResize) ? Cursors.SizeNS : Cursors.Hand;
            }

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                Point currentPoint = e.GetPosition(null);

                if (!_isDraggingSlot)
                {
                    // The move must exceed 5 pixels in window coordinates on either axis, and an
                    // empty slot never starts a drag.
                    if (Math.Abs(currentPoint.X - _dragStartPoint.X) > 5 || Math.Abs(currentPoint.Y - _dragStartPoint.Y) > 5)
                    {
                        if (slot.IsBooked)
                        {
                            _isDraggingSlot = true;
                        }
                    }
                }

                if (_isDraggingSlot)
                {
                    if (_resizeMode == ResizeMode.None)
                    {
                        // A plain drag hands off to WPF drag-and-drop. Capture must be released
                        // first, DoDragDrop blocks until drop or cancel, and TimeSlot_Drop does
                        // the move. The flag is cleared afterwards so that the next move does not
                        // start another drag.
                        border.ReleaseMouseCapture(); // DoDragDrop用にキャプチャ解除
                        DataObject dataObject = new DataObject("TimeSlotData", slot);
                        DragDrop.DoDragDrop(border, dataObject, DragDropEffects.Move);
                        _isDraggingSlot = false;
                    }
                    else if (_resizingVisit != null && _resizingSlots != null)
                    {
                        // The pressed border still holds capture, so events keep arriving here;
                        // the slot under the cursor is found by hit-testing the slot grid.
                        Point hitPoint = e.GetPosition(ItemsControlStaffSlots);
                        HitTestResult hitTestResult = VisualTreeHelper.HitTest(ItemsControlStaffSlots, hitPoint);
                        if (hitTestResult != null)
                        {
                            var visualHit = hitTestResult.VisualHit as DependencyObject;
                            if (visualHit != null)
                            {
                                // The hit is usually an inner element. Walking up to the element
                                // named TimelineBorder gives its TimeSlot, and the hit element's
                                // own DataContext is the fallback.
                                TimeSlot hoveredSlot = FindParent<Border>(visualHit, "TimelineBorder")?.DataContext as TimeSlot;
                                if (hoveredSlot == null)
                                {
                                    if (visualHit is FrameworkElement fe && fe.DataContext is TimeSlot ts)
                                        hoveredSlot = ts;
                                }

                                // Only slots in the pressed staff's column count, so a resize
                                // never spreads into another staff.
                                if (hoveredSlot != null && hoveredSlot.StaffId == slot.StaffId)
                                {
                                    PreviewResizeRange(hoveredSlot);
                                }
                            }
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Walks up the visual tree from child, checking child itself first, to the first T with
        /// the given Name; it returns null if the root is passed.
        /// </summary>
        private static T FindParent<T>(DependencyObject child, string name) where T : FrameworkElement
        {
            while (child != null && !(child is T fe && fe.Name == name)) child = VisualTreeHelper.GetParent(child);
            return child as T;
        }

        private void PreviewResizeRange(TimeSlot hoverSlot)
        {
            // Recomputes the visit's range from its stored times and the hovered slot, then
            // redraws the staff's slots in place. Saving is left to button-up.
            if (_resizingVisit == null || _resizingSlots == null) return;

            DateTime start = DateTime.Parse(_resizingVisit.VisitTime);
            // Same defaults as the timeline: a missing end means one hour, and an end before the
            // start moves to the next day.
            DateTime end = string.IsNullOrEmpty(_resizingVisit.EndTime) ? start.AddHours(1) : DateTime.Parse(_resizingVisit.EndTime);
            if (end < start) end = end.AddDays(1);

            DateTime hoverTime = DateTime.Parse(hoverSlot.TimeLabel);
            DateTime newStart = start;
            DateTime newEnd = end;

            if (_resizeMode == ResizeMode.ExtendTop)
            {
                // Only the start moves, and only if the hovered time is before the end. Example:
                // for 12:00–13:00, hovering 11:00 gives 11:00–13:00, and hovering 12:30 shrinks it
                // to 12:30–13:00.
                if (hoverTime < end) newStart = hoverTime;
            }
            else if (_resizeMode == ResizeMode.ExtendBottom)
            {
                DateTime hoverEndTime = hoverTime.AddMinutes(30);
                // The new end is the hovered slot's end. For 12:00–13:00, hovering 14:00 gives end
                // 14:30, and hovering 12:00 shrinks it to end 12:30.
                if (hoverEndTime > start) newEnd = hoverEndTime;
            }

            // The range stops at the nearest slot held by another visit, so the saved range never
            // spans it.
            foreach (var slot in _resizingSlots)
            {
                if (!slot.IsBooked || slot.VisitId == _resizingVisit.Id) continue;
                DateTime t = DateTime.Parse(slot.TimeLabel);
                // Example: stretching 12:00–13:00 down to 15:00 with another visit at 14:00 stops
                // the end at 14:00. Stretching up to 10:00 with another visit at 11:00 stops the
                // start at 11:30; the slots come in time order, so the nearest blocker is applied
                // last.
                if (t >= end && t < newEnd) newEnd = t;
                if (t < start && t >= newStart) newStart = t.AddMinutes(30);
            }

            // Slots inside the new range are claimed for the visit, and this visit's slots outside
            // it are released.
            foreach (var slot in _resizingSlots)
            {
                DateTime t = DateTime.Parse(slot.TimeLabel);
                if (t >= newStart && t < newEnd)
                {
                    // A slot held by another visit is never overwritten.
                    if (slot.VisitId == _resizingVisit.Id || !slot.IsBooked)
                    {
                        slot.IsBooked = true;
                        slot.VisitId = _resizingVisit.Id;
                        slot.StatusColor = _resizingVisit.StatusColor;
                        
                        // As in the timeline, only the first slot of the range shows the name.
                        if (t == newStart)
                        {
                            slot.CustomerName = _resizingVisit.CustomerName;
                        }
                        else
                        {
                            slot.CustomerName = ""; 
                        }
                    }
                }
                else if (slot.VisitId == _resizingVisit.Id)
                {
                    slot.IsBooked = false;
                    slot.VisitId = 0;
                    slot.StatusColor = "#FFFFFF";
                    slot.CustomerName = "";
                }
            }

            // Shapes are recomputed over the whole column so the block ends and grips follow the
            // new range.
            UpdateSlotVisuals(_resizingSlots);
        }

        private void TimeSlot_DragOver(object sender, DragEventArgs e)
        {
            // Accepts every drag over a slot as a move; the real checks happen in TimeSlot_Drop.
            e.Effects = DragDropEffects.Move;
            e.Handled = true;
        }

        private void TimeSlot_Drop(object sender, DragEventArgs e)
        {
            // Only data from this window's own slot drag is handled.
            if (e.Data.GetDataPresent("TimeSlotData"))
            {
                TimeSlot draggedSlot = e.Data.GetData("TimeSlotData") as TimeSlot;
                Border targetBorder = sender as Border;
                TimeSlot targetSlot = targetBorder?.DataContext as TimeSlot;

                if (draggedSlot != null && targetSlot != null)
                {
                    // Dropping back onto the very slot it came from does nothing.
                    if (draggedSlot.VisitId == targetSlot.VisitId && draggedSlot.TimeLabel == targetSlot.TimeLabel && draggedSlot.StaffId == targetSlot.StaffId)
                        return;

                    // Dropping onto another visit's slot is refused. Dropping onto another slot of
                    // the same visit is allowed and moves the start there.
                    if (targetSlot.IsBooked && targetSlot.VisitId != draggedSlot.VisitId)
                    {
                        MessageBox.Show("指定した時間枠は既に予約が入っているため移動できません。");
                        return;
                    }

                    string dateStr = _targetDate.ToString("yyyy-MM-dd");
                    // Only the target staff, shown date and target slot time are passed, so the
                    // drop point becomes the visit's start whichever slot of the block was
                    // grabbed.
                    Database.MoveVisit(draggedSlot.VisitId, targetSlot.StaffId, dateStr, targetSlot.TimeLabel);
                    
                    LoadReservationData();
                }
            }
        }

        // ==========================================
        // タイムスロットのコンテキストメニューから、確認メッセージを表示してから予約を削除
        // ==========================================
        private void MenuContextDelete_Click(object sender, RoutedEventArgs e)
        {
            // The menu's PlacementTarget is the right-clicked border, whose DataContext gives the
            // slot.
            if (sender is MenuItem item && item.Parent is ContextMenu contextMenu)
            {
                if (contextMenu.PlacementTarget is Border targetBorder && targetBorder.DataContext is TimeSlot slot)
                {
                    // Empty slots and a VisitId of 0 are ignored, so the menu does nothing on
                    // them.
                    if (slot.IsBooked && slot.VisitId > 0)
                    {
                        // 誤削除防止の確認メッセージ
                        if (MessageBox.Show("予約情報を削除しますか？", "確認", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                        {
                            Database.DeleteVisit(slot.VisitId);
                            LoadReservationData();
                        }
                    }
                }
            }
        }

        private void BtnOpenStaff(object sender, RoutedEventArgs e)
        {
            new StaffWindow().ShowDialog();
            LoadReservationData();
        }

        private void BtnOpenCustomer(object sender, RoutedEventArgs e)
        {
            new CustomerWindow(-1).ShowDialog();
        }

        private void BtnOpenItems(object sender, RoutedEventArgs e)
        {
            new ItemWindow().ShowDialog();
        }

        // 分析レポート画面を別ウィンドウで開く
        private void BtnOpenAnalysisReport(object sender, RoutedEventArgs e)
        {
            new AnalysisWindow().ShowDialog();
        }

        private void CalController_SelectedDatesChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clearing the selection gives no value and is ignored, so the last shown date stays.
            if (sender is Calendar cal && cal.SelectedDate.HasValue)
            {
                _targetDate = cal.SelectedDate.Value;
                LoadReservationData();
            }
        }

        private void CalculateSales(List<Visit> visits)
        {
            // Day totals go to the Today text blocks.
            CalculateSalesForPeriod(visits, TxtTodayMenu, TxtTodayOption, TxtTodayTotal);
        }

        /// <summary>
        /// The total is the sum of visit prices. The menu and option sums are rebuilt from each
        /// visit's comma-separated Menu string at current master prices with per-item discounts, so
        /// the three figures need not add up.
        /// </summary>
        private void CalculateSalesForPeriod(List<Visit> visits, TextBlock txtMenu, TextBlock txtOption, TextBlock txtTotal)
        {
            int totalSales = 0;
            int menuSales = 0;
            int optionSales = 0;

            // 施術金額およびメニュー・オプション売上の集計
            foreach (var v in visits)
            {
                totalSales += v.Price;

                // A visit without a Menu still counts toward the total.
                if (string.IsNullOrEmpty(v.Menu)) continue;

                // Empty entries from doubled commas are dropped. Names are not trimmed, so an
                // entry must match a master name exactly.
                var items = v.Menu.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                
                foreach (var name in items)
                {
                    string lookupName = name;
                    int discount = 0;
                    int discountUnit = 0;

                    if (name.Contains("<%"))
                    {
                        int start = name.IndexOf("<%");
                        int end = name.IndexOf(">", start);
                        // The tag is used only if a closing bracket follows the opening marker;
                        // otherwise the whole entry is looked up as a name.
                        if (end > start)
                        {
                            // The two characters of "<%" are skipped, so "カット<%500>" gives
                            // lookupName "カット" and inner "500". A "%" inside inner, as in
                            // "カット<%10%>", switches to percentage mode and is stripped before the
                            // number is parsed.
                            string inner = name.Substring(start + 2, end - start - 2);
                            if (inner.Contains("%"))
                            {
                                discountUnit = 1;
                                inner = inner.Replace("%", "");
                            }
                            // An unparsable number leaves discount at 0, so the full price is
                            // used.
                            int.TryParse(inner, out discount);
                            lookupName = name.Substring(0, start);
                        }
                    }

                    // 商品マスタから検索
                    var mItem = _menus.FirstOrDefault(m => m.Name == lookupName);
                    if (mItem != null)
                    {
                        // A name found in neither list adds nothing to either sum.
                        menuSales += ApplyDiscount(mItem.Price, discount, discountUnit);
                    }
                    else
                    {
                        var oItem = _optionMenus.FirstOrDefault(o => o.Name == lookupName);
                        if (oItem != null)
                        {
                            optionSales += ApplyDiscount(oItem.Price, discount, discountUnit);
                        }
                    }
                }
            }

            // N0 formats with group separators and no decimals.
            txtMenu.Text = $"¥{menuSales:N0}";
            txtOption.Text = $"¥{optionSales:N0}";
            txtTotal.Text = $"¥{totalSales:N0}";
        }

        /// <summary>
        /// With unit 1, discount is a percentage off: 5000 with 20 gives 5000 * 0.8 = 4000,
        /// truncated to int. Any other unit subtracts discount as a flat amount: 5000 with 15
        /// gives 4985. Zero returns the base price unchanged.
        /// </summary>
        private int ApplyDiscount(int basePrice, int discount, int discountUnit)
        {
            if (discount == 0) return basePrice;
            if (discountUnit != 1) return basePrice - discount;
            return (int)(basePrice * ((100 - discount) / 100.0));
        }
    }
}
