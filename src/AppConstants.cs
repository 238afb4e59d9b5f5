/*
 * Holds every SQL statement, column name, file name and default value that Database uses, so
 * schema and query text live in one place. Table creation runs CREATE TABLE IF NOT EXISTS and then
 * ALTER TABLE ADD COLUMN statements that give older files the current columns. Count queries then
 * decide whether to seed the config row and the starter items. Several queries are fragments to be
 * joined: the visits SELECT ends with WHERE and takes one predicate plus the ordering suffix, and
 * the items SELECT takes an optional active filter and an ordering. Other classes reuse some
 * constants, such as the customer list separators that the sales screen parses.
 */
namespace Posmin
{
    /// <summary>
    /// Database が使う定数（ファイル名・SQL・列名・既定値）を集中管理する。
    /// </summary>
    public static class AppConstants
    {
        // データベースファイル
        public const string DatabaseFile = "Posmin.db";
        /// <summary>
        /// Prefixed to the database path to form the SQLite connection string.
        /// </summary>
        public const string SqliteConnectionPrefix = "Data Source=";

        // 汎用値
        public const string EmptyString = "";
        /// <summary>
        /// The LIKE wildcard: with SqlWhereVisitDateLike, a key followed by it matches every stored
        /// date that starts with that key, so a yyyy-MM key selects a whole month.
        /// </summary>
        public const string PercentWildcard = "%";
        /// <summary>
        /// Zero-padded 24-hour times compare correctly as text, which the VisitTime ordering relies
        /// on: 09:00 sorts before 10:00, while an unpadded 9:00 would sort after it.
        /// </summary>
        public const string TimeFormat = "HH:mm";
        /// <summary>
        /// Refers to the Texts value, so the cash string written with sales and the one compared
        /// against are always the same text.
        /// </summary>
        public const string PayMethodCash = Texts.PaymentCash;

        // 顧客一覧の表示形式: "12: 山田太郎 (ヤマダタロウ)"。SalesWindow がこの形を解析する。
        public const string CustomerListIdFormat = "D";
        /// <summary>
        /// With these pieces a customer line is the id, this separator, the name, then the furigana
        /// in parentheses; a reader splits on the separator and cuts the name at the opening
        /// parenthesis prefix.
        /// </summary>
        public const string CustomerListIdSeparator = ": ";
        public const string CustomerListFuriganaPrefix = " (";
        public const string CustomerListFuriganaSuffix = ")";

        // バックアップ
        public const string DefaultBackupFolderName = "Backup";
        public const string BackupFilePrefix = "Posmin_backup_";
        /// <summary>
        /// The year comes first and every field has a fixed width, so backup names sort in time
        /// order.
        /// </summary>
        public const string BackupDatePattern = "yyyyMMdd_HHmmss";
        public const string BackupFileExtension = ".db";
        /// <summary>
        /// Built from the prefix and extension, so directory scans match only backup files and
        /// leave anything else in the folder alone.
        /// </summary>
        public const string BackupFileSearchPattern = BackupFilePrefix + "*" + BackupFileExtension;

        // テーブル作成（id 0 のスタッフはシステムデフォルト）
        public const string SqlCreateStaffsTable = "CREATE TABLE IF NOT EXISTS staffs (id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT NOT NULL, SortOrder INTEGER DEFAULT 0); INSERT OR IGNORE INTO staffs (id, Name, SortOrder) VALUES (0, '指名なし', 0);";
        public const string SqlCreateCustomersTable = "CREATE TABLE IF NOT EXISTS customers (id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT NOT NULL, Phone TEXT, Memo TEXT);";
        /// <summary>
        /// These add columns missing from the first table layout; SQLite rejects ADD COLUMN for a
        /// column that already exists, so each one fails on a file that already has it.
        /// </summary>
        public const string SqlAlterCustomersAddFurigana = "ALTER TABLE customers ADD COLUMN Furigana TEXT;";
        public const string SqlAlterCustomersAddPostalCode = "ALTER TABLE customers ADD COLUMN PostalCode TEXT;";
        public const string SqlAlterCustomersAddAddress = "ALTER TABLE customers ADD COLUMN Address TEXT;";
        public const string SqlAlterCustomersAddEmail = "ALTER TABLE customers ADD COLUMN Email TEXT;";
        public const string SqlCreateItemsTable = "CREATE TABLE IF NOT EXISTS items (id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT NOT NULL, Price INTEGER NOT NULL, Type TEXT NOT NULL, Category TEXT, SortOrder INTEGER DEFAULT 0);";
        /// <summary>
        /// Rows that existed before this column was added read the default 1, so older items stay
        /// active.
        /// </summary>
        public const string SqlAlterItemsAddIsActive = "ALTER TABLE items ADD COLUMN IsActive INTEGER DEFAULT 1;";
        /// <summary>
        /// StaffId defaults to 0, the seeded no-preference staff. The id columns carry no foreign
        /// key, so deleting a staff row leaves its visits in place. Prices are whole integers.
        /// </summary>
        public const string SqlCreateVisitsTable = "CREATE TABLE IF NOT EXISTS visits (id INTEGER PRIMARY KEY AUTOINCREMENT, CustomerId INTEGER, StaffId INTEGER DEFAULT 0, VisitDate TEXT, VisitTime TEXT, EndTime TEXT, Menu TEXT, Price INTEGER DEFAULT 0, MenuSales INTEGER DEFAULT 0, ProductSales INTEGER DEFAULT 0, PaymentMethod TEXT);";
        /// <summary>
        /// id is a plain INTEGER PRIMARY KEY, and every read and update targets id 1, so the table
        /// holds a single settings row.
        /// </summary>
        public const string SqlCreateConfigTable = "CREATE TABLE IF NOT EXISTS config (id INTEGER PRIMARY KEY, ShopName TEXT, Address TEXT, Phone TEXT, TaxRate INTEGER, ReceiptMessage TEXT);";
        public const string SqlAlterConfigAddBackupPath = "ALTER TABLE config ADD COLUMN BackupPath TEXT;";
        public const string SqlAlterConfigAddLicenseKey = "ALTER TABLE config ADD COLUMN LicenseKey TEXT;";
        public const string SqlAlterConfigAddStartTime = "ALTER TABLE config ADD COLUMN StartTime TEXT;";
        public const string SqlAlterConfigAddEndTime = "ALTER TABLE config ADD COLUMN EndTime TEXT;";
        /// <summary>
        /// There is no key column: a type's order is stored by deleting all its rows and inserting
        /// the new list.
        /// </summary>
        public const string SqlCreateCatOrdersTable = "CREATE TABLE IF NOT EXISTS category_orders (Name TEXT NOT NULL, Type TEXT NOT NULL, SortOrder INTEGER DEFAULT 0);";

        // 初期データ（商品は試用版の上限 5 件未満）
        public const string SqlCountConfig = "SELECT COUNT(*) FROM config;";
        /// <summary>
        /// Seeds row id 1 with a 10 percent tax rate and opening hours from 09:00 to 21:00.
        /// </summary>
        public const string SqlInsertDefaultConfig = "INSERT INTO config (id, ShopName, Address, Phone, TaxRate, ReceiptMessage, BackupPath, LicenseKey, StartTime, EndTime) VALUES (1, 'サロン', '', '', 10, 'ご来店ありがとうございました。', '', '', '09:00', '21:00');";
        public const string SqlCountItems = "SELECT COUNT(*) FROM items;";
        /// <summary>
        /// Three starter items, two menus and one product, all active at SortOrder 0, below the
        /// trial limit of five.
        /// </summary>
        public const string SqlInsertDefaultItems = "INSERT INTO items (Name, Price, Type, Category, SortOrder, IsActive) VALUES ('カット', 4000, 'Menu', 'カット', 0, 1), ('カラー', 6000, 'Menu', 'カラー', 0, 1), ('シャンプー', 2000, 'Product', 'ヘアケア', 0, 1);";

        // 設定
        public const string SqlSelectConfigById = "SELECT * FROM config WHERE id = 1;";
        /// <summary>
        /// Writes every stored field including LicenseKey, so callers must pass back the value they
        /// read or the stored key is replaced.
        /// </summary>
        public const string SqlUpdateConfig = "UPDATE config SET ShopName = @n, Address = @a, Phone = @p, TaxRate = @t, ReceiptMessage = @m, StartTime = @st, EndTime = @et, BackupPath = @bp, LicenseKey = @lk WHERE id = 1;";
        /// <summary>
        /// The table name is appended as text because names cannot be parameters; SQLite matches
        /// table names without regard to case.
        /// </summary>
        public const string SqlSelectCountPrefix = "SELECT COUNT(*) FROM ";

        // 顧客
        public const string SqlSelectAllCustomers = "SELECT * FROM customers ORDER BY id;";
        /// <summary>
        /// Used when the caller chooses the id; the form without id lets AUTOINCREMENT assign one
        /// above the largest id yet used.
        /// </summary>
        public const string SqlInsertCustomerWithId = "INSERT INTO customers (id, Name, Furigana, Phone, PostalCode, Address, Memo, Email) VALUES (@id, @n, @f, @p, @z, @a, @m, @e);";
        public const string SqlInsertCustomerWithoutId = "INSERT INTO customers (Name, Furigana, Phone, PostalCode, Address, Memo, Email) VALUES (@n, @f, @p, @z, @a, @m, @e);";
        public const string SqlUpdateCustomer = "UPDATE customers SET Name = @n, Furigana = @f, Phone = @p, PostalCode = @z, Address = @a, Memo = @m, Email = @e WHERE id = @id;";
        /// <summary>
        /// Paired with SqlUpdateVisitsCustomerId so visits follow the customer to the new id; if
        /// the new id is taken, the primary key rejects this statement.
        /// </summary>
        public const string SqlUpdateCustomerId = "UPDATE customers SET id = @n WHERE id = @o;";
        public const string SqlUpdateVisitsCustomerId = "UPDATE visits SET CustomerId = @n WHERE CustomerId = @o;";
        /// <summary>
        /// MAX yields NULL on an empty table; the tests expect the next id to be 1 then, and the
        /// maximum plus one otherwise.
        /// </summary>
        public const string SqlSelectMaxCustomerId = "SELECT MAX(id) FROM customers;";
        public const string SqlDeleteCustomerById = "DELETE FROM customers WHERE id = @id;";
        /// <summary>
        /// Run when a customer is deleted, so its visits go with it.
        /// </summary>
        public const string SqlDeleteVisitsByCustomerId = "DELETE FROM visits WHERE CustomerId = @id;";
        /// <summary>
        /// LIMIT 1 picks a single match when several customers share a name; with no match, the
        /// RETURNING insert below creates the customer and yields its new id in one statement.
        /// </summary>
        public const string SqlSelectCustomerIdByName = "SELECT id FROM customers WHERE Name = @n LIMIT 1;";
        public const string SqlInsertCustomerNameReturningId = "INSERT INTO customers (Name) VALUES (@n) RETURNING id;";

        // 商品
        public const string SqlSelectItemsByTypePrefix = "SELECT * FROM items WHERE Type = @t";
        public const string SqlSelectItemsActiveSuffix = " AND IsActive = 1";
        /// <summary>
        /// Within a category items follow SortOrder and Name breaks ties, so items all at SortOrder
        /// 0 come out in name order.
        /// </summary>
        public const string SqlSelectItemsOrderByCatName = " ORDER BY Category, SortOrder, Name;";
        public const string SqlInsertOrReplaceItem = "INSERT OR REPLACE INTO items (Name, Price, Type, Category, IsActive) VALUES (@n, @p, @t, @c, @a);";
        public const string SqlUpdateItemById = "UPDATE items SET Name = @n, Price = @p, Type = @t, Category = @c, IsActive = @a WHERE id = @id;";
        public const string SqlDeleteItemById = "DELETE FROM items WHERE id = @id;";
        public const string SqlUpdateItemSortOrderById = "UPDATE items SET SortOrder = @o WHERE id = @id;";
        public const string SqlSelectCatOrders = "SELECT Name, SortOrder FROM category_orders WHERE Type = @t;";
        public const string SqlDeleteCatOrdersByType = "DELETE FROM category_orders WHERE Type = @t;";
        /// <summary>
        /// One row per category; the tests show each category's position in the saved list becoming
        /// its SortOrder, starting at 0.
        /// </summary>
        public const string SqlInsertCatOrder = "INSERT INTO category_orders (Name, Type, SortOrder) VALUES (@n, @t, @o);";

        // スタッフ（新規は末尾に並ぶ）
        public const string SqlSelectAllStaffsOrdered = "SELECT id, Name FROM staffs ORDER BY SortOrder, id;";
        /// <summary>
        /// The subquery places a new staff after the current last: with only staff 0 at SortOrder
        /// 0, the first addition gets 1, and IFNULL gives 1 on an empty table.
        /// </summary>
        public const string SqlInsertStaff = "INSERT INTO staffs (Name, SortOrder) VALUES (@n, (SELECT IFNULL(MAX(SortOrder), 0) + 1 FROM staffs));";
        public const string SqlDeleteStaffById = "DELETE FROM staffs WHERE id = @id;";
        public const string SqlUpdateStaffSortOrderById = "UPDATE staffs SET SortOrder = @o WHERE id = @id;";

        // 来店記録の列名と、顧客名・スタッフ名の別名
        public const string VisitColId = "id";
        public const string VisitColCustomerId = "CustomerId";
        public const string VisitColStaffId = "StaffId";
        public const string VisitColVisitDate = "VisitDate";
        public const string VisitColVisitTime = "VisitTime";
        public const string VisitColEndTime = "EndTime";
        public const string VisitColMenu = "Menu";
        public const string VisitColPrice = "Price";
        public const string VisitColMenuSales = "MenuSales";
        public const string VisitColProductSales = "ProductSales";
        public const string VisitColPaymentMethod = "PaymentMethod";
        public const string VisitAliasCustomerName = "CustomerName";
        public const string VisitAliasStaffName = "StaffName";

        // 来店記録（削除済みの顧客・スタッフの記録も読めるよう LEFT JOIN）
        public const string SqlSelectVisitsJoined = "SELECT v.id AS id, v.CustomerId AS CustomerId, v.StaffId AS StaffId, v.VisitDate AS VisitDate, v.VisitTime AS VisitTime, v.EndTime AS EndTime, v.Menu AS Menu, v.Price AS Price, v.MenuSales AS MenuSales, v.ProductSales AS ProductSales, v.PaymentMethod AS PaymentMethod, c.Name AS CustomerName, s.Name AS StaffName FROM visits v LEFT JOIN customers c ON v.CustomerId = c.id LEFT JOIN staffs s ON v.StaffId = s.id WHERE ";
        public const string SqlWhereVisitDateEquals = "v.VisitDate = @p";
        public const string SqlWhereVisitDateLike = "v.VisitDate LIKE @p";
        public const string SqlWhereCustomerIdEquals = "v.CustomerId = @p";
        /// <summary>
        /// Orders by time of day only, newest first; the date is not part of this order.
        /// </summary>
        public const string SqlVisitsTimeOrderDesc = " ORDER BY v.VisitTime DESC;";
        public const string SqlInsertVisitWithStaff = "INSERT INTO visits (CustomerId, StaffId, VisitDate, VisitTime, EndTime, Menu, Price, MenuSales, ProductSales, PaymentMethod) VALUES (@cid, @sid, @date, @start, @end, @menu, @price, @ms, @ps, @pm);";
        /// <summary>
        /// Leaves VisitDate, VisitTime and EndTime untouched, so editing a sale keeps its booked
        /// slot.
        /// </summary>
        public const string SqlUpdateVisitById = "UPDATE visits SET CustomerId = @cid, StaffId = @sid, Menu = @menu, Price = @price, MenuSales = @ms, ProductSales = @ps, PaymentMethod = @pm WHERE id = @id;";
        public const string SqlDeleteVisitById = "DELETE FROM visits WHERE id = @id;";
        /// <summary>
        /// Read before a move so the visit keeps its length: a 10:00 to 11:30 visit moved to 14:00
        /// ends at 15:30.
        /// </summary>
        public const string SqlSelectVisitTimeById = "SELECT VisitTime, EndTime FROM visits WHERE id = @id;";
        public const string SqlUpdateVisitTimesById = "UPDATE visits SET StaffId = @sid, VisitDate = @date, VisitTime = @start, EndTime = @end WHERE id = @id;";
        /// <summary>
        /// Used for resizing, where the caller gives both times and the staff and date stay as they
        /// are.
        /// </summary>
        public const string SqlUpdateVisitTimesOnlyById = "UPDATE visits SET VisitTime = @start, EndTime = @end WHERE id = @id;";
    }
}
