using System;
using System.Windows;
using System.Windows.Controls;
using Infragistics.Windows.Editors;

namespace DalnoLio
{
    /// <summary>Cell editor that hosts a control (an AutoCompleteTextBox) inside a grid cell.</summary>
    public class ControlHostEditor : ValueEditor
    {
        public override bool CanEditType(Type type) { return true; }
        public override bool CanRenderType(Type type) { return true; }
    }

    /// <summary>Numeric entry box.</summary>
    public class NumericTextBox : XamNumericEditor
    {
        public static readonly DependencyProperty nValueProperty = DependencyProperty.Register("nValue", typeof(decimal), typeof(NumericTextBox),
            new FrameworkPropertyMetadata(0m, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((NumericTextBox)d).Value = e.NewValue));

        /// <summary>Value as a number; blank or unreadable entry reads as 0.</summary>
        public decimal nValue { get { return (decimal)GetValue(nValueProperty); } set { SetValue(nValueProperty, value); } }

        protected override void OnValueChanged(object previousValue, object currentValue)
        {
            base.OnValueChanged(previousValue, currentValue);
            nValue = Sys.Data.ToDec(currentValue);
        }

        public void ShowCal()
        {
        }
    }

    /// <summary>Exchange-rate entry box; the rate is set through RateF.</summary>
    public class ExRateTextBox : XamNumericEditor
    {
        public decimal RateF
        {
            get { return Sys.Data.ToDec(Value); }
            set { Value = value; }
        }
    }

    /// <summary>Read-only box showing a summary value that can be copied.</summary>
    public class ExSummaryTextBoxCopy : TextBox
    {
    }
}
