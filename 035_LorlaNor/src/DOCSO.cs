/*
 * Turns a double into words, in Vietnamese or English, wrapped in label texts, and formats dates
 * with English ordinal suffixes. DocSo.Read finds the row in nt_info whose ma_nt matches and
 * builds a reader from that row's texts. ReadNumber.Read splits the number into integer and
 * decimal parts and hands them to the subclass override, which joins the words with the Setting
 * texts. GetDecimal must run before the override because it sets DecimalZeros, which the override
 * reads; both overrides also rewrite the Setting texts in place. SysFunc formats dates on its own
 * and shares no state with the readers.
 */
using System;
using System.Data;

namespace LorlaNor
{
    public class DocSo
    {
        /// <summary>
        /// lan "V" picks the Vietnamese reader and any other value picks English. The result is an
        /// empty string when no row of nt_info has a matching ma_nt.
        /// </summary>
        public static string Read(string lan, DataRowCollection nt_info, string ma_nt, double number
            , bool KindNT
            )
        {
            string strRet = string.Empty;
            // With KindNT false, the ma_nt argument is ignored and the row for
            // DalnoLio.Sys.Option.M_MA_NT0 is looked up instead.
            ma_nt = KindNT ? ma_nt : DalnoLio.Sys.Option.M_MA_NT0;
            switch (lan)
            {
                case "V":
                {
                    string mReadNumType = "";
                    // read_num_type always comes from the first row, whatever ma_nt matches, and
                    // stays empty when that column is absent.
                    if (nt_info.Count > 0 && nt_info[0].Table.Columns.Contains("read_num_type"))
                        mReadNumType = nt_info[0]["read_num_type"].ToString().Trim();
                    DataRow infoVie = null;
                    // The first row whose trimmed ma_nt equals the trimmed key wins, so later
                    // duplicates are ignored.
                    for (int i = 0; i < nt_info.Count; i++)
                    {
                        if (nt_info[i]["ma_nt"].ToString().Trim().Equals(ma_nt.Trim()))
                        {
                            infoVie = nt_info[i];
                            break;
                        }
                    }

                    if (infoVie != null)
                    {
                        int inum = 1;                        
                        string mbegin1 = infoVie["begin1"].ToString();
                        string mpoint1 = infoVie["point1"].ToString();
                        string mend1 = infoVie["end1"].ToString();
                        string mendpoint1 = infoVie["endpoint1"].ToString();
                        // int.TryParse writes 0 on failure, replacing the 1 set above, so an
                        // unparsable doc_vie gives value mode (0).
                        int.TryParse(infoVie["doc_vie"].ToString(), out inum);
                        string monly1 = infoVie["only1"].ToString();
                        // Zero in M_MA_NT0 keeps only the end text, so the result is "Không"
                        // followed by end1 and only1.
                        if (number == 0)
                        {
                            if (KindNT && ma_nt.Trim() == DalnoLio.Sys.Option.M_MA_NT0)
                            {
                                mbegin1 = "";
                                mpoint1 = "";
                                mend1 = infoVie["end1"].ToString();
                                mendpoint1 = "";
                            }
                        }
                        VietnameseNumberReader reader;
                        // Whole-cent test: 12.00 gives 1200 % 100 = 0, so no point text is passed;
                        // 12.5 gives 1250 % 100 = 50, so point1 is used.
                        if (number * 100 % 100 == 0)
                            reader = new VietnameseNumberReader(mbegin1, "", mend1, mendpoint1, inum, true, monly1);
                        else
                            reader = new VietnameseNumberReader(mbegin1, mpoint1, mend1, mendpoint1, inum, true, monly1);
                        reader.ReadNumType = mReadNumType;
                        // With option "2", a 4 after "linh" or after tens of 20 or more reads
                        // "tư": 24 becomes "hai mươi tư" and 104 becomes "một trăm linh tư".
                        if (DalnoLio.Sys.Option["M_READ_NUM_4"].ToString() == "2")
                            reader.ReadFourAs = " tư";
                        strRet = reader.Read(number);
                    }
                    break;
                }
                default:
                {
                    DataRow infoEng = null;
                    for (int i = 0; i < nt_info.Count; i++)
                    {
                        if (nt_info[i]["ma_nt"].ToString().Trim().Equals(ma_nt.Trim()))
                        {
                            infoEng = nt_info[i];
                            break;
                        }
                    }

                    if (infoEng != null)
                    {
                        int inum = 1;
                        string mbegin2 = infoEng["begin2"].ToString();
                        string mpoint2 = infoEng["point2"].ToString();
                        string mend2 = infoEng["end2"].ToString();
                        string mendpoint2 = infoEng["endpoint2"].ToString();
                        // As on the Vietnamese side, a failed parse leaves 0 here, not 1.
                        int.TryParse( infoEng["doc_eng"].ToString(), out inum);
                        string monly2 = infoEng["only2"].ToString();
                        EnglishNumberReader reader;
                        // Same whole-cent test as the Vietnamese branch, applied to the English
                        // texts.
                        if (number * 100 % 100 == 0)
                            reader = new EnglishNumberReader(mbegin2, "", mend2, mendpoint2, inum, true, monly2);
                        else
                            reader = new EnglishNumberReader(mbegin2, mpoint2, mend2, mendpoint2, inum, true, monly2);
                        strRet = reader.Read(number);
                    }
                    break;
                }
            }
            // Upper-cases the first letter after the reader has trimmed its output: "hai mươi"
            // becomes "Hai mươi".
            if (strRet.Length > 0)
            {
                string firstChar = strRet.Substring(0, 1);
                strRet = firstChar.Trim().ToUpper() + strRet.Trim().Substring(1);
            }
            // Option "0" removes every comma, both the group separators from
            // VietnameseNumberReader.ReadNum and any comma in the label texts.
            if (DalnoLio.Sys.Option["M_CHK_DAU_PHAY"].ToString().Trim().Equals("0"))
                strRet = strRet.Replace(",", "");
            return strRet;
        }
        /// <summary>
        /// Uses fixed labels in format mode: 12.5 gives "Twelve Dollar Fifty Cent" and 12 gives
        /// "Twelve Dollar Only". Output is not capitalized and the comma option is not applied.
        /// </summary>
        public static string ReadEng(double number)
        {
            EnglishNumberReader reader = new EnglishNumberReader("", "", " Dollar ", "Cent", 1, true, " Only");
            return reader.Read(number);
        }
        /// <summary>
        /// Lets the caller supply all labels. It chooses between two constructor calls depending on
        /// whether the number has cents, and returns the reader text unchanged.
        /// </summary>
        public static string ReadEng2(double number, string sBegin, string sPoint, string sEnd, string sEndPoint, int sRead, bool bDiv100, string sOnly)
        {
            EnglishNumberReader reader;
            if (number * 100 % 100 == 0)
                reader = new EnglishNumberReader(sBegin, "", sPoint, sEndPoint, sRead, bDiv100, sOnly);
            else
                reader = new EnglishNumberReader(sBegin, sPoint, sEnd, sEndPoint, sRead, bDiv100, sOnly);
            return reader.Read(number);
        }
        public DocSo()
        {

        }
    }

    /// <summary>
    /// Base reader. Read(double) handles the sign and the split into parts, and subclasses override
    /// Read(double, double) to produce the words.
    /// </summary>
    public class ReadNumber
    {
        /// <summary>
        /// Mutable struct field. Each override normalizes its text fields in place, so a reused
        /// reader carries those changes into later calls.
        /// </summary>
        public ReadNumberSetting Setting;
        /// <summary>
        ///<P>Đọc số</P>
        ///<P>nNumber: Giá trị số cần đọc</P>
        ///<P>sBegin: Chuỗi nối trước chuỗi đọc trường phần nguyên</P>
        ///<P>sPoint: Chuỗi nối làm dấu phân tách phần nguyên và phần thập phân</P>
        ///<P>sEnd: Chuỗi nối sau chuỗi đọc trường phần nguyên</P>
        ///<P>sEndPoint: Chuỗi nối sau chuỗi đọc trường phần thập phân</P>
        ///<P>sRead: Cách đọc {0: Đọc theo giá trị, 1: Đọc theo định dạng}</P>
        ///<P>bDiv100: {True:kết quả*100, False:Không}</P>
        ///<P>sOnly: Chuỗi nối, phân cách sau chuỗi đọc trường phần nguyên và phần thập phân</P>
        /// </summary>
        /// <param name="nNumber"></param>
        /// <returns></returns>
        public virtual string Read(double nNumber)
        {
            string strRet = "";
            // The sign word depends on the runtime type and goes before BeginText: -5 on an
            // English reader gives "negative Five".
            if (nNumber < 0)
            {
                strRet = "âm ";
                if (this is EnglishNumberReader) strRet = "negative ";
            }
            nNumber = Math.Abs(nNumber);
            // Both arguments are evaluated before the virtual call, so GetDecimal has already set
            // DecimalZeros when the override reads it.
            strRet = strRet + Read(GetInteger(nNumber), GetDecimal(nNumber));            
            return strRet;
        }
        /// <summary>
        /// Đọc phần nguyên và phần thập phân
        /// </summary>
        /// <param name="nInteger"></param>
        /// <param name="nDecimal"></param>
        /// <returns></returns>
        public virtual string Read(double nInteger, double nDecimal)
        {
            // The base class produces no words, so a plain ReadNumber returns only the sign word.
            return "";
        }
        /// <summary>
        /// Lấy phần nguyên
        /// </summary>
        /// <param name="nNum"></param>
        /// <returns></returns>
        public double GetInteger(double nNum)
        {
            // Subtracting the remainder truncates: 12.75 - 0.75 = 12. The value is non-negative
            // here because Read passes the absolute value.
            return nNum - nNum % 1;
        }
        /// <summary>
        /// Lấy phần thập phân
        /// </summary>
        /// <param name="nNum"></param>
        /// <returns></returns>
        public double GetDecimal(double nNum)
        {
            // The digits come from ToString under the current culture. A comma is turned into a
            // point, so either separator is found. A whole number has no separator, returns 0 and
            // leaves DecimalZeros unchanged.
            string tmp = nNum.ToString();
            tmp = tmp.Replace(',', '.');
            int nIndex = tmp.IndexOf(".");
            if (nIndex > 0)
            {
                tmp = tmp.Substring(nIndex + 1);
                while (tmp.EndsWith("0"))
                {
                    tmp = tmp.Substring(0, tmp.Length - 1);
                }
                // Format mode always yields two digits: "5" becomes "50" and "123" becomes "12",
                // which truncates rather than rounds.
                if (Setting.Read == 1)
                    tmp = tmp.PadRight(2, '0').Substring(0, 2);
                // The returned number drops leading zeros, so value mode counts them here: 0.05
                // gives 5 with one zero, read before it.
                DecimalZeros = Setting.Read == 1 ? 0 : tmp.Length - tmp.TrimStart('0').Length;
                // An empty or unparsable digit string ends up as 0 through the catch block.
                try
                {
                    return Double.Parse(tmp);
                }
                catch (Exception)
                {
                    return 0;
                }
            }
            else
                return 0;
        }
        /// <summary>
        /// Zeros before the first nonzero decimal digit, as GetDecimal last found them in value mode.
        /// </summary>
        protected int DecimalZeros;
        /// <summary>
        /// Leaves every text field of Setting null; only the rounding flag is set.
        /// </summary>
        public ReadNumber()
        {
            Setting.IsMultiplicationForHundred = true;
        }
        /// <summary>
        /// Assigning the struct copies it, so later edits to the caller's variable do not reach
        /// this reader.
        /// </summary>
        public ReadNumber(ReadNumberSetting ReadSetting)
        {
            Setting = ReadSetting;
        }
        /// <summary>
        /// Unlike the overload that follows, this one always sets IsMultiplicationForHundred to
        /// true.
        /// </summary>
        public ReadNumber(string sBegin, string sPoint, string sEnd, string sEndPoint, int sRead, string sOnly)
        {
            Setting.BeginText = sBegin;
            Setting.PointText = sPoint;
            Setting.EndText = sEnd;
            Setting.EndPointText = sEndPoint;
            Setting.Read = sRead;
            Setting.Only = sOnly;
            Setting.IsMultiplicationForHundred = true;
        }

        public ReadNumber(string sBegin, string sPoint, string sEnd, string sEndPoint, int sRead, bool bDiv100, string sOnly)
        {
            Setting.BeginText = sBegin;
            Setting.PointText = sPoint;
            Setting.EndText = sEnd;
            Setting.EndPointText = sEndPoint;
            Setting.Read = sRead;
            Setting.Only = sOnly;
            Setting.IsMultiplicationForHundred = bDiv100;            
        }
    }
    /// <summary>
    /// Builds Vietnamese words group by group, three digits at a time, with "nghìn", "triệu" and
    /// "tỷ" scales and the "linh", "mốt" and "lăm" spellings.
    /// </summary>
    public class VietnameseNumberReader : ReadNumber
    {
        /// <summary>
        /// Used for a unit 4 after "linh" or after tens of 20 or more, never after "mười": 14 stays
        /// "mười bốn".
        /// </summary>
        public string ReadFourAs { get; set; }
        /// <summary>
        /// Joins hundreds and units when the tens digit is 0, as in "một trăm linh năm".
        /// </summary>
        public string ReadOddAs { get; set; }
        /// <summary>
        /// A value of "1" switches ReadGroup3Num to its second rule for when the hundreds word is
        /// written.
        /// </summary>
        public string ReadNumType { get; set; }
        /// <summary>
        /// Indexed by digit value. Every entry starts with a space, so words can be appended
        /// without separators.
        /// </summary>
        public string[] Digits = new string[] {
            " không", " một", " hai", " ba", " bốn",
            " năm", " sáu", " bảy", " tám", " chín",
            " mười", " mốt", " tư", " lăm"
        };
        
        /// <summary>
        /// Sets only PointText to " phẩy"; the other Setting texts stay null.
        /// </summary>
        public VietnameseNumberReader()
        {
            ReadFourAs = Digits[4];
            ReadOddAs = " linh";
            Setting.PointText = " phẩy";
        }

        public VietnameseNumberReader(string sBegin, string sPoint, string sEnd, string sEndPoint, int sRead, string sOnly) 
            : base(sBegin, sPoint, sEnd, sEndPoint, sRead, sOnly) 
        {
            ReadFourAs = Digits[4];
            ReadOddAs = " linh";
        }

        public VietnameseNumberReader(string sBegin, string sPoint, string sEnd, string sEndPoint, int sRead, bool bDiv100, string sOnly)
            : base(sBegin, sPoint, sEnd, sEndPoint, sRead, bDiv100, sOnly) 
        {
            ReadFourAs = Digits[4];
            ReadOddAs = " linh";
        }
        
        /// <summary>
        /// Group 1 holds the units and has no word. Groups 2 to 5 get nghìn, triệu, tỷ and nghìn
        /// tỷ; any higher group gets no scale word.
        /// </summary>
        private string Scale(int nIndex)
        {
            switch (nIndex)
            {
                case 0:
                    return "";
                case 1:
                    return "";
                case 2:
                    return " nghìn";
                case 3:
                    return " triệu";
                case 4:
                    return " tỷ";
                case 5:
                    return " nghìn tỷ";
                default:
                    return "";
            }
        }
        /// <summary>
        ///<P>Đọc số</P>
        ///<P>nInteger: Phần nguyên cần đọc</P>
        ///<P>nDecimal: Phần thập phân cần đọc</P>
        ///<P>sBegin: Chuỗi nối trước chuỗi đọc trường phần nguyên</P>
        ///<P>sPoint: Chuỗi nối làm dấu phân tách phần nguyên và phần thập phân</P>
        ///<P>sEnd: Chuỗi nối sau chuỗi đọc trường phần nguyên</P>
        ///<P>sEndPoint: Chuỗi nối sau chuỗi đọc trường phần thập phân</P>
        ///<P>sRead: Cách đọc {0: Đọc theo giá trị, 1: Đọc theo định dạng}</P>
        ///<P>sOnly: Chuỗi nối, phân cách sau chuỗi đọc trường phần nguyên và phần thập phân</P>
        /// </summary>
        /// <param name="nInteger"></param>
        /// <param name="nDecimal"></param>
        /// <returns></returns>
        public override string Read(double nInteger, double nDecimal)
        {
            string strRet = string.Empty;
            string strPhanThapPhan = string.Empty;
            // Each label is trimmed and then given one separating space. A "," point text gets no
            // leading space, so 3.5 in value mode reads "ba, năm" instead of "ba phẩy năm".
            Setting.BeginText = Setting.BeginText.Trim() + " ";
            Setting.PointText = string.IsNullOrEmpty(Setting.PointText) ? "" : (Setting.PointText.Trim().Equals(",") ? "" : " ") + Setting.PointText.Trim();
            Setting.EndPointText = string.IsNullOrEmpty(Setting.EndPointText) ? "" : " " + Setting.EndPointText.Trim();
            Setting.EndText = string.IsNullOrEmpty(Setting.EndText) ? "" : " " + Setting.EndText.Trim();
            Setting.Only = string.IsNullOrEmpty(Setting.Only) ? "" : " " + Setting.Only.Trim();
            if (nInteger < 0)
            {
                nInteger = Math.Abs(nInteger);
            }
            strRet += ReadNum(nInteger).Trim();
            if (nDecimal > 0)
            {
                // Value mode removes trailing zeros from the decimal digits, so 50 is read as 5.
                if (Setting.Read == 0)
                {
				    string s = nDecimal.ToString().Trim();
                    Boolean trimming = true;
                    while (s.Length > 0 & trimming)
                    {
                        if (s[s.Length - 1].ToString() == "0") s = s.Substring(0, s.Length - 1);
                        else trimming = false;
                    }
                    nDecimal = Convert.ToDouble(s);
                }
                // Leading zeros counted by GetDecimal come first: 3.05 in value mode gives "không
                // năm" after the point text.
                strPhanThapPhan = (new string('0', DecimalZeros).Replace("0", Digits[0]) + " " + ReadNum(nDecimal).Trim()).Trim();
            }
            // Format mode puts EndText right after the integer words and EndPointText after the
            // decimal words. Only appears only when there is no decimal part.
            if (Setting.Read == 1)
            {
                if (nDecimal > 0)
                    return (Setting.BeginText + strRet + Setting.EndText + Setting.PointText + " " + strPhanThapPhan + Setting.EndPointText).Trim();
                else
                    return (Setting.BeginText + strRet + Setting.EndText + Setting.Only).Trim();
            }
            else
            {
                // Value mode places the decimal words before EndText. Clearing Only on Setting
                // also removes it from later Read calls on this reader.
                if (nDecimal > 0)
                {
                    strPhanThapPhan = Setting.PointText + " " + strPhanThapPhan + Setting.EndPointText;
                    Setting.Only = "";
                }
                return (Setting.BeginText + strRet + strPhanThapPhan + Setting.EndText + Setting.Only).Trim();
            }
        }

        private string ReadNum(double nNum)
        {
            // Zero returns "Không" capitalized, unlike the other outputs of this method.
            if (nNum == 0)
                return "Không";
            else
            {
                string strRet = "";
                double tmp;
                int iGroup = 1;
                tmp = nNum - nNum % 1;
                while (tmp > 0)
                {
                    // bIsOneGroupOnly is taken from the original value, so every group knows
                    // whether the whole number is under 1000.
                    string tmpRead = ReadGroup3Num(tmp, iGroup, nNum < 1000);
                    // A comma goes between two non-empty groups: 1234 gives "một nghìn, hai trăm
                    // ba mươi bốn".
                    if (iGroup > 1 && !string.IsNullOrEmpty(strRet.Trim()) && !string.IsNullOrEmpty(tmpRead.Trim()))
                        strRet = tmpRead + "," + strRet;
                    else
                        strRet = tmpRead + strRet;
                    // The division does not truncate, so tmp passes through fractions such as
                    // 1.234 and then 0.001234. Values below 1 read as all-zero groups and add
                    // nothing. The loop ends when tmp underflows to 0.
                    tmp /= 1000;
                    iGroup++;
                }
                return strRet;
            }
        }

        /// <summary>
        /// Reads nNum % 1000 as hundreds, tens and units, then appends the scale word for
        /// nGroupIndex.
        /// </summary>
        private string ReadGroup3Num(double nNum, int nGroupIndex, bool bIsOneGroupOnly)
        {
            int tmp = (int)(nNum % 1000);
            int tram = tmp / 100;
            int chuc = (tmp % 100) / 10;
            int donvi = tmp % 10;
            string strRet = "";
            if (nNum == 0) return "";
            else
            {
                if (tram == 0 && chuc == 0 && donvi == 0) return "";
                // Default rule: a lone unit in a higher group, or in a number under 1000, skips
                // the hundreds word (5 gives "năm"). Group 1 of a larger number always writes
                // hundreds, even a zero: 1005 gives "một nghìn, không trăm linh năm".
                if (string.IsNullOrEmpty(ReadNumType) || ReadNumType != "1")
                {
                    if (tram == 0 && chuc == 0 && donvi != 0 && (nGroupIndex > 1 || bIsOneGroupOnly))
                        return Digits[donvi] + Scale(nGroupIndex);

                    if (tram > 0 || (nGroupIndex == 1 && tram == 0 && !bIsOneGroupOnly))
                        strRet = strRet + Digits[tram] + " trăm";
                }
                else
                {
                    if (tram == 0 && chuc == 0 && donvi != 0 && nNum < 1000)
                        return Digits[donvi] + Scale(nGroupIndex);

                    if (!(tram == 0 && chuc != 0 && nNum < 1000))
                        strRet = strRet + strRet + Digits[tram] + " trăm";
                }

                // With no tens, a unit joins through ReadOddAs: 105 gives "một trăm linh năm".
                if (chuc == 0)
                {
                    if (donvi != 0)
                    {
                        strRet += ReadOddAs;
                        if (donvi == 4)
                            strRet += ReadFourAs;
                        else
                            strRet += Digits[donvi];
                    }
                }
                else
                {
                    // Teens: 15 gives "mười lăm", 11 gives "mười một" and 14 gives "mười bốn".
                    if (chuc == 1)
                    {
                        strRet += " mười";
                        if (donvi == 5)
                            strRet += " lăm";
                        else if (donvi > 0)
                            strRet += Digits[donvi];
                    }
                    else
                    {
                        // Tens of 20 or more use "mươi" with "mốt" for 1 and "lăm" for 5: 21 gives
                        // "hai mươi mốt" and 25 gives "hai mươi lăm".
                        strRet += Digits[chuc] + " mươi";
                        if (donvi == 5)
                            strRet += " lăm";
                        else
                        {
                            if (donvi != 0)
                            {
                                if (donvi == 1)
                                    strRet += " mốt";
                                else
                                {
                                    if (donvi == 4)
                                        strRet += ReadFourAs;
                                    else
                                        strRet += Digits[donvi];
                                }
                            }
                        }
                    }
                }
                return strRet + Scale(nGroupIndex);
            }
        }
    }
    /// <summary>
    /// Builds English words from fixed-width lookup strings, three digits per group, adding a scale
    /// word only to groups that are not zero.
    /// </summary>
    public class EnglishNumberReader : ReadNumber
    {
        /// <summary>
        /// Nine-character slots: the word for n (0 to 19) starts at n*9 and is trimmed on use.
        /// </summary>
        public string cDigits = "Zero     One      Two      Three    Four     Five     Six      Seven    Eight    Nine     Ten      Eleven   Twelve   Thirteen Fourteen Fifteen  Sixteen  SeventeenEighteen NineTeen ";
        /// <summary>
        /// Slot 0 is Ten, so the tens digit t is found at (t - 1) * 9.
        /// </summary>
        public string cTens = "Ten      Twenty   Thirty   Forty    Fifty    Sixty    Seventy  Eighty   Ninety   ";
        /// <summary>
        /// Six nine-character slots: a blank slot, Thousand, Million, Billion, Trillion, then
        /// asterisks in slot 5.
        /// </summary>
        public string cScale = "         Thousand Million  Billion  Trillion *********";

        public EnglishNumberReader()
        {
            Setting.IsMultiplicationForHundred = true;
        }

        public EnglishNumberReader(string sBegin, string sPoint, string sEnd, string sEndPoint, int sRead, string sOnly)
            : base(sBegin, sPoint, sEnd, sEndPoint, sRead, sOnly) { }

        public EnglishNumberReader(string sBegin, string sPoint, string sEnd, string sEndPoint, int sRead, bool bDiv100, string sOnly)
            : base(sBegin, sPoint, sEnd, sEndPoint, sRead, bDiv100, sOnly) { }

        public override string Read(double nInteger, double nDecimal)
        {
            // As in the Vietnamese reader, except that the "," check here decides whether
            // EndPointText gets a leading space.
            Setting.BeginText = Setting.BeginText.Trim() + " ";
            Setting.PointText = string.IsNullOrEmpty(Setting.PointText) ? "" : " " + Setting.PointText.Trim();
            Setting.EndPointText = string.IsNullOrEmpty(Setting.EndPointText) ? "" : (Setting.PointText.Trim().Equals(",") ? "" : " ") + Setting.EndPointText.Trim();
            Setting.EndText = string.IsNullOrEmpty(Setting.EndText) ? "" : " " + Setting.EndText.Trim();
            Setting.Only = string.IsNullOrEmpty(Setting.Only) ? "" : " " + Setting.Only.Trim();
            string strRet = "";
            if (nInteger < 0)
            {
                nInteger = Math.Abs(nInteger);
            }
            strRet += ReadNum(nInteger).Trim();
            string strPhanThapPhan = string.Empty;
            if (nDecimal > 0)
            {
                if (Setting.Read == 0)
                {
                    string s = nDecimal.ToString().Trim();
                    Boolean trimming = true;
                    while (s.Length > 0 & trimming)
                    {
                        if (s[s.Length - 1].ToString() == "0") s = s.Substring(0, s.Length - 1);
                        else trimming = false;
                    }
                    nDecimal = Convert.ToDouble(s);
                }
                // Each leading decimal zero becomes " Zero": 3.05 in value mode reads "Three", the
                // point text, then "Zero Five".
                strPhanThapPhan = (new string('0', DecimalZeros).Replace("0", " " + cDigits.Substring(0, 9).Trim()) + " " + ReadNum(nDecimal).Trim()).Trim();
            }
            // Same layout as the Vietnamese format mode: EndText follows the integer words, and
            // Only appears only without a decimal part.
            if (Setting.Read == 1)
            {
                if(nDecimal>0)
                    return (Setting.BeginText + strRet + Setting.EndText + Setting.PointText + " " + strPhanThapPhan + Setting.EndPointText).Trim();
                else
                    return (Setting.BeginText + strRet + Setting.EndText + Setting.Only).Trim();
            }
            else
            {
                // Clearing Only here also removes it from later calls on this reader, because
                // Setting is changed in place.
                if (nDecimal > 0)
                {
                    strPhanThapPhan = Setting.PointText + " " + strPhanThapPhan + Setting.EndPointText;
                    Setting.Only = "";
                }
                return (Setting.BeginText + strRet  + strPhanThapPhan  + Setting.EndText + Setting.Only).Trim();
            }
        }

        /// <summary>
        /// Walks the groups from the right, starting at scale index 0 for the units group.
        /// </summary>
        private string ReadNum(double nNum)
        {
            double tmp = nNum;
            string strRet = "";
            string groupText = "";
            int nScaleIndex = 0;
            while (tmp > 0)
            {
                int nNum3 = (int)(tmp % 1000);
                bool groupHasDigits = nNum3 != 0;
                tmp /= 1000;
                int tram = nNum3 / 100;
                // Despite its name, chuc holds the last two digits (0 to 99), not only the tens
                // digit.
                int chuc = nNum3 % 100;
                groupText = "";
                if (tram > 0)
                    groupText = cDigits.Substring(tram * 9, 9).Trim() + " Hundred ";
                if (chuc != 0)
                {
                    // Values under 20 take a single slot: 13 gives "Thirteen".
                    if (chuc < 20)
                        groupText += cDigits.Substring(chuc * 9, 9).Trim();
                    else
                    {
                        int unit = chuc % 10;
                        // For 34, unit is 4 and chuc becomes 2, which is the "Thirty" slot,
                        // followed by " Four".
                        chuc = chuc / 10 - 1;
                        groupText += cTens.Substring(chuc * 9, 9).Trim();
                        if (unit > 0) groupText = groupText + " " + cDigits.Substring(unit * 9, 9);
                    }
                }
                // A zero group adds no scale word: 1,000,005 gives "One Million Five".
                if (nScaleIndex > 0)
                {
                    if (groupHasDigits)
                        strRet = (groupText.Trim() + " " + cScale.Substring(nScaleIndex * 9, 9).Trim() + " " + strRet).Trim();
                    else
                        strRet = (groupText.Trim() + " " + strRet).Trim();
                }
                else
                    strRet = groupText.Trim();
                nScaleIndex++;
            }
            // Zero returns the untrimmed "Zero" slot; Read trims the final text.
            if (strRet.Equals("")) strRet = cDigits.Substring(0, 9);
            return strRet;
        }
    }
    /// <summary>
    /// Value type held directly in ReadNumber.Setting, so each reader works on its own copy.
    /// </summary>
    public struct ReadNumberSetting
    {
        /// <summary>
        /// Chuỗi văn bản để đọc có giá trị>0
        /// </summary>
        public string BeginText;
        /// <summary>
        /// Chuỗi văn bản được đọc ngăn cách phần nguyên và phần thập phân
        /// </summary>
        public string PointText;
        /// <summary>
        /// Chuỗi văn bản để đọc cuối cùng của phần nguyên
        /// </summary>
        public string EndText;
        /// <summary>
        /// Chuỗi văn bản để đọc cuối cùng của phần thập phân
        /// </summary>
        public string EndPointText;
        /// <summary>
        /// Chuỗi văn bản để đọc nối sau chuỗi phần nguyên và phần thập phân
        /// </summary>
        public string Only;
        /// <summary>
        /// Cách đọc: theo giá trị hay theo định dạng
        /// 0: Đọc theo giá trị
        /// 1: Đọc theo định dạng
        /// </summary>
        public int Read;
        /// <summary>
        /// Nếu làm tròn thì đặt là giá trị True
        /// </summary>
        public bool IsMultiplicationForHundred;
    }
    public class SysFunc
    {

        /// <summary>
        /// Formats with the current culture and replaces each "x" left in the output with the day's
        /// ordinal suffix.
        /// </summary>
        public static string GetDateString(DateTime date, string formatinput)
        {
            string substr1 = "", substr2 = "";
            string finalformat = formatinput;

            // Only the first "{0:...}" placeholder is handled, up to the first "}". "Due {0:MMMM
            // dx}!" keeps "Due " and "!" and formats with "MMMM dx". Without a placeholder, the
            // whole input is the format.
            if (formatinput.IndexOf("{0:") >= 0)
            {
                substr1 = formatinput.Substring(0, formatinput.IndexOf("{0:"));
                substr2 = formatinput.Substring(formatinput.IndexOf("}") + 1, formatinput.Length - formatinput.IndexOf("}") - 1);
                finalformat = formatinput.Substring(formatinput.IndexOf("{0:") + 3, formatinput.IndexOf("}") - formatinput.IndexOf("{0:") - 3);//lay format ngay
            }

            string suffix;
            int day = date.Day;
            // Days 11 to 19 take "th"; other days go by the last digit, so 1, 21 and 31 get "st",
            // 22 gets "nd" and 23 gets "rd".
            if (day > 10 && day < 20)
                suffix = "th";
            else
            {
                switch (day % 10)
                {
                    case 1:
                        suffix = "st";
                        break;
                    case 2:
                        suffix = "nd";
                        break;
                    case 3:
                        suffix = "rd";
                        break;
                    default:
                        suffix = "th";
                        break;
                }
            }

            // The replacement runs over the whole formatted date, not just the day number.
            return substr1 + date.ToString(finalformat).Replace("x", suffix) + substr2;
        }
        /// <summary>
        /// Works like the overload above, but formats with the named culture, such as "en-US",
        /// instead of the current one.
        /// </summary>
        public static string GetDateString(DateTime date, string formatinput, string culture)
        {
            string substr1 = "", substr2 = "";
            string finalformat = formatinput;

            if (formatinput.IndexOf("{0:") >= 0)
            {
                substr1 = formatinput.Substring(0, formatinput.IndexOf("{0:"));
                substr2 = formatinput.Substring(formatinput.IndexOf("}") + 1, formatinput.Length - formatinput.IndexOf("}") - 1);
                finalformat = formatinput.Substring(formatinput.IndexOf("{0:") + 3, formatinput.IndexOf("}") - formatinput.IndexOf("{0:") - 3);//lay format ngay
            }

            string suffix;
            int day = date.Day;
            if (day > 10 && day < 20)
                suffix = "th";
            else
            {
                switch (day % 10)
                {
                    case 1:
                        suffix = "st";
                        break;
                    case 2:
                        suffix = "nd";
                        break;
                    case 3:
                        suffix = "rd";
                        break;
                    default:
                        suffix = "th";
                        break;
                }
            }
            System.Globalization.CultureInfo cultureInfo = System.Globalization.CultureInfo.CreateSpecificCulture(culture);

            return substr1 + date.ToString(finalformat, cultureInfo).Replace("x", suffix) + substr2;
        }
    }
}
