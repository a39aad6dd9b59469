using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using Infragistics.Windows.Editors;

namespace DalnoLio
{
    /// <summary>
    /// Cell editor that hosts an AutoCompleteTextBox inside a grid cell; the box's text is the
    /// editor's Value, the cell's value.
    /// </summary>
    public class ControlHostEditor : ValueEditor
    {
        /// <summary>A Grid whose third child, a Border, presents the box, where ControlFunction.GetAutoCompleteControl finds it.</summary>
        static readonly ControlTemplate HostTemplate = CreateTemplate();

        /// <summary>The hosted box.</summary>
        public AutoCompleteTextBox Host { get; private set; }

        public ControlHostEditor()
        {
            Host = new AutoCompleteTextBox { BorderThickness = new Thickness(0) };
            Host.SetBinding(TextBox.TextProperty, new Binding("Value") { Source = this, Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            Template = HostTemplate;
        }

        static ControlTemplate CreateTemplate()
        {
            FrameworkElementFactory presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetBinding(ContentPresenter.ContentProperty, new Binding("Host") { RelativeSource = RelativeSource.TemplatedParent });
            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
            border.AppendChild(presenter);
            FrameworkElementFactory grid = new FrameworkElementFactory(typeof(Grid));
            grid.AppendChild(new FrameworkElementFactory(typeof(Border)));
            grid.AppendChild(new FrameworkElementFactory(typeof(Border)));
            grid.AppendChild(border);
            return new ControlTemplate(typeof(ControlHostEditor)) { VisualTree = grid };
        }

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

        /// <summary>
        /// Opens a calculator box under the editor, holding the value: Enter sets Value to the
        /// result of the expression typed (ExpressionCalculator), Escape closes it unchanged.
        /// </summary>
        public void ShowCal()
        {
            TextBox box = new TextBox { Text = Convert.ToString(Value), MinWidth = ActualWidth };
            Popup popup = new Popup { PlacementTarget = this, Placement = PlacementMode.Bottom, StaysOpen = false, Child = box };
            box.KeyDown += (s, e) =>
            {
                decimal result;
                if (e.Key == Key.Enter && decimal.TryParse(new ExpressionCalculator().CalculateExpression(box.Text), out result)) Value = result;
                else if (e.Key != Key.Escape) return;
                popup.IsOpen = false;
                e.Handled = true;
                Focus();
            };
            popup.IsOpen = true;
            box.CaretIndex = box.Text.Length;
            box.Focus();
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
