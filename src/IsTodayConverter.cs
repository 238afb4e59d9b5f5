/*
 * Defines the objects the WPF screens bind to and a small license check. Customer, Staff, Visit
 * and ShopConfig are plain property bags with defaults and no change events. Item, TimeSlot and
 * CategoryGroup implement INotifyPropertyChanged, each with its own OnPropertyChanged helper.
 * Their setters raise the changed name and then the names of the computed properties that read it,
 * so bound views refresh both. Computed values such as FinalPrice, DisplayText, DisplayInfo and
 * the card look store nothing and are worked out again on each read. LicenseManager reads the
 * stored key through Database.GetConfig and accepts it only when the trimmed text equals one
 * constant.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;

namespace Posmin;

/// <summary>
/// Turns a DateTime into a bool that tells whether it falls on the current local date, for one-way
/// bindings.
/// </summary>
public class IsTodayConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only the date part is compared, so any time of day on today's date gives true. A null or
        // a value of another type, such as a date held as a string, falls through to false.
        if (value is DateTime visitDate)
        {
            // 今日なら true (Visible) / 違ったら false (Collapsed)
            return visitDate.Date == DateTime.Today;
        }
        return false;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A bool cannot give back the date it came from, so any binding that uses this converter
        // must be one-way.
        throw new NotSupportedException();
    }
}

/// <summary>
/// データベースのcustomersテーブルに対応するクラス
/// </summary>
public class Customer
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Furigana { get; set; } = "";
    public string Phone { get; set; } = "";
    public string PostalCode { get; set; } = "";
    public string Address { get; set; } = "";
    public string Memo { get; set; } = "";
    public string Email { get; set; } = "";

    // コンボボックスの表示用テキスト（例: "(1) 山田太郎 (ヤマダ)"）
    public string DisplayText => $"({Id}) {Name} ({Furigana})";
}
/// <summary>
/// データベースのstaffテーブルに対応するクラス
/// </summary>
public class Staff
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
}
/// <summary>
/// 来店記録（visits）用のクラス
/// </summary>
public class Visit
{
    public int Id { get; set; }
    public int CustomerId { get; set; }
    public string CustomerName { get; set; } = "";
    public int StaffId { get; set; }
    public string StaffName { get; set; } = "";
    /// <summary>
    /// Date and times are kept as text, not DateTime, so binding these straight to IsTodayConverter
    /// always yields false.
    /// </summary>
    public string VisitDate { get; set; } = "";
    public string VisitTime { get; set; } = "";
    public string EndTime { get; set; } = "";
    public string Menu { get; set; } = "";
    public int Price { get; set; }
    public int MenuSales { get; set; }
    public int ProdSales { get; set; }
    public string PaymentMethod { get; set; } = "現金";
    /// <summary>
    /// Picks a hex color from Price alone. A price above zero gives the first color, and zero or a
    /// negative price gives the second. Visit raises no change events, so a later Price change is
    /// not pushed to the view.
    /// </summary>
    public string StatusColor => Price > 0 ? "#228B22" : "#FF0000";
}
/// <summary>
/// メニューや商品のデータ
/// </summary>
public class Item : System.ComponentModel.INotifyPropertyChanged
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public int Price { get; set; }
    public string Type { get; set; } = "";      // "Menu"
    public string Category { get; set; } = "";  // Category

    /// <summary>
    /// field is the C# backing field of the property. This setter raises only its own name, unlike
    /// Price, which raises nothing.
    /// </summary>
    public int TaxIncludedPrice { get => field; set { field = value; OnPropertyChanged("TaxIncludedPrice"); } }

    // 有効・無効フラグ
    public bool IsActive
    {
        get => field; set
        {
            field = value;
            // カードの見た目更新
            OnPropertyChanged(nameof(IsActive));
            // These names must match the computed properties below exactly, because each of them
            // reads IsActive. A rename compiles cleanly but leaves the card out of date.
            OnPropertyChanged("DisplayForeground");
            OnPropertyChanged("CardOpacity");
            OnPropertyChanged("ActionIconData");
            OnPropertyChanged("ActionIconColor");
            OnPropertyChanged("ActionTooltip");
        }
    } = true;

    // 一覧のチェックボックス用
    public bool IsSelected
    {
        get => field; set { field = value; OnPropertyChanged("IsSelected"); }
    } = false;

    // 値引き用のプロパティ
    public int Discount
    {
        get => field; set
        {
            field = value;
            OnPropertyChanged("Discount");
            // FinalPrice has no setter, so raising its name here is the only way bindings learn
            // that it changed.
            OnPropertyChanged("FinalPrice");
        }
    } = 0;

    public int DiscountUnit
    {
        get => field; set
        {
            field = value;
            OnPropertyChanged("DiscountUnit");
            OnPropertyChanged("FinalPrice");
        }
    } = 0;

    // 実質料金計算用（計算ロジック用はUIの内容は参照しない）
    public int FinalPrice
    {
        // Price itself raises no event, so a bound FinalPrice refreshes only when Discount or
        // DiscountUnit is set.
        get
        {
            // DiscountUnit 1 means Discount is a percentage. Any other value, including the
            // default 0, means a fixed amount off.
            if (DiscountUnit == 1) // 割引の場合
            {
                double discountRate = (100 - Discount) / 100.0;
                // The cast truncates toward zero. For Price 999 and Discount 15, the rate is 0.85,
                // the product is 849.15 and the result is 849.
                return (int)(Price * discountRate);
            }
            else // 金額オフの場合
            {
                // Nothing clamps the result. A Discount of 6000 on a Price of 5000 returns -1000.
                return Price - Discount;
            }
        }
    }

    // コンボボックスの表示用
    public string DisplayText => $"{Name} ￥{Price:N0}";

    /// <summary>
    /// DisplayForeground and CardOpacity switch on IsActive, so a disabled item draws gray at half
    /// opacity.
    /// </summary>
    public System.Windows.Media.Brush DisplayForeground => IsActive ? System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.Gray;
    public double CardOpacity => IsActive ? 1.0 : 0.5;
    // アイコンのデータ (PathGeometry)
    public string ActionIconData => IsActive
        ? "M11 17a1 1 0 0 0 1.447.894l4-2A1 1 0 0 0 17 15V9.236a1 1 0 0 0-1.447-.894l-4 2a1 1 0 0 0-.553.894V17zM15.211 6.276a1 1 0 0 0 0-1.788l-4.764-2.382a1 1 0 0 0-.894 0L4.789 4.488a1 1 0 0 0 0 1.788l4.764 2.382a1 1 0 0 0 .894 0l4.764-2.382zM4.447 8.342A1 1 0 0 0 3 9.236V15a1 1 0 0 0 .553.894l4 2A1 1 0 0 0 9 17v-5.764a1 1 0 0 0-.553-.894l-4-2z"
        : "M7.06 3.59L8.34 2.31 3.59 7.06 2.31 5.78 1.76 3.59 3.59 1.76 5.78 2.31 7.06 3.59ZM22.24 7.06L17.49 2.31 16.21 3.59 17.49 5.78 19.68 7.06 21.51 22.24 22.24 21.51Z";
    // 色 (有効=灰, 無効=緑)
    public System.Windows.Media.Brush ActionIconColor => IsActive ? System.Windows.Media.Brushes.LightGray : System.Windows.Media.Brushes.LimeGreen;

    // ツールチップ
    public string ActionTooltip => IsActive ? "クリックで無効化（削除）" : "クリックで有効化（復活）";
    #region プロパティ変更通知メソッド

    // 他と同じイベントを使います
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    // 呼び出し用ヘルパーメソッドを追加
    protected void OnPropertyChanged(string name)
    {
        // With no subscribers the null-conditional call does nothing. Handlers run synchronously
        // on the thread that called the setter.
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }

    #endregion
}
/// <summary>
/// 予定表の1時間枠（ブロック）を表すクラス
/// </summary>
public class TimeSlot : System.ComponentModel.INotifyPropertyChanged
{
    public string TimeLabel { get; set; } = "";
    public string CustomerName
    {
        get => field; set
        {
            field = value;
            OnPropertyChanged("CustomerName");
            // DisplayInfo reads CustomerName, so its name is raised here as well as from IsBooked.
            OnPropertyChanged("DisplayInfo");
        }
    } = "";
    public string Menu
    {
        get => field; set
        {
            field = value;
            OnPropertyChanged("Menu");
        }
    } = "";
    public string StatusColor
    {
        get => field; set
        {
            field = value;
            OnPropertyChanged("StatusColor");
        }
    } = "#F0F0F0";
    public bool IsBooked
    {
        get => field;
        set
        {
            field = value;
            OnPropertyChanged("IsBooked");
            // The slot shows a name only when IsBooked is true and CustomerName is non-empty.
            // Setting either one re-raises DisplayInfo.
            OnPropertyChanged("DisplayInfo");
        }
    }
    public int StaffId { get => field; set { field = value; OnPropertyChanged("StaffId"); } }
    public int VisitId { get => field; set { field = value; OnPropertyChanged("VisitId"); } }

    // 表示用テキスト（空なら空文字、あるなら客名）
    public string DisplayInfo => (IsBooked && !string.IsNullOrEmpty(CustomerName)) ? CustomerName : "";
    /// <summary>
    /// These layout values are kept as strings with the defaults shown, and each raises its own
    /// name when set.
    /// </summary>
    public string SlotCornerRadius { get => field; set { field = value; OnPropertyChanged("SlotCornerRadius"); } } = "0";
    public string SlotBorderThickness { get => field; set { field = value; OnPropertyChanged("SlotBorderThickness"); } } = "0.5";
    public string SlotMargin { get => field; set { field = value; OnPropertyChanged("SlotMargin"); } } = "0";
    #region プロパティ変更通知メソッド

    // 他と同じイベントを使います
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    // 呼び出し用ヘルパーメソッドを追加
    protected void OnPropertyChanged(string name)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }

    #endregion
}

/// <summary>
/// 1人のスタッフの1日の予定表データ
/// </summary>
public class StaffSchedule
{
    public int StaffId { get; set; }
    public string StaffName { get; set; } = "";

    // この人の予定表
    public List<TimeSlot> Slots { get; set; } = [];
}
/// <summary>
/// カテゴリー別のアイテム集合
/// </summary>
public class CategoryGroup : System.ComponentModel.INotifyPropertyChanged
{
    public string CategoryName { get; set; } = "";    // Category
    /// <summary>
    /// Items is a plain List, so adding or removing items raises no notification to a bound view.
    /// </summary>
    public List<Item> Items { get; set; } = [];  // カテゴリ内の商品リスト

    /// <summary>
    /// The group's flag is independent of each Item.IsSelected, and setting it does not touch the
    /// items.
    /// </summary>
    public bool IsSelected
    {
        get => field; set
        {
            field = value;
            OnPropertyChanged("IsSelected");
        }
    } = false;
    #region プロパティ変更通知メソッド

    // 他と同じイベントを使います
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    // 呼び出し用ヘルパーメソッドを追加
    protected void OnPropertyChanged(string name)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }

    #endregion
}
/// <summary>
/// データベースのshop_configテーブルに対応するクラス
/// </summary>
public class ShopConfig
{
    public string ShopName { get; set; } = "";
    public string Address { get; set; } = "";
    public string Phone { get; set; } = "";
    /// <summary>
    /// Held as a whole-number percentage, so 10 means 10%.
    /// </summary>
    public int TaxRate { get; set; } = 10; // デフォルト10%
    public string ReceiptMessage { get; set; } = "";
    /// <summary>
    /// Opening and closing times are kept as "HH:mm" text rather than as time values.
    /// </summary>
    public string StartTime { get; set; } = "09:00";
    public string EndTime { get; set; } = "21:00";
    public string BackupPath { get; set; } = "";
    /// <summary>
    /// LicenseManager.IsLicensed reads this value and passes it to ValidateKey.
    /// </summary>
    public string LicenseKey { get => field; set => field = value; } = "";
}

/// <summary>
/// ライセンス管理クラス
/// </summary>
public static class LicenseManager
{
    // 客の上限人数
    public const int MaxLimit = 5;

    // ★確定した合言葉（これ以外は全て無効になります）
    private const string SecretKey = "YOUR-LICENSE-KEY";

    /// <summary>
    /// 現在、ライセンス認証されているかをチェック
    /// </summary>
    public static bool IsLicensed()
    {
        // DBから設定を取得
        var config = Database.GetConfig();

        // キーが空なら未登録
        if (string.IsNullOrEmpty(config.LicenseKey)) return false;

        // DBに入っているキーが正しいかチェック (署名検証ではなく、一致チェック)
        return ValidateKey(config.LicenseKey);
    }

    /// <summary>
    /// 入力されたキーが正しいかチェックする
    /// </summary>
    public static bool ValidateKey(string inputKey)
    {
        // A null or empty key is rejected before Trim is called. The comparison is ordinal and
        // case-sensitive after surrounding whitespace is removed, so padding spaces are ignored
        // but a change of letter case fails.
        if (string.IsNullOrEmpty(inputKey)) return false;

        // 前後の空白を除いて比較
        return inputKey.Trim() == SecretKey;
    }
}
