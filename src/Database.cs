/*
 * Stores and reads a shop's settings, customers, staff, menu items, category order and visits in
 * one SQLite file, and copies that file to rotating backups. Each public method opens its own
 * connection on the shared dbFile path, runs one or a few statements taken from AppConstants, then
 * closes it, so no connection or cached data is held between calls. Init runs the create and
 * column-addition statements and seeds default config and menu rows, so it belongs before the
 * other calls. Several methods build on others: GetItems and Backup read GetConfig, and AddVisit
 * hands its insert to AddVisitWithStaff. Multi-row writes share one transaction.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Posmin
{
    /// <summary>
    /// All members are static and share only the dbFile path. Path.Combine with the app's base
    /// directory puts a relative DatabaseFile beside the executable and uses an absolute one as it
    /// is.
    /// </summary>
    public static class Database
    {
        // 未会計の予約の支払方法
        public const string RESERVED = "予約";

        // 集中管理定数（データベース名）
        private static string dbFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppConstants.DatabaseFile);

        /// <summary>
        /// Repeat runs are tolerated: seed rows go in only when their table is empty, so a second
        /// run adds no extra config or menu rows, and a failing column addition is ignored rather
        /// than stopping the rest.
        /// </summary>
        public static void Init()
        {
            // データベースフォルダの確保（必要であれば）
            try
            {
                // A failure to create the folder is swallowed here. The missing folder then
                // surfaces when conn.Open below tries to create the database file.
                string dir = Path.GetDirectoryName(dbFile);
                // An empty directory part, as for a bare file name, skips folder creation.
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
            }
            catch { }

            using (var conn = new SqliteConnection(AppConstants.SqliteConnectionPrefix + dbFile))
            {
                conn.Open();
                // This one command object is reused for every create, count and seed statement by
                // swapping CommandText. Each column addition gets a fresh command instead.
                var cmd = conn.CreateCommand();

                // テーブル作成
                cmd.CommandText = AppConstants.SqlCreateStaffsTable;
                cmd.ExecuteNonQuery();
                cmd.CommandText = AppConstants.SqlCreateCustomersTable; cmd.ExecuteNonQuery();
                // Each column addition runs on its own command inside its own try/catch. Any
                // failure is ignored, and the remaining statements still run in order after it.
                try { var c = conn.CreateCommand(); c.CommandText = AppConstants.SqlAlterCustomersAddFurigana; c.ExecuteNonQuery(); } catch { }
                try { var c = conn.CreateCommand(); c.CommandText = AppConstants.SqlAlterCustomersAddPostalCode; c.ExecuteNonQuery(); } catch { }
                try { var c = conn.CreateCommand(); c.CommandText = AppConstants.SqlAlterCustomersAddAddress; c.ExecuteNonQuery(); } catch { }
                try { var c = conn.CreateCommand(); c.CommandText = AppConstants.SqlAlterCustomersAddEmail; c.ExecuteNonQuery(); } catch { }
                cmd.CommandText = AppConstants.SqlCreateItemsTable;
                cmd.ExecuteNonQuery();
                // This addition comes after the items create statement. GetItems treats a missing
                // or unreadable IsActive value as active.
                try { var c = conn.CreateCommand(); c.CommandText = AppConstants.SqlAlterItemsAddIsActive; c.ExecuteNonQuery(); } catch { }
                cmd.CommandText = AppConstants.SqlCreateVisitsTable;
                cmd.ExecuteNonQuery();
                cmd.CommandText = AppConstants.SqlCreateConfigTable;
                cmd.ExecuteNonQuery();
                // GetConfig checks each of these four columns for DBNull, so rows where they are
                // NULL still load with ShopConfig's own values.
                try { var c = conn.CreateCommand(); c.CommandText = AppConstants.SqlAlterConfigAddBackupPath; c.ExecuteNonQuery(); } catch { }
                try { var c = conn.CreateCommand(); c.CommandText = AppConstants.SqlAlterConfigAddLicenseKey; c.ExecuteNonQuery(); } catch { }
                try { var c = conn.CreateCommand(); c.CommandText = AppConstants.SqlAlterConfigAddStartTime; c.ExecuteNonQuery(); } catch { }
                try { var c = conn.CreateCommand(); c.CommandText = AppConstants.SqlAlterConfigAddEndTime; c.ExecuteNonQuery(); } catch { }
                cmd.CommandText = AppConstants.SqlCreateCatOrdersTable;
                cmd.ExecuteNonQuery();

                // 初期設定データ
                cmd.CommandText = AppConstants.SqlCountConfig; var count = (long)cmd.ExecuteScalar();
                // COUNT comes back as a 64-bit integer, hence the long casts. The default config
                // row is inserted only when the table has none.
                if (count == 0) { cmd.CommandText = AppConstants.SqlInsertDefaultConfig; cmd.ExecuteNonQuery(); }

                // 初期メニューデータ
                cmd.CommandText = AppConstants.SqlCountItems; count = (long)cmd.ExecuteScalar();
                // Default menu items go only into an empty items table. A database whose items
                // have all been deleted gets them again on the next Init.
                if (count == 0) { cmd.CommandText = AppConstants.SqlInsertDefaultItems; cmd.ExecuteNonQuery(); }
            }
        }

        /// <summary>
        /// Fills a ShopConfig from the first row the config query yields. When there is no row, the
        /// fresh ShopConfig is returned untouched.
        /// </summary>
        public static ShopConfig GetConfig()
        {
            var c = new ShopConfig();
            using (var conn = new SqliteConnection(AppConstants.SqliteConnectionPrefix + dbFile))
            {
                conn.Open();
                var cmd = new SqliteCommand(AppConstants.SqlSelectConfigById, conn);
                using (var r = cmd.ExecuteReader()) if (r.Read()) {
                    c.ShopName = r["ShopName"].ToString();
                    c.Address = r["Address"].ToString();
                    c.Phone = r["Phone"].ToString();
                    // TaxRate goes through ToString and int.Parse, so the column must hold a whole
                    // number such as 10. Any other text throws here instead of falling back.
                    c.TaxRate = int.Parse(r["TaxRate"].ToString());
                    c.ReceiptMessage = r["ReceiptMessage"].ToString();
                    // These four columns are copied only when not NULL, so ShopConfig's own
                    // defaults survive for them. The columns above have no such check, and a NULL
                    // in them becomes an empty string through DBNull.ToString.
                    if (r["StartTime"] != DBNull.Value) c.StartTime = r["StartTime"].ToString();
                    if (r["EndTime"] != DBNull.Value) c.EndTime = r["EndTime"].ToString();
                    if (r["BackupPath"] != DBNull.Value) c.BackupPath = r["BackupPath"].ToString();
                    if (r["LicenseKey"] != DBNull.Value) c.LicenseKey = r["LicenseKey"].ToString();
                }
            }
            return c;
        }

        /// <summary>
        /// Writes every ShopConfig field through the update statement alone, with no insert, so it
        /// depends on the row that Init seeds. Only LicenseKey is turned from null into an empty
        /// string; the other values are bound as they are.
        /// </summary>
        public static void SaveConfig(ShopConfig conf)
        {
            using (var conn = new SqliteConnection(AppConstants.SqliteConnectionPrefix + dbFile))
            {
                conn.Open();
                var cmd = new SqliteCommand(AppConstants.SqlUpdateConfig, conn);
                cmd.Parameters.AddWithValue("@n", conf.ShopName);
                cmd.Parameters.AddWithValue("@a", conf.Address);
                cmd.Parameters.AddWithValue("@p", conf.Phone);
                cmd.Parameters.AddWithValue("@t", conf.TaxRate);
                cmd.Parameters.AddWithValue("@m", conf.ReceiptMessage);
                cmd.Parameters.AddWithValue("@st", conf.StartTime);
                cmd.Parameters.AddWithValue("@et", conf.EndTime);
                cmd.Parameters.AddWithValue("@bp", conf.BackupPath);
                cmd.Parameters.AddWithValue("@lk", conf.LicenseKey ?? AppConstants.EmptyString);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Counts the rows of the named table and returns 0 on any failure, including an unknown
        /// name. A result of 0 therefore can't tell an empty table from a missing one.
        /// </summary>
        public static int GetTableCount(string tableName)
        {
            try
            {
                using (var conn = new SqliteConnection(AppConstants.SqliteConnectionPrefix + dbFile))
                {
                    conn.Open();
                    // A table name can't be bound as a parameter, so it is wrapped in double
                    // quotes with each embedded quote doubled. For example, a"b becomes "a""b",
                    // which SQLite reads as one identifier.
                    string quotedName = "\"" + tableName.Replace("\"", "\"\"") + "\"";
                    var cmd = new SqliteCommand(AppConstants.SqlSelectCountPrefix + quotedName, conn);
                    // Convert.ToInt32 narrows the 64-bit COUNT result to an int.
                    return Convert.ToInt32(cmd.ExecuteScalar());
                }
            }
            catch { return 0; }
        }

        /// <summary>
        /// Reads every customer in the order the select returns. Furigana, PostalCode, Address and
        /// Email map NULL to an empty string explicitly. Name, Phone and Memo also end up empty on
        /// NULL, because DBNull.ToString yields an empty string.
        /// </summary>
        public static List<Customer> GetCustomers()
        {
            var list = new List<Customer>();
            using (var conn = new SqliteConnection(AppConstants.SqliteConnectionPrefix + dbFile))
            {
                conn.Open();
                var cmd = new SqliteCommand(AppConstants.SqlSelectAllCustomers, conn);
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read()) list.Add(new Customer { Id = int.Parse(r["id"].ToString()), Name = r["Name"].ToString(), Furigana = r["Furigana"] is DBNull ? AppConstants.EmptyString : r["Furigana"].ToString(), Phone = r["Phone"].ToString(), PostalCode = r["PostalCode"] is DBNull ? AppConstants.EmptyString : r["PostalCode"].ToString(), Address = r["Address"] is DBNull ? AppConstants.EmptyString : r["Address"].ToString(), Memo = r["Memo"].ToString(), Email = r["Email"] is DBNull ? AppConstants.EmptyString : r["Email"].ToString() });
                }
            }
            return list;
        }

        public static void SaveCustomer(Customer u, bool isNew)
        {
            using (var conn = new SqliteConnection(AppConstants.SqliteConnectionPrefix + dbFile))
            {
                conn.Open();
                string sql = isNew
                    ? (u.Id > 0 ? AppConstants.SqlInsertCustomerWithId : AppConstants.SqlInsertCustomerWithoutId)
                    : AppConstants.SqlUpdateCustomer;

                var cmd = new SqliteCommand(sql, conn);
                // IDが0より大きい（手動指定）か、更新時はIDをパラメータに含める
                if (u.Id > 0 || !isNew) cmd.Parameters.AddWithValue("@id", u.Id);

                // Name is bound as given, while every other text field turns null into an empty
                // string.
                cmd.Parameters.AddWithValue("@n", u.Name);
                cmd.Parameters.AddWithValue("@f", u.Furigana ?? AppConstants.EmptyString);
                cmd.Parameters.AddWithValue("@p", u.Phone ?? AppConstants.EmptyString);
                cmd.Parameters.AddWithValue("@z", u.PostalCode ?? AppConstants.EmptyString);
                cmd.Parameters.AddWithValue("@a", u.Address ?? AppConstants.EmptyString);
                cmd.Parameters.AddWithValue("@m", u.Memo ?? AppConstants.EmptyString);
                cmd.Parameters.AddWithValue("@e", u.Email ?? AppConstants.EmptyString);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Renumbers a customer and moves that customer's visits to the new id inside one
        /// transaction. If either update throws, both are rolled back and the exception is
        /// rethrown, so a failure leaves the customer row and its visits on the old id together.
        /// </summary>
        public static void ChangeCustomerId(int oldId, int newId)
        {
            using (var conn = new SqliteConnection(AppConstants.SqliteConnectionPrefix + dbFile))
            {
                conn.Open();
                using (var trans = conn.BeginTransaction())
                {
                    try {
                        var cmd = new SqliteCommand(AppConstants.SqlUpdateCustomerId, conn, trans);
                        cmd.Parameters.AddWithValue("@n", newId);
                        cmd.Parameters.AddWithValue("@o", oldId);
                        cmd.ExecuteNonQuery();

                        var cmd2 = new SqliteCommand(AppConstants.SqlUpdateVisitsCustomerId, conn, trans);
                        cmd2.Parameters.AddWithValue("@n", newId);
                        cmd2.Parameters.AddWithValue("@o", oldId);
                        cmd2.ExecuteNonQuery();
                        
                        trans.Commit();
                    } catch { trans.Rollback(); throw; }
                }
            }
        }

        /// <summary>
        /// MAX over an empty table yields NULL, which arrives as DBNull and gives 1. Otherwise the
        /// result is the maximum plus one, so 42 gives 43. The id is only computed here, not
        /// reserved, and can be passed to SaveCustomer as a positive Id to take the insert-with-id
        /// path.
        /// </summary>
        public static int GetNextCustomerId()
        {
            using (var conn = new SqliteConnection(AppConstants.SqliteConnectionPrefix + dbFile))
            {
                conn.Open();
                // 最大値+1、なければ1
                var cmd = new SqliteCommand(AppConstants.SqlSelectMaxCustomerId, conn);
                var result = cmd.ExecuteScalar();
                return result == DBNull.Value ? 1 : Convert.ToInt32(result) + 1;
            }
        }

        // 互換性のために残す（簡易登録用）
        public static void SaveCustomer(string name)
        {
            // Furigana is filled with the name itself. Id is left at Customer's default, and that
            // value decides which insert SaveCustomer picks.
            SaveCustomer(new Customer { Name = name, Furigana = name }, true);
        }

        /// <summary>
        /// Deletes the customer and then that customer's visits. These are two separate statements
        /// with no transaction, so each takes effect on its own.
        /// </summary>
        public static void DeleteCustomer(int id)
        {
            using (var conn = new SqliteConnection(AppConstants.SqliteConnectionPrefix + dbFile))
            {
                conn.Open();
                var cmd = new SqliteCommand(AppConstants.SqlDeleteCustomerById, conn);
                cmd.Parameters.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();
                // 履歴も消す
                var cmd2 = new SqliteCommand(AppConstants.SqlDeleteVisitsByCustomerId, conn);
                cmd2.Parameters.AddWithValue("@id", id);
                cmd2.ExecuteNonQuery();
            }
        }
        
        /// <summary>
        /// Builds one display string per customer, in GetCustomers order. Each string is the id
        /// formatted with CustomerListIdFormat, the separator, the name, and the furigana between
        /// the prefix and suffix constants.
        /// </summary>
        public static List<string> GetCustomerListForDisplay()
        {
            var list = new List<string>();
            foreach(var u in GetCustomers()) list.Add($"{u.Id.ToString(AppConstants.CustomerListIdFormat)}{AppConstants.CustomerListIdSeparator}{u.Name}{AppConstants.CustomerListFuriganaPrefix}{u.Furigana}{AppConstants.CustomerListFuriganaSuffix}"); 
            return list;
        }

        /// <summary>
        /// Returns the items of type t, optionally only the active ones. Prices are raised by the
        /// configured tax rate unless applyTax is false. The config is read on its own connection
        /// before the item query opens.
        /// </summary>
        public static List<Item> GetItems(string t, bool activeOnly = false, bool applyTax = true)
        {
            decimal taxMultiplier = 1m;
            if (applyTax) {
                var config = GetConfig();
                if (config.TaxRate > 0) {
                    // A rate of 10 gives a multiplier of 1.10. Rates of zero or below leave the
                    // multiplier at 1, so prices come back as stored.
                    taxMultiplier = 1 + (config.TaxRate / 100m);
                }
            }
            var list = new List<Item>();
            using (var conn = new SqliteConnection(AppConstants.SqliteConnectionPrefix + dbFile))
            {
                conn.Open();
                // The SQL is assembled only from constant pieces: the type filter, an optional
                // active filter, then the ordering. The type value itself is bound as @t.
                string sql = AppConstants.SqlSelectItemsByTypePrefix;
                if (activeOnly) sql += AppConstants.SqlSelectItemsActiveSuffix;
                sql += AppConstants.SqlSelectItemsOrderByCatName;
                var cmd = new SqliteCommand(sql, conn);
                cmd.Parameters.AddWithValue("@t", t);
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        var item = new Item { Id = int.Parse(r["id"].ToString()), Name = r["Name"].ToString(), Price = int.Parse(r["Price"].ToString()), Type = r["Type"].ToString(), Category = r["Category"] is DBNull ? AppConstants.EmptyString : r["Category"].ToString() };
                        // Only a stored 1 counts as active, and any other number reads as
                        // inactive. A NULL, missing or non-numeric value throws inside the try and
                        // falls back to active.
                        try { item.IsActive = int.Parse(r["IsActive"].ToString()) == 1; } catch { item.IsActive = true; }
                        // The int cast truncates rather than rounds. At 10%, a price of 980 gives
                        // 1078, and 999 gives 1098.9, which is stored in the item as 1098.
                        if (applyTax && taxMultiplier > 1) item.Price = (int)(item.Price * taxMultiplier);
                        list.Add(item);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Stores an item through the insert-or-replace statement. A null category becomes an empty
        /// string, and isActive is written as 1 or 0, the form GetItems reads back.
        /// </summary>
        public static void SaveItem(string n, int p, string t, string c, bool isActive)
        {
            using (var conn = new SqliteConnection(AppConstants.SqliteConnectionPrefix + dbFile))
            {
                conn.Open();
                var cmd = new SqliteCommand(AppConstants.SqlInsertOrReplaceItem, conn);
                cmd.Parameters.AddWithValue("@n", n); cmd.Parameters.AddWithValue("@p", p); cmd.Parameters.AddWithValue("@t", t); 
                cmd.Parameters.AddWithValue("@c", c ?? AppConstants.EmptyString); cmd.Parameters.AddWithValue("@a", isActive ? 1 : 0);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Uses the same field mapping as SaveItem but rewrites the row matching id. p is stored as
        /// given, and GetItems adds tax again on read. A price taken from GetItems with applyTax
        /// true would therefore be taxed twice if saved back here.
        /// </summary>
        public static void UpdateItem(int id, string n, int p, string t, string c, bool isActive)
        {
            using (var conn = new SqliteConnection(AppConstants.SqliteConnectionPrefix + dbFile))
            {
                conn.Open();
                var cmd = new SqliteCommand(AppConstants.SqlUpdateItemById, conn);
                cmd.Parameters.AddWithValue("@n", n); cmd.Parameters.AddWithValue("@p", p); cmd.Parameters.AddWithValue("@t", t);
                cmd.Parameters.AddWithValue("@c", c ?? AppConstants.EmptyString); cmd.Parameters.AddWithValue("@a", isActive ? 1 : 0); cmd.Parameters.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();
            }
        }

        public static void DeleteItem(int id)
        {
            using (var conn = new SqliteConnection(AppConstants.SqliteConnectionPrefix + dbFile))
            {
                conn.Open();
                var cmd = new SqliteCommand(AppConstants.SqlDeleteItemById, conn);
                cmd.Parameters.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Maps each category name of the given type to its stored SortOrder. If the query returns
        /// one name twice, the indexer keeps the later row instead of throwing. Categories with no
        /// row are simply absent from the map.
        /// </summary>
        public static Dictionary<string, int> GetCategorySortOrder(string type)
        {
            var dict = new Dictionary<string, int>();
            using (var conn = new SqliteConnection(AppConstants.SqliteConnectionPrefix + dbFile))
            {
                conn.Open();
                var cmd = new SqliteCommand(AppConstants.SqlSelectCatOrders, conn);
                cmd.Parameters.AddWithValue("@t", type);
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read()) dict[r["Name"].ToString()] = int.Parse(r["SortOrder"].ToString());
                }
            }
            return dict;
        }

        /// <summary>
        /// Replaces the whole ordering for one type. All its rows are deleted, then each list entry
        /// is inserted with its index as SortOrder, so [Cut, Color] gives Cut 0 and Color 1. An
        /// empty list clears the type's order.
        /// </summary>
        public static void SaveCategoryOrder(List<string> categories, string type)
        {
            using (var conn = new SqliteConnection(AppConstants.SqliteConnectionPrefix + dbFile))
            {
                conn.Open();
                // The delete and the inserts share this transaction. Leaving the using block
                // without Commit, as when a statement throws, rolls the delete back when the
                // transaction is disposed.
                using (var trans = conn.BeginTransaction())
                {
                    var delCmd = new SqliteCommand(AppConstants.SqlDeleteCatOrdersByType, conn, trans);
                    delCmd.Parameters.AddWithValue("@t", type);
                    delCmd.ExecuteNonQuery();

                    for (int i = 0; i < categories.Count; i++)
                    {
                        // A new command is built for each entry, and each is enlisted in trans.
                        // Microsoft.Data.Sqlite requires this while a transaction is open on the
                        // connection.
                        var cmd = new SqliteCommand(AppConstants.SqlInsertCatOrder, conn, trans);
                        cmd.Parameters.AddWithValue("@n", categories[i]);
                        cmd.Parameters.AddWithValue("@t", type);
                        cmd.Parameters.AddWithValue("@o", i);
                        cmd.ExecuteNonQuery();
                    }
                    trans.Commit();
                }
            }
        }

        // メニューのドラッグ順保存用
        public static void SaveItemOrder(List<Item> items)
        {
            using (var conn = new SqliteConnection(AppConstants.SqliteConnectionPrefix + dbFile))
            {
                conn.Open();
                using (var trans = conn.BeginTransaction())
                {
                    // Each item's list position becomes its SortOrder, so the first item gets 0.
                    // Items missing from the list keep their old value, and all updates commit
                    // together.
                    for (int i = 0; i < items.Count; i++)
                    {
                        var cmd = new SqliteCommand(AppConstants.SqlUpdateItemSortOrderById, conn, trans);
                        cmd.Parameters.AddWithValue("@o", i);
                        cmd.Parameters.AddWithValue("@id", items[i].Id);
                        cmd.ExecuteNonQuery();
                    }
                    trans.Commit();
                }
            }
        }

        /// <summary>
        /// Returns each staff member in the order the ordered select yields, with only Id and Name
        /// filled.
        /// </summary>
        public static List<Staff> GetStaffs()
        {
            var list = new List<Staff>();
            using (var conn = new SqliteConnection(AppConstants.SqliteConnectionPrefix + dbFile))
            {
                conn.Open();
                var cmd = new SqliteCommand(AppConstants.SqlSelectAllStaffsOrdered, conn);
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read()) list.Add(new Staff { Id = int.Parse(r["id"].ToString()), Name = r["Name"].ToString() });
                }
            }
            return list;
        }

        /// <summary>
        /// Only the name is bound; every other column is left to the insert statement.
        /// </summary>
        public static void SaveStaff(string name)
        {
            using (var conn = new SqliteConnection(AppConstants.SqliteConnectionPrefix + dbFile))
            {
                conn.Open();
                var cmd = new SqliteCommand(AppConstants.SqlInsertStaff, conn);
                cmd.Parameters.AddWithValue("@n", name);
                cmd.ExecuteNonQuery();
            }
        }

        public static void DeleteStaff(int id)
        {
            using (var conn = new SqliteConnection(AppConstants.SqliteConnectionPrefix + dbFile))
            {
                conn.Open();
                var cmd = new SqliteCommand(AppConstants.SqlDeleteStaffById, conn);
                cmd.Parameters.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Works like SaveItemOrder: the list index becomes SortOrder for each staff member, and
        /// all updates commit in one transaction.
        /// </summary>
        public static void SaveStaffOrder(List<Staff> staffs)
        {
            using (var conn = new SqliteConnection(AppConstants.SqliteConnectionPrefix + dbFile))
            {
                conn.Open();
                using (var trans = conn.BeginTransaction())
                {
                    for (int i = 0; i < staffs.Count; i++)
                    {
                        var cmd = new SqliteCommand(AppConstants.SqlUpdateStaffSortOrderById, conn, trans);
                        cmd.Parameters.AddWithValue("@o", i);
                        cmd.Parameters.AddWithValue("@id", staffs[i].Id);
                        cmd.ExecuteNonQuery();
                    }
                    trans.Commit();
                }
            }
        }

        /// <summary>
        /// Inserts one visit with customer, staff, date, start and end time, price, the two sales
        /// figures and the payment method. When payMethod is omitted it is the literal Cash.
        /// </summary>
        public static void AddVisitWithStaff(int cid, int sid, string menu, int price, int menuSales, int prodSales, string start, string end, string date, string payMethod = "Cash")
        {
            using (var conn = new SqliteConnection(AppConstants.SqliteConnectionPrefix + dbFile))
            {
                conn.Open();
                var cmd = new SqliteCommand(
                    AppConstants.SqlInsertVisitWithStaff, conn);
                cmd.Parameters.AddWithValue("@cid", cid);
                cmd.Parameters.AddWithValue("@sid", sid);
                cmd.Parameters.AddWithValue("@date", date);
                cmd.Parameters.AddWithValue("@start", start);
                cmd.Parameters.AddWithValue("@end", end);
                cmd.Parameters.AddWithValue("@menu", menu);
                cmd.Parameters.AddWithValue("@price", price);
                cmd.Parameters.AddWithValue("@ms", menuSales);
                cmd.Parameters.AddWithValue("@ps", prodSales);
                cmd.Parameters.AddWithValue("@pm", payMethod);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Records a visit for a customer given by name. The id the name lookup returns is reused,
        /// or else a customer row is inserted and its id taken from that statement's result. The
        /// visit then goes through AddVisitWithStaff with staff 0 and the same time as start and
        /// end. That call opens its own second connection while this one is still open, so the
        /// visit insert does not run on conn.
        /// </summary>
        public static void AddVisit(string name, string menu, int price, int menuSales, int prodSales, string time, string date, string payMethod = "Cash")
        {
            using (var conn = new SqliteConnection(AppConstants.SqliteConnectionPrefix + dbFile))
            {
                conn.Open();

                long cid = -1;
                var checkCmd = new SqliteCommand(AppConstants.SqlSelectCustomerIdByName, conn);
                checkCmd.Parameters.AddWithValue("@n", name);
                var result = checkCmd.ExecuteScalar();
                // ExecuteScalar returns null when the lookup finds no row, which keeps cid at -1.
                // A found id comes back as a long.
                if (result != null) cid = (long)result;

                if (cid == -1)
                {
                    var newCmd = new SqliteCommand(AppConstants.SqlInsertCustomerNameReturningId, conn);
                    newCmd.Parameters.AddWithValue("@n", name);
                    cid = (long)newCmd.ExecuteScalar();
                }
                
                // 共通メソッドを呼ぶ
                AddVisitWithStaff((int)cid, 0, menu, price, menuSales, prodSales, time, time, date, payMethod); // 後から編集するので一旦は時間を入れておく
            }
        }

        /// <summary>
        /// Rewrites customer, staff, menu, price, sales and payment method of one visit. Date and
        /// times are not among the bound values; MoveVisit and ResizeVisit handle those.
        /// </summary>
        public static void UpdateVisit(int visitId, int customerId, int staffId, string menu, int price, int menuSales, int prodSales, string payMethod = "Cash")
        {
            using (var conn = new SqliteConnection(AppConstants.SqliteConnectionPrefix + dbFile))
            {
                conn.Open();
                var cmd = new SqliteCommand(
                    AppConstants.SqlUpdateVisitById, conn);
                cmd.Parameters.AddWithValue("@id", visitId);
                cmd.Parameters.AddWithValue("@cid", customerId);
                cmd.Parameters.AddWithValue("@sid", staffId);
                cmd.Parameters.AddWithValue("@menu", menu);
                cmd.Parameters.AddWithValue("@price", price);
                cmd.Parameters.AddWithValue("@ms", menuSales);
                cmd.Parameters.AddWithValue("@ps", prodSales);
                cmd.Parameters.AddWithValue("@pm", payMethod);
                cmd.ExecuteNonQuery();
            }
        }

        public static void DeleteVisit(int id)
        {
            using (var conn = new SqliteConnection(AppConstants.SqliteConnectionPrefix + dbFile))
            {
                conn.Open();
                var cmd = new SqliteCommand(AppConstants.SqlDeleteVisitById, conn);
                cmd.Parameters.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Every visit query goes through LoadVisits with a WHERE fragment constant and one value.
        /// Month and year both use the LIKE fragment with the wildcard appended, so a year or
        /// year-month prefix matches every date string starting with it.
        /// </summary>
        public static List<Visit> GetVisitsForDate(string date) => LoadVisits(AppConstants.SqlWhereVisitDateEquals, date);
        public static List<Visit> GetVisitsByMonth(string ym) => LoadVisits(AppConstants.SqlWhereVisitDateLike, ym + AppConstants.PercentWildcard);
        public static List<Visit> GetVisitsByYear(string y) => LoadVisits(AppConstants.SqlWhereVisitDateLike, y + AppConstants.PercentWildcard);
        /// <summary>
        /// History is sorted by the VisitDate string, newest first, which matches date order only
        /// when every date uses the same fixed-width format. OrderByDescending is stable, so visits
        /// on the same date keep the order the query returned.
        /// </summary>
        public static List<Visit> GetHistoryByCustomer(int id) => LoadVisits(AppConstants.SqlWhereCustomerIdEquals, id.ToString()).OrderByDescending(x => x.VisitDate).ToList();

        private static List<Visit> LoadVisits(string w, string p)
        {
            var list = new List<Visit>();
            using (var conn = new SqliteConnection(AppConstants.SqliteConnectionPrefix + dbFile))
            {
                // @p is bound as an integer only when p parses and w names the customer id column.
                // For example, GetHistoryByCustomer(7) binds the integer 7, while a date string
                // stays text.
                conn.Open();
                // StaffIdを取得して紐付ける
                var cmd = new SqliteCommand(AppConstants.SqlSelectVisitsJoined + w + AppConstants.SqlVisitsTimeOrderDesc, conn);
                // 日付指定か顧客指定かで型変換
                if (int.TryParse(p, out int intVal) && w.Contains(AppConstants.VisitColCustomerId)) 
                    cmd.Parameters.AddWithValue("@p", intVal);
                else 
                    cmd.Parameters.AddWithValue("@p", p);

                // Id, CustomerId and Price go through int.Parse with no fallback, so a bad value
                // there throws. The later fields each get their own try/catch.
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        // StaffName is empty when the joined staff name is NULL.
                        var v = new Visit
                        {
                            Id = int.Parse(r[AppConstants.VisitColId].ToString()),
                            CustomerId = int.Parse(r[AppConstants.VisitColCustomerId].ToString()),
                            CustomerName = r[AppConstants.VisitAliasCustomerName].ToString(),
                            StaffName = r[AppConstants.VisitAliasStaffName] is DBNull ? AppConstants.EmptyString : r[AppConstants.VisitAliasStaffName].ToString(),
                            VisitDate = r[AppConstants.VisitColVisitDate].ToString(),
                            VisitTime = r[AppConstants.VisitColVisitTime].ToString(),
                            Menu = r[AppConstants.VisitColMenu].ToString(),
                            Price = int.Parse(r[AppConstants.VisitColPrice].ToString())
                        };
                        // 追加情報のパース（StaffId, EndTime等は新カラムなので例外処理を入れておく）
                        try { v.StaffId = int.Parse(r[AppConstants.VisitColStaffId].ToString()); } catch { v.StaffId = 0; }
                        // Like the StaffId read above, each remaining read falls back to a default
                        // when the column is missing or its value won't parse. The defaults are an
                        // empty end time, AppConstants.PayMethodCash for NULL or failure, and 0
                        // for either sales figure.
                        try { v.EndTime = r[AppConstants.VisitColEndTime].ToString(); } catch { v.EndTime = AppConstants.EmptyString; }
                        try { v.PaymentMethod = r[AppConstants.VisitColPaymentMethod] is DBNull ? AppConstants.PayMethodCash : r[AppConstants.VisitColPaymentMethod].ToString(); } catch { v.PaymentMethod = AppConstants.PayMethodCash; }
                        try { v.MenuSales = r[AppConstants.VisitColMenuSales] is DBNull ? 0 : int.Parse(r[AppConstants.VisitColMenuSales].ToString()); } catch { v.MenuSales = 0; }
                        try { v.ProdSales = r[AppConstants.VisitColProductSales] is DBNull ? 0 : int.Parse(r[AppConstants.VisitColProductSales].ToString()); } catch { v.ProdSales = 0; }

                        list.Add(v);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Moves a visit to another staff member, date and start time while keeping its length. The
        /// old start and end are read first, and the new end is the new start plus that duration.
        /// </summary>
        public static void MoveVisit(int visitId, int newStaffId, string newDate, string newStartTime)
        {
            using (var conn = new SqliteConnection(AppConstants.SqliteConnectionPrefix + dbFile))
            {
                conn.Open();
                string oldTime = AppConstants.EmptyString; string oldEnd = AppConstants.EmptyString;
                var cmd = new SqliteCommand(AppConstants.SqlSelectVisitTimeById, conn);
                cmd.Parameters.AddWithValue("@id", visitId);
                using (var r = cmd.ExecuteReader())
                {
                    if (r.Read()) { oldTime = r[AppConstants.VisitColVisitTime].ToString(); oldEnd = r[AppConstants.VisitColEndTime].ToString(); }
                }
                // If the visit isn't found or has no start time, the method returns without
                // updating anything.
                if (string.IsNullOrEmpty(oldTime)) return;

                // The duration defaults to one hour when either stored time fails to parse. A
                // 10:00 start with an 11:30 end gives 1.5 hours, so moving it to 13:00 writes an
                // end of 14:30 in TimeFormat.
                TimeSpan dur = TimeSpan.FromHours(1);
                if (DateTime.TryParse(oldTime, out DateTime t1) && DateTime.TryParse(oldEnd, out DateTime t2)) dur = t2 - t1;

                string newEnd = AppConstants.EmptyString;
                // If the new start doesn't parse, the end is written as an empty string, while the
                // start is still saved as given.
                if (DateTime.TryParse(newStartTime, out DateTime ns)) newEnd = ns.Add(dur).ToString(AppConstants.TimeFormat);
                var up = new SqliteCommand(AppConstants.SqlUpdateVisitTimesById, conn);
                up.Parameters.AddWithValue("@sid", newStaffId);
                up.Parameters.AddWithValue("@date", newDate);
                up.Parameters.AddWithValue("@start", newStartTime);
                up.Parameters.AddWithValue("@end", newEnd);
                up.Parameters.AddWithValue("@id", visitId);
                up.ExecuteNonQuery();
            }
        }
        
        /// <summary>
        /// Writes the given start and end strings as they are, with no parsing and no check that
        /// the end follows the start.
        /// </summary>
        public static void ResizeVisit(int visitId, string newStart, string newEnd)
        {
            using (var conn = new SqliteConnection(AppConstants.SqliteConnectionPrefix + dbFile))
            {
                conn.Open();
                var cmd = new SqliteCommand(AppConstants.SqlUpdateVisitTimesOnlyById, conn);
                cmd.Parameters.AddWithValue("@start", newStart);
                cmd.Parameters.AddWithValue("@end", newEnd);
                cmd.Parameters.AddWithValue("@id", visitId);
                cmd.ExecuteNonQuery();
            }
        }

        // バックアップ機能
        public static void Backup()
        {
            // Copies the database file to a timestamped file and keeps the three newest copies.
            // Every step sits in this one try, and its catch ignores all failures, so a failed
            // backup never reaches the caller.
            try
            {
                // With no database file yet, there is nothing to copy.
                if (!File.Exists(dbFile)) return;

                // 設定から保存先を取得
                string backupTarget = GetConfig().BackupPath;

                // 指定がない、またはフォルダが存在しない場合はデフォルト（データベースと同じ場所の"Backup"フォルダ）を使う
                if (string.IsNullOrWhiteSpace(backupTarget) || !Directory.Exists(backupTarget))
                {
                    string dir = Path.GetDirectoryName(dbFile);
                    // An empty directory part falls back to the app's base directory.
                    if (string.IsNullOrEmpty(dir)) dir = AppDomain.CurrentDomain.BaseDirectory;
                    backupTarget = Path.Combine(dir, AppConstants.DefaultBackupFolderName);
                }

                // Only the default folder can be missing here, because a configured folder is used
                // only when it already exists.
                if (!Directory.Exists(backupTarget)) Directory.CreateDirectory(backupTarget);

                // The name is the prefix, the current local time in BackupDatePattern, and the
                // extension. Copying with overwrite true replaces a file of the same name, as when
                // two backups fall within one timestamp.
                string backupFileName = $"{AppConstants.BackupFilePrefix}{DateTime.Now.ToString(AppConstants.BackupDatePattern)}{AppConstants.BackupFileExtension}";
                string destPath = Path.Combine(backupTarget, backupFileName);
                
                File.Copy(dbFile, destPath, true);

                // ローテーション（3世代管理）
                var dirInfo = new DirectoryInfo(backupTarget);
                // Files matching the search pattern are ranked newest first by creation time, and
                // every file from the fourth onward is deleted, so with five backups the two
                // oldest go. A file that can't be deleted is skipped, and files not matching the
                // pattern are left alone.
                var files = dirInfo.GetFiles(AppConstants.BackupFileSearchPattern).OrderByDescending(f => f.CreationTime).ToList();
                if (files.Count > 3)
                {
                    for (int i = 3; i < files.Count; i++)
                    {
                        try { files[i].Delete(); } catch { }
                    }
                }
            }
            catch { } // バックアップ失敗でアプリを止めない
        }
    }
}
