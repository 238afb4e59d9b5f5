/*
 * Manages menu and product items in two category trees, loading them from Database, grouping them
 * by category in the stored category order and showing them under CategoryViewModel headers.
 * Selecting an item fills the form and switches it to edit mode through selectedEditId, and Save
 * then inserts or updates and reloads both trees. Expand/collapse state is copied into static
 * dictionaries before each reload and when the window closes. Up/down buttons reorder categories
 * or items in place and write the new order back.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Posmin
{
    public partial class ItemWindow : Window
    {
        public ObservableCollection<CategoryViewModel> MenuCategories { get; set; } = new ObservableCollection<CategoryViewModel>();
        public ObservableCollection<CategoryViewModel> ProdCategories { get; set; } = new ObservableCollection<CategoryViewModel>();

        /// <summary>
        /// Id of the item being edited; 0 means the form is in add-new mode, which Save_Click and
        /// ResetForm rely on.
        /// </summary>
        int selectedEditId;

        // MEMORY FOR EXPANSION STATE
        static Dictionary<string, bool> _menuState = new Dictionary<string, bool>();
        /// <summary>
        /// Both state maps are static and keyed by category name, so expansion choices outlive this
        /// window and apply when a later instance loads its trees.
        /// </summary>
        static Dictionary<string, bool> _prodState = new Dictionary<string, bool>();

        public ItemWindow()
        {
            InitializeComponent();
            this.DataContext = this;
            // Captures expansion state on close, since reloads alone would not record changes made
            // after the last reload.
            this.Closing += (s, e) => SaveAllExpansionStates();
            RefreshData();
        }

        void SaveAllExpansionStates()
        {
            SaveStateToMemory(_menuState, MenuCategories);
            SaveStateToMemory(_prodState, ProdCategories);
        }

        /// <summary>
        /// Adds or overwrites one entry per category; categories with an empty name are skipped,
        /// and entries for categories no longer present are kept.
        /// </summary>
        void SaveStateToMemory(Dictionary<string, bool> memory, ObservableCollection<CategoryViewModel> source)
        {
            foreach (var cat in source)
            {
                if (!string.IsNullOrEmpty(cat.CategoryName))
                {
                    memory[cat.CategoryName] = cat.IsExpanded;
                }
            }
        }

        // --- BACKGROUND DESELECT ---
        void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DependencyObject originalSource = e.OriginalSource as DependencyObject;
            if (originalSource != null)
            {
                // Clicks inside a tree item, text box or button keep the current selection and
                // form; any other click on the window clears both.
                if (FindVisualParent<TreeViewItem>(originalSource) != null ||
                    FindVisualParent<TextBox>(originalSource) != null ||
                    FindVisualParent<Button>(originalSource) != null)
                {
                    return;
                }
            }
            DeselectAll();
            ResetForm();
        }

        /// <summary>
        /// Walks up the visual tree from child, which itself counts, until it finds a T or runs out
        /// of parents, returning null in that case.
        /// </summary>
        static T FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            while (child != null && !(child is T)) child = VisualTreeHelper.GetParent(child);
            return child as T;
        }

        void DeselectAll()
        {
            // Only clears the view-model flags used for highlighting; the tree control's own
            // selection is not changed here.
            foreach (var c in MenuCategories) { c.IsSelected = false; foreach (var i in c.Items) i.IsSelected = false; }
            foreach (var c in ProdCategories) { c.IsSelected = false; foreach (var i in c.Items) i.IsSelected = false; }
        }

        void RefreshData()
        {
            LoadItems("Menu", MenuCategories);
            LoadItems("Product", ProdCategories);
            UpdateCategoryList();
        }

        void LoadItems(string type, ObservableCollection<CategoryViewModel> target)
        {
            Dictionary<string, bool> memory = type == "Menu" ? _menuState : _prodState;
            // State is saved from the current view models before Clear, or every reload would
            // reset all categories to expanded.
            SaveStateToMemory(memory, target);
            target.Clear();

            List<Item> items = Database.GetItems(type, false, false);

            var sortOrder = Database.GetCategorySortOrder(type);

            foreach (var item in items)
            {
                // Items without a category are filed under "Umum" so they still get a group; this
                // changes the Item objects themselves.
                if (string.IsNullOrEmpty(item.Category)) item.Category = "Umum";
            }

            // Categories with a stored order sort by it; a category missing from sortOrder gets
            // 9999 and goes after any with a lower stored value, and ties sort by name. Items keep
            // their loaded order inside each group.
            var groups = items.GroupBy(x => x.Category)
                              .OrderBy(g => sortOrder.ContainsKey(g.Key) ? sortOrder[g.Key] : 9999)
                              .ThenBy(g => g.Key)
                              .ToList();

            // PREPARE TAX CALCULATION
            ShopConfig config = Database.GetConfig();
            // TaxRate is a percentage, so 11 becomes 0.11.
            decimal taxMultiplier = config.TaxRate / 100m;

            // The int cast truncates toward zero: Price 999 at a rate of 10 gives 999 × 1.1 =
            // 1098.9, stored as 1098.
            foreach (var item in items)
            {
                // Calculate Price + Tax
                item.TaxIncludedPrice = (int)(item.Price * (1 + taxMultiplier));
            }

            foreach (var g in groups)
            {
                bool isExpand = true;
                if (memory.ContainsKey(g.Key)) isExpand = memory[g.Key];

                // A category not in memory starts expanded, and IsExpanded is set in the
                // initializer before the header is added to the bound collection.
                var subGroup = new CategoryViewModel() { CategoryName = g.Key, Items = new ObservableCollection<Item>(g), IsExpanded = isExpand };
                target.Add(subGroup);
            }
        }

        // --- TOGGLE (ARCHIVE/RESTORE) ---
        void ToggleStatus_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is Item item)
            {
                // Writes the flipped status along with the item's other current fields, and
                // updates the in-memory item only after the database call returns.
                bool newStatus = !item.IsActive;
                Database.UpdateItem(item.Id, item.Name, item.Price, item.Type, item.Category, newStatus);
                item.IsActive = newStatus;
            }
        }

        // --- SAVE FUNCTION ---
        void Save_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtName.Text)) return; // Basic validation

            // The price must parse as an int, so a value such as "12.5" fails and shows the error
            // message.
            if (int.TryParse(txtPrice.Text, out int p))
            {
                string type = rbMenu.IsChecked == true ? "Menu" : "Product";

                string cat = cmbCategory.Text.Trim();
                // A blank category falls back to "Umum", matching LoadItems.
                if (string.IsNullOrEmpty(cat)) cat = "Umum";

                bool currentActiveStatus = true;
                // An edit keeps the item's active status as found in the loaded trees; if the item
                // cannot be found there, it is saved as active.
                if (selectedEditId != 0)
                {
                    var existingItem = FindItemById(selectedEditId);
                    if (existingItem != null) currentActiveStatus = existingItem.IsActive;
                }

                // Only new items face the trial check, and the count covers the whole Items table,
                // menus and products together, so without a license a sixth row is refused.
                if (selectedEditId == 0)
                {
                    // TRIAL LIMIT CHECK
                    if (!LicenseManager.IsLicensed() && Database.GetTableCount("Items") >= 5)
                    {
                        MessageBox.Show("Versi Trial dibatasi hanya " + 5 + " baris.\nSilakan beli lisensi untuk input item tanpa batas.", "Limit Tercapai", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    Database.SaveItem(txtName.Text, p, type, cat, true);
                }
                else
                {
                    Database.UpdateItem(selectedEditId, txtName.Text, p, type, cat, currentActiveStatus);
                }

                // ResetForm returns the form to add mode first, then RefreshData reloads both
                // trees and the category list.
                ResetForm();
                RefreshData();
            }
            else
            {
                MessageBox.Show("Harga harus berupa angka!");
            }
        }

        Item FindItemById(int id)
        {
            foreach (var cat in MenuCategories) { var i = cat.Items.FirstOrDefault(x => x.Id == id); if (i != null) return i; }
            foreach (var cat in ProdCategories) { var i = cat.Items.FirstOrDefault(x => x.Id == id); if (i != null) return i; }
            return null;
        }

        void Tree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            var item = e.NewValue as Item;
            if (item != null)
            {
                selectedEditId = item.Id;
                txtName.Text = item.Name;
                txtPrice.Text = item.Price.ToString();
                cmbCategory.Text = item.Category;

                if (item.Type == "Menu") rbMenu.IsChecked = true;
                else rbProduct.IsChecked = true;

                btnSave.Content = "UPDATE DATA";
                btnSave.Background = Brushes.Orange;
                btnCancel.Visibility = Visibility.Visible;

                item.IsSelected = true;
            }
            else
            {
                // Clicking a header only prefills the category box; selectedEditId and the rest of
                // the form stay as they were.
                var cat = e.NewValue as CategoryViewModel;
                if (cat != null)
                {
                    cmbCategory.Text = cat.CategoryName;
                    cat.IsSelected = true;
                }
            }
        }

        void Cancel_Click(object sender, RoutedEventArgs e) { DeselectAll(); ResetForm(); }

        void ResetForm()
        {
            selectedEditId = 0;
            txtName.Text = "";
            txtPrice.Text = "";

            btnSave.Content = "SIMPAN ITEM";
            // ClearValue drops the orange set in edit mode so the style's background applies
            // again; the category box is left as is.
            btnSave.ClearValue(Control.BackgroundProperty);
            btnCancel.Visibility = Visibility.Collapsed;
        }

        void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem && menuItem.DataContext is Item selectedItem)
            {
                if (MessageBox.Show("Hapus " + selectedItem.Name + "?", "Konfirmasi", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    // ResetForm also leaves edit mode in case the deleted item was the one being
                    // edited.
                    Database.DeleteItem(selectedItem.Id);
                    ResetForm();
                    RefreshData();
                }
            }
        }

        void BtnSortMenuUp_Click(object sender, RoutedEventArgs e) { MoveCategory(treeMenus, MenuCategories, true, "Menu"); }
        void BtnSortMenuDown_Click(object sender, RoutedEventArgs e) { MoveCategory(treeMenus, MenuCategories, false, "Menu"); }
        void BtnSortProdUp_Click(object sender, RoutedEventArgs e) { MoveCategory(treeProducts, ProdCategories, true, "Product"); }
        void BtnSortProdDown_Click(object sender, RoutedEventArgs e) { MoveCategory(treeProducts, ProdCategories, false, "Product"); }

        /// <summary>
        /// Moves the selected category within its tree, or the selected item within its own
        /// category, by one step. Nothing moves at either end of the list, and the order is
        /// persisted only when something moved.
        /// </summary>
        void MoveCategory(TreeView tree, ObservableCollection<CategoryViewModel> source, bool moveUp, string type)
        {
            var selected = tree.SelectedItem;
            if (selected == null) return;

            bool moved = false;
            if (selected is CategoryViewModel tc)
            {
                int index = source.IndexOf(tc);
                if (moveUp)
                {
                    if (index > 0) { source.Move(index, index - 1); moved = true; }
                }
                else
                {
                    if (index < source.Count - 1) { source.Move(index, index + 1); moved = true; }
                }
            }
            else if (selected is Item item)
            {
                // Finds the header holding the item by reference; items never move across
                // categories here.
                var parentCategory = source.FirstOrDefault(x => x.Items.Contains(item));
                if (parentCategory != null)
                {
                    int itemIndex = parentCategory.Items.IndexOf(item);
                    if (moveUp)
                    {
                        if (itemIndex > 0) { parentCategory.Items.Move(itemIndex, itemIndex - 1); moved = true; }
                    }
                    else
                    {
                        if (itemIndex < parentCategory.Items.Count - 1) { parentCategory.Items.Move(itemIndex, itemIndex + 1); moved = true; }
                    }
                }
            }

            if (moved) SaveCategoryOrder(type, source);
        }

        /// <summary>
        /// Stores category names in display order, then all items flattened in display order:
        /// categories A(x, y) and B(z) give names [A, B] and items [x, y, z].
        /// </summary>
        void SaveCategoryOrder(string type, ObservableCollection<CategoryViewModel> categories)
        {
            List<string> catNames = new List<string>();
            foreach (var c in categories) catNames.Add(c.CategoryName);
            Database.SaveCategoryOrder(catNames, type);

            // Save item order within categories
            List<Item> allItems = new List<Item>();
            foreach (var catVM in categories)
            {
                allItems.AddRange(catVM.Items);
            }
            Database.SaveItemOrder(allItems);
        }

        void TypeChanged(object sender, RoutedEventArgs e) { UpdateCategoryList(); }

        void UpdateCategoryList()
        {
            // Returns early while the combo box field is still null, so a TypeChanged raised
            // before InitializeComponent has assigned it does nothing.
            if (cmbCategory == null) return;

            string type = rbMenu.IsChecked == true ? "Menu" : "Product";

            // Get items and categories relevant to type
            List<Item> items = Database.GetItems(type, false, false);
            var sortOrder = Database.GetCategorySortOrder(type);

            // Uses the same "Umum" fallback and sort rules as LoadItems so the suggestions follow
            // the tree's order, but queries the database afresh instead of reading the loaded
            // trees.
            var distinctCats = items.Select(x => string.IsNullOrEmpty(x.Category) ? "Umum" : x.Category)
                                    .Distinct()
                                    .OrderBy(c => sortOrder.ContainsKey(c) ? sortOrder[c] : 9999) // Apply Custom Sort
                                    .ThenBy(c => c)
                                    .ToList();

            cmbCategory.ItemsSource = distinctCats;
        }
    }
}
