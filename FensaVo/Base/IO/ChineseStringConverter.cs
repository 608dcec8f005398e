/*
 * Converts Chinese text between simplified and traditional forms, and between text and code
 * notations. The two script conversions call the Windows LCMapString function with the system
 * default locale. The other methods work on encoded bytes: SimplifiedToNumberCode uses GB2312
 * codes, ToUnicode and ToGB2312 use UTF-16 escapes, and GetBigStr converts GB2312 bytes to Big5.
 * All methods are static and share no state.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace FensaVo.Base.IO
{
    /// <summary>
    /// Summary description for ChineseStringConverter.
    /// </summary>
    public static class ChineseStringConverter
    {	

        internal const int LOCALE_SYSTEM_DEFAULT=0x800;
        internal const int LCMAP_SIMPLIFIED_CHINESE=0x2000000;
        internal const int LCMAP_TRADITIONAL_CHINESE=0x4000000;

        [DllImport("kernel32",CharSet=CharSet.Auto,SetLastError=true)] 
			internal static extern int LCMapString(
			int Locale,
			int dwMapFlags,
			string lpSrcStr,
			int cchSrc,
			[Out] string lpDestStr,
			int cchDest
			);

        /// <summary>
        /// 判断当前系统是否是繁体系统
        /// </summary>
        /// <returns></returns>
        public static bool IsBIG5_System()
        { 
            // Tests whether the process's default ANSI encoding has the body name big5.
            return System.Text.Encoding.Default.BodyName.ToLower()=="big5";
        }
        /// <summary>
        /// 生成简体字符串
        /// </summary>
        /// <param name="source">源字符串</param>
        /// <returns></returns>
        public static string TraditionalToSimplified(string source)
        {
            // temp has source's length and is passed as the destination, with that same length as
            // its limit, and temp is what gets returned. A null source throws on source.Length.
            string temp=new String(' ',source.Length); 
				
            LCMapString(LOCALE_SYSTEM_DEFAULT,LCMAP_SIMPLIFIED_CHINESE, source, source.Length, temp, source.Length); 
				
            return temp;
        }

        /// <summary>
        /// 生成繁体字符串
        /// </summary>
        /// <param name="source">源字符串</param>
        /// <returns></returns>
        public static string SimplifiedToTraditional(string source)
        {
            string temp=new String(' ',source.Length);
				
            // Same call as above with the traditional flag, so the output again has exactly
            // source.Length characters.
            LCMapString(LOCALE_SYSTEM_DEFAULT,LCMAP_TRADITIONAL_CHINESE, source, source.Length, temp, source.Length); 
				
            return temp;
        }
        /// <summary>
        /// 根据字符获取数字编码
        /// </summary>
        /// <param name="str">字符对象</param>
        /// <returns>字符串的编码</returns>
        public static string SimplifiedToNumberCode(string str) 
        {
            //如果对象为NULL,直接返回空
            if (null == str)
                return "";
            //如果对象没有字符,直接返回空静态字符
            if (string.IsNullOrEmpty(str))
            {
                return "";
            }
			
            //取得区位码编码集
            Encoding cn = Encoding.GetEncoding("GB2312");
            if (null == cn)
            {
                throw (new ArgumentException("没有找到编码集GB2312"));
            }

            string strValue = string.Empty;//定义返回的数字编码字符串
            int iH = 0; //定义当前字符的两位数
            char[] chc = str.ToCharArray();//得到当前原字符串的数组
            byte[] sarr = new byte[2];//定义字符的临时数据，采取两位的字符
            StringBuilder sEncoding = new StringBuilder();
            for(int i=0;i<chc.Length;i++)//循环当前原字符串中的每个字符，根据区位码表转成我们要的值
            {
                sarr=cn.GetBytes(chc[i].ToString());//临时获取当前char的比特码（两位）
                if(sarr.Length==1)//判断是不是两位,不是的话，直接返回当前字符
                {
                    sEncoding.Append(chc[i]);

                    continue;
                }
                // Subtracting 0xA0 from the lead byte gives the GB2312 row, and rows 16 to 87
                // (lead bytes 0xB0 to 0xF7) form the Chinese character block. For example, bytes
                // 0xB0 0xA1 become "_B0A1". Symbol rows and single-byte characters are copied
                // unchanged.
                iH=sarr[0]-160;//当前字符的high位
                if(16<=iH&&iH<=87)//是否是GB范围内的简体汉字
                {
                    
                    sEncoding.Append("_");
                    sEncoding.Append(sarr[0].ToString("X2"));
                    sEncoding.Append(sarr[1].ToString("X2"));
                }
                else
                    sEncoding.Append(chc[i]);              
            }
            
            return sEncoding.ToString();
        } 

        /// <summary>
        /// 10进制转换到16进制
        /// </summary>
        /// <param name="str">源字符串</param>
        /// <returns></returns>
        public static string ToUnicode(string str)
        {
            byte[] bts = Encoding.Unicode.GetBytes(str);
            string r = "";
            for (int i = 0; i < bts.Length; i += 2) r += "\\u" + bts[i + 1].ToString("x").PadLeft(2, '0') + bts[i].ToString("x").PadLeft(2, '0');
            return r;
        }
        /// <summary>
        /// 十六进制转换到十进制
        /// </summary>
        /// <param name="str">源字符串</param>
        /// <returns></returns>
        public static string ToGB2312(string str)
        {
            string r = "";
            // Group 1 supplies the high byte and group 2 the low byte, which are stored low byte
            // first so they decode as UTF-16. Text between escapes is dropped. [\w] also admits
            // non-hex characters, and such a match makes int.Parse throw FormatException.
            MatchCollection mc = Regex.Matches(str, @"\\u([\w]{2})([\w]{2})", RegexOptions.IgnoreCase | RegexOptions.Compiled);
            byte[] bts = new byte[2];
            foreach (Match m in mc)
            {
                bts[0] = (byte)int.Parse(m.Groups[2].Value, System.Globalization.NumberStyles.HexNumber);
                bts[1] = (byte)int.Parse(m.Groups[1].Value, System.Globalization.NumberStyles.HexNumber);
                r += Encoding.Unicode.GetString(bts);
            }
            return r;
        }

        /// <summary>
        /// 简体中文到繁体中文字符串转换
        /// 
        /// </summary>
        /// <param name="gb2312_str">GB2312字符串</param>
        /// <returns></returns>
        internal static string GetBigStr(string gb2312_str)
        {
            //取得GB2312编码
            byte[] temp = Encoding.GetEncoding("GB2312").GetBytes(gb2312_str);
            //取得bigstr的GB2312编码对应的BIG5编码
            temp = Encoding.Convert(Encoding.GetEncoding("gb2312"), Encoding.GetEncoding("big5"), temp);
            //湖区BIG5编码的字符对应的字符串
            return Encoding.Default.GetString(temp);
        }
       
    }
}
