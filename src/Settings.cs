/*
 * Shared string constants for the two item types, the card payment label, and the separator and
 * discount-tag markers used in Menu strings.
 */
namespace Posmin
{
    /// <summary>
    /// 本日の分析画面（DailyAnalysisWindow）が使う値。
    /// </summary>
    public static class Settings
    {
        // 商品種別（ItemWindow が書き込む値）
        public const string CatMenu = "Menu";
        /// <summary>
        /// Must equal the "Product" literal that ItemWindow uses for every non-Menu item.
        /// </summary>
        public const string CatProd = "Product";

        // 支払方法（SalesWindow のカード）
        public const string PayCard = Texts.PaymentCard;

        // Menu 文字列の区切りと値引きタグ（SalesWindow が書き込む形）
        public const string Separator = ",";
        public const string DiscountMarker = "<%";
        public const string DiscountSuffix = ">";
    }
}
