/*
 * Tests that Item.FinalPrice subtracts a flat or percent discount, and that the separator,
 * discount-tag, item-type and payment constants in Texts, Strings, Settings and AppConstants hold
 * matching values.
 */
using Posmin;
using Xunit;

namespace Posmin.Tests
{
    public class ModelTests
    {
        [Fact]
        public void FinalPrice_TakesAnAmountOrAPercentOff_Truncated()
        {
            Assert.Equal(4500, new Item { Price = 5000, Discount = 500 }.FinalPrice);
            // A DiscountUnit of 1 makes Discount a percent: 999 less 10% is 899.1, and 899 is
            // expected, so the fraction is dropped from the result.
            Assert.Equal(899, new Item { Price = 999, Discount = 10, DiscountUnit = 1 }.FinalPrice);
            // A discount larger than the price is not clamped, so the price goes negative.
            Assert.Equal(-100, new Item { Price = 400, Discount = 500 }.FinalPrice);
        }

        // SalesWindow writes the Menu text; ReceiptWindow, MainWindow, AnalysisWindow and
        // DailyAnalysisWindow read it back, so the tags and values must agree.
        [Fact]
        public void MenuTextTagsTypesAndPayments_AgreeBetweenWriterAndReaders()
        {
            // A flat discount closes with ParserEnd, while a percent discount closes with
            // IndicatorRateEnd, adding "%" before ">".
            string written = string.Join(Texts.ItemSeparator, "カット" + Texts.ParserStart + 500 + Texts.ParserEnd, "カラー" + Texts.ParserStart + 10 + Texts.IndicatorRateEnd);
            Assert.Equal("カット<%500>,カラー<%10%>", written);
            Assert.Equal((",", "<%", ">", "%"), (Strings.ComboDelimiter, Strings.DiscountOpenParenthPart, Strings.DiscountCloseParenthPart, Strings.DiscountPercentPart));
            Assert.Equal((",", "<%", ">"), (Settings.Separator, Settings.DiscountMarker, Settings.DiscountSuffix));
            Assert.Equal(("Menu", "Product"), (Texts.ItemTypeMenu, Texts.ItemTypeTakeOut));
            Assert.Equal((Texts.ItemTypeMenu, Texts.ItemTypeTakeOut), (Strings.MenuItemType, Strings.ProdItemType));
            Assert.Equal((Texts.ItemTypeMenu, Texts.ItemTypeTakeOut), (Settings.CatMenu, Settings.CatProd));
            Assert.Equal((Texts.PaymentCard, Texts.PaymentCard, Texts.PaymentCash), (Settings.PayCard, Strings.PayPayPaymentMethod, AppConstants.PayMethodCash));
        }
    }
}
