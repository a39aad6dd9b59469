using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using SeldaVia;
using Xunit;

namespace Enterprise.Tests
{
    public class SeldaViaTests
    {
        static readonly Assembly Lib = typeof(Ult).Assembly;
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;

        static string Md5Hex(byte[] bytes)
        {
            using (MD5 md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(bytes).Select(b => b.ToString("x2")));
        }

        // Ult.ReadXml cannot run under Mono (its error path shows a WPF message box): the test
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
        public void ReadXml_LeavesAnInputAlreadyInTheTempFolderAsItWas()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml");
            string text = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><HDon><DLHDon><TTChung><SHDon>1</SHDon></TTChung></DLHDon><DLQRCode>x</DLQRCode></HDon>";
            File.WriteAllText(file, text);
            try
            {
                string pruned = (string)Lib.GetType("SeldaVia.Ult").GetMethod("DeleteNodesAndGetNewPath", Any).Invoke(null, new object[] { file });
                File.Delete(pruned);
                Assert.NotEqual(Path.GetFullPath(file), Path.GetFullPath(pruned));
                Assert.Equal(text, File.ReadAllText(file));
            }
            finally
            {
                File.Delete(file);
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
    }
}
