/*
 * Holds the labels, title pieces and DateTime formats of the analysis report, plus the stored
 * values it matches. The key formats produce prefixes of the stored yyyy-MM-dd date. The label
 * formats mix DateTime specifiers with Japanese characters, which .NET copies into the output
 * unchanged.
 */
namespace Posmin
{
    /// <summary>
    /// 分析レポート画面（AnalysisWindow）の表示文字列・書式。
    /// *Format は DateTime の書式なので、書式文字以外の文字だけを使う。
    /// </summary>
    public static class Strings
    {
        // 商品種別（ItemWindow が書き込む値）
        public const string MenuItemType = "Menu";
        public const string ProdItemType = "Product";

        // 来店日（"yyyy-MM-dd"）の先頭と一致させる検索キー
        public const string MonthKeyFormat = "yyyy-MM";
        public const string YearKeyFormat = "yyyy";

        // 期間ラベル
        public const string YearMonthFormat = "yyyy年M月";
        public const string YearFormat = "yyyy年";
        public const string UpperHalfMonthFormat = "yyyy年M月 上半月";
        public const string LatterHalfMonthFormat = "yyyy年M月 下半月";
        public const string FirstHalfYearFormat = "yyyy年 上半期";
        public const string SecondHalfYearFormat = "yyyy年 下半期";

        // タイトル
        public const string AnalysisTitleMonthFormat = "yyyy年M月";
        public const string AnalysisTitleMonth = " 月間売上";
        public const string AnalysisTitleUpperHalfMonth = " 上半月売上";
        public const string AnalysisTitleLatterHalfMonth = " 下半月売上";
        public const string AnalysisTitleYear = " 年間売上";
        public const string AnalysisTitleFirstHalfYear = " 上半期売上";
        public const string AnalysisTitleLatterHalfYear = " 下半期売上";

        // 支払方法: 現金以外に書き込まれる値はカードだけなので、その値で集計する
        public const string PayPayPaymentMethod = Texts.PaymentCard;

        // Menu 文字列の区切りと値引きタグ（SalesWindow が書き込む形）
        public const string ComboDelimiter = ",";
        /// <summary>
        /// These must match the tags in Texts: &lt;% opens a discount, &gt; closes it, and a % just
        /// before the close marks a rate.
        /// </summary>
        public const string DiscountOpenParenthPart = "<%";
        public const string DiscountCloseParenthPart = ">";
        public const string DiscountPercentPart = "%";

        // 表示
        public const string UnknownStaffName = "指名なし";
        public const string InactiveStaffName = "削除済みスタッフ";
        public const string PricePrefix = "¥";
        public const string VisitorUnit = " 人";
        public const string AveragePrefix = "¥";
        public const string NoAverage = "-";
        public const string DayUnit = "日";
        public const string MonthUnit = "月";
    }
}
