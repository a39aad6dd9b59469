using System.Data;
using InvtLib4;
using SmqsLib;
using Xunit;

namespace Enterprise.Tests
{
    public class SmallLibsTests
    {
        // A dmqs row: the voucher number book as Func.GetInfo reads it.
        static DataRow Book(string loai_qs, string cach_tang_so, string expr1, string expr2)
        {
            var t = new DataTable("dmqs");
            foreach (var c in new[] { "ma_qs", "loai_qs", "cach_tang_so", "expr1", "expr2", "append_zero", "zero_len", "so_ct1" })
                t.Columns.Add(c);
            return t.Rows.Add("PC", loai_qs, cach_tang_so, expr1, expr2, "1", "4", "1");
        }

        [Fact]
        public void Soct_formats_a_monthly_number_reads_it_back_and_validates_it_for_its_month_only()
        {
            var book = Book("2", "1", "PC", "/[MM]/[YY]");
            Assert.Equal("PC0007/03/24", Soct.Format(2024, 3, book, 7));
            Assert.Equal(7, Soct.GetNumber(book, "PC0007/03/24"));
            Assert.True(Soct.IsValid(2024, 3, book, "PC0007/03/24"));
            Assert.False(Soct.IsValid(2024, 4, book, "PC0007/03/24"));
            Assert.False(Soct.IsValid(2024, 3, book, "PC7/03/24"));
        }

        [Fact]
        public void Soct_GetUpdate_moves_a_period_number_to_the_new_date_and_keeps_other_books_numbers()
        {
            Assert.Equal("HD0012/Q4/24", Soct.GetUpdate(2024, 11, Book("2", "2", "HD", "/Q[Q]/[YY]"), "HD0012/Q2/24"));
            Assert.Equal("PC0012/X", Soct.GetUpdate(2025, 1, Book("1", "1", "PC", "/X"), "PC0012/X"));
        }

        [Fact]
        public void Soct_reads_back_the_number_of_a_book_with_no_type_like_a_plain_book()
        {
            var book = Book("", "", "PC", "/HN");
            Assert.Equal("PC0007/HN", Soct.Format(2024, 3, book, 7));
            Assert.Equal(7, Soct.GetNumber(book, "PC0007/HN"));
            Assert.True(Soct.IsValid(2024, 3, book, "PC0007/HN"));
        }

        [Fact]
        public void Func_GetPeriod_gives_the_counter_key_of_each_restart_mode()
        {
            Assert.Equal((2024, 3), Func.GetPeriod("2", "1", 2024, 3));
            Assert.Equal((2024, 4), Func.GetPeriod("2", "2", 2024, 11));
            Assert.Equal((2024, 0), Func.GetPeriod("2", "3", 2024, 11));
            Assert.Equal((0, 0), Func.GetPeriod("1", "1", 2024, 11));
        }

        [Fact]
        public void Data13_restores_the_saved_stock_of_matching_lines_only()
        {
            var t = new DataTable();
            t.Columns.Add("ma_kho_i");
            t.Columns.Add("ma_vt");
            t.Columns.Add("ton13", typeof(decimal));
            t.Columns.Add("ton13_dvt_hai", typeof(decimal));
            t.Rows.Add("K1", "A", 5m, 1m);
            t.Rows.Add("K2", "A", 9m, 2m);

            var saved = Data13.Backup(t.DefaultView);
            foreach (DataRow r in t.Rows) { r["ton13"] = 0m; r["ton13_dvt_hai"] = 0m; }
            t.Rows.Add("K3", "B", 4m, 4m);
            saved.Restore(t.DefaultView);

            Assert.Equal(new object[] { "K2", "A", 9m, 2m }, t.Rows[1].ItemArray);
            Assert.Equal(5m, t.Rows[0]["ton13"]);
            Assert.Equal(4m, t.Rows[2]["ton13"]);
        }
    }
}
