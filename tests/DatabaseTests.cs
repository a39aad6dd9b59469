using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace Enterprise.Tests
{
    public class DatabaseTests
    {
        // 007: the jobs read Database.Resources.<file>; CreateStoreXoaSL and IncreasePerformance cut a script on
        // CRLF + "GO", then C_Data.ThucThi cuts each piece on CRLF + "GO" + CRLF. No GO line may reach the server,
        // and a CREATE PROCEDURE must open its batch.
        [Fact]
        public void The_scripts_the_jobs_load_are_embedded_under_their_names_and_cut_into_batches_on_their_GO_lines()
        {
            var asm = typeof(Database.C_Data).Assembly;
            var names = new[] { "StoreBackup.sql", "PerformanceSQL.sql", "SQLXoaSoLieuFK11.sql", "SQLXoaSoLieuFK11_dvcs.sql",
                "SQLXoaSoLieuFA11.sql", "SQLXoaSoLieuFA11_dvcs.sql", "dmtk15.sql", "dmtk48.sql", "ProcSetSizeField.txt" };
            foreach (var name in names)
            {
                var stream = asm.GetManifestResourceStream("Database.Resources." + name);
                Assert.True(stream != null, name);
                var script = new StreamReader(stream).ReadToEnd();
                var batches = script.Split(new[] { "\r\nGO" }, StringSplitOptions.None)
                    .SelectMany(p => p.Split(new[] { "\r\nGO\r\n" }, StringSplitOptions.None)).ToList();
                foreach (var batch in batches)
                {
                    Assert.DoesNotMatch(new Regex(@"^\s*GO\s*$", RegexOptions.Multiline), batch);
                    var code = Regex.Replace(batch, @"^\s*--.*$", "", RegexOptions.Multiline).TrimStart();
                    if (code.Contains("CREATE PROCEDURE")) Assert.StartsWith("CREATE PROCEDURE", code);
                }
            }
        }

        // 016: FrmBrowse's list of file stores: the first record's elements give the columns, and a store whose
        // name holds an underscore is marked to add.
        [Fact]
        public void ConvertToTable_takes_the_columns_from_the_first_record_and_marks_names_with_an_underscore()
        {
            var xml = XElement.Parse("<table id='1'><file><name>kho_a</name><FileName>a.db</FileName></file>"
                + "<file><name>khob</name><FileName>b.db</FileName></file></table>");
            var table = ManageFile.DatabaseManager.ConvertToTable(xml);
            Assert.Equal(new[] { "name", "FileName", "Add" }, table.Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new object[] { "kho_a", "a.db", true }, table.Rows[0].ItemArray);
            Assert.Equal(new object[] { "khob", "b.db", false }, table.Rows[1].ItemArray);
            Assert.Equal(0, ManageFile.DatabaseManager.ConvertToTable(new XElement("table")).Columns.Count);
        }
    }
}
