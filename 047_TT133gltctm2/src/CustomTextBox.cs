/*
 * Restricts a text box to a single value chosen from a set of allowed characters supplied through
 * the InputMask property. Setting the mask rebuilds the allowed-character array, and both input
 * handlers read that array. The key handler lets Space cycle through the set and lets digits 0 to
 * 5 replace the whole text, and it blocks most other keys. The text-input handler drops any
 * character that is not in the set.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using DalnoLio;
using ZalveMex;
using SysLib;

namespace TT133gltctm2
{
    public class CustomTextBox : TextBox
    {
        /// <summary>
        /// Registered with an empty default; each new value goes through OnInputMaskChanged, which
        /// rebuilds ValidChars.
        /// </summary>
        public static readonly DependencyProperty InputMaskProperty = DependencyProperty.Register("InputMask", typeof(string), typeof(CustomTextBox),
            new UIPropertyMetadata("", new PropertyChangedCallback(OnInputMaskChanged)));

        /// <summary>
        /// Allowed characters, upper-cased and kept in mask order; GetNextChar relies on that order
        /// when it cycles.
        /// </summary>
        private char[] ValidChars { get; set; }

        public string InputMask
        {
            get { return (string)GetValue(InputMaskProperty); }
            set { SetValue(InputMaskProperty, value); }
        }

        /// <summary>
        /// Trims the mask, strips commas and upper-cases it, so a mask of "1,2,x" becomes the
        /// characters 1, 2 and X.
        /// </summary>
        private static void OnInputMaskChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            (sender as CustomTextBox).ValidChars = e.NewValue.ToString().Trim().Replace(",", "").ToUpper().ToCharArray();
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Only unmodified keys can change the text. With Shift held, only the navigation keys
            // pass, and any other modifier combination blocks every key.
            if (Keyboard.Modifiers == ModifierKeys.None)
            {
                switch (e.Key)
                {
                    // Space never inserts a space: it replaces the text with the allowed character
                    // after the current one. Returning when read-only skips the caret move and the
                    // base call at the end.
                    case Key.Space:
                        e.Handled = true;
                        if (IsReadOnly) return;
                        this.Text = GetNextChar(Text.Trim());
                        break;
                    // Each digit key, on the main row or the keypad, replaces the whole text with
                    // that digit if the mask contains it and is swallowed otherwise. Digits 6 to 9
                    // are not listed, so they fall to the default case.
                    case Key.D0:
                    case Key.NumPad0:
                        e.Handled = true;
                        if (IsReadOnly) return;
                        if (ValidChars.Contains('0')) this.Text = "0";
                        break;

                    case Key.D1:
                    case Key.NumPad1:
                        e.Handled = true;
                        if (IsReadOnly) return;
                        if (ValidChars.Contains('1')) this.Text = "1";
                        break;
                    case Key.D2:
                    case Key.NumPad2:
                        e.Handled = true;
                        if (IsReadOnly) return;
                        if (ValidChars.Contains('2')) this.Text = "2";
                        break;
                    case Key.D3:
                    case Key.NumPad3:
                        e.Handled = true;
                        if (IsReadOnly) return;
                        if (ValidChars.Contains('3')) this.Text = "3";
                        break;

                    case Key.D4:
                    case Key.NumPad4:
                        e.Handled = true;
                        if (IsReadOnly) return;
                        if (ValidChars.Contains('4')) this.Text = "4";
                        break;
                    case Key.D5:
                    case Key.NumPad5:
                        e.Handled = true;
                        if (IsReadOnly) return;
                        if (ValidChars.Contains('5')) this.Text = "5";
                        break;

                    // These keys are left unhandled so they reach the base text box and the rest
                    // of the window.
                    case Key.Tab:
                    case Key.Enter:
                    case Key.Escape:
                    case Key.Left:
                    case Key.Up:
                    case Key.Right:
                    case Key.Down:
                        break;

                    // Every other key, including letters, Backspace and Delete, is marked handled
                    // here.
                    default:
                        e.Handled = true;
                        break;
                }
            }
            else if (Keyboard.Modifiers == ModifierKeys.Shift)
            {
                switch (e.Key)
                {
                    case Key.Tab:
                    case Key.Enter:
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
            }
            else
            {
                e.Handled = true;
            }
            // Puts the caret at the end of the trimmed text with nothing selected before the base
            // handler runs.
            this.SelectionStart = Text.Trim().Length;
            this.SelectionLength = 0;
            base.OnPreviewKeyDown(e);
        }

        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            // Checks only the first character of the composition, as typed, against the
            // upper-cased set, so a lowercase letter is rejected even when its capital is allowed.
            if (!ValidChars.Contains(e.Text[0]))
            {
                e.Handled = true;
            }
            else
                base.OnPreviewTextInput(e);
        }

        /// <summary>
        /// Returns the allowed character that follows the first character of currentChar, wrapping
        /// from the last back to the first. For example, with mask ABC, "b" gives "C" and "C" gives
        /// "A". Blank input gives the first allowed character, and a character not in the mask
        /// returns the input unchanged.
        /// </summary>
        private string GetNextChar(string currentChar)
        {
            if (currentChar.Trim()=="") return ValidChars[0].ToString();
            char ch = currentChar.Trim().ToUpper().ToCharArray()[0];
            for (int i = 0; i < ValidChars.Length; i++)
            {
                if (ValidChars[i] == ch)
                {
                    if (i == ValidChars.Length - 1) return ValidChars[0].ToString();
                    return ValidChars[i + 1].ToString();
                }
            }
            return currentChar;
        }
    }
}
