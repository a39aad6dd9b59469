/*
 * Dialog that collects arguments for a SQL Server function or procedure named by FunctionName and
 * runs it. FunctionName must be set before LoadListPrameter is called. That method builds one
 * label and text box per parameter and looks up the object's type to choose the call syntax.
 * AcceptButton_Click then quotes each box's text into an argument list and runs the command
 * through Startup.ExcuteReader. It shows the result in the main form's grid and closes. Enter
 * moves to the next field and Escape closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DataAnalysis
{
    /// <summary>
    ///     Interaction logic for FormFunction.xaml
    /// </summary>
    public partial class FormFunction : Window
    {
        /// <summary>
        /// Set by LoadListPrameter; AcceptButton_Click fills its {0} with the argument list.
        /// </summary>
        private string sqlFormat;
        private bool isFunc;

        public FormFunction()
        {
            InitializeComponent();
        }

        public string FunctionName { get; set; }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Enter acts like Tab. Focus moves to the next element and its text is selected, so
            // typing replaces it.
            if (e.Key == Key.Return)
            {
                var direction = FocusNavigationDirection.Next;

                var tRequest = new TraversalRequest(direction);

                var elementWithFocus = Keyboard.FocusedElement as UIElement;

                if (elementWithFocus != null)
                {
                    elementWithFocus.MoveFocus(tRequest);

                    if (Keyboard.FocusedElement is TextBox)
                        (Keyboard.FocusedElement as TextBox).SelectAll();

                    if (Keyboard.FocusedElement is PasswordBox)
                        (Keyboard.FocusedElement as PasswordBox).SelectAll();
                }
            }
            else if (e.Key == Key.Escape)
            {
                Close();
            }
            else
            {
                base.OnKeyDown(e);
            }
        }

        public void LoadListPrameter(string listParas)
        {
            // Each comma-separated entry is one parameter, e.g. "@a int, @b int = 0" gives two
            // rows.
            var arr = listParas.Split(',');
            for (var i = 0; i < arr.Length; i++)
            {
                gridParams.RowDefinitions.Add(new RowDefinition {Height = new GridLength(25.0)});

                var pVardi = arr[i].Trim();
                // The shown name is the text before the first space, so "@b int = 0" becomes "@b".
                pVardi = pVardi.Substring(0, pVardi.IndexOf(' '));
                var tbParam = new TextBlock {Text = pVardi};
                Grid.SetRow(tbParam, i);
                Grid.SetColumn(tbParam, 0);
                gridParams.Children.Add(tbParam);
                // An '=' marks a parameter with a default. The flag is kept in the text box's Tag
                // for AcceptButton_Click.
                var hasTag = arr[i].Contains("=");
                var textBox = new TextBox {Margin = new Thickness(0.0, 2.0, 0.0, 2.0), TabIndex = i, Tag = hasTag};
                Grid.SetRow(textBox, i);
                Grid.SetColumn(textBox, 2);
                gridParams.Children.Add(textBox);
                if (i == 0)
                    textBox.Focus();
            }

            var funcType =
                ExecuteScalar("select type from sys.Objects where name = '" + FunctionName.Replace("'", "''") + "'")
                    .ToString();
            // Type "FN" (scalar function) is called as "select dbo.Name(args)". Any other type is
            // executed as "Name args".
            isFunc = funcType == "FN";
            sqlFormat = isFunc ? "select dbo." + FunctionName + "({0})" : FunctionName + " {0}";
        }

        public object ExecuteScalar(string sql)
        {
            // Each call opens its own connection and closes it in finally, even when the query
            // throws.
            var sc = new System.Data.SqlClient.SqlCommand(sql, new
                System.Data.SqlClient.SqlConnection(Startup.M_Connect_String));

            try
            {
                sc.Connection.Open();
                return sc.ExecuteScalar();
            }
            finally
            {
                sc.Connection.Close();
            }
        }

        private void AcceptButton_Click(object sender, RoutedEventArgs e)
        {
            // The list starts with a space so the procedure form reads "Name 'x'". Each argument
            // adds a trailing comma, which is removed after the loop.
            var paramList = " ";
            foreach (var c in gridParams.Children)
                if (c is TextBox)
                {
                    var tbPara = c as TextBox;
                    // An empty box for a parameter that has a default sends the keyword default
                    // instead of an empty string.
                    if ((bool) tbPara.Tag && tbPara.Text == "")
                    {
                        paramList = paramList + "default,";
                        continue;
                    }

                    paramList = paramList + "'" + tbPara.Text.Replace("'", "''") + "',";
                }

            // With no boxes, " " shrinks to "", giving "select dbo.Name()" or "Name ".
            paramList = paramList.Remove(paramList.Length - 1);
            var cmd = new System.Data.SqlClient.SqlCommand(string.Format(sqlFormat, paramList));
            try

            {
                // On success the main form's result tab is selected and the dialog closes. On
                // error the exception text is shown and the dialog stays open.
                Startup._Form.grdExeFunc.DataSource = Startup.ExcuteReader(cmd).DefaultView;
                Startup._Form.tabresult_exefun.IsSelected = true;
                Close();
            }
            catch (Exception xe)
            {
                MessageBox.Show(xe.ToString());
            }

            if (cmd.Connection.State != System.Data.ConnectionState.Closed) cmd.Connection.Close();

            cmd.Dispose();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
