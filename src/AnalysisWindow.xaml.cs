/*
 * Shows sales analysis for a period chosen in the period combo box: a whole month, a whole year,
 * or one half of either. The menu, product and staff master lists are loaded once at construction.
 * Each period change, Prev/Next step or Today click updates targetDate, relabels the period and
 * calls RefreshData. RefreshData fetches visits by month or year, filters them to the requested
 * half, fills the summary grid by day or by month, and totals sales, the payment split, the
 * menu/product split and the item and staff rankings. Menu and product amounts come from
 * CalculateSalesBreakdown, which keeps stored splits when present and otherwise estimates them
 * from the visit's item list at master prices.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Posmin
{
    public partial class AnalysisWindow : Window
    {
        /// <summary>
        /// Master lists are matched by exact item name in CalculateSalesBreakdown to look up
        /// prices, so they must be loaded before RefreshData first runs.
        /// </summary>
        private List<Item> localMenuItems;
        private List<Item> localProdItems;
        /// <summary>
        /// Seeds the staff ranking with one row per staff id and resolves a ranking row back to a
        /// staff id on double-click.
        /// </summary>
        private List<Staff> localStaffs;
        
        // Current State
        private DateTime targetDate;

        public AnalysisWindow()
        {
            InitializeComponent();
            targetDate = DateTime.Today;
            
            // Order matters: master data must exist before RefreshData prices items, and
            // targetDate must be set before the label and data are formatted from it.
            LoadAllMasterData();
            UpdatePeriodLabel();
            RefreshData();
        }

        private void LoadAllMasterData()
        {
            // A. 店舗情報（メニュー内容・商品名）をDBから取得
            localMenuItems = Database.GetItems(Strings.MenuItemType, false, true);
            localProdItems = Database.GetItems(Strings.ProdItemType, false, true);
            localStaffs = Database.GetStaffs();
        }

        // --- Switch Events ---
        private void CmbPeriod_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // While the named controls do not exist yet, nothing is refreshed; the constructor's
            // own calls produce the first display.
            if (txtPeriod != null) // 初期化時のnullチェック
            {
                UpdatePeriodLabel();
                RefreshData();
            }
        }

        private void LstStaffRanking_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (lstStaffRanking.SelectedItem is StaffRanking r)
            {
                // Staff are matched by display name, so with duplicate names the first wins. A row
                // created for an id outside localStaffs carries a placeholder name and opens a
                // detail window only if a staff member has that same name.
                var staff = localStaffs.FirstOrDefault(s => s.Name == r.Name);
                // The detail window always receives targetDate's month key, even when a year-based
                // view is selected.
                if (staff != null) new StaffSalesDetailWindow(staff.Id, staff.Name, targetDate.ToString(Strings.MonthKeyFormat)).ShowDialog();
            }
        }

        private bool IsMonthView()
        {
            // Indices 0, 2 and 3 are month-based (full, first half, latter half) and 1, 4 and 5
            // are year-based, matching the cases in UpdatePeriodLabel and RefreshData.
            return cmbPeriod.SelectedIndex == 0 || cmbPeriod.SelectedIndex == 2 || cmbPeriod.SelectedIndex == 3;
        }

        private void BtnPrev_Click(object sender, RoutedEventArgs e)
        {
            // In half-month views the step is a whole month, so the same half of the neighbouring
            // month is shown. AddMonths clamps the day, e.g. Mar 31 minus one month gives Feb 28
            // or 29.
            if (IsMonthView()) targetDate = targetDate.AddMonths(-1);
            else targetDate = targetDate.AddYears(-1);
            UpdatePeriodLabel();
            RefreshData();
        }

        private void BtnNext_Click(object sender, RoutedEventArgs e)
        {
            if (IsMonthView()) targetDate = targetDate.AddMonths(1);
            else targetDate = targetDate.AddYears(1);
            UpdatePeriodLabel();
            RefreshData();
        }

        private void BtnToday_Click(object sender, RoutedEventArgs e)
        {
            targetDate = DateTime.Today;
            UpdatePeriodLabel();
            RefreshData();
        }

        private void UpdatePeriodLabel()
        {
            // Any index outside 0–5 leaves the label unchanged.
            switch (cmbPeriod.SelectedIndex)
            {
                case 0: txtPeriod.Text = targetDate.ToString(Strings.YearMonthFormat); break;
                case 1: txtPeriod.Text = targetDate.ToString(Strings.YearFormat); break;
                case 2: txtPeriod.Text = targetDate.ToString(Strings.UpperHalfMonthFormat); break;
                case 3: txtPeriod.Text = targetDate.ToString(Strings.LatterHalfMonthFormat); break;
                case 4: txtPeriod.Text = targetDate.ToString(Strings.FirstHalfYearFormat); break;
                case 5: txtPeriod.Text = targetDate.ToString(Strings.SecondHalfYearFormat); break;
            }
        }

        // --- Main Logic ---
        private void RefreshData()
        {
            List<Visit> visits = new List<Visit>();
            int viewMode = cmbPeriod.SelectedIndex;

            // Month views fetch the whole month once and then narrow it to days 1–15 or 16–end,
            // the same range that is passed to FillDailyGrid, so the totals and the grid agree.
            if (IsMonthView())
            {
                visits = Database.GetVisitsByMonth(targetDate.ToString(Strings.MonthKeyFormat));
                
                if (viewMode == 0) 
                {
                    txtAnalysisTitle.Text = targetDate.ToString(Strings.AnalysisTitleMonthFormat) + Strings.AnalysisTitleMonth;
                    FillDailyGrid(visits, targetDate.Year, targetDate.Month, 1, DateTime.DaysInMonth(targetDate.Year, targetDate.Month));
                }
                else if (viewMode == 2) // Upper Half
                {
                    // DateTime.Parse throws on a VisitDate it cannot read, which aborts the whole
                    // refresh.
                    visits = visits.Where(v => DateTime.Parse(v.VisitDate).Day <= 15).ToList();
                    txtAnalysisTitle.Text = targetDate.ToString(Strings.AnalysisTitleMonthFormat) + Strings.AnalysisTitleUpperHalfMonth;
                    FillDailyGrid(visits, targetDate.Year, targetDate.Month, 1, 15);
                }
                else if (viewMode == 3) // Latter Half
                {
                    visits = visits.Where(v => DateTime.Parse(v.VisitDate).Day >= 16).ToList();
                    txtAnalysisTitle.Text = targetDate.ToString(Strings.AnalysisTitleMonthFormat) + Strings.AnalysisTitleLatterHalfMonth;
                    // The latter half runs to the month's real last day, e.g. 16–28 for Feb 2023
                    // and 16–31 for January.
                    int days = DateTime.DaysInMonth(targetDate.Year, targetDate.Month);
                    FillDailyGrid(visits, targetDate.Year, targetDate.Month, 16, days);
                }
            }
            else
            {
                // Year views work the same way: the whole year is fetched, then filtered to months
                // 1–6 or 7–12 to match the FillMonthlyGrid range.
                visits = Database.GetVisitsByYear(targetDate.ToString(Strings.YearKeyFormat));
                if (viewMode == 1)
                {
                    txtAnalysisTitle.Text = targetDate.ToString(Strings.YearFormat) + Strings.AnalysisTitleYear;
                    FillMonthlyGrid(visits, 1, 12);
                }
                else if (viewMode == 4) // 1st Half
                {
                    visits = visits.Where(v => DateTime.Parse(v.VisitDate).Month <= 6).ToList();
                    txtAnalysisTitle.Text = targetDate.ToString(Strings.YearFormat) + Strings.AnalysisTitleFirstHalfYear;
                    FillMonthlyGrid(visits, 1, 6);
                }
                else if (viewMode == 5) // 2nd Half
                {
                    visits = visits.Where(v => DateTime.Parse(v.VisitDate).Month >= 7).ToList();
                    txtAnalysisTitle.Text = targetDate.ToString(Strings.YearFormat) + Strings.AnalysisTitleLatterHalfYear;
                    FillMonthlyGrid(visits, 7, 12);
                }
            }

            // 集計結果表示
            int totalSales = 0;
            int visitCount = visits.Count;
            int totalMenuSales = 0;
            int totalProducts = 0;

            // The payment split is accumulated in long while totalSales uses int.
            long otherPaymentAmount = 0;
            long paypayAmount = 0;

            Dictionary<string, ItemRanking> itemRankingMap = new Dictionary<string, ItemRanking>();
            Dictionary<int, StaffRanking> staffRankingMap = new Dictionary<int, StaffRanking>();
            // Every known staff member starts with zero totals so visits can be added by id. Rows
            // still at zero are dropped by the filter before display.
            foreach (var s in localStaffs)
            {
                staffRankingMap[s.Id] = new StaffRanking { Name = s.Name };
            }
            // Visits with staff id 0 get a named row unless a real staff member already uses id 0.
            if (!staffRankingMap.ContainsKey(0))
            {
                staffRankingMap[0] = new StaffRanking { Name = Strings.UnknownStaffName };
            }

            foreach (var v in visits)
            {
                totalSales += v.Price;
                
                // 支払方法の内訳集計
                try
                {
                    // Any method other than the exact PayPay constant, null included, counts as
                    // other; the catch also sends a failing comparison to other, so each visit's
                    // price lands in exactly one bucket.
                    if (v.PaymentMethod == Strings.PayPayPaymentMethod) paypayAmount += v.Price;
                    else otherPaymentAmount += v.Price;
                }
                catch { otherPaymentAmount += v.Price; }

                int mSales, pSales;
                // Passing itemRankingMap makes this pass also count items. CalculateSummary passes
                // null, so the grid pass does not count them twice.
                CalculateSalesBreakdown(v, out mSales, out pSales, itemRankingMap);
                totalMenuSales += mSales;
                totalProducts += pSales;

                // スタッフランキング集計
                if (!staffRankingMap.ContainsKey(v.StaffId))
                {
                    // Each unseen id outside the master gets its own row, so two deleted staff ids
                    // show as two separate rows with the same name.
                    staffRankingMap[v.StaffId] = new StaffRanking { Name = Strings.InactiveStaffName }; // Temporary/Deleted
                }
                staffRankingMap[v.StaffId].Sales += v.Price;
                staffRankingMap[v.StaffId].Count++;
                staffRankingMap[v.StaffId].MenuSales += mSales;
                staffRankingMap[v.StaffId].ProdSales += pSales;
            }

            // フォーマット
            txtTotalAmount.Text = Strings.PricePrefix + $"{totalSales:#,0}";
            txtOtherAmount.Text = Strings.PricePrefix + $"{otherPaymentAmount:#,0}";
            txtPayPayAmount.Text = Strings.PricePrefix + $"{paypayAmount:#,0}";
            txtMenuAmount.Text = Strings.PricePrefix + $"{totalMenuSales:#,0}";
            txtProdAmount.Text = Strings.PricePrefix + $"{totalProducts:#,0}";
            txtVisitors.Text = visitCount + Strings.VisitorUnit;
            
            if (visitCount > 0)
            {
                // Integer division truncates, e.g. 1,000 over 3 visits shows 333.
                txtAverage.Text = Strings.AveragePrefix + $"{(totalSales / visitCount):#,0}";
            }
            else
            {
                txtAverage.Text = Strings.NoAverage;
            }

            // ランキング表示
            var itemRankingList = itemRankingMap.Values
                .OrderByDescending(x => x.Count)
                .ThenByDescending(x => x.EstimatedSales)
                .ToList();
            // Items are ranked by how often they appear, with ties broken by estimated sales.
            // Names found in neither master keep EstimatedSales 0.
            lstRanking.ItemsSource = itemRankingList;

            var staffRankingList = staffRankingMap.Values
                .Where(x => x.Sales > 0 || x.Count > 0)
                .OrderByDescending(x => x.Sales)
                .ToList();
            // Only staff with sales or visits in the period are listed, highest sales first.
            lstStaffRanking.ItemsSource = staffRankingList;
        }

        private void FillDailyGrid(List<Visit> visits, int year, int month, int startDay, int endDay)
        {
            List<SalesRow> rows = new List<SalesRow>();
            for (int d = startDay; d <= endDay; d++)
            {
                // Days are matched by exact string, so a visit lands in its row only if VisitDate
                // is stored in this zero-padded form, e.g. 2024-03-05.
                string dayStr = $"{year}-{month:D2}-{d:D2}";
                var dayVisits = visits.Where(v => v.VisitDate == dayStr).ToList();
                rows.Add(CalculateSummary(dayVisits, $"{d}" + Strings.DayUnit));
            }
            dgSummary.ItemsSource = rows;
        }

        private void FillMonthlyGrid(List<Visit> visits, int startMonth, int endMonth)
        {
            List<SalesRow> rows = new List<SalesRow>();
            for (int m = startMonth; m <= endMonth; m++)
            {
                string mStr = $"{targetDate.Year}-{m:D2}";
                // A visit matches a month by its "year-month" prefix, with the year always taken
                // from targetDate.
                var mVisits = visits.Where(v => v.VisitDate.StartsWith(mStr)).ToList();
                rows.Add(CalculateSummary(mVisits, $"{m}" + Strings.MonthUnit));
            }
            dgSummary.ItemsSource = rows;
        }

        private SalesRow CalculateSummary(List<Visit> subset, string label)
        {
            // TotalAmount sums Price while the menu and product amounts come from the breakdown.
            int total = subset.Sum(v => v.Price);
            int count = subset.Count;
            
            int mSales = 0;
            int pSales = 0;
            foreach (var v in subset)
            {
                int m, p;
                CalculateSalesBreakdown(v, out m, out p, null);
                mSales += m; pSales += p;
            }

            return new SalesRow 
            { 
                DateLabel = label, 
                Count = count, 
                TotalAmount = total, 
                MenuAmount = mSales, 
                ProdAmount = pSales 
            };
        }

        /// <summary>
        /// 売上内訳を計算（メニュー vs 物販）
        /// マスタ照合 + 割引表記 を使用してより正確に計算
        /// </summary>
        private void CalculateSalesBreakdown(Visit v, out int menu, out int prod, Dictionary<string, ItemRanking> rankingMap)
        {
            // Stored splits are the result whenever either one is positive or Price is zero.
            // Estimation replaces them only otherwise, though items are still counted for the
            // ranking either way.
            menu = v.MenuSales;
            prod = v.ProdSales;

            bool hasData = menu > 0 || prod > 0 || v.Price == 0;

            // メニュー内容がない場合
            if (string.IsNullOrEmpty(v.Menu))
            {
                // With no item list, a priced visit that has no stored split counts entirely as
                // menu sales.
                if (!hasData && v.Price > 0) menu = v.Price;
                return;
            }

            // Items are separated by ComboDelimiter, and empty entries are dropped.
            string[] items = v.Menu.Split(new[] { Strings.ComboDelimiter }, StringSplitOptions.RemoveEmptyEntries);
            int estimatedMenuSales = 0;
            int estimatedProdSales = 0;

            foreach (var rawName in items)
            {
                string itemName = rawName;
                int discountVal = 0;
                int discountType = 0; // Fixed

                // A discount suffix is parsed from the text between the open and close markers;
                // the extracted text starts two characters after the open marker's position. A
                // percent marker makes it a percentage. Text that cannot be parsed leaves 0, which
                // means no discount.
                if (itemName.Contains(Strings.DiscountOpenParenthPart))
                {
                    int openParenth = itemName.IndexOf(Strings.DiscountOpenParenthPart);
                    int closeParenth = itemName.IndexOf(Strings.DiscountCloseParenthPart, openParenth);
                    if (closeParenth > openParenth)
                    {
                        string content = itemName.Substring(openParenth + 2, closeParenth - openParenth - 2);
                        if (content.Contains(Strings.DiscountPercentPart))
                        {
                            discountType = 1;
                            content = content.Replace(Strings.DiscountPercentPart, "");
                        }
                        int.TryParse(content, out discountVal);
                        // The name is cut before the marker, so discounted and undiscounted sales
                        // of one item share a ranking entry and a master lookup.
                        itemName = itemName.Substring(0, openParenth);
                    }
                }

                // ランキング用加算
                if (rankingMap != null)
                {
                    if (!rankingMap.ContainsKey(itemName)) rankingMap[itemName] = new ItemRanking { Name = itemName };
                    rankingMap[itemName].Count++;
                }

                // マスタ照合
                Item menuItem = localMenuItems.FirstOrDefault(x => x.Name == itemName);
                if (menuItem != null)
                {
                    int itemTotal = CalculateDiscountedPrice(menuItem.Price, discountVal, discountType);
                    estimatedMenuSales += itemTotal;
                    if (rankingMap != null) rankingMap[itemName].EstimatedSales += itemTotal;
                }
                else
                {
                    Item prodItem = localProdItems.FirstOrDefault(x => x.Name == itemName);
                    if (prodItem != null)
                    {
                        int itemTotal = CalculateDiscountedPrice(prodItem.Price, discountVal, discountType);
                        estimatedProdSales += itemTotal;
                        if (rankingMap != null) rankingMap[itemName].EstimatedSales += itemTotal;
                    }
                    // どちらにも見つからない場合は推計から漏れる（最終調整で補完）
                }
            }

            // 最終調整
            if (!hasData)
            {
                int combinedEstimate = estimatedMenuSales + estimatedProdSales;
                // The estimate is reconciled to the real price. Example: Price 5,000 with a menu
                // estimate of 3,000 and a product estimate of 1,500 gives a diff of 500, so the
                // result is menu 3,500 and product 1,500. A negative diff lowers menu instead.
                if (combinedEstimate != v.Price)
                {
                    int diff = v.Price - combinedEstimate;
                    // 差分はメニュー側に寄せる（割引やポイント使用の誤差吸収）
                    estimatedMenuSales += diff;
                }
                menu = estimatedMenuSales;
                prod = estimatedProdSales;
            }
        }

        private int CalculateDiscountedPrice(int originalPrice, int discountVal, int discountType)
        {
            // A zero discount returns the list price unchanged, whatever the type.
            if (discountVal == 0) return originalPrice;

            if (discountType == 1) // Percent
            {
                // The percent case truncates toward zero: 999 at 15 gives 849.15, which becomes
                // 849.
                return (int)(originalPrice * ((100 - discountVal) / 100.0));
            }
            else // Fixed
            {
                // The fixed case subtracts directly, e.g. 3,000 with 500 off gives 2,500.
                return originalPrice - discountVal;
            }
        }
    }

    /// <summary>
    /// One grid row per day or month: Count is the number of visits, TotalAmount the sum of Price,
    /// and the menu and product amounts come from CalculateSalesBreakdown.
    /// </summary>
    public class SalesRow
    {
        public string DateLabel { get; set; }
        public int Count { get; set; }
        public int MenuAmount { get; set; }
        public int ProdAmount { get; set; }
        public int TotalAmount { get; set; }
    }

    /// <summary>
    /// Count increases once per appearance in a visit's item list; EstimatedSales adds only items
    /// priced from a master list.
    /// </summary>
    public class ItemRanking
    {
        public string Name { get; set; }
        public int Count { get; set; }
        public int EstimatedSales { get; set; }
    }

    /// <summary>
    /// Per-staff totals for the period. Menu and product sales come from the same breakdown as the
    /// overall totals.
    /// </summary>
    public class StaffRanking
    {
        public string Name { get; set; }
        public int Count { get; set; }
        public int Sales { get; set; }
        public int MenuSales { get; set; }
        public int ProdSales { get; set; }
    }
}
