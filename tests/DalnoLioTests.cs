using System;
using System.Data;
using DalnoLio;
using DalnoLio.ControlLib;
using Xunit;

namespace Enterprise.Tests
{
    public class DalnoLioTests
    {
        static DataView Rows()
        {
            DataTable t = new DataTable();
            t.Columns.Add("ma_ct", typeof(string));
            t.Columns.Add("so_luong", typeof(int));
            t.Rows.Add("PT1", 5);
            t.Rows.Add("PC1", DBNull.Value);
            return t.DefaultView;
        }

        [Fact]
        public void ConditionExpression_PlainForm_ComparesInTheColumnsType()
        {
            DataView v = Rows();
            ConditionExpression eq = new ConditionExpression(v.Table, "so_luong = 5");
            Assert.True(eq.IsTrue(v[0]));
            Assert.False(eq.IsTrue(v[1]));
            ConditionExpression ne = new ConditionExpression(v.Table, "ma_ct <> PT1");
            Assert.False(ne.IsTrue(v[0]));
            Assert.True(ne.IsTrue(v[1]));
        }

        [Fact]
        public void ConditionExpression_IsNullForm_UsesTheDefaultForNullCells()
        {
            DataView v = Rows();
            ConditionExpression c = new ConditionExpression(v.Table, "ISNULL(so_luong, 0) = 0");
            Assert.False(c.IsTrue(v[0]));
            Assert.True(c.IsTrue(v[1]));
        }

        [Fact]
        public void ConditionExpression_WithoutCondition_PassesEveryRow()
        {
            DataView v = Rows();
            Assert.True(new ConditionExpression(v.Table, "").IsTrue(v[0]));
        }

        [Fact]
        public void SysData_ConvertsCellValuesLeniently()
        {
            Assert.Equal(0m, Sys.Data.ToDec(DBNull.Value));
            Assert.Equal(0m, Sys.Data.ToDec("abc"));
            Assert.Equal(12.5m, Sys.Data.ToDec(12.5m));
            Assert.Equal(1, Sys.Data.ToInt(DBNull.Value) + 1);
            Assert.Equal(7, "7".TryToInt());
            Assert.True(Sys.Data.ToBool("1"));
            Assert.True(Sys.Data.ToBool(true));
            Assert.False(Sys.Data.ToBool(DBNull.Value));
        }

        [Fact]
        public void SysOption_ReadsWhatTheLauncherLoaded_WithoutASysObject()
        {
            StartupBase.Options["M_MA_THUE"] = " 0101 ";
            Sys.Reset();
            Assert.Equal("0101", Sys.Option.M_MA_THUE);
            Assert.Equal("", Sys.Option["M_NOT_LOADED"].ToString());
        }

        [Fact]
        public void PaswordSetting_IsStrongPass_NeedsCasesDigitAndSpecialCharacter()
        {
            Assert.True(PaswordSetting.IsStrongPass("Abc@1234"));
            Assert.False(PaswordSetting.IsStrongPass("abc@1234"));
            Assert.False(PaswordSetting.IsStrongPass("Abcdefg@"));
            Assert.False(PaswordSetting.IsStrongPass("Abc12345"));
        }

        [Fact]
        public void CatDau_StripsVietnameseAccents()
        {
            Assert.Equal("Duong Ha Noi", ControlFunction.Cat_Dau("Đường Hà Nội"));
        }
    }
}
