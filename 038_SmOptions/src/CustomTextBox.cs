/*
 * Text box that can restrict its content to a set of characters taken from InputMask and, when
 * Format contains "M", turns into a single-character picker. Every InputMask change is normalised
 * into ValidChars. OnTextChanged later cuts the text at the first character outside that set. In
 * mask mode the preview key and text handlers replace the whole text with one allowed character,
 * or cycle through the set with Space. Format must be assigned before keyboard input arrives,
 * because both preview handlers call Contains on it; Value is bound two-way to Text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

namespace SmOptions
{
    public class CustomTextBox : TextBox
    {
        private string _format; 
        /// <summary>
        /// Allowed characters, rebuilt from InputMask. It stays null until InputMask first changes
        /// from its empty default, and while it is null or empty OnTextChanged does no filtering.
        /// </summary>
        private char[] ValidChars { get; set; }

        public CustomTextBox()
        {
            // Binds this control's Value to its own Text with a PropertyChanged trigger, so every
            // keystroke updates Value and assigning Value rewrites Text.
            SetBinding(ValueProperty, new Binding("Text") { Source = this, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged , Mode = BindingMode.TwoWay  });
        }

        public string Format
        {
            get => _format;
            set
            {
                _format = value;
                // Casing is chosen when Format is set: a "!" anywhere makes typed letters upper
                // case, otherwise casing returns to Normal. Format must not be null here.
                if (_format.Contains("!"))
                {
                    CharacterCasing = CharacterCasing.Upper; 
                }
                else
                {
                    CharacterCasing = CharacterCasing.Normal; 
                }
            }

        }

        public string InputMask
        {
            get { return (string)GetValue(InputMaskProperty); }
            set { SetValue(InputMaskProperty, value); }
        }

        public static readonly DependencyProperty InputMaskProperty =
            DependencyProperty.Register("InputMask", typeof(string), typeof(CustomTextBox), new UIPropertyMetadata("", OnInputMaskChanged));

        /// <summary>
        /// Normalises the mask by trimming, upper-casing and dropping commas, so "0,1,e" becomes
        /// the set '0','1','E'. Spaces inside the mask stay in the set.
        /// </summary>
        private static void OnInputMaskChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            (sender as CustomTextBox).ValidChars = e.NewValue.ToString().Trim().ToUpper().Replace(",", "").ToCharArray();
        }

        public object Value
        {
            get { return GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(object), typeof(CustomTextBox), new UIPropertyMetadata(null));

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            // The check is queued at Background priority so it runs after this text change has
            // been applied. It truncates at the first disallowed character; with set '0','1','E'
            // the text "1E7E" becomes "1E".
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(delegate
                {
                    if (ValidChars != null && ValidChars.Length > 0)
                    {
                        for (int i = 0; i < this.Text.Length; i++)
                        {
                            if (!ValidChars.Contains(this.Text[i]))
                            {
                                // Remove(i) drops everything from the bad character onward. The
                                // assignment raises a new text change, which queues another pass,
                                // so returning after the first cut is enough.
                                this.Text = this.Text.Remove(i);
                                return;
                            }
                        }
                    }

                }));
            base.OnTextChanged(e);
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Without "M" in Format the control behaves as an ordinary text box.
            if (!_format.Contains("M"))
            {
                base.OnPreviewKeyDown(e);
            }
            else if(Keyboard.Modifiers == ModifierKeys.Alt || Keyboard.Modifiers == ModifierKeys.Shift)
            {
                // Alt-only or Shift-only key presses pass straight through in mask mode, and
                // OnPreviewTextInput then filters the text they produce.
                base.OnPreviewKeyDown(e);
            }
            else
            {
                // With no modifier, Space cycles to the next allowed character, and the digit, E
                // and V keys replace the whole text with that one character only if it is in
                // ValidChars. Navigation keys pass through, while any other key or modifier
                // combination such as Ctrl is swallowed. InputMask must hold at least one
                // character before these lookups run.
                switch (Keyboard.Modifiers)
                {
                    case ModifierKeys.None:
                        switch (e.Key)
                        {
                            case Key.Space:
                                e.Handled = true;
                                // In read-only mode the key is still marked handled, so the press
                                // is swallowed and the text stays as it is.
                                if (IsReadOnly) return;
                                this.Text = this.GetNextChar(this.Text);
                                break;
                            case Key.D0:
                            case Key.NumPad0:
                                e.Handled = true;
                                if (IsReadOnly) return;
                                // A digit outside the mask is swallowed and the text is left
                                // unchanged.
                                if (this.ValidChars.Contains('0'))
                                    this.Text = "0";
                                break;
                            case Key.D1:
                            case Key.NumPad1:
                                e.Handled = true;
                                if (IsReadOnly) return;
                                if (this.ValidChars.Contains('1'))
                                    this.Text = "1";
                                break;
                            case Key.D2:
                            case Key.NumPad2:
                                e.Handled = true;
                                if (IsReadOnly) return;
                                if (this.ValidChars.Contains('2'))
                                    this.Text = "2";
                                break;
                            case Key.D3:
                            case Key.NumPad3:
                                e.Handled = true;
                                if (IsReadOnly) return;
                                if (this.ValidChars.Contains('3'))
                                    this.Text = "3";
                                break;
                            case Key.D4:
                            case Key.NumPad4:
                                e.Handled = true;
                                if (IsReadOnly) return;
                                if (this.ValidChars.Contains('4'))
                                    this.Text = "4";
                                break;
                            case Key.D5:
                            case Key.NumPad5:
                                e.Handled = true;
                                if (IsReadOnly) return;
                                if (this.ValidChars.Contains('5'))
                                    this.Text = "5";
                                break;
                            case Key.D6:
                            case Key.NumPad6:
                                e.Handled = true;
                                if (IsReadOnly) return;
                                if (this.ValidChars.Contains('6'))
                                    this.Text = "6";
                                break;
                            case Key.D7:
                            case Key.NumPad7:
                                e.Handled = true;
                                if (IsReadOnly) return;
                                if (this.ValidChars.Contains('7'))
                                    this.Text = "7";
                                break;
                            case Key.D8:
                            case Key.NumPad8:
                                e.Handled = true;
                                if (IsReadOnly) return;
                                if (this.ValidChars.Contains('8'))
                                    this.Text = "8";
                                break;
                            case Key.D9:
                            case Key.NumPad9:
                                e.Handled = true;
                                if (IsReadOnly) return;
                                if (this.ValidChars.Contains('9'))
                                    this.Text = "9";
                                break;
                            case Key.E:
                                e.Handled = true;
                                if (IsReadOnly) return;
                                if (this.ValidChars.Contains('E'))
                                    this.Text = "E";
                                break;
                            case Key.V:
                                e.Handled = true;
                                if (IsReadOnly) return;
                                    if (this.ValidChars.Contains('V'))
                                    this.Text = "V";
                                break;
                            case Key.Tab:
                            case Key.Return:
                            case Key.Escape:
                            case Key.Left:
                            case Key.Up:
                            case Key.Right:
                            case Key.Down:
                                break;
                            default:
                                e.Handled = true;
                                break;
                        }
                        break;
                    case ModifierKeys.Shift:
                        switch (e.Key)
                        {
                            case Key.Tab:
                            case Key.Return:
                            case Key.Escape:
                            case Key.Left:
                            case Key.Up:
                            case Key.Right:
                            case Key.Down:
                                break;
                            default:
                                e.Handled = true;
                                break;
                        }
                        break;
                    default:
                        e.Handled = true;
                        break;
                }
                // After each key in mask mode the caret moves to the end of the trimmed text with
                // nothing selected.
                SelectionStart = Text.Trim().Length;
                SelectionLength = 0;

                base.OnPreviewKeyDown(e);
            }
        }

        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            if (!_format.Contains("M"))
            {
                base.OnPreviewTextInput(e);
            }
            else if(!ValidChars.Contains(e.Text[0]))
            {
                // Text input is rejected when its first character is not in ValidChars. Without
                // "!" in Format, lower-case letters fail this check because the set is upper case.
                e.Handled = true;
            }else
                base.OnPreviewTextInput(e);
        }

        /// <summary>
        /// Finds the first character of currentChar in ValidChars and returns the one after it,
        /// wrapping to the start. Blank input gives the first allowed character, and a character
        /// not in the set is returned unchanged. With set '0','1','E': "1" gives "E", "E" gives
        /// "0", "x" gives "x".
        /// </summary>
        private string GetNextChar(string currentChar)
        {
            if (currentChar.Trim() == "")
                return ValidChars[0].ToString();
            else
            {
                // Only the first non-blank character counts, and it is upper-cased to match the
                // normalised set.
                var charchar = currentChar.Trim().ToUpper().ToCharArray()[0];
                for (int i = 0; i < ValidChars.Length; i++)
                {

                    if (ValidChars[i] == charchar)
                    {
                        if (i == (ValidChars.Length - 1))
                            return ValidChars[0].ToString();
                        else
                            return ValidChars[i + 1].ToString();
                    }
                }
                return currentChar;
            }
        }

        public string OldValue { get; set; }
    }
}
