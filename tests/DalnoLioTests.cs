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

        [Fact]
        public void CalculateExpression_BadInput_GivesErrorTextInsteadOfThrowing()
        {
            ExpressionCalculator calc = new ExpressionCalculator();
            Assert.Equal("#UNDEFINE", calc.CalculateExpression("a+1"));
            Assert.Equal("Missing operand", calc.CalculateExpression("1)+(2"));
        }
    }
}
