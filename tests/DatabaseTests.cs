/*
 * Tests Database against a real SQLite file, covering seeding, staff and item ordering, customer
 * ids, visit booking and editing, reports, settings, licensing and backup pruning. The constructor
 * gives each test a new file, and the assembly attribute turns off parallel runs because all tests
 * share that one file and backup folder. The tests use only public Database methods and check
 * results by reading them back, so they record what callers may rely on.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using Posmin;
using Xunit;

// Database uses one fixed file beside the test assembly, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Posmin.Tests
{
    public class DatabaseTests
    {
        /// <summary>
        /// Both paths are in the test output folder where Database keeps its file, so deleting them
        /// resets all stored state.
        /// </summary>
        static readonly string DbFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppConstants.DatabaseFile);
        static readonly string BackupDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppConstants.DefaultBackupFolderName);

        // Each test starts from a fresh file, as the first start of the app does.
        public DatabaseTests()
        {
            // Pooled connections can keep the file open, which would make the delete fail on
            // Windows; clearing the pools first releases it.
            SqliteConnection.ClearAllPools();
            // File.Delete does nothing when the file is absent, so the very first test also starts
            // cleanly.
            File.Delete(DbFile);
            if (Directory.Exists(BackupDir)) Directory.Delete(BackupDir, true);
            // Creates the tables and seeds them as on a first start.
            Database.Init();
        }

        [Fact]
        public void Init_SeedsConfigStaffZeroAndFewerThanFiveItems_AndRunsAgainWithoutDuplicates()
        {
            // A second Init on the same file must not add another config row or another staff 0.
            Database.Init();

            var conf = Database.GetConfig();
            Assert.Equal(10, conf.TaxRate);
            Assert.Equal("09:00", conf.StartTime);
            Assert.Equal("21:00", conf.EndTime);
            Assert.Contains(Database.GetStaffs(), s => s.Id == 0);
            Assert.NotEmpty(Database.GetItems("Menu"));
            Assert.NotEmpty(Database.GetItems("Product"));
            // SQLite table names ignore case, so Items counts the items table; the seed stays
            // below the trial limit.
            Assert.InRange(Database.GetTableCount("Items"), 1, LicenseManager.MaxLimit - 1);
            Assert.Equal(1, Database.GetTableCount("config"));
        }

        [Fact]
        public void Staff_AddedLast_ReorderedAndDeleted()
        {
            Database.SaveStaff("佐藤");
            Database.SaveStaff("鈴木");
            var staffs = Database.GetStaffs();
            // Staff 0 is at SortOrder 0 and the new staff get 1 and 2, so staff 0 is listed first.
            Assert.Equal(new[] { 0 }, staffs.Take(1).Select(s => s.Id));
            Assert.Equal(new[] { "佐藤", "鈴木" }, staffs.Skip(1).Select(s => s.Name));

            // Reversing puts staff 0 last; saving rewrites SortOrder by list position, so the
            // second added staff moves ahead of everyone, staff 0 included.
            staffs.Reverse();
            Database.SaveStaffOrder(staffs);
            Assert.Equal("鈴木", Database.GetStaffs()[0].Name);

            // After the reverse, index 0 holds that same staff.
            Database.DeleteStaff(staffs[0].Id);
            Assert.DoesNotContain(Database.GetStaffs(), s => s.Name == "鈴木");
        }

        [Fact]
        public void Items_CarryTaxOnRead_OnlyWhenAskedAndRateIsPositive()
        {
            Database.SaveItem("パーマ", 999, "Menu", "パーマ", true);
            // 999 at the seeded 10 percent is 1098.9, and 1098 is expected, so the fraction is
            // dropped rather than rounded.
            Assert.Equal(1098, Database.GetItems("Menu").Single(i => i.Name == "パーマ").Price);
            // With both flags false the stored pre-tax price comes back.
            Assert.Equal(999, Database.GetItems("Menu", false, false).Single(i => i.Name == "パーマ").Price);

            var conf = Database.GetConfig();
            // A zero rate leaves prices as stored even on the default read.
            conf.TaxRate = 0;
            Database.SaveConfig(conf);
            Assert.Equal(999, Database.GetItems("Menu").Single(i => i.Name == "パーマ").Price);
        }

        [Fact]
        public void Items_ArchivedKeptOutOfActiveList_OrdersSurviveReload_DeleteRemoves()
        {
            Database.SaveItem("B", 100, "Product", "ケア", true);
            Database.SaveItem("A", 200, "Product", "ケア", true);
            var b = Database.GetItems("Product", false, false).Single(i => i.Name == "B");

            // Archiving is an update with IsActive false; the row stays.
            Database.UpdateItem(b.Id, b.Name, b.Price, b.Type, b.Category, false);
            // Passing true asks for active items only, while the default read still returns
            // archived ones.
            Assert.DoesNotContain(Database.GetItems("Product", true), i => i.Name == "B");
            Assert.False(Database.GetItems("Product").Single(i => i.Name == "B").IsActive);

            var inCare = Database.GetItems("Product", false, false).Where(i => i.Category == "ケア").ToList();
            // Both items share a category and SortOrder 0, so Name decides the order.
            Assert.Equal(new[] { "A", "B" }, inCare.Select(i => i.Name));
            inCare.Reverse();
            // List positions become SortOrder values, so the reversed list reads back reversed.
            Database.SaveItemOrder(inCare);
            Assert.Equal(new[] { "B", "A" }, Database.GetItems("Product", false, false).Where(i => i.Category == "ケア").Select(i => i.Name));

            Database.SaveCategoryOrder(new() { "ケア", "ヘアケア" }, "Product");
            // The second save replaces the first instead of adding rows, and each category's index
            // in the list becomes its stored order.
            Database.SaveCategoryOrder(new() { "ヘアケア", "ケア" }, "Product");
            var order = Database.GetCategorySortOrder("Product");
            Assert.Equal(0, order["ヘアケア"]);
            Assert.Equal(1, order["ケア"]);
            // Orders are kept per item type, so the menu type has none.
            Assert.Empty(Database.GetCategorySortOrder("Menu"));

            int before = Database.GetTableCount("Items");
            Database.DeleteItem(b.Id);
            Assert.Equal(before - 1, Database.GetTableCount("Items"));
            // An unknown table gives 0 instead of an exception.
            Assert.Equal(0, Database.GetTableCount("no_such_table"));
        }

        [Fact]
        public void Customers_SavedWithOrWithoutId_Edited_ListedInTheFormSalesWindowParses()
        {
            Database.SaveCustomer(new Customer { Id = 7, Name = "山田太郎", Furigana = "ヤマダタロウ" }, true);
            // Saving by name alone lets AUTOINCREMENT pick 8, one above 7, so the next free id is
            // 9.
            Database.SaveCustomer("田中");
            Assert.Equal(9, Database.GetNextCustomerId());

            var c = Database.GetCustomers().Single(x => x.Id == 7);
            c.Phone = "090";
            c.Email = "a@b.jp";
            // false means update the row with this id.
            Database.SaveCustomer(c, false);
            c = Database.GetCustomers().Single(x => x.Id == 7);
            // The furigana, not edited here, survives because the whole object is written back.
            Assert.Equal(("090", "a@b.jp", "ヤマダタロウ"), (c.Phone, c.Email, c.Furigana));

            // SalesWindow splits on DisplayFormatSeparator, parses the id and cuts the name at
            // CustomerMenuSeparator.
            string line = Database.GetCustomerListForDisplay().Single(l => l.Contains("山田"));
            var parts = line.Split(new[] { Texts.DisplayFormatSeparator }, StringSplitOptions.None);
            Assert.Equal("7", parts[0]);
            Assert.Equal("山田太郎", parts[1].Substring(0, parts[1].IndexOf(Texts.CustomerMenuSeparator)));
        }

        [Fact]
        public void Customers_ChangeIdMovesVisits_DeleteRemovesVisits_EmptyTableGivesIdOne()
        {
            Database.SaveCustomer(new Customer { Id = 3, Name = "佐藤" }, true);
            // A cash sale with staff 0 for the customer being moved.
            Database.AddVisitWithStaff(3, 0, "カット", 4400, 4400, 0, "10:00", "11:00", "2026-12-01", Texts.PaymentCash);

            // The visits move with the id: the history under the old id is empty afterwards.
            Database.ChangeCustomerId(3, 4);
            Assert.Empty(Database.GetHistoryByCustomer(3));
            Assert.Equal("佐藤", Database.GetHistoryByCustomer(4).Single().CustomerName);

            // Deleting the customer also removes its visit, so that day reads empty.
            Database.DeleteCustomer(4);
            Assert.Empty(Database.GetCustomers());
            Assert.Empty(Database.GetVisitsForDate("2026-12-01"));
            // With no customers the next id falls back to 1.
            Assert.Equal(1, Database.GetNextCustomerId());
        }

        [Fact]
        public void ChangeCustomerId_ToATakenId_RollsBackBothUpdates()
        {
            Database.SaveCustomer(new Customer { Id = 1, Name = "A" }, true);
            Database.SaveCustomer(new Customer { Id = 2, Name = "B" }, true);
            // RESERVED is stored as the payment method of a booking.
            Database.AddVisitWithStaff(1, 0, "", 0, 0, 0, "10:00", "11:00", "2026-12-01", Database.RESERVED);

            // Id 2 already exists, so the primary key refuses the change and a SqliteException is
            // thrown.
            Assert.ThrowsAny<SqliteException>(() => Database.ChangeCustomerId(1, 2));
            // The visit still belongs to id 1 and the customer keeps its name, so neither update
            // remained.
            Assert.Single(Database.GetHistoryByCustomer(1));
            Assert.Equal("A", Database.GetCustomers().Single(c => c.Id == 1).Name);
        }

        [Fact]
        public void Booking_IsLoadedForItsDayWithCustomerAndStaffNames()
        {
            Database.SaveCustomer(new Customer { Id = 5, Name = "鈴木" }, true);
            Database.SaveStaff("佐藤");
            int sid = Database.GetStaffs().Single(s => s.Name == "佐藤").Id;

            // A booking with a named staff and a 90 minute slot.
            Database.AddVisitWithStaff(5, sid, "メモ", 0, 0, 0, "10:00", "11:30", "2026-12-15", Database.RESERVED);

            var v = Database.GetVisitsForDate("2026-12-15").Single();
            // The names come from the LEFT JOINs on customers and staffs.
            Assert.Equal(("鈴木", "佐藤", sid, "10:00", "11:30"), (v.CustomerName, v.StaffName, v.StaffId, v.VisitTime, v.EndTime));
            Assert.Equal(Database.RESERVED, v.PaymentMethod);
            // Dates match exactly, so the next day has nothing.
            Assert.Empty(Database.GetVisitsForDate("2026-12-16"));
        }

        [Fact]
        public void WalkInSale_CreatesCustomerByName_ReusesItOnTheNextSale_BooksStaffZero()
        {
            // The menu string carries an amount discount tag; no customer has this name yet, so
            // one is created.
            Database.AddVisit("新規客", "カット<%500>", 3900, 3900, 0, "13:00", "2026-12-15", Texts.PaymentCard);
            // The same name finds the existing customer, so the list stays at one.
            Database.AddVisit("新規客", "カラー", 6600, 6600, 0, "15:00", "2026-12-15", Texts.PaymentCash);

            var customer = Database.GetCustomers().Single();
            var visits = Database.GetHistoryByCustomer(customer.Id);
            Assert.Equal(2, visits.Count);
            // AddVisit books no staff, so StaffId is the default 0.
            Assert.All(visits, v => Assert.Equal(0, v.StaffId));
            // Both visits are on one day, so the later time comes first.
            Assert.Equal(new[] { "15:00", "13:00" }, visits.Select(v => v.VisitTime));
            // The earlier sale, paid by card, is second.
            Assert.Equal(Texts.PaymentCard, visits[1].PaymentMethod);
        }

        [Fact]
        public void EditedSale_KeepsTimes_ChangesMenuPriceSplitAndPayment()
        {
            Database.SaveCustomer(new Customer { Id = 1, Name = "A" }, true);
            Database.AddVisitWithStaff(1, 0, "", 0, 0, 0, "10:00", "11:00", "2026-12-15", Database.RESERVED);
            int id = Database.GetVisitsForDate("2026-12-15").Single().Id;

            // Replaces customer, staff, menu, price split and payment in one call.
            Database.UpdateVisit(id, 1, 0, "カット,シャンプー", 6600, 4400, 2200, Texts.PaymentCard);

            var v = Database.GetVisitsForDate("2026-12-15").Single();
            Assert.Equal(("カット,シャンプー", 6600, 4400, 2200, Texts.PaymentCard), (v.Menu, v.Price, v.MenuSales, v.ProdSales, v.PaymentMethod));
            // The times are not part of the update and keep their booked values.
            Assert.Equal(("10:00", "11:00"), (v.VisitTime, v.EndTime));
        }

        [Fact]
        public void MoveKeepsLength_ResizeWritesBothTimes_DeleteRemoves()
        {
            Database.SaveCustomer(new Customer { Id = 1, Name = "A" }, true);
            Database.AddVisitWithStaff(1, 0, "", 0, 0, 0, "10:00", "11:30", "2026-12-15", Database.RESERVED);
            int id = Database.GetVisitsForDate("2026-12-15").Single().Id;
            Database.SaveStaff("B");
            int sid = Database.GetStaffs().Single(s => s.Name == "B").Id;

            // Moving sets staff, day and start; the 90 minute length carries over, so a 14:00
            // start ends at 15:30.
            Database.MoveVisit(id, sid, "2026-12-16", "14:00");
            var v = Database.GetVisitsForDate("2026-12-16").Single();
            Assert.Equal((sid, "14:00", "15:30"), (v.StaffId, v.VisitTime, v.EndTime));

            // Resizing writes start and end exactly as given.
            Database.ResizeVisit(id, "13:30", "16:00");
            v = Database.GetVisitsForDate("2026-12-16").Single();
            Assert.Equal(("13:30", "16:00"), (v.VisitTime, v.EndTime));

            Database.DeleteVisit(id);
            Assert.Empty(Database.GetVisitsForDate("2026-12-16"));
        }

        [Fact]
        public void Reports_ByMonthAndYear_MatchTheStoredDate_AndKeepVisitsOfDeletedStaff()
        {
            Database.SaveCustomer(new Customer { Id = 1, Name = "A" }, true);
            Database.SaveStaff("B");
            int sid = Database.GetStaffs().Single(s => s.Name == "B").Id;
            var day = new DateTime(2026, 3, 5);
            // Dates are stored as yyyy-MM-dd text, and the month and year keys are prefixes of it.
            Database.AddVisitWithStaff(1, sid, "カット", 4400, 4400, 0, "10:00", "11:00", day.ToString("yyyy-MM-dd"), Texts.PaymentCash);
            // Another month of the same year counts for the year but not for the month.
            Database.AddVisitWithStaff(1, 0, "カット", 4400, 4400, 0, "10:00", "11:00", "2026-04-01", Texts.PaymentCash);
            // The same month a year earlier matches neither key.
            Database.AddVisitWithStaff(1, 0, "カット", 4400, 4400, 0, "10:00", "11:00", "2025-03-05", Texts.PaymentCash);
            // The visit keeps its StaffId after the staff row is deleted.
            Database.DeleteStaff(sid);

            var month = Database.GetVisitsByMonth(day.ToString(Strings.MonthKeyFormat));
            Assert.Equal(sid, month.Single().StaffId);
            // The LEFT JOIN finds no staff row, and the name reads back as empty text.
            Assert.Equal("", month.Single().StaffName);
            Assert.Equal(2, Database.GetVisitsByYear(day.ToString(Strings.YearKeyFormat)).Count);
        }

        [Fact]
        public void CustomerHistory_IsNewestDayFirst_AndOnlyThatCustomers()
        {
            Database.SaveCustomer(new Customer { Id = 1, Name = "A" }, true);
            Database.SaveCustomer(new Customer { Id = 11, Name = "B" }, true);
            // This customer's earlier day has the later time of day, so ordering by time alone
            // would list it first; the expected result needs the newer day first.
            Database.AddVisitWithStaff(1, 0, "", 0, 0, 0, "18:00", "19:00", "2026-01-10", Texts.PaymentCash);
            Database.AddVisitWithStaff(1, 0, "", 0, 0, 0, "09:00", "10:00", "2026-02-10", Texts.PaymentCash);
            // Another customer's visit, which must not appear in the history.
            Database.AddVisitWithStaff(11, 0, "", 0, 0, 0, "09:00", "10:00", "2026-03-10", Texts.PaymentCash);

            Assert.Equal(new[] { "2026-02-10", "2026-01-10" }, Database.GetHistoryByCustomer(1).Select(v => v.VisitDate));
        }

        [Fact]
        public void Settings_RoundTrip_AndKeepTheLicenceKey()
        {
            var conf = Database.GetConfig();
            conf.ShopName = "サロン花";
            conf.Address = "東京都";
            conf.Phone = "03-0000-0000";
            conf.TaxRate = 8;
            conf.ReceiptMessage = "またお越しください";
            conf.StartTime = "10:00";
            // Times are plain text, so 24:00 is stored without any check.
            conf.EndTime = "24:00";
            conf.BackupPath = "/tmp";
            // SaveConfig writes the licence key too, so a value set here reads back.
            conf.LicenseKey = "saved";
            Database.SaveConfig(conf);

            var read = Database.GetConfig();
            Assert.Equal(("サロン花", "東京都", "03-0000-0000", 8, "またお越しください"), (read.ShopName, read.Address, read.Phone, read.TaxRate, read.ReceiptMessage));
            Assert.Equal(("10:00", "24:00", "/tmp", "saved"), (read.StartTime, read.EndTime, read.BackupPath, read.LicenseKey));
        }

        [Fact]
        public void Licence_IsRefusedWhileUnlicensed_AndForAWrongKey()
        {
            // A fresh file has no licence.
            Assert.False(LicenseManager.IsLicensed());
            Assert.False(LicenseManager.ValidateKey(""));
            Assert.False(LicenseManager.ValidateKey("WRONG-KEY"));

            var conf = Database.GetConfig();
            // A key that fails validation still does not license the app once it is saved.
            conf.LicenseKey = "WRONG-KEY";
            Database.SaveConfig(conf);
            Assert.False(LicenseManager.IsLicensed());
        }

        [Fact]
        public void Backup_GoesBesideTheDatabase_AndKeepsThreeNewest()
        {
            // The folder is created by hand so that older backups and an unrelated file can be
            // placed in it first.
            Directory.CreateDirectory(BackupDir);
            string other = Path.Combine(BackupDir, "keep-me.txt");
            File.WriteAllText(other, "");
            // Three older backups. On Linux, CreationTime reads the older of the change and write
            // times, so both are set into the past.
            for (int i = 0; i < 3; i++)
            {
                // Three backup names dated in the past, with both file times set to their day, so
                // they are the oldest backups.
                string old = Path.Combine(BackupDir, $"{AppConstants.BackupFilePrefix}2000010{i}_000000{AppConstants.BackupFileExtension}");
                File.WriteAllText(old, "");
                File.SetCreationTime(old, new DateTime(2000, 1, 1 + i));
                File.SetLastWriteTime(old, new DateTime(2000, 1, 1 + i));
            }

            // One new backup makes four, and pruning to three removes the oldest.
            Database.Backup();

            var kept = Directory.GetFiles(BackupDir, AppConstants.BackupFileSearchPattern).Select(Path.GetFileName).ToList();
            Assert.Equal(3, kept.Count);
            // The oldest of the three older backups is gone.
            Assert.DoesNotContain($"{AppConstants.BackupFilePrefix}20000100_000000{AppConstants.BackupFileExtension}", kept);
            // The new backup, named after the current time, is among those kept.
            Assert.Contains(kept, f => !f.StartsWith(AppConstants.BackupFilePrefix + "2000"));
            // Files outside the search pattern are left in place.
            Assert.True(File.Exists(other));
        }
    }
}
