using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using DalnoLio;
using SeldaVia;
using Xunit;

namespace Enterprise.Tests
{
    public class SeldaViaTests
    {
        static readonly Assembly Lib = typeof(Ult).Assembly;
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;

        // Imex.Ma_ct, Ult.Pb and Detector are internal: the tests reach them as the importers do, by code.
        static void SetMa_ct(string ma_ct)
        {
            StartupBase.Options["M_MA_NT0"] = "VND";
            Lib.GetType("SeldaVia.Imex").GetField("Ma_ct", Any).SetValue(null, ma_ct);
        }

        static void Call(string type, string method, params object[] args)
        {
            Lib.GetType(type).GetMethods(Any).Single(m => m.Name == method && m.GetParameters().Length == args.Length).Invoke(null, args);
        }

        static string Md5Hex(byte[] bytes)
        {
            using (MD5 md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(bytes).Select(b => b.ToString("x2")));
        }

        // Ult.ReadXml cannot be compiled under Mono (its error path shows a WPF message box): the test
        // runs the pruned copy it makes, DeleteNodesAndGetNewPath, and reads it as ReadXml does.
        [Fact]
        public void ReadXml_KeepsTheInvoiceSectionsAndTakesLineTaxAndAmountFromTTKhac()
        {
            // The pruned copy goes under the same name in the temp folder, so the input stays elsewhere.
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            string file = Path.Combine(dir, "inv.xml");
            File.WriteAllText(file,
                "<?xml version=\"1.0\" encoding=\"UTF-8\"?><HDon><DLHDon><TTChung><KHHDon>C24TAA</KHHDon><SHDon>123</SHDon></TTChung>" +
                "<NDHDon><NBan><MST>0101234567</MST></NBan><DSHHDVu>" +
                "<HHDVu><STT>1</STT><THHDVu>Giay</THHDVu><ThTien>100</ThTien><TTKhac>" +
                "<TTin><TTruong>Amount</TTruong><DLieu>110</DLieu></TTin><TTin><TTruong>VATAmount</TTruong><DLieu>10</DLieu></TTin></TTKhac></HHDVu>" +
                "<HHDVu><STT>2</STT><THHDVu>But</THHDVu><ThTien>50</ThTien><TThue>5</TThue></HHDVu>" +
                "</DSHHDVu><TToan><TgTCThue>150</TgTCThue></TToan></NDHDon></DLHDon><DLQRCode>x</DLQRCode><MCCQT>M1-24</MCCQT></HDon>");
            try
            {
                string pruned = (string)Lib.GetType("SeldaVia.Ult").GetMethod("DeleteNodesAndGetNewPath", Any).Invoke(null, new object[] { file });
                DataSet ds = new DataSet();
                ds.ReadXml(pruned);
                File.Delete(pruned);
                DataTable lines = ds.Tables["HHDVu"];
                Assert.Equal("10", lines.Rows[0]["TThue"]);
                Assert.Equal("110", lines.Rows[0]["TienTruocCK"]);
                Assert.Equal("5", lines.Rows[1]["TThue"]);
                Assert.Equal("123", ds.Tables["TTChung"].Rows[0]["SHDon"]);
                Assert.NotNull(ds.Tables["NBan"]);
                Assert.Null(ds.Tables["TTKhac"]);
                Assert.Null(ds.Tables["DLQRCode"]);
                Assert.Contains(ds.Tables.Cast<DataTable>(), t => t.Columns.Contains("MCCQT"));
                Assert.True(File.Exists(file));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void GetInvHash_IsTheMd5OfTheFileOrOfTheNameWhenThereIsNoFile()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "<HDon/>");
            try
            {
                Assert.Equal(Md5Hex(File.ReadAllBytes(file)), Ult.GetInvHash(file));
                Assert.Equal(Md5Hex(Encoding.UTF8.GetBytes("no-such-invoice.xml")), Ult.GetInvHash("no-such-invoice.xml"));
                Assert.Equal("", Ult.GetInvHash(""));
            }
            finally
            {
                File.Delete(file);
            }
        }

        static DataSet Invoice(decimal t_tien, decimal t_thue, decimal t_ck, params decimal[] tien)
        {
            DataSet ds = new DataSet();
            DataTable ph = ds.Tables.Add("ph");
            foreach (string c in new[] { "ma_nt", "hash_inv" }) ph.Columns.Add(c, typeof(string));
            foreach (string c in new[] { "t_tien", "t_thue", "t_ck", "sua_thue", "sua_tien", "co_ck" }) ph.Columns.Add(c, typeof(decimal));
            ph.Rows.Add("VND", "h1", t_tien, t_thue, t_ck, 0, 0, 0);
            DataTable ct = ds.Tables.Add("ct");
            ct.Columns.Add("hash_inv", typeof(string));
            foreach (string c in new[] { "tien", "ck", "thue", "thue_suati", "tt" }) ct.Columns.Add(c, typeof(decimal));
            foreach (decimal t in tien) ct.Rows.Add("h1", t, 0, 0, 0, 0);
            return ds;
        }

        [Fact]
        public void PbThue_SpreadsTheInvoiceTaxOverTheLinesAndGivesTheRemainderToTheLargest()
        {
            SetMa_ct("PN1");
            DataSet ds = Invoice(300, 100, 0, 100, 100, 100);
            Call("SeldaVia.Ult+Pb", "Thue", ds);
            decimal[] thue = ds.Tables[1].Rows.Cast<DataRow>().Select(r => (decimal)r["thue"]).ToArray();
            Assert.Equal(100m, thue.Sum());
            Assert.Equal(new[] { 33m, 33m, 34m }, thue.OrderBy(x => x));
            Assert.Equal(1m, ds.Tables[0].Rows[0]["sua_thue"]);

            // A line that already carries tax keeps the file's values.
            ds = Invoice(300, 100, 0, 100, 200);
            ds.Tables[1].Rows[0]["thue"] = 7m;
            Call("SeldaVia.Ult+Pb", "Thue", ds);
            Assert.Equal(0m, ds.Tables[1].Rows[1]["thue"]);
        }

        [Fact]
        public void PbCk_SpreadsTheDiscountByAmountAndRecomputesTheLineTotal()
        {
            SetMa_ct("PN1");
            DataSet ds = Invoice(300, 0, 10, 100, 100, 100);
            ds.Tables[1].Rows[0]["thue"] = 10m;
            Call("SeldaVia.Ult+Pb", "Ck", ds);
            DataRow[] rows = ds.Tables[1].Rows.Cast<DataRow>().ToArray();
            Assert.Equal(10m, rows.Sum(r => (decimal)r["ck"]));
            Assert.Equal(new[] { 3m, 3m, 4m }, rows.Select(r => (decimal)r["ck"]).OrderBy(x => x));
            foreach (DataRow r in rows)
                Assert.Equal((decimal)r["tien"] - (decimal)r["ck"] + (decimal)r["thue"], (decimal)r["tt"]);
            Assert.Equal(1m, ds.Tables[0].Rows[0]["co_ck"]);
        }

        [Fact]
        public void MappingGetValue_ConvertsByColumnNameThenByType()
        {
            Assert.Equal(8m, Mapping.GetValue("thue_suat", typeof(decimal), "VAT: 8%"));
            Assert.Equal("0", Mapping.GetValue("km_ck", typeof(string), "3"));
            Assert.Equal("5", Mapping.GetValue("km_ck", typeof(string), "5"));
            Assert.Equal(new DateTime(2024, 5, 6), Mapping.GetValue("ngay_ct0", typeof(DateTime), "2024-05-06"));
            Assert.Equal(DateTime.MinValue, Mapping.GetValue("ngay_ct0", typeof(DateTime), "06/05/2024"));
            Assert.Equal(1.5m, Mapping.GetValue("tien", typeof(decimal), "1,5"));
            Assert.Equal(2.25, Mapping.GetValue("so_luong", typeof(double), "2.25"));
            Assert.Equal("abc", Mapping.GetValue("dien_giai", typeof(string), "abc"));
        }

        [Fact]
        public void CheckSuatien_FlagsALineWhoseQuantityTimesPriceIsNotItsAmount()
        {
            DataTable tbl = new DataTable();
            foreach (string c in new[] { "so_luong", "gia0", "tien0", "gia2", "tien2" }) tbl.Columns.Add(c, typeof(decimal));
            tbl.Rows.Add(2, 50, 100, 50, 100);
            tbl.Rows.Add(3, 33.33m, 99.99m, 33.33m, 100);
            SetMa_ct("PNA");
            Assert.Equal(0, Lib.GetType("SeldaVia.Detector").GetMethod("CheckSuatien", Any).Invoke(null, new object[] { tbl }));
            SetMa_ct("PNF");
            Assert.Equal(1, Lib.GetType("SeldaVia.Detector").GetMethod("CheckSuatien", Any).Invoke(null, new object[] { tbl }));
            SetMa_ct("PN1");
            Assert.Equal(0, Lib.GetType("SeldaVia.Detector").GetMethod("CheckSuatien", Any).Invoke(null, new object[] { tbl }));
        }
    }
}
