using System;
using System.Data;
using BeldaNex;
using Stubs.Soap;
using Xunit;

namespace Enterprise.Tests
{
    public class BeldaNexTests
    {
        [Fact]
        public void CheckInfoInvoices_reads_the_services_answer_under_local_names_and_a_faulted_cancel_gives_error_200()
        {
            using (var minv = new SoapServer("PublishService")
                .On("CheckInfoInvoices", new[] { "username", "pass", "lstKey", "Account", "ACpass", "serialCert", "typeRes:int", "strColumn", "pattern", "serial", "plugin" }, p =>
                    "<Invoices><Inv><FKey>" + p["lstKey"] + "</FKey><Status>1</Status><Pattern>" + p["pattern"] + "</Pattern><Serial>" + p["serial"]
                    + "</Serial><InvNo>0000007</InvNo></Inv></Invoices>")
                .On("CancelInvoices", new[] { "username", "pass", "xmlData", "Account", "ACpass", "pattern", "plugin" }, p => { throw new InvalidOperationException("down"); })
                .Start())
            {
                var found = Utils.CheckInfoInvoices("", minv.Url, "acc", "secret", "A1", "user", "pw", "", "01GTKT0/001", "AA/22E");
                DataRow row = found.Tables["tbRes"].Rows[0];
                Assert.Equal(new object[] { "A1", "2", "01GTKT0/001", "AA/22E", "0000007" },
                    new[] { row["stt_rec"], row["tinh_trang_hddt"], row["mau_hddt"], row["so_seri_hddt"], row["so_ct_hddt"] });

                var cancelled = Utils.DeleteInvoices("", minv.Url, "acc", "secret", "user", "pw", "01GTKT0/001", "AA/22E", "0000007");
                Assert.Equal("tbErr", cancelled.Tables[0].TableName);
                Assert.Equal("-200", cancelled.Tables[0].Rows[0]["ma_loi"]);
            }
        }
    }
}
