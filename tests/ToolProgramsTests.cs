using System.Data;
using ToolEditCommand;
using Xunit;

namespace Enterprise.Tests
{
    public class ToolProgramsTests
    {
        [Fact]
        public void StringBrowse_gives_each_item_its_field_and_header_and_keeps_headerless_items_as_empty_rows()
        {
            DataTable t = StringBrowse.SplitStringBrowse("sttrec:h=Tieu de;ma_vt:100;ten_vt:120:h= Ten vat tu:s=a");
            Assert.Equal(3, t.Rows.Count);
            Assert.Equal("sttrec:h=Tieu de", t.Rows[0]["Field"]);
            Assert.Equal("Tieu de", t.Rows[0]["Header"]);
            Assert.Equal("", t.Rows[1]["Field"]);
            Assert.Equal("ten_vt:h=Ten vat tu", t.Rows[2]["Field"]);
            Assert.Equal("Ten vat tu", t.Rows[2]["Header"]);
        }

        // GetSubString (and ConvertToFormatString over it) reports errors in a WPF MessageBox: not under Mono.
        [Fact]
        public void MessageScan_reads_the_id_and_text_of_a_call()
        {
            string call = "-80, \"Them \" + \"[\" + ma + \"]\" + \" thanh cong!\", \"FA12\", MessageBoxButton.OK, MessageBoxImage.Asterisk);";
            Assert.Equal("-80", MessageScan.GetID(call));
            Assert.Equal("\"Them \" + \"[\" + ma + \"]\" + \" thanh cong!\"", MessageScan.GetTextMessageBox(call).Trim());
        }

        [Fact]
        public void MessageScan_gives_no_id_to_a_call_without_a_numeric_id()
        {
            Assert.Equal("-1", MessageScan.GetID("new Message(-80, \"Save successfully\", 4));"));
            Assert.Equal("-1", MessageScan.GetID("Startup.M_LAN, \"Them\", \"FA12\", MessageBoxButton.OK);"));
        }

        [Fact]
        public void DecryptString_reads_a_password_of_the_mail_configuration()
        {
            Assert.Equal("mat-khau-123", TallaVia.StartUp.DecryptString("wyLyylWmiF4pT8MCkYLKMQ=="));
        }
    }
}
