/*
 * Builds a one-day sales summary window for the date string it is given. The constructor loads
 * menu items, products and staff, then `AnalyzeData` totals that day's visits by payment method
 * and by menu versus product sales. It also breaks the totals down per staff member and shows the
 * results in text blocks and a staff grid. Visits that lack a menu/product split have one rebuilt
 * from their item text and master prices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Posmin
{
    public partial class DailyAnalysisWindow : Window
    {
        private string _dateStr;
        private List<Item> _menuItems;
        private List<Item> _prodItems;
        private List<Staff> _allStaffs;

        public DailyAnalysisWindow(string dateStr)
        {
            InitializeComponent();
            _dateStr = dateStr;
            // If the string parses as a date, the title uses a Japanese year/month/day format;
            // otherwise the raw string is shown as is.
            if (DateTime.TryParse(dateStr, out DateTime d))
                TxtTitle.Text = $"{d:yyyy年M月d日}の売上分析";
            else
                TxtTitle.Text = dateStr + "の売上分析";

            // Must run before `AnalyzeData`, which reads the item and staff lists filled here.
            LoadMasterData();
            AnalyzeData();
        }

        private void LoadMasterData()
        {
            _menuItems = Database.GetItems(Settings.CatMenu, false, true);
            _prodItems = Database.GetItems(Settings.CatProd, false, true);
            _allStaffs = Database.GetStaffs();
        }

        private void AnalyzeData()
        {
            var visits = Database.GetVisitsForDate(_dateStr);
            
            int totalRev = 0;
            int menuRev = 0;
            int prodRev = 0;
            int totalVisits = visits.Count;
            int cashRev = 0;
            int cardRev = 0;

            // Keyed by staff Id and pre-filled for every staff member, so each visit's counts can
            // be added without creating entries.
            var staffDict = new Dictionary<int, DailyStaffSalesData>();
            
            foreach (var s in _allStaffs)
            {
                staffDict[s.Id] = new DailyStaffSalesData { Name = s.Name };
            }

            foreach (var v in visits)
            {
                totalRev += v.Price;
                
                // Payment Method Aggregation
                try { 
                    // Any method other than `Settings.PayCard` counts as cash, so cash and card
                    // always add up to the total revenue.
                    if (v.PaymentMethod == Settings.PayCard) cardRev += v.Price;
                    else cashRev += v.Price; // Default to cash
                } catch { cashRev += v.Price; }
                
                // When either recorded split is non-zero, both values are used as stored and are
                // not checked against the price.
                int mSales = v.MenuSales;
                int pSales = v.ProdSales;
                
                // If split fields are 0 but price is not, reconstruct
                if (mSales == 0 && pSales == 0 && v.Price > 0)
                {
                    if (!string.IsNullOrEmpty(v.Menu))
                    {
                        var parts = v.Menu.Split(new[] { Settings.Separator }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (var part in parts)
                        {
                            string pName = part;
                            int discount = 0;
                            int discountUnit = 0;
                            
                            // The text between the marker and the suffix is the discount; "10%"
                            // gives unit 1 and value 10, while "10" gives a flat 10 off.
                            if (part.Contains(Settings.DiscountMarker))
                            {
                                int idx = part.IndexOf(Settings.DiscountMarker);
                                int endIdx = part.IndexOf(Settings.DiscountSuffix, idx);
                                if (endIdx > idx)
                                {
                                    // The +2 skips the marker, so this assumes
                                    // Settings.DiscountMarker is two characters long.
                                    string discountStr = part.Substring(idx + 2, endIdx - idx - 2);
                                    if (discountStr.Contains("%"))
                                    {
                                        discountUnit = 1;
                                        discountStr = discountStr.Replace("%", "");
                                    }
                                    // If parsing fails, discount stays 0 and CalcPrice returns
                                    // the full price.
                                    int.TryParse(discountStr, out discount);
                                    pName = part.Substring(0, idx);
                                }
                            }
                            
                            // Menu items are checked first, so a name found in both lists counts
                            // as menu. A name in neither list adds nothing here and is covered by
                            // the adjustment below.
                            var mItem = _menuItems.FirstOrDefault(m => m.Name == pName);
                            if (mItem != null) mSales += CalcPrice(mItem.Price, discount, discountUnit);
                            else
                            {
                                var pItem = _prodItems.FirstOrDefault(p => p.Name == pName);
                                if (pItem != null) pSales += CalcPrice(pItem.Price, discount, discountUnit);
                            }
                        }
                    }
                    
                    // Adjustment for unknown items/rounding
                    int currentSum = mSales + pSales;
                    // For example, with a price of 5000 and rebuilt items summing to 4500, the 500
                    // gap goes to menu sales, so menu plus product equals the price.
                    if (currentSum != v.Price)
                    {
                         int diff = v.Price - currentSum;
                         // Add the difference to menu sales
                         mSales += diff;
                    }
                }

                menuRev += mSales;
                prodRev += pSales;

                // A visit whose staff Id is not in the staff list still counts in the day totals
                // but appears in no grid row.
                if (staffDict.ContainsKey(v.StaffId))
                {
                    staffDict[v.StaffId].Count++;
                    staffDict[v.StaffId].MenuSales += mSales;
                    staffDict[v.StaffId].ProdSales += pSales;
                    staffDict[v.StaffId].TotalSales += v.Price;
                }
            }

            TxtTotalSales.Text = $"¥{totalRev:N0}";
            TxtCash.Text = $"¥{cashRev:N0}";
            TxtCard.Text = $"¥{cardRev:N0}";
            TxtMenuSales.Text = $"¥{menuRev:N0}";
            TxtProdSales.Text = $"¥{prodRev:N0}";
            TxtVisitCount.Text = $"{totalVisits}";

            // Staff with no visits that day are dropped, and the remaining rows are sorted from
            // highest to lowest total sales.
            var list = staffDict.Values.Where(x => x.Count > 0 || x.TotalSales > 0).OrderByDescending(x => x.TotalSales).ToList();
            DgStaff.ItemsSource = list;
        }

        /// <summary>
        /// A `type` of 1 is a percentage: 1000 with a `val` of 15 gives (int)(1000 × 0.85) = 850.
        /// Any other type subtracts a flat amount, so 1000 with a `val` of 15 gives 985.
        /// </summary>
        private int CalcPrice(int original, int val, int type)
        {
            if (val == 0) return original;
            if (type == 1) return (int)(original * ((100 - val) / 100.0));
            return original - val;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }

    /// <summary>
    /// Holds one row of the staff grid, with visit count and sales split for the day.
    /// </summary>
    public class DailyStaffSalesData
    {
        public string Name { get; set; }
        public int Count { get; set; }
        public int MenuSales { get; set; }
        public int ProdSales { get; set; }
        public int TotalSales { get; set; }
    }
}
