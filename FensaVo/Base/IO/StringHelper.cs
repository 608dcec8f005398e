using System;
using System.Collections.Generic;

namespace FensaVo.Base.IO
{
    /// <summary>
    /// 字符串处理类
    /// </summary>
    public static class StringHelper
    {
        /// <summary>
        /// Pads or cuts src to a display width of len, where characters above 255 count as 2.
        /// Example: "ab中" has width 4, so len 6 adds two spaces.
        /// </summary>
        public static string GetPreStr(string src,int len)
        {
            int lensrc = StringHelper.GetLength(src);
            if (lensrc < len)
            {
                for (int i = 0; i < len - lensrc; i++ )
                {
                    src += " ";
                }
            }
            else
            {
                string after = "";
                src = StringHelper.MutiSubString(src, len, ref after);
                if (StringHelper.GetLength(src) < len)
                {
                    // A cut result is narrower only when a wide character went past len, so one
                    // space fills it.
                    src += " ";
                }
            }

            return src;
        }
        /// <summary>
        /// 中英文混合串的长度函数
        /// </summary>
        /// <param name="aOrgStr">字符串参数</param>
        /// <returns></returns>
        public static int GetLength(string aOrgStr)
        {
            // Every character counts 1 and each one above 255 adds 1 more, so "a中" gives 3.
            if (string.IsNullOrEmpty(aOrgStr))
                return 0;
            int StrCount = aOrgStr.Length;
            int ri;
            char[] t = aOrgStr.ToCharArray();
            for (ri = 0; ri < t.Length; ri++)
            {
                try
                {
                    if (Convert.ToInt32(t[ri]) > 255)
                    {
                        StrCount += 1;
                    }
                }
                catch
                {
                    StrCount += 1;
                }
            }
            return StrCount;
        }
        /// <summary>
        /// 从字符串中“安全”截取一个中英文混合的子串
        /// </summary>
        /// <param name="aOrgStr">待截取的源字符串</param>
        /// <param name="aLength">要截取子串的长度</param>
        /// <param name="afterStr">截取后余字符串</param>
        /// <returns></returns>
        public static string MutiSubString(string aOrgStr, int aLength, ref string afterStr)
        {
            // Stops at the first character that brings the running width to aLength or more. If it
            // is never reached, the whole string is returned and afterStr is empty.
            int StrCount = aOrgStr.Length;
            int ByteCount = 0;
            int result = StrCount;
            char[] t = aOrgStr.ToCharArray();
            //遍历源字符串中的每一个字符,并计算其ASCII值
            for (int ri = 0; ri < t.Length; ri++)
            {
                if (Convert.ToInt32(t[ri]) > 255)
                {
                    ByteCount += 2;
                }
                else
                {
                    ByteCount++;
                }
                //如果计算的长度超过需要截取的长度
                if (ByteCount >= aLength)
                {
                    // The stopping character is kept when it ends exactly at aLength and
                    // dropped when it goes past it. Example: for "a中" with aLength 2, the width
                    // reaches 3 at 中, so the result is "a" and afterStr is "中"; with aLength 3
                    // the result is "a中".
                    if (ByteCount > aLength)
                    {
                        result = ri;
                    }
                    else
                    {
                        result = ri + 1;
                    }
                    break;
                }
            }
            string ResultStr = aOrgStr.Substring(0, result);//子串
            afterStr = aOrgStr.Remove(0, result);
            return ResultStr;
        }
    }
}
