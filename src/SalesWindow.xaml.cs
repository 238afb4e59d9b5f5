/*
 * Builds or edits one visit's order: customer, staff, time, payment method, and two lists of menu
 * and takeout lines picked from category trees. Both constructors call InitializeWindow, which
 * binds the lists and trees and loads staff and customers. The edit constructor then overwrites
 * those defaults and rebuilds the lines by parsing the visit's stored menu string. Every added
 * line is subscribed to PropertyChanged, so discount edits keep the totals current through
 * UpdateTotal. Saving turns the lines back into that same string, writes through Database, and
 * keeps a Visit copy that the print button hands to the receipt window.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Posmin
{
    public partial class SalesWindow : Window
    {
        /// <summary>
        /// Each line is a fresh Item copy made by its caller, so a discount set on one line never
        /// touches the objects shown in the trees.
        /// </summary>
        private ObservableCollection<Item> currentMenu = new ObservableCollection<Item>();
        private ObservableCollection<Item> takeoutMenu = new ObservableCollection<Item>();
        /// <summary>
        /// Date given by the caller; new visits are saved under it and the receipt data copies it.
        /// </summary>
        private string targetDate;
        /// <summary>
        /// Zero means a new sale; a positive id makes BtnSave_Click update that visit instead of
        /// adding one.
        /// </summary>
        private int targetVisitId = 0;
        /// <summary>
        /// Only the edit constructor sets this; when positive, the history button and an update use
        /// it instead of parsing the combo text.
        /// </summary>
        private int targetCustomerId = 0; // From List Select

        // Receipt Data
        private Visit lastVisit;

        public SalesWindow(string date)
        {
            InitializeComponent();
            targetDate = date;
            this.Title = Texts.SalesWindowTitlePrefix + targetDate + Texts.ParserEnd;
            // A walk-in sale is timed now: an empty time would not parse on the main timeline.
            TxtTime.Text = DateTime.Now.ToString(AppConstants.TimeFormat);
            InitializeWindow();
        }

        public SalesWindow(string date, Visit visit)
        {
            InitializeComponent();
            targetDate = date;
            targetVisitId = visit.Id;
            targetCustomerId = visit.CustomerId;
            this.Title = Texts.EditWindowTitlePrefix + visit.CustomerName + Texts.EditWindowTitleSuffix;

            // This runs before the fields below are filled because it resets CmbStaff to its first
            // entry and replaces the customer source; setting SelectedValue afterwards keeps the
            // visit's own staff.
            InitializeWindow();

            CmbCustomer.Text = visit.CustomerName;
            // The customer of an existing visit cannot be changed here; save reuses
            // targetCustomerId.
            CmbCustomer.IsEnabled = false;
            TxtTime.Text = visit.VisitTime;
            CmbStaff.SelectedValue = visit.StaffId;
            if (visit.PaymentMethod == Texts.PaymentCard) RdoCard.IsChecked = true;
            else RdoCash.IsChecked = true;

            if (!string.IsNullOrEmpty(visit.Menu))
            {
                // Ids and prices come from the current item records, not the stored visit, so a
                // line is restored at today's price; the discount is the only value read from the
                // string.
                var items = Database.GetItems(Texts.ItemTypeMenu, false, true);
                var takeouts = Database.GetItems(Texts.ItemTypeTakeOut, false, true);

                // Each entry is an item name, optionally followed by a discount block between the
                // parser markers, in the format BtnSave_Click writes.
                string[] itemRaw = visit.Menu.Split(new[] { Texts.ItemSeparator }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var raw in itemRaw)
                {
                    // Parse Discount
                    int d = 0;
                    int du = 0; 
                    string cleanName = raw;

                    if (raw.Contains(Texts.ParserStart))
                    {
                        int pStart = raw.IndexOf(Texts.ParserStart);
                        int pEnd = raw.IndexOf(Texts.ParserEnd, pStart);
                        // Only a closing marker after the opening one counts; otherwise the whole
                        // entry is the name and no discount applies.
                        if (pEnd > pStart)
                        {
                            // The digits start two characters after the opening marker. A rate
                            // indicator in that text sets the unit to 1 and is removed before
                            // parsing, and a value that fails to parse leaves the discount at 0.
                            string dStr = raw.Substring(pStart + 2, pEnd - pStart - 2);
                            if (dStr.Contains(Texts.IndicatorRate)) { du = 1; dStr = dStr.Replace(Texts.IndicatorRate, ""); }
                            
                            int.TryParse(dStr, out d);
                            cleanName = raw.Substring(0, pStart);
                        }
                    }

                    // Menu items are matched first, so a name found in both lists comes back as a
                    // menu line; a name found in neither is dropped without notice.
                    var matchMenu = items.FirstOrDefault(i => i.Name == cleanName);
                    if (matchMenu != null) AddMenuItem(new Item { Id = matchMenu.Id, Name = matchMenu.Name, Price = matchMenu.Price, Type = Texts.ItemTypeMenu, Discount = d, DiscountUnit = du });
                    else
                    {
                        var matchTakeout = takeouts.FirstOrDefault(i => i.Name == cleanName);
                        if (matchTakeout != null) AddTakeoutItem(new Item { Id = matchTakeout.Id, Name = matchTakeout.Name, Price = matchTakeout.Price, Type = Texts.ItemTypeTakeOut, Discount = d, DiscountUnit = du });
                    }
                }
            }
        }

        private void InitializeWindow()
        {
            // Bind ItemsSources
            LstCurrentMenu.ItemsSource = currentMenu;
            LstTakeout.ItemsSource = takeoutMenu;
            
            // Load Customer List for Dropdown
            CmbCustomer.ItemsSource = Database.GetCustomerListForDisplay();

            var staffs = Database.GetStaffs();
            CmbStaff.ItemsSource = staffs;
            // This defaults to the first staff member, and the edit constructor replaces it
            // afterwards.
            CmbStaff.SelectedIndex = 0;

            var menus = Database.GetItems(Texts.ItemTypeMenu, true, true);
            var takeouts = Database.GetItems(Texts.ItemTypeTakeOut, true, true);

            // Create Category -> SortOrder Map for Sorting
            var menuCatOrder = Database.GetCategorySortOrder(Texts.ItemTypeMenu);
            var takeoutCatOrder = Database.GetCategorySortOrder(Texts.ItemTypeTakeOut);

            // Items with no category are grouped under the Other type name instead of forming a
            // group with an empty or null name.
            foreach(var m in menus) {
                if (string.IsNullOrEmpty(m.Category)) m.Category = Texts.ItemTypeOther;
            }

            // Groups follow the stored category sort order. A category missing from that map gets
            // 9999 and falls after all mapped ones, and ties are broken by name; orders {A:2, B:1}
            // and an unmapped C give B, A, C.
            var menuGroups = menus.GroupBy(i => i.Category)
                .OrderBy(g => menuCatOrder.ContainsKey(g.Key) ? menuCatOrder[g.Key] : 9999)
                .ThenBy(g => g.Key)
                .Select(g => new CategoryGroup { CategoryName = g.Key, Items = g.ToList() })
                .ToList();
            TvMenu.ItemsSource = menuGroups;
            
            foreach(var m in takeouts) {
                if (string.IsNullOrEmpty(m.Category)) m.Category = Texts.ItemTypeOther;
            }
            var takeoutGroups = takeouts.GroupBy(i => i.Category)
                .OrderBy(g => takeoutCatOrder.ContainsKey(g.Key) ? takeoutCatOrder[g.Key] : 9999)
                .ThenBy(g => g.Key).Select(g => new CategoryGroup { CategoryName = g.Key, Items = g.ToList() })
                .ToList();
            TvTakeout.ItemsSource = takeoutGroups;
            
            // A new sale starts with zero totals; in edit mode each restored line recomputes them
            // again.
            UpdateTotal();
        }

        /// <summary>
        /// A click that lands inside a TreeViewItem keeps normal selection; any other click in a
        /// tree clears the selection flags in both trees.
        /// </summary>
        private void TreeView_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DependencyObject? depObj = e.OriginalSource as DependencyObject;
            if (depObj != null)
            {
                if (FindAncestor<TreeViewItem>(depObj) != null) return;
            }

            ResetTreeViewSelection(TvMenu);
            ResetTreeViewSelection(TvTakeout);
        }

        /// <summary>
        /// The walk up the visual tree starts at the element itself, so the clicked element counts
        /// as its own ancestor; it returns null at the root.
        /// </summary>
        private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
        {
            while (current != null && current is not T) current = VisualTreeHelper.GetParent(current);
            return current as T;
        }

        private void ResetTreeViewSelection(TreeView tv)
        {
            // Selection is cleared on the bound group and item objects, not on the TreeView, so
            // this acts only when the source is a list of CategoryGroup.
            if (tv.ItemsSource is IEnumerable<CategoryGroup> groups)
            {
                foreach (var g in groups)
                {
                    g.IsSelected = false; // Deselect Category
                    foreach (var i in g.Items)
                    {
                        i.IsSelected = false; // Deselect Items
                    }
                }
            }
        }

        private void BtnViewCustomerHistory_Click(object sender, RoutedEventArgs e)
        {
            int cid = -1;
            
            if (targetCustomerId > 0)
            {
                cid = targetCustomerId;
            }
            
            // The id comes from the edited visit first, then from a number before the display
            // separator, then from an exact name match, and finally from a match with the two
            // ChoonpyoHyphen and ChoonpyoTilde marks removed from both names.
            if (cid <= 0)
            {
                string name = CmbCustomer.Text.Trim();
                if (string.IsNullOrWhiteSpace(name)) { MessageBox.Show(Texts.MsgCustomerNameEmpty); return; }

                if (name.Contains(Texts.DisplayFormatSeparator))
                {
                    // A prefix that is not a number leaves cid at 0, which ends in the no-data
                    // message.
                    int.TryParse(name.Split(new[] { Texts.DisplayFormatSeparator }, StringSplitOptions.None)[0], out cid);
                }
                else
                {
                    var customers = Database.GetCustomers();
                    var found = customers.FirstOrDefault(c => c.Name == name);
                    if (found == null)
                    {
                        string normalized = name.Replace(Texts.ChoonpyoHyphen, Texts.EmptyString).Replace(Texts.ChoonpyoTilde, Texts.EmptyString);
                        found = customers.FirstOrDefault(c => c.Name.Replace(Texts.ChoonpyoHyphen, Texts.EmptyString).Replace(Texts.ChoonpyoTilde, Texts.EmptyString) == normalized);
                    }
                    if (found != null) cid = found.Id;
                }
            }

            if (cid > 0)
            {
                // The history window opens modally, so this window waits until it closes.
                new CustomerWindow(cid).ShowDialog();
            }
            else
            {
                MessageBox.Show(Texts.MsgCustomerNoData(CmbCustomer.Text));
            }
        }

        private void LstCurrentMenu_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The item added is the one selected in the menu tree, not the clicked list row. A
            // category node or no selection adds nothing, and the copy starts without a discount.
            if (TvMenu.SelectedItem is Item selected)
            {
                AddMenuItem(new Item { Id = selected.Id, Name = selected.Name, Price = selected.Price, Type = Texts.ItemTypeMenu });
            }
        }

        private void LstTakeout_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (TvTakeout.SelectedItem is Item selected)
            {
                AddTakeoutItem(new Item { Id = selected.Id, Name = selected.Name, Price = selected.Price, Type = Texts.ItemTypeTakeOut });
            }
        }

        /// <summary>
        /// This subscription keeps the totals current when a line's discount changes; the remove
        /// handlers unsubscribe before dropping the item.
        /// </summary>
        private void AddMenuItem(Item item)
        {
            // Subscribe to PropertyChanged to update total
            item.PropertyChanged += Item_PropertyChanged;
            currentMenu.Add(item);
            UpdateTotal();
        }

        private void AddTakeoutItem(Item item)
        {
            item.PropertyChanged += Item_PropertyChanged;
            takeoutMenu.Add(item);
            UpdateTotal();
        }

        private void Item_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
           // Only FinalPrice changes matter, because every total is a sum of FinalPrice.
           if (e.PropertyName == nameof(Item.FinalPrice)) UpdateTotal();
        }

        private void BtnRemove_Click(object sender, RoutedEventArgs e)
        {
            // The button's DataContext is the row's Item, so a line can be removed without being
            // selected first.
            if (sender is Button btn && btn.DataContext is Item item)
            {
                item.PropertyChanged -= Item_PropertyChanged;
                currentMenu.Remove(item);
                UpdateTotal();
            }
        }

        private void BtnRemoveTakeout_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is Item item)
            {
                item.PropertyChanged -= Item_PropertyChanged;
                takeoutMenu.Remove(item);
                UpdateTotal();
            }
        }

        private void BtnApplyMenuDiscount_Click(object sender, RoutedEventArgs e)
        {
            // Non-numeric input is ignored. The same value and unit go to every current line and
            // replace any per-line discount; lines added later start without one.
            if (int.TryParse(TxtMenuDiscount.Text, out int val))
            {
                int unit = CmbMenuDiscountUnit.SelectedIndex; // 0: Amount, 1: Rate
                foreach (var item in currentMenu)
                {
                    // Any FinalPrice change these assignments raise reaches UpdateTotal through
                    // Item_PropertyChanged.
                    item.DiscountUnit = unit;
                    item.Discount = val;
                }
            }
        }

        private void BtnApplyTakeoutDiscount_Click(object sender, RoutedEventArgs e)
        {
            // This works like the menu version, but for takeout lines and their own unit selector.
            if (int.TryParse(TxtTakeoutDiscount.Text, out int val))
            {
                int unit = CmbTakeoutDiscountUnit.SelectedIndex;
                foreach (var item in takeoutMenu)
                {
                    item.DiscountUnit = unit;
                    item.Discount = val;
                }
            }
        }

        private void UpdateTotal()
        {
            // The sums use FinalPrice, so discounts are already applied.
            int menuTotal = currentMenu.Sum(i => i.FinalPrice);
            TxtMenuTotal.Text = $"{Texts.CurrencyUnit}{menuTotal:#,0}";

            int takeoutTotal = takeoutMenu.Sum(i => i.FinalPrice);
            TxtTakeoutTotal.Text = $"{Texts.CurrencyUnit}{takeoutTotal:#,0}";

            int grand = menuTotal + takeoutTotal;
            TxtGrandTotal.Text = $"{Texts.CurrencyUnit}{grand:#,0}";

            // The config is read on every recompute, so a changed tax rate shows on the next line
            // edit.
            var conf = Database.GetConfig();
            if (grand > 0 && conf.TaxRate > 0)
            {
                // Prices include tax, so the tax share is grand × rate / (100 + rate), truncated;
                // 1,100 at rate 10 gives 100.
                int vatAmount = (int)(grand * conf.TaxRate / (100.0 + conf.TaxRate));
                TxtSalesTax.Text = $"{Texts.InfoVatIncluded}{vatAmount:#,0}{Texts.ParserEnd}";
            }
            else
            {
                // A zero total or a zero rate shows the exempt text instead of an amount.
                TxtSalesTax.Text = Texts.SalesTaxExempt;
            }
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Concat is lazy, so both lists are read as they stand at each use below.
                var allItems = currentMenu.Concat(takeoutMenu);
                if (!allItems.Any()) { MessageBox.Show(Texts.MsgOrderEmpty); return; }

                // The totals are computed again here from the lines, not read from the text
                // blocks.
                int menuTotal = currentMenu.Sum(i => i.FinalPrice);
                int takeoutTotal = takeoutMenu.Sum(i => i.FinalPrice);
                int totalPrice = menuTotal + takeoutTotal;
                
                string time = TxtTime.Text;
                int staffId = 0;
                // With no staff selected, the id stays 0.
                if (CmbStaff.SelectedItem is Staff s) staffId = s.Id;

                var itemConvert = allItems.Select(i => {
                     // Each line is written as its name plus, only for a positive discount, the
                     // opening marker, the value and a closing marker that differs for rates. The
                     // edit constructor parses this back, and a zero discount writes the bare
                     // name.
                     string dStr = i.Discount > 0 ? $"{Texts.ParserStart}{i.Discount}{(i.DiscountUnit == 1 ? Texts.IndicatorRateEnd : Texts.ParserEnd)}" : "";
                     return $"{i.Name}{dStr}";
                });
                string menuStr = string.Join(Texts.ItemSeparator, itemConvert);

                int finalCustomerId = -1;
                string nameToSave = Texts.EmptyString;

                // An edit keeps the original customer id and whatever text the disabled combo
                // shows.
                if (targetVisitId > 0)
                {
                    finalCustomerId = targetCustomerId;
                    nameToSave = CmbCustomer.Text;
                }
                else
                {
                    string input = CmbCustomer.Text.Trim();
                    if (string.IsNullOrWhiteSpace(input))
                    {
                        MessageBox.Show(Texts.MsgInputCustomerNameRequired);
                        return;
                    }

                    nameToSave = input; // Default to text
                    
                    // A list entry carries a numeric id before the display separator. The saved
                    // name is the text after it, cut at the customer menu separator when that
                    // appears after the first character.
                    if (input.Contains(Texts.DisplayFormatSeparator))
                    {
                        var parts = input.Split(new[] { Texts.DisplayFormatSeparator }, StringSplitOptions.None);
                        // A prefix that is not a number keeps -1, so the typed text is saved by
                        // name.
                        if (!int.TryParse(parts[0], out finalCustomerId)) finalCustomerId = -1;
                        else if (parts.Length > 1)
                        {
                            string rightPart = parts[1];
                            int menuIndex = rightPart.IndexOf(Texts.CustomerMenuSeparator);
                            // An index of 0, or no separator at all, keeps the whole trimmed right
                            // part.
                            if (menuIndex > 0)
                            {
                                nameToSave = rightPart.Substring(0, menuIndex).Trim();
                            }
                            else
                            {
                                nameToSave = rightPart.Trim();
                            }
                        }
                    }
                }

                string pMethod = RdoCard.IsChecked == true ? Texts.PaymentCard : Texts.PaymentCash;

                if (targetVisitId > 0)
                {
                    Database.UpdateVisit(targetVisitId, finalCustomerId, staffId, menuStr, totalPrice, menuTotal, takeoutTotal, pMethod);
                    MessageBox.Show(Texts.MsgCustomerUpdateSuccess);
                }
                else
                {
                    // A resolved id saves against that customer with staff and time; otherwise the
                    // typed name goes through AddVisit, which takes no staff id.
                    if (finalCustomerId != -1)
                         Database.AddVisitWithStaff(finalCustomerId, staffId, menuStr, totalPrice, menuTotal, takeoutTotal, time, time, targetDate, pMethod);
                    else
                         Database.AddVisit(nameToSave, menuStr, totalPrice, menuTotal, takeoutTotal, time, targetDate, pMethod);
                         
                    MessageBox.Show(Texts.MsgOrderSaveSuccess);
                }
                
                // Printing is enabled only after a save succeeds, because any exception above
                // jumps straight to the catch.
                BtnPrint.IsEnabled = true;
                
                // The receipt data is built from the values just saved. For a new sale its Id
                // stays 0, because the new visit's id is not read back.
                lastVisit = new Visit { 
                    Id = targetVisitId, 
                    CustomerName = nameToSave, 
                    VisitDate = targetDate, 
                    VisitTime = time, 
                    Menu = menuStr, 
                    Price = totalPrice, 
                    PaymentMethod = pMethod 
                };
            }
            catch (Exception ex)
            {
                // The window stays open with its lines intact, so the user can try again.
                MessageBox.Show(Texts.MsgSaveErrorPrefix + ex.Message);
            }
        }

        /// <summary>
        /// This shows the receipt modally and then closes the sales window; before a save lastVisit
        /// is null and the click does nothing.
        /// </summary>
        private void BtnPrint_Click(object sender, RoutedEventArgs e)
        {
            if (lastVisit != null)
            {
                new ReceiptWindow(lastVisit).ShowDialog();
                this.Close();
            }
        }
    }
}
