using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using Xunit;

namespace Enterprise.Tests
{
    // Save and the catalogue load start with SysObj.SynchroFile, which cannot run under Mono,
    // so the rules they apply to each template line are called directly.
    public class TaxLibsTests
    {
        static object Call(System.Type type, string name, params object[] args)
        {
            return type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }

        [Fact]
        public void GtgtCodeTakesDsFromMaSo01AndThueFromMaSo02()
        {
            var t = new DataTable();
            t.Columns.Add("ma_so01");
            t.Columns.Add("ma_so02");
            t.Columns.Add("ds", typeof(decimal));
            t.Columns.Add("thue", typeof(decimal));
            t.Rows.Add(" [23] ", "[24]", 1500.50m, 150.05m);
            Assert.Equal("1500.5", Call(typeof(TorriLix.GTGT), "GetValue", t, "23"));
            Assert.Equal("150.05", Call(typeof(TorriLix.GTGT), "GetValue", t, "24"));
            Assert.Equal("0", Call(typeof(TorriLix.GTGT), "GetValue", t, "25"));
        }

        [Fact]
        public void TndnCodeMatchesMaSoIgnoringCaseAndSkipsBlankRows()
        {
            var t = new DataTable();
            t.Columns.Add("ma_so");
            t.Columns.Add("tien", typeof(decimal));
            t.Rows.Add("", 7m);
            t.Rows.Add("A1", 2000m);
            Assert.Equal("2000", Call(typeof(TorriLix.TNDN), "GetValue", t, "a1"));
            Assert.Equal("0", Call(typeof(TorriLix.TNDN), "GetValue", t, ""));
        }

        [Fact]
        public void BvmtRowLineRepeatsPerRowWithoutHash()
        {
            var t = new DataTable();
            foreach (var c in new[] { "ma_vtbvmt", "ten_vtbvmt", "dvt" }) t.Columns.Add(c);
            foreach (var c in new[] { "so_luong", "tl_tinh_thue", "muc_thue", "thue_bvmt" }) t.Columns.Add(c, typeof(decimal));
            t.Rows.Add("XD ", "Xăng", "lít", 12.500m, 100m, 4000m, 50000m);
            t.Rows.Add("DM", "Dầu", "lít", 2m, 100m, 2000m, 4000m);
            var contents = new List<string>();
            Call(typeof(TorriLix.BVMT), "GenContent", t, contents, "#<r>{MA_HH}|{ten_hh}|{SL}|{TIEN_THUE}|{X}</r>");
            Assert.Equal(new[] { "<r>XD|Xăng|12.5|50000|</r>", "<r>DM|Dầu|2|4000|</r>" }, contents);
        }

        [Fact]
        public void DiaBanGetListFiltersByLevelAndParent()
        {
            var t = new DataTable();
            foreach (var c in new[] { "cap", "ma0", "ma", "ma_cha", "ten" }) t.Columns.Add(c);
            t.Rows.Add("2", "001", "001", "01", "Quận Ba Đình");
            t.Rows.Add("2", "760", "760", "79", "Quận 1");
            typeof(TorriLix.Catalogue.Dia_Ban).GetField("data", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, t);
            var list = TorriLix.Catalogue.Dia_Ban.GetList("2", "79");
            Assert.Equal("Quận 1", list.Rows.Cast<DataRow>().Single()["ten"]);
            var none = TorriLix.Catalogue.Dia_Ban.GetList("3");
            Assert.Equal(0, none.Rows.Count);
            Assert.Equal(5, none.Columns.Count);
        }

        static DataView Lines(string column, params object[] values)
        {
            var t = new DataTable();
            t.Columns.Add(column, values[0].GetType());
            foreach (var v in values) t.Rows.Add(v);
            return t.DefaultView;
        }

        [Fact]
        public void Gltctm2MaSoClashesOnAddAndOnUpdateOfAnotherRow()
        {
            var view = Lines("ma_so", "100 ", "200");
            TT133gltctm2.StartUp.source = view;
            TT133gltctm2.StartUp.currentItem = view[0];
            TT133gltctm2.StartUp.editMode = ZalveMex.ActionTask.DsUpdate;
            Assert.False(TT133gltctm2.StartUp.IsExitsma_so("100"));
            Assert.True(TT133gltctm2.StartUp.IsExitsma_so("200"));
            TT133gltctm2.StartUp.editMode = ZalveMex.ActionTask.DsAdd;
            Assert.True(TT133gltctm2.StartUp.IsExitsma_so("100"));
            Assert.False(TT133gltctm2.StartUp.IsExitsma_so("300"));
        }

        [Fact]
        public void Gltctm1SttClashesOnNewAndOnEditOfAnotherRow()
        {
            var view = Lines("stt", 1m, 2m);
            TT133gltctm1.StartUp.source = view;
            TT133gltctm1.StartUp.currentItem = view[1];
            TT133gltctm1.StartUp.editMode = ZalveMex.ActionTask.Edit;
            Assert.False(TT133gltctm1.StartUp.IsExitsStt(2m));
            Assert.True(TT133gltctm1.StartUp.IsExitsStt(1m));
            TT133gltctm1.StartUp.editMode = ZalveMex.ActionTask.New;
            Assert.True(TT133gltctm1.StartUp.IsExitsStt(2m));
        }
    }
}
