/*
 * Shows modal message boxes and resolves their text through per-screen XML message files. Each
 * Show overload ends either in MsgBox.Show, when Sys.Var.CustomMsgBox is "1", or in
 * SmWinMessage.CMessageBox.Show. Apart from the early custom-box returns, they save the
 * keyboard-focused element before the dialog and restore it afterwards. Overloads taking an int id
 * first pass the text through GetMessage. GetMessage loads the XML file named for a form, once per
 * process through a static cache. It then looks up the caption for the id and language and puts
 * the bracketed values of the text into the caption's [0], [1] placeholders, while ids missing
 * from the file are added as new rows and written back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Forms;
using DalnoLio.ControlLib;
using System.Data;
using System.IO;

namespace DalnoLio
{
    /// <summary>
    /// Static entry points only; overloads whose first argument is a language string pass it
    /// through, while the others take the language from StartupBase.M_LAN.
    /// </summary>
    public class ExMessageBox
    {
        #region Show Messagebox

        /// <summary>
        /// 메시지 박스를 보여준다.
        /// </summary>
        /// <returns>메시지결과</returns>
        public static MessageBoxResult Show(string m_lan, string text)
        {
            //Custom메싯지 Box Config
            if (Sys.Var.CustomMsgBox == "1")
                return MsgBox.Show(m_lan, text, Sys.Var.M_FAST_VER);

            // Default path: the focused element is remembered so it can get focus back once the
            // modal box closes.
            MessageBoxResult resultX = MessageBoxResult.None;
            IInputElement focusedControl = Keyboard.FocusedElement;
            // The cast works by numeric value; the WPF MessageBoxResult and WinForms result values
            // used here are equal, for example Yes is 6 and No is 7 in both.
            resultX = (MessageBoxResult)SmWinMessage.CMessageBox.Show(m_lan, text);
            // Pumps WinForms messages until the Return key is released, so focus is restored only
            // after a key press that closed the box has ended; only this overload and Show(string
            // text) wait like this.
            while (Keyboard.IsKeyDown(Key.Return))
                System.Windows.Forms.Application.DoEvents();
            Keyboard.Focus(focusedControl);
            return resultX;
        }

        /// <summary>
        /// 메시지 박스를 보여준다.
        /// </summary>
        /// <param name="text">메시지</param>
        /// <param name="caption">타이틀</param>
        /// <returns>메시지결과</returns>
        public static MessageBoxResult Show(string m_lan, string text, string caption)
        {
            //Custom메싯지 Box Config
            if (Sys.Var.CustomMsgBox == "1")
                return MsgBox.Show(m_lan, text, caption);
            MessageBoxResult resultX = MessageBoxResult.None;
            IInputElement focusedControl = Keyboard.FocusedElement;
            resultX = (MessageBoxResult)SmWinMessage.CMessageBox.Show(m_lan, text, caption);
            Keyboard.Focus(focusedControl);
            return resultX;
        }

        /// <summary>
        /// 메시지 박스를 보여준다.
        /// </summary>
        /// <param name="text">메시지</param>
        /// <param name="caption">타이틀</param>
        /// <param name="buttons">버튼종류</param>
        /// <returns>메시지결과</returns>
        public static MessageBoxResult Show(string m_lan, string text, string caption, MessageBoxButton buttons)
        {
            //Custom메싯지 Box Config
            if (Sys.Var.CustomMsgBox == "1")
                return MsgBox.Show(m_lan, text, caption, buttons);
            MessageBoxResult resultX = MessageBoxResult.None;
            IInputElement focusedControl = Keyboard.FocusedElement;
            // WPF MessageBoxButton and WinForms MessageBoxButtons share numbers for the shared
            // choices, for example OKCancel is 1 and YesNo is 4 in both, so the cast keeps the
            // choice.
            resultX = (MessageBoxResult)SmWinMessage.CMessageBox.Show(m_lan, text, caption, (MessageBoxButtons)buttons);
            Keyboard.Focus(focusedControl);
            return resultX;
        }

        /// <summary>
        /// 메시지 박스를 보여준다.
        /// </summary>
        /// <param name="text">메시지</param>
        /// <param name="caption">타이틀</param>
        /// <param name="buttons">버튼종류</param>
        /// <param name="icon">이미지</param>
        /// <returns>메시지결과</returns>
        public static MessageBoxResult Show(string m_lan, string text, string caption, MessageBoxButton buttons, MessageBoxImage icon)
        {
            //Custom메싯지 Box Config
            if (Sys.Var.CustomMsgBox == "1")
                return MsgBox.Show(m_lan, text, caption, buttons, icon);
            MessageBoxResult resultX = MessageBoxResult.None;
            IInputElement focusedControl = Keyboard.FocusedElement;
            // The icon cast likewise relies on equal values, for example Exclamation is 48 and
            // Asterisk is 64 in both enums.
            resultX = (MessageBoxResult)SmWinMessage.CMessageBox.Show(m_lan, text, caption, (MessageBoxButtons)buttons, (MessageBoxIcon)icon);
            Keyboard.Focus(focusedControl);
            return resultX;
        }

        /// <summary>
        /// 메시지 박스를 보여준다.
        /// </summary>
        /// <param name="text">메시지</param>
        /// <param name="caption">타이틀</param>
        /// <param name="buttons">버튼종류</param>
        /// <param name="icon">이미지</param>
        /// <param name="defaultButton">초기선택버튼</param>
        /// <returns>메시지결과</returns>
        public static MessageBoxResult Show(string m_lan, string text, string caption, MessageBoxButton buttons, MessageBoxImage icon, MessageBoxResult defaultButton)
        {
            //Custom메싯지 Box Config
            if (Sys.Var.CustomMsgBox == "1")
                return MsgBox.Show(m_lan, text, caption, buttons, icon, defaultButton);

            // Translates the WPF default result into a WinForms button position: OK and Yes pick
            // Button1, No picks Button2, Cancel picks Button3, and any other value such as None
            // keeps Button1. For YesNo with No as default, the second button gets initial focus.
            MessageBoxDefaultButton defaultButtonX = MessageBoxDefaultButton.Button1;
            switch (defaultButton)
            {
                case MessageBoxResult.OK:
                case MessageBoxResult.Yes:
                    defaultButtonX = MessageBoxDefaultButton.Button1;
                    break;
                case MessageBoxResult.No:
                    defaultButtonX = MessageBoxDefaultButton.Button2;
                    break;
                case MessageBoxResult.Cancel:
                    defaultButtonX = MessageBoxDefaultButton.Button3;
                    break;
            }

            MessageBoxResult resultX = MessageBoxResult.None;
            IInputElement focusedControl = Keyboard.FocusedElement;
            resultX = (MessageBoxResult)SmWinMessage.CMessageBox.Show(m_lan, text, caption, (MessageBoxButtons)buttons, (MessageBoxIcon)icon, defaultButtonX);
            Keyboard.Focus(focusedControl);
            return resultX;
        }

        /// <summary>
        /// Without a language argument the language comes from StartupBase.M_LAN and the title from
        /// Sys.Var.M_FAST_VER.
        /// </summary>
        public static MessageBoxResult Show(string text)
        {
            //Custom메싯지 Box Config
            if (Sys.Var.CustomMsgBox == "1")
                return MsgBox.Show(StartupBase.M_LAN, text, Sys.Var.M_FAST_VER);

            MessageBoxResult resultX = MessageBoxResult.None;
            IInputElement focusedControl = Keyboard.FocusedElement;
            resultX = (MessageBoxResult)SmWinMessage.CMessageBox.Show(StartupBase.M_LAN, text, Sys.Var.M_FAST_VER);
            while (Keyboard.IsKeyDown(Key.Return))
                System.Windows.Forms.Application.DoEvents();
            Keyboard.Focus(focusedControl);
            return resultX;
        }

        public static MessageBoxResult Show(string text, string caption, MessageBoxButton buttons)
        {
            //Custom메싯지 Box Config
            if (Sys.Var.CustomMsgBox == "1")
                return MsgBox.Show(StartupBase.M_LAN, text, caption, buttons);
            MessageBoxResult resultX = MessageBoxResult.None;
            IInputElement focusedControl = Keyboard.FocusedElement;
            // On this path the caption argument is not passed on; the box is titled with
            // Sys.Var.M_FAST_VER, while the custom path above shows caption.
            resultX = (MessageBoxResult)SmWinMessage.CMessageBox.Show(StartupBase.M_LAN, text, Sys.Var.M_FAST_VER, (MessageBoxButtons)buttons);
            Keyboard.Focus(focusedControl);
            return resultX;
        }

        public static MessageBoxResult Show(string text, string caption, MessageBoxButton buttons, MessageBoxImage icon)
        {
            //Custom메싯지 Box Config
            if (Sys.Var.CustomMsgBox == "1")
                return MsgBox.Show(StartupBase.M_LAN, text, caption, buttons, icon);
            MessageBoxResult resultX = MessageBoxResult.None;
            IInputElement focusedControl = Keyboard.FocusedElement;
            resultX = (MessageBoxResult)SmWinMessage.CMessageBox.Show(StartupBase.M_LAN, text, Sys.Var.M_FAST_VER, (MessageBoxButtons)buttons, (MessageBoxIcon)icon);
            Keyboard.Focus(focusedControl);
            return resultX;
        }

        /// <summary>
        /// The int-id overloads only fill in defaults (title Sys.Var.M_FAST_VER, OK button, no
        /// icon, default result None) and all end in the six-argument id overload below.
        /// </summary>
        public static MessageBoxResult Show(int id, string text)
        {
            return Show(id, text, Sys.Var.M_FAST_VER, MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);
        }

        public static MessageBoxResult Show(int id, string text, string caption)
        {
            return Show(id, text, caption, MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);
        }

        public static MessageBoxResult Show(int id, string text, string caption, MessageBoxButton buttons)
        {
            return Show(id, text, caption, buttons, MessageBoxImage.None, MessageBoxResult.None);
        }

        public static MessageBoxResult Show(int id, string text, string caption, MessageBoxButton buttons, MessageBoxImage icon)
        {
            return Show(id, text, caption, buttons, icon, MessageBoxResult.None);
        }

        public static MessageBoxResult Show(int id, string text, MessageBoxButton buttons, MessageBoxImage icon)
        {
            return Show(id, text, Sys.Var.M_FAST_VER, buttons, icon, MessageBoxResult.None);
        }

        /// <summary>
        /// This form alone defaults the icon to Exclamation instead of None.
        /// </summary>
        public static MessageBoxResult Show(int id, string text, MessageBoxButton buttons)
        {
            return Show(id, text, Sys.Var.M_FAST_VER, buttons, MessageBoxImage.Exclamation, MessageBoxResult.None);
        }

        public static MessageBoxResult Show(int id, string text, string caption, MessageBoxButton buttons, MessageBoxImage icon, MessageBoxResult defaultButton)
        {
            // A null or empty caption falls back to Sys.Var.M_FAST_VER.
            if (string.IsNullOrEmpty(caption))
                caption = Sys.Var.M_FAST_VER;

            return ShowEx(id, text, caption, buttons, icon, defaultButton);
        }

        public static MessageBoxResult Show(int id, string text, MessageBoxButton buttons, MessageBoxImage icon, MessageBoxResult defaultButton)
        {
            return Show(id, text, Sys.Var.M_FAST_VER, buttons, icon, defaultButton);
        }

        /// <summary>
        /// The text-only variants skip the message-file lookup and go straight to the shared
        /// display routine.
        /// </summary>
        public static MessageBoxResult Show(string text, string caption, MessageBoxButton buttons, MessageBoxImage icon, MessageBoxResult defaultButton)
        {
            return ShowEx(text, caption, buttons, icon, defaultButton);
        }

        public static MessageBoxResult Show(string text, MessageBoxButton buttons, MessageBoxImage icon, MessageBoxResult defaultButton)
        {
            return ShowEx(text, buttons, icon, defaultButton);
        }

        #endregion Show Messagebox

        #region Inner call methods

        private static MessageBoxResult ShowEx(int id, string text, string caption, MessageBoxButton buttons, MessageBoxImage icon, MessageBoxResult defaultButton)
        {
            string message = "";

            // Negative ids are looked up in the shared MessageLib file, others in the file named
            // by StartupBase.Namespace; for example id -3 reads messagelib.xml, since the name is
            // lowercased when loaded.
            if (id < 0)
                message = GetMessage("MessageLib", id, StartupBase.M_LAN, text);
            else
                message = GetMessage(StartupBase.Namespace, id, StartupBase.M_LAN, text);

            // The caption parameter is not used here; the box is always titled Sys.Var.M_FAST_VER.
            return ShowEx(message, Sys.Var.M_FAST_VER, buttons, icon, defaultButton);
        }

        private static MessageBoxResult ShowEx(string text, MessageBoxButton buttons, MessageBoxImage icon, MessageBoxResult defaultButton)
        {
            return ShowEx(text, Sys.Var.M_FAST_VER, buttons, icon, defaultButton);
        }

        /// <summary>
        /// Shared display routine for the text and id overloads; it checks CustomMsgBox itself, so
        /// both dialog kinds get the default-button mapping, the focus restore and the autocomplete
        /// handling below.
        /// </summary>
        private static MessageBoxResult ShowEx(string text, string caption, MessageBoxButton buttons, MessageBoxImage icon, MessageBoxResult defaultButton)
        {
            string msg = text;
            // Same mapping as in the six-argument overload: OK and Yes give Button1, No gives
            // Button2, Cancel gives Button3, anything else Button1.
            MessageBoxDefaultButton defaultButtonX = MessageBoxDefaultButton.Button1;
            switch (defaultButton)
            {
                case MessageBoxResult.OK:
                case MessageBoxResult.Yes:
                    defaultButtonX = MessageBoxDefaultButton.Button1;
                    break;
                case MessageBoxResult.No:
                    defaultButtonX = MessageBoxDefaultButton.Button2;
                    break;
                case MessageBoxResult.Cancel:
                    defaultButtonX = MessageBoxDefaultButton.Button3;
                    break;
            }

            MessageBoxResult resultX = MessageBoxResult.None;
            IInputElement focusedControl = Keyboard.FocusedElement;

            bool isGridShowing = false;

            // If an autocomplete text box last had focus and its grid is open, the grid is closed
            // before the modal box appears, and isGridShowing records that it was open.
            if (TextBoxAutoComplete.LastFocusedTextBox != null)
            {

                AutoCompleteTextBox textbox = TextBoxAutoComplete.LastFocusedTextBox.ParentControl;

                if (textbox.IsShowGrid)
                {
                    isGridShowing = true;
                    textbox.IsShowGrid = false;
                }

            }

            // MsgBox receives the WPF defaultButton directly, while CMessageBox receives the
            // mapped WinForms position.
            if (Sys.Var.CustomMsgBox == "1")
                resultX = MsgBox.Show(StartupBase.M_LAN, msg, caption, buttons, icon, defaultButton);
            else
                resultX = (MessageBoxResult)SmWinMessage.CMessageBox.Show(StartupBase.M_LAN, msg, caption, (MessageBoxButtons)buttons, (MessageBoxIcon)icon, defaultButtonX);

            Keyboard.Focus(focusedControl);

            // Focus goes back to the autocomplete text box only when its grid had been open and
            // Escape is not held at this moment; otherwise focus stays on the element restored
            // just above. The grid itself is not reopened here.
            if (isGridShowing && !Keyboard.IsKeyDown(Key.Escape))
                TextBoxAutoComplete.LastFocusedTextBox.Focus();

            return resultX;
        }

        /// <summary>
        /// Turns each bracketed value of text into a positional placeholder, numbered from 0 in
        /// order of first appearance, to build the template stored for a new message id. Trace for
        /// "Item [ABC] qty [5]": the first pass replaces "[ABC]" with "[0]" and cuts tmp to the
        /// text after the last "[0]", " qty [5]"; the second replaces "[5]" with "[1]", giving
        /// "Item [0] qty [1]" and an empty tmp, which ends the loop.
        /// </summary>
        private static string ConvertToFormatString(string text)
        {
            string converedText = string.Empty;
            // One space just inside a bracket is dropped, so "[ ABC ]" becomes "[ABC]" before
            // values are matched.
            text = text.Replace("[ ", "[");
            text = text.Replace(" ]", "]");

            int key = 0;
            string tmp = text;

            while (tmp.Contains("[") && tmp.Contains("]"))
            {
                string curent = GetSubString(tmp, "[", "]");

                // Replace changes every occurrence of the same bracketed value, so "[A] or [A]"
                // gives "[0] or [0]" and both share one number.
                text = text.Replace("[" + curent + "]", "[" + key.ToString() + "]");

                tmp = text;
                // Scans forward to the last occurrence of the new placeholder so the next search
                // starts after all of them.
                int position = tmp.IndexOf("[" + key.ToString() + "]");

                int next = position;
                while (next >= 0)
                {
                    position = next;
                    next = tmp.IndexOf("[" + key.ToString() + "]", next + 1);
                }

                // If the placeholder cannot be found, the loop stops rather than rescanning the
                // same text.
                if (position < 0)
                {
                    break;
                }

                try
                {
                    // Keeps only the text after the placeholder; a failing Substring also ends the
                    // loop.
                    tmp = tmp.Substring(position + ("[" + key.ToString() + "]").Length);
                }
                catch
                {
                    break;
                }

                key += 1;
            }

            converedText = text;
            return converedText;

        }

        /// <summary>
        /// Returns the text inside the first begin/end pair. With identical markers it takes the
        /// text between the first two, e.g. "x|ab|" with "|" gives "ab". When begin is absent it
        /// returns the text before the first end, e.g. "ab]c" gives "ab", and when neither marker
        /// is found the result is empty.
        /// </summary>
        private static string GetSubString(string text, string begin, string end)
        {
            int indexBegin = 0;
            int indexEnd = 0;
            string result = string.Empty;

            if (begin.Equals(end))
            {
                indexBegin = text.IndexOf(begin);
                indexBegin = indexBegin < 0 ? 0 : indexBegin;

                indexEnd = text.Substring(indexBegin != 0 ? indexBegin + 1 : indexBegin).IndexOf(end);
                indexEnd = indexEnd < 0 ? 0 : indexEnd;

                indexBegin = indexBegin != 0 ? indexBegin + 1 : indexBegin;

                result = text.Substring(indexBegin, indexEnd);

                return result;
            }
            else
            {
                indexBegin = text.IndexOf(begin);

                if (indexBegin < 0)
                {
                    indexBegin = 0;

                    indexEnd = text.IndexOf(end);
                    indexEnd = indexEnd < 0 ? 0 : indexEnd;

                    result = text.Substring(indexBegin != 0 ? indexBegin + 1 : indexBegin, indexEnd);

                    return result;
                }
                else
                {
                    string checkingString = text;

                    int a = 0;
                    int max = text.Length;
                    int stackBegin = 0;
                    int stackEnd = 0;
                    int stackTotalEnd = 0;

                    // Walks the text marker by marker, counting openings in stackBegin and
                    // closings in stackEnd, and stops once the counts match; a records where the
                    // first opening's content starts, and stackTotalEnd adds up the offsets of the
                    // closings in the shrinking string.
                    while (checkingString != "")
                    {
                        // The +1 makes indexBegin the position just after the begin marker, and 0
                        // when there is none.
                        indexBegin = checkingString.IndexOf(begin) + 1;
                        indexEnd = checkingString.IndexOf(end);

                        if (stackBegin == 0)
                            a = indexBegin >= 0 ? indexBegin : 0;

                        // An opening that comes before the next closing is skipped past and
                        // counted.
                        if (indexBegin > 0 && indexBegin < indexEnd)
                        {

                            try
                            {
                                checkingString = checkingString.Substring(indexBegin);
                            }
                            catch { }

                            stackBegin = stackBegin + 1;
                        }
                        else if ((indexEnd > 0 && indexEnd < indexBegin) || (indexEnd > 0 && indexBegin <= 0))
                        {
                            // A closing that comes first, or with no opening left, is skipped past
                            // and its offset is added to stackTotalEnd.
                            try
                            {
                                checkingString = checkingString.Substring(indexEnd + 1);
                            }
                            catch { }

                            stackTotalEnd = stackTotalEnd + indexEnd + 1;
                            stackEnd = stackEnd + 1;
                        }

                        if (stackBegin == stackEnd)
                        {
                            break;
                        }
                    }

                    // For "Item [ABC] qty [5]", a is 6 and stackTotalEnd is 4 (the "]" at offset 3
                    // in "ABC] qty [5]" plus 1), so the result is 3 characters from 6: "ABC". A
                    // computed length of 0 or less becomes 1.
                    result = text.Substring(a, (stackTotalEnd - 1) <= 0 ? 1 : (stackTotalEnd - 1));

                    return result;
                }
            }
        }

        #endregion

        #region Inner Message

        /// <summary>
        /// Message table for one file name: wraps a DataSet whose first table has id, caption,
        /// vcaption and ecaption columns, and serves captions by id and language.
        /// </summary>
        private class LangDic
        {
            public LangDic() { }
            #region [ field ]

            /// <summary>
            /// Static, so it is read from Sys.Env.AppPath once, when the class is first used.
            /// </summary>
            private static string LangPath = Sys.Env.AppPath + @"\Lang\Message\";
            private DataSet ds = null;
            private string FileName = "";
            /// <summary>
            /// Process-wide cache keyed by the lowercased file name; every LangDic for the same
            /// name shares one DataSet, including rows added at run time.
            /// </summary>
            private static Dictionary<string, DataSet> loadedFiles = new Dictionary<string, DataSet>();

            #endregion [ field ]

            #region [ Method ]

            /// <summary>
            /// Only sets FileName; GetDic pairs this with Load, and without Load ds stays null.
            /// </summary>
            public LangDic(string langid)
            {
                FileName = Path.Combine(LangPath, string.Format(@"{0}.xml", langid));
            }

            /// <summary>
            /// Pulls the values between [ and ] out of text in order, looks up the caption for
            /// messageId, then puts value i in place of each "[i]" of the caption. Example: text
            /// "Item [ABC] qty [5]" gives values ABC and 5, and a caption "Item [0], qty [1]"
            /// becomes "Item ABC, qty 5".
            /// </summary>
            internal string GetText(int messageId, string lang, string text)
            {

                List<string> bracketValues = new List<string>();
                if (text.Contains("[") && text.Contains("]"))
                {
                    string bracketText = "";
                    bool inBracket = false;
                    // The ']' test runs before a character is appended and the '[' test after it,
                    // so neither bracket ends up inside a value.
                    for (int i = 0; i < text.Length; i++)
                    {
                        if (text[i].Equals(']'))
                        {
                            bracketValues.Add(bracketText);
                            inBracket = false;
                            bracketText = "";
                        }
                        if (inBracket) bracketText += text[i].ToString();
                        if (text[i].Equals('[')) inBracket = true;
                    }
                }

                // The full text, not the value list, is passed on, so a missing id can be stored
                // as a template.
                string result = GetText(messageId.ToString(), lang, text);

                if (bracketValues.Count > 0)
                {
                    for (int i = 0; i < bracketValues.Count; i++)
                        result = result.Replace("[" + i.ToString() + "]", bracketValues[i]);
                }

                // A literal backslash-n in the caption is turned into a real line break.
                if (string.IsNullOrEmpty(result))
                    return result;
                else
                    return result.Replace("\\n", Environment.NewLine);

            }

            /// <summary>
            /// Returns the caption for id in lang from the loaded table, registering the id when it
            /// is absent. Any exception, including a null ds after Load skipped an empty name,
            /// returns text unchanged.
            /// </summary>
            private string GetText(string id, string lang, string text)
            {
                try
                {
                    DataTable dt = ds.Tables[0];

                    // The first row whose trimmed id matches wins, so later rows with the same id
                    // are ignored.
                    DataRow row = dt.AsEnumerable().FirstOrDefault(x => x.Field<string>("id").Trim() == id);
                    if (row == null)
                    {
                        // For an unknown id, the text becomes a numbered template, is passed with
                        // the pair "vi|en" to ControlFunction.TranslateText, and both are stored
                        // as a new row whose caption and vcaption both hold the template.
                        string template = ExMessageBox.ConvertToFormatString(text);

                        string englishText = ControlFunction.TranslateText(template, "vi|en", Encoding.UTF8);
                        ds.Tables[0].Rows.Add(new string[4] { id, template, template, englishText });

                        // The row is already in the cached DataSet, so a failed write only keeps
                        // it out of the file, not out of this process.
                        try
                        {
                            ds.WriteXml(FileName);
                        }
                        catch (Exception)
                        {
                        }

                        // The template still holds [0], [1]; the calling GetText puts the bracket
                        // values back in.
                        return (lang.Equals("V") ? template : englishText);
                    }

                    // Lang "V" selects vcaption and any other value selects ecaption; an empty
                    // caption in the selected language does not fall back to the other language
                    // but to text.
                    string vcaption = row["vcaption"].ToString().Trim();
                    string ecaption = row["ecaption"].ToString().Trim();

                    // 입력에 사용하는 언어와 Message.xml에 설정된 언어가 일치시키자
                    if (lang.Equals("V") && vcaption != "")
                    {
                        return vcaption;
                    }

                    if (!lang.Equals("V") && ecaption != "")
                    {
                        return ecaption;
                    }
                }
                catch (Exception)
                {
                }
                return text;
            }

            /// <summary>Caption of the row whose id is the element's name, in lang; null when none.</summary>
            internal string GetCaption(string id, string lang)
            {
                // Unlike GetText, this reads the id cell with ToString, does not register missing
                // ids and does not fall back to the input.
                DataRow row = ds.Tables[0].AsEnumerable().FirstOrDefault(x => x["id"].ToString().Trim() == id);
                string caption = row == null ? "" : row[lang.Equals("V") ? "vcaption" : "ecaption"].ToString().Trim();
                return caption == "" ? null : caption;
            }

            /// <summary>
            /// Every call makes a new instance, but a file is read only the first time its name is
            /// seen, through loadedFiles.
            /// </summary>
            internal static LangDic GetDic(string langid)
            {
                LangDic dic = new LangDic(langid);
                dic.Load(langid);
                return dic;
            }

            private void Load(string langid)
            {
                // For a null or empty name nothing is loaded and ds stays null.
                if (string.IsNullOrEmpty(langid))
                    return;

                // Lowercasing makes "MessageLib" and "messagelib" share one cache entry and one
                // file name.
                langid = langid.ToLower();

                // The result of Read is cached even when it is the empty fallback, so a missing or
                // unreadable file is not retried while the process runs.
                if (loadedFiles.Keys.Any(x => x == langid))
                    ds = loadedFiles[langid];
                else
                {
                    ds = Read(langid);
                    loadedFiles.Add(langid, ds);
                }
            }

            /// <summary>
            /// If the file is missing, this asks StartupBase.SysObj.SynchroFile for it from the
            /// .\Lang\Message folder and then checks again.
            /// </summary>
            private DataSet Read(string langid)
            {
                try
                {
                    string xmlName = string.Format(@"{0}.xml", langid);
                    FileName = Path.Combine(LangPath, string.Format(@"{0}.xml", langid));

                    //기본언어가 없으면 다운로드 받자
                    if (!File.Exists(FileName))
                        StartupBase.SysObj.SynchroFile(@".\Lang\Message", xmlName);

                    // If the file is still missing, an empty table is used; ids added to it later
                    // are written out as this file.
                    if (!File.Exists(FileName))
                        return EmptyDataSet;

                    DataSet data = new DataSet("Form");
                    data.ReadXml(FileName);
                    return data;
                }
                catch (Exception)
                {
                }
                return EmptyDataSet;
            }

            /// <summary>
            /// A fresh, row-less DataSet named Form with one table, Object, holding the four string
            /// columns that GetText reads and fills; each get returns a new instance.
            /// </summary>
            private DataSet EmptyDataSet
            {
                get
                {
                    DataSet ds = new DataSet("Form");
                    DataTable dt = new DataTable("Object");

                    dt.Columns.Add("id", typeof(string));
                    dt.Columns.Add("caption", typeof(string));
                    dt.Columns.Add("vcaption", typeof(string));
                    dt.Columns.Add("ecaption", typeof(string));

                    ds.Tables.Add(dt);

                    return ds;
                }
            }

            #endregion [ Method ]
        }

        /// <summary>
        /// Used by ShowEx and MsgBoxEx: winForm names the XML file and messageId selects the row.
        /// </summary>
        internal static string GetMessage(string winForm, int messageId, string lang, string text)
        {
            LangDic dic = LangDic.GetDic(winForm);
            return dic.GetText(messageId, lang, text);
        }

        /// <summary>Caption of a screen's element from the screen's file (Form.ChangeLanguage).</summary>
        internal static string GetCaption(string winForm, string id, string lang)
        {
            return LangDic.GetDic(winForm).GetCaption(id, lang);
        }

        #endregion

    }
}
