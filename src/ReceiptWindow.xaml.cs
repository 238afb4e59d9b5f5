/*
 * Fills a receipt window from one visit and lets the user print it. The constructor loads the shop
 * details from the stored config, the visit header, one line for each entry in the visit's
 * comma-separated menu text, and the total with its included tax. An entry may carry a discount
 * tag. The tag is cut off to find the catalog item by name, and the discount is applied to that
 * item's price. The printed total comes from the visit's stored price, not from adding up the
 * lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Posmin
{
    public partial class ReceiptWindow : Window
    {
        public ReceiptWindow(Visit visit)
        {
            InitializeComponent();
            LoadReceiptData(visit);
        }

        private void LoadReceiptData(Visit visit)
        {
            // 店舗情報
            ShopConfig config = Database.GetConfig();
            txtShopName.Text = config.ShopName;
            txtAddress.Text = config.Address;
            txtPhone.Text = config.Phone;
            txtFooter.Text = config.ReceiptMessage;

            // 来店情報
            txtDate.Text = visit.VisitDate + " " + visit.VisitTime;
            txtId.Text = $"No. {visit.Id}";
            txtCustomer.Text = visit.CustomerName + "　様";

            // 明細（項目単価計算とクーポン整合）
            List<ReceiptItem> receiptItems = new List<ReceiptItem>();
            if (!string.IsNullOrEmpty(visit.Menu))
            {
                // Both catalogs are loaded once and searched in memory for every entry, instead of
                // being looked up again for each one.
                var menuItems = Database.GetItems("Menu", false, true);
                var productItems = Database.GetItems("Product", false, true);

                // Empty pieces are dropped, so "Cut,,Color," gives two entries.
                string[] parts = visit.Menu.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                
                foreach (var part in parts)
                {
                    string rawName = part;
                    int discount = 0;
                    int discountUnit = 0;

                    // A tag runs from "<%" to the next ">" after it. Without that ">", the entry
                    // keeps its whole text as the name and gets no discount.
                    if (part.Contains("<%"))
                    {
                        int start = part.IndexOf("<%");
                        int end = part.IndexOf(">", start);
                        if (end > start)
                        {
                            string discStr = part.Substring(start + 2, end - start - 2);
                            // A "%" inside the tag marks a percentage, and otherwise the number is
                            // a fixed amount: "Cut<%10%>" gives 10 with unit 1, and "Cut<%500>"
                            // gives 500 with unit 0.
                            if (discStr.Contains("%"))
                            {
                                discountUnit = 1;
                                discStr = discStr.Replace("%", "");
                            }
                            // An unparsable amount leaves discount at 0. The tag is still cut
                            // from the name, but no discount applies.
                            int.TryParse(discStr, out discount);
                            // Only the text before the tag is used for matching, so anything after
                            // ">" is ignored.
                            rawName = part.Substring(0, start);
                        }
                    }

                    // Menu items are searched before products, so a name found in both is
                    // priced as a menu item.
                    var menuItem = menuItems.FirstOrDefault(m => m.Name == rawName);
                    if (menuItem != null)
                    {
                        int finalPrice = CalculateDiscountedPrice(menuItem.Price, discount, discountUnit, config.TaxRate);
                        receiptItems.Add(new ReceiptItem { Name = part, Price = finalPrice }); // 表示名はパートをそのまま保持（割引表記あり）
                    }
                    else
                    {
                        var productItem = productItems.FirstOrDefault(a => a.Name == rawName);
                        if (productItem != null)
                        {
                            int finalPrice = CalculateDiscountedPrice(productItem.Price, discount, discountUnit, config.TaxRate);
                            receiptItems.Add(new ReceiptItem { Name = part, Price = finalPrice });
                        }
                        else
                        {
                            // 旧形式のデータなどへのフォールバック
                            receiptItems.Add(new ReceiptItem { Name = part, Price = 0 }); 
                        }
                    }
                }
            }
            
            // Entries with no catalog match still appear, at a price of 0.
            ItemsList.ItemsSource = receiptItems;

            // 合計
            int total = visit.Price;
            txtTotal.Text = $"¥{total:N0}";
            txtPriceDetail.Text = $"¥{total:N0}";
            
            if (config.TaxRate > 0)
            {
                // Tax is taken out of a tax-inclusive total: a total of 11000 at rate 10 gives
                // 11000 × 10 / 110 = 1000, and the cast drops any fraction.
                int tax = (int)((double)total * config.TaxRate / (100d + config.TaxRate));
                txtTax.Text = $"¥{tax:N0}";
            }
            else
            {
                txtTax.Text = "対象外";
            }
        }

        /// <summary>
        /// A discount of zero or less leaves the price as it is. At 10%, 5000 becomes 5000 × 90 /
        /// 100 = 4500, and a fixed 500 also gives 4500. The cast truncates, so 999 at 15% gives
        /// 849.
        /// </summary>
        private int CalculateDiscountedPrice(int originalPrice, int discount, int discountUnit, int configTaxRate)
        {
            double sPrice = originalPrice;
            if (discount > 0)
            {
                if (discountUnit == 1) sPrice = sPrice * (100 - discount) / 100.0;
                else sPrice -= discount;
            }
            return (int)sPrice;
        }

        private void BtnPrint_Click(object sender, RoutedEventArgs e)
        {
            PrintDialog printDialog = new PrintDialog();
            // Printing and closing happen only when the dialog is confirmed, and a cancel leaves
            // the receipt open.
            if (printDialog.ShowDialog() == true)
            {
                // 印刷
                printDialog.PrintVisual(PrintArea, "Receipt Print");
                this.Close();
            }
        }
    }

    /// <summary>
    /// Row shape bound to the item list: the tagged label and the final price.
    /// </summary>
    public class ReceiptItem
    {
        public string Name { get; set; }
        public int Price { get; set; }
    }
}
