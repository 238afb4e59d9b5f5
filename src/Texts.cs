/*
 * Holds the sales screen's labels and messages and the markers of the stored Menu string.
 * Separators shared with the customer list come from AppConstants, so the list that Database
 * builds and the parsing of it use one definition.
 */
namespace Posmin
{
    /// <summary>
    /// 売上入力画面（SalesWindow）とスタッフ別明細の表示文字列・書式。
    /// 来店記録の Menu 文字列は「名前<%500>」（金額値引き）または「名前<%10%>」（割引率）を "," で連結した形。
    /// </summary>
    public static class Texts
    {
        // 商品種別（ItemWindow が書き込む値）
        public const string ItemTypeMenu = "Menu";
        public const string ItemTypeTakeOut = "Product";
        public const string ItemTypeOther = "その他";

        // Menu 文字列の区切りと値引きタグ
        public const string ItemSeparator = ",";
        public const string ParserStart = "<%";
        public const string ParserEnd = ">";
        public const string IndicatorRate = "%";
        public const string IndicatorRateEnd = "%>";

        // 支払方法
        public const string PaymentCash = "現金";
        public const string PaymentCard = "カード";

        // 顧客コンボの表示形式（Database.GetCustomerListForDisplay と同じ区切り）
        public const string DisplayFormatSeparator = AppConstants.CustomerListIdSeparator;
        public const string CustomerMenuSeparator = AppConstants.CustomerListFuriganaPrefix;

        // 顧客名の照合で取り除く長音記号
        public const string ChoonpyoHyphen = "ー";
        public const string ChoonpyoTilde = "～";
        public const string EmptyString = "";

        // 表示
        public const string CurrencyUnit = "¥";
        public const string SalesWindowTitlePrefix = "売上入力 <";
        public const string EditWindowTitlePrefix = "売上編集 - ";
        public const string EditWindowTitleSuffix = " 様";
        public const string InfoVatIncluded = "内消費税 <¥";
        public const string SalesTaxExempt = "消費税 対象外";
        public const string StaffDetailTitleSuffix = " の売上明細 <";

        // メッセージ
        public const string MsgCustomerNameEmpty = "顧客名を入力してください";
        public const string MsgInputCustomerNameRequired = "顧客名を入力してください";
        public const string MsgOrderEmpty = "メニュー・商品が選択されていません";
        public const string MsgOrderSaveSuccess = "売上を保存しました";
        public const string MsgCustomerUpdateSuccess = "売上を更新しました";
        public const string MsgSaveErrorPrefix = "保存エラー: ";
        /// <summary>
        /// The name is put inside Japanese quotation brackets in the message.
        /// </summary>
        public static string MsgCustomerNoData(string name) => $"「{name}」の顧客データが見つかりません";
    }
}
