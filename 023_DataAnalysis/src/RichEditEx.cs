/*
 * A RichTextBox whose Text property reads the whole document back as plain text and, when set,
 * rebuilds it as one syntax-colored SQL paragraph. SqlFormatProvider does the coloring. Format
 * splits the text into lines, and AddText splits each line on SqlKeyWord's separator characters,
 * giving each word and each separator its own colored Run. A state value passed from line to line
 * lets a quoted string continue across line breaks, and a -- comment colors the rest of its line.
 * The SqlKeyWord lists are static and settable, so changing them changes the coloring for every
 * caller.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Linq;
using System.Windows.Media;

namespace DataAnalysis
{
    public class RichEditEx : RichTextBox
    {
        /// <summary>
        /// Reading spans from the first block's start to the last block's end, so text in all
        /// blocks is included.
        /// </summary>
        public string Text
        {
            get
            {
                return new TextRange(Document.Blocks.FirstBlock.ContentStart,
                        Document.Blocks.LastBlock.ContentEnd).Text;
            }
            set
            {
                // Format adds a paragraph without clearing existing blocks, so they are cleared
                // first.
                Document.Blocks.Clear();
                // A value set here and read back keeps its characters except that keywords come
                // back upper-cased, since AddText writes them that way.
                SqlFormatProvider.Format(this, value);
            }
        }
    }

    /// <summary>
    /// SqlFormatProvider
    /// </summary>
    public static class SqlFormatProvider
    {
        /// <summary>
        /// Run colors by token kind. AddText picks one for each word, and AddSpliter picks the
        /// operator or normal color for each separator.
        /// </summary>
        private static Color KEYWORD_COLOR = Colors.Blue;
        private static Color COMMON_COLOR = Colors.Green;
        private static Color OPERATOR_COLOR = Colors.Gray;
        private static Color PARAMETER_COLOR = Colors.Olive;
        private static Color FUNCTION_COLOR = Colors.Fuchsia;
        private static Color NORMAL_COLOR = Colors.Black;
        private static Color STRING_COLOR = Colors.Red;
        private static Color SYSTEM_PROCEDURE_COLOR = Colors.Maroon;

        /// <summary>
        /// Format
        /// </summary>
        /// <param name="rich"></param>
        /// <param name="text"></param>
        public static void Format(RichTextBox rich, string text)
        {
            Paragraph paragraph = new Paragraph();
            // Only '\n' ends a line. A trailing '\r' is one of the separator characters, so
            // AddText emits it as a separator Run rather than a break.
            string[] lines = text.Split("\n".ToCharArray());
            // tag is 1 while a quoted string is still open at the end of a line, so the next line
            // starts inside that string; otherwise it is 0.
            var tag = 0;
            for (int i = 0; i < lines.Length; i++)
            {
                tag = AddText(paragraph, lines[i], SqlKeyWord.KeywordSpliter.ToArray(), tag);
                // Breaks go only between lines, so n lines give n-1 LineBreaks and no trailing
                // empty line.
                if (i < lines.Length - 1)
                    paragraph.Inlines.Add(new LineBreak());
            }
            rich.Document.Blocks.Add(paragraph);
            // Gives the document a fixed layout width of 1000 device-independent pixels instead of
            // following the control's width.
            rich.Document.PageWidth = 1000;
        }

        /// <summary>
        /// Returns 1 if the line ends inside an unclosed quoted string, else 0. length tracks the
        /// index in text of the separator after the current word: it starts at -1 and grows by each
        /// word's length plus one. Example: "a=b" splits into "a" and "b". After "a", length is 1
        /// and text[1] is '=', which is added as a separator. After "b", length is 3, past the end,
        /// so nothing is added.
        /// </summary>
        private static int AddText(Paragraph paragraph, string text, char[] spliter, int tag)
        {
            int length = -1;
            // String.Split keeps empty words between adjacent separators, so every separator
            // matches exactly one word boundary and the index arithmetic stays aligned. Empty
            // words become empty runs.
            string[] words = text.Split(spliter);

            for (int i = 0; i < words.Length; i++)
            {
                #region spefic
                // A string starts at a word beginning with ' or N' in any case, or continues from
                // the previous line when tag is 1.
                if (tag == 1 || (words[i].StartsWith("'")) || words[i].ToUpper().StartsWith("N'"))
                {
                    tag = 1;
                    // Each word and the separator after it are painted in the string color until a
                    // word ending in ' closes the string. Example: in "x = 'a b' y", the words 'a
                    // and b' and the spaces after each are red, and y is not.
                    for (int j = i; j < words.Length; j++)
                    {
                        length += words[j].Length + 1;
                        paragraph.Inlines.Add(GetFormatText(words[j], STRING_COLOR));
                        if (text.Length > length)
                            paragraph.Inlines.Add(GetFormatText(text[length].ToString(), STRING_COLOR));

                        if (words[j].EndsWith("'"))
                        {
                            tag = 0;
                            // The separator after the closing word was already added above, so
                            // continue skips the normal path to avoid adding it twice. The loop
                            // increment then moves past j.
                            i = j;
                            break;
                        }
                    }
                    if (tag == 0)
                        continue;
                    // No closing quote on this line, so returning 1 makes Format's next line
                    // continue the string.
                    return tag;
                }
                else if(length + 1 < text.Length && text.Substring(length + 1).StartsWith("--"))
                {                 
                    paragraph.Inlines.Add(GetFormatText(text.Substring(length + 1), COMMON_COLOR));
                    return 0;
                }
                #endregion

                length += words[i].Length + 1;

                // The first matching test wins: @ parameters, then operators, functions, keywords
                // and sp_/xp_ names. Because the operator list includes and, or, like, all and in,
                // those words are gray rather than blue. Only keywords are shown upper-cased.
                if (words[i].StartsWith("@"))
                    paragraph.Inlines.Add(GetFormatText(words[i], PARAMETER_COLOR));
                else if (SqlKeyWord.IsOperator(words[i]))
                    paragraph.Inlines.Add(GetFormatText(words[i], OPERATOR_COLOR));
                else if (SqlKeyWord.IsSqlFunctionName(words[i]))
                    paragraph.Inlines.Add(GetFormatText(words[i], FUNCTION_COLOR));
                else if (SqlKeyWord.IsSqlKeyWord(words[i]))
                    paragraph.Inlines.Add(GetFormatText(words[i].ToUpper(), KEYWORD_COLOR));
                else if (SqlKeyWord.IsSqlSystemProcedureName(words[i]))
                    paragraph.Inlines.Add(GetFormatText(words[i], SYSTEM_PROCEDURE_COLOR));
                else
                    paragraph.Inlines.Add(GetFormatText(words[i], NORMAL_COLOR));


                // After the last word, length equals text.Length, so no separator follows it.
                if (text.Length > length)
                    AddSpliter(paragraph, text[length].ToString());
            }
            return 0;
        }

        /// <summary>
        /// A separator is gray only if it is also in the operator list, such as = or (. Space,
        /// comma, period, tab and '\r' are black.
        /// </summary>
        private static void AddSpliter(Paragraph paragraph, string spliter)
        {
            if (SqlKeyWord.IsOperator(spliter))
                paragraph.Inlines.Add(GetFormatText(spliter, OPERATOR_COLOR));
            else
                paragraph.Inlines.Add(GetFormatText(spliter, NORMAL_COLOR));
        }

        /// <summary>
        /// Each token gets its own Run with a new solid brush of the given color.
        /// </summary>
        private static Run GetFormatText(string text, Color textColor)
        {
            Run content = new Run(text);
            content.Foreground = new SolidColorBrush(textColor);
            return content;
        }      

        /// <summary>
        /// Every lookup is a linear scan over the current array comparing upper-cased strings, so
        /// matches ignore case. An array replaced through a setter is used from the next format on.
        /// </summary>
        internal static class SqlKeyWord
        {

            public static string[] KeyWords { get { return _keyWords; } set { _keyWords = value; } }

            public static string[] _functionNames = new string[] {
                "Sum","Max","Min","Count","AVG","Row_number","Round","Object_Name","Object_Id",
                "ident_current","Str","lower","Upper","Left","Right","Ltrim","Rtrim","SubString","Len",
                "replace","Replicate","Space","Ascii","CharIndex","Difference","Stuff",
                "Unicode","Reverse","Cast","Convert","Getdate","Sysdatetime"
            };

            public static string[] FunctionNames { get { return _functionNames; } set { _functionNames = value; } }

            public static string[] _operator = new string[] { "+", "-", "*", "/", "=", "<", ">", "(", ")" ,"!","and", "or","like", "all","In" };

            public static string[] Operators { get { return _operator; } set { _operator = value; } }

            /// <summary>
            /// Format splits words on these characters, and AddText emits each one as its own Run
            /// between words.
            /// </summary>
            public static string _keywordSpliter = " ,.()\n\r\t=+-*/<>!";

            public static string KeywordSpliter { get { return _keywordSpliter; } set { _keywordSpliter = value; } }

            /// <summary>
            /// have key word or not.
            /// </summary>
            /// <param name="keyWord"></param>
            /// <returns></returns>
            public static bool IsSqlKeyWord(string keyWord)
            {
                for (int i = 0; i < KeyWords.Length; i++)
                {
                    if (KeyWords[i].ToUpper().Equals(keyWord.ToUpper()))
                        return true;
                }
                return false;
            }

            /// <summary>
            /// have function name or not.
            /// </summary>
            /// <param name="word"></param>
            /// <returns></returns>
            public static bool IsSqlFunctionName(string word)
            {
                for (int i = 0; i < FunctionNames.Length; i++)
                {
                    if (FunctionNames[i].ToUpper().Equals(word.ToUpper()))
                        return true;
                }
                return false;
            }

            public static bool IsSqlSystemProcedureName(string word)
            {
                // Matches any word with the prefix sp_ or xp_ in any case, such as sp_help or
                // Sp_Who.
                return word.ToUpper().StartsWith("SP_") || word.ToUpper().StartsWith("XP_");
            }

            /// <summary>
            /// have operator or not.
            /// </summary>
            /// <param name="word"></param>
            /// <returns></returns>
            public static bool IsOperator(string word)
            {
                for (int i = 0; i < Operators.Length; i++)
                {
                    if (Operators[i].ToUpper().Equals(word.ToUpper()))
                        return true;
                }
                return false;
            }

            /// <summary>
            ///  have spliter or not.
            /// </summary>
            /// <param name="word"></param>
            /// <returns></returns>
            public static bool IsSqlKeywordSpliter(string word)
            {
                // Only a single-character string can match, so a longer word returns false.
                char[] chars = _keywordSpliter.ToCharArray();
                for (int i = 0; i < chars.Length; i++)
                {
                    if (chars[i].ToString().Equals(word))
                        return true;
                }
                return false;
            }

            private static string[] _keyWords = new string[] { "Select","From","Where","Group","Having","Order","by","Over",
                "Create","Into","Insert","Alter","Delete","Update","Union",
                "Cursor","Open","Fetch","Next","Close","Deallocate",
                "Table","View","Proc","Procedure","Function","Begin","End","As","For","With","declare","Set","Return","Returns",
            "Bigint","Binary","Bit","Char","datetime","decimal","float","image","int","money","nchar","ntext","nvarchar","numeric","real",
            "smalldatetime","smallint","smallmoney","sysname","Text","timestamp","tinyint","varbinary","varchar","uniqueidentifier",
            "Exec","Execute","Print","If","Then","Else","CASE","When","While"};

        }
    }
}
