/*
 * Collects stateless static helpers used across the program: bit operations on ints, directory
 * copying, Quoted-Printable decoding, byte order mark detection, joining and splitting lists, hex,
 * MD5, DES and RSA conversions, IP and e-mail checks, process restart, date parsing, request
 * signing, XML fragment writing and string masking. Most members stand alone. The crypto group
 * chains through shared helpers: the string overloads of DES and RSA encode or decode text and
 * then call the byte overloads, and the hex conversion is reused by RSA and by the signing helper.
 * The only shared state is the read-only random alphabet, one cryptographic random generator and
 * the fixed DES IV, all set once when the type loads. DES_Encrypt and DES_Decrypt must agree on
 * the key string and that IV for data to round-trip, and RSA keys are passed around as the small
 * XML documents that RSA_CreateKey builds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Xml;
using System.Threading;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace FensaVo.Base.Utility
{
    public static class IRQ_Utility
    {
        


        #region Base

      
        #region 快速使某位置0
        /// <summary>
        /// 清除一个整数中的某一位 
        /// </summary>
        /// <param name="value"></param>
        /// <param name="bits"></param>
        /// <returns></returns>
        public static int SetBit0(int value, int bits)
        {
            // bits is a 1-based position: 1 is the lowest bit and 31 the highest reachable one.
            // Anything outside 1..31, the sign bit included, leaves value untouched instead of
            // throwing.
            if (bits > 31 || bits <= 0)
            {
                return value;
            }
            else
            {
                Int32 shift_value = 0;
                // Builds a mask with only the target bit set; e.g. value 7 with bits 2 gives mask
                // 2, and 7 & ~2 = 5.
                shift_value = 1 << (bits - 1);

                value = value & ~shift_value;
              
                return value;

            }
        }
        #endregion

        #region 快速使某位置1
        /// <summary>
        /// Uses the same 1-based bit numbering and silent out-of-range handling as SetBit0, but ORs
        /// the mask in. E.g. value 4 with bits 1 gives 4 | 1 = 5, and setting a bit that is already
        /// set returns value unchanged.
        /// </summary>
        public static int SetBit1(int value, int bits)
        {
            if (bits > 31 || bits <= 0)
            {
                return value;
            }
            else
            {
                Int32 shift_value = 0;
                shift_value = 1 << (bits - 1);

                value = value | shift_value;

                return value;

            }
        }
        #endregion

        /// <summary>
        /// Unlike the two setters, this throws ArgumentOutOfRangeException for an out-of-range
        /// position instead of ignoring it.
        /// </summary>
        public static byte GetBit(int value, int bits)
        {
            if (bits > 31 || bits <= 0)
            {
                throw new ArgumentOutOfRangeException("bits超出整数位数或者小于等于0");
            }

           // ORing the mask in changes nothing exactly when the bit is already set. E.g. value 5
           // with bits 3 gives mask 4, and 4 | 5 = 5, so 1 is returned; bits 2 gives 2 | 5 = 7, so
           // 0 is returned.
           if (  (1 << (bits - 1) | value) == value )
           {
              return 1;
           }
           else
           {
               return 0;
           }

        }

        /// <summary>
        /// 复制目录
        /// </summary>
        /// <param name="s"></param>
        /// <param name="t"></param>
        public static void CopyDir(string s,string t)
        {
            // A missing source is not an error; the call silently copies nothing.
            if (!Directory.Exists(s))
            {
                return;
            }

            if (!Directory.Exists(t))
            {
                // CheckDirectory builds the target and any missing parents one level at a time.
                CheckDirectory(t);
            }

            // All directories are recreated before any file is copied, so every File.Copy below
            // has an existing destination folder; this also reproduces empty subdirectories.
            string[] subdirs = Directory.GetDirectories(s, "*", SearchOption.AllDirectories);

            foreach (string item in subdirs)
            {
                // The relative part is found by cutting the source prefix off each full path and
                // trimming the leading separator, so s\a\b becomes a\b under t. This relies on
                // GetDirectories and GetFiles returning paths that begin with s exactly as it was
                // passed.
                string temppath = item.Substring(s.Length);
                string tt = temppath.TrimStart(new char[1]{Path.DirectorySeparatorChar});
                CheckDirectory(Path.Combine(t, tt));
            }

            string[] files = Directory.GetFiles(s, "*", SearchOption.AllDirectories);

            foreach (string item in files)
            {
                string temppath = item.Substring(s.Length);
                string tt = temppath.TrimStart(new char[1] { Path.DirectorySeparatorChar });
                // The true argument overwrites files that already exist in the target.
                File.Copy(item, Path.Combine(t, tt),true);
            }
           

        }

        /// <summary>
        /// 把Quoted-Printable编码的数据转为普通串
        /// </summary>
        /// <param name="Quoted_printable_s"></param>
        /// <param name="encoding"></param>
        /// <returns></returns>
        public static string Quoted_printable_ToString(string Quoted_printable_s, Encoding encoding)
        {
            // Empty input is rejected with ArgumentNullException, the same as null.
            if (string.IsNullOrEmpty(Quoted_printable_s))
            {
                throw new ArgumentNullException("Quoted_printable_s");
            }

            if (encoding == null)
            {
                throw new ArgumentNullException("encoding");
            }


            //分解奇异的Quoted_printable 编码部分
            string[] split = Quoted_printable_s.Split(new char[] { '=' });

            //最终获得的正常字符串
            string commonstring = string.Empty;

            // Holds decoded bytes that have not yet been turned into text, so consecutive escapes
            // of one multi-byte character are decoded together as one sequence.
            List<byte> strbyte = new List<byte>();

            // Trace with UTF-8 and A=C3=A9B: the parts are A, C3 and A9B. A is text and is
            // appended; C3 only adds a byte; A9B adds a second byte, and then the pending C3 A9 is
            // decoded before the B is appended, giving AéB.
            for (int i = 0; i < split.Length; i++)
            {
                // Part 0 is the text before the first '=' and is never parsed as hex. A later part
                // that does not start with two hex digits is kept whole as text, with its '='
                // dropped.
                string item = split[i];
                byte temp = 0;
                // 每个 "=" 之后的两个字符是一个字节的十六进制，其后是普通文字
                if (i > 0 && item.Length >= 2 && byte.TryParse(item.Substring(0, 2), System.Globalization.NumberStyles.HexNumber, null, out temp))
                {
                    strbyte.Add(temp);
                    item = item.Substring(2);
                }
                if (item.Length > 0)
                {
                    // 文字之前攒下的字节先解码，保持原来的顺序
                    commonstring += encoding.GetString(strbyte.ToArray()) + item;
                    strbyte.Clear();
                }
            }

            // Flushes bytes still pending when the input ends with an escape, such as a trailing
            // =0A.
            commonstring += encoding.GetString(strbyte.ToArray());
            return commonstring;
        } 



        /// <summary>
        /// 获取Ansi   
        /// </summary>
        /// <param name="ms"></param>
        /// <returns></returns>
        public static EncodingType GetEncoding(MemoryStream ms)
        {
           // Remembers the starting position so that a stream without a recognised mark can be
           // rewound for the caller.
           long start = ms.Position;
           int nAnsi= ms.ReadByte();
           int nUnicode = ms.ReadByte();
           int nUtf8 = ms.ReadByte();

            // EF BB BF is the UTF-8 byte order mark; the stream is moved back to where the three
            // bytes began, so the caller still reads the mark.
            if (nAnsi == 0xef && nUnicode == 0xbb && nUtf8 == 0xbf)
            {
                ms.Position = ms.Position - 3;
                return EncodingType.UTF8;
            }
            else if (nAnsi == 0xff && nUnicode == 0xfe)
            {
                ms.Position = ms.Position - 3;
                return EncodingType.Unicode;
            }
            else
            {
                // Neither mark matched, including a stream shorter than three bytes where ReadByte
                // returned -1, so the position goes back to start.
                ms.Position = start;
                return EncodingType.ANSI;
            }
        }

        /// <summary>
        /// Array counterpart of the stream overload that only peeks and moves nothing. buf must
        /// hold at least offset + 3 bytes even though the FF FE check looks at only two, or
        /// indexing throws.
        /// </summary>
        public static EncodingType GetEncoding(byte[] buf,int offset)
        {
            int nAnsi = buf[offset];
            int nUnicode = buf[offset+1];
            int nUtf8 = buf[offset+2];

            if (nAnsi == 0xef && nUnicode == 0xbb && nUtf8 == 0xbf)
            {          
                return EncodingType.UTF8;
            }
            else if (nAnsi == 0xff && nUnicode == 0xfe)
            {               
                return EncodingType.Unicode;
            }
            else
            {
                return EncodingType.ANSI;
            }
        }

        #endregion
        #region ToString方法的扩展，转为逗号分割等格式的字符串

        /// <summary>
        ///  秒转为分秒格式
        /// </summary>
        /// <returns></returns>
        public static string FormatSecond2MS(int sec,bool chinese)
        {
            // TimeSpan normalises the seconds, so the whole minutes come from TotalMinutes and any
            // hours fold into the minute count: 3725 gives 62m5s, or 62分5秒 when chinese is true.
            TimeSpan ts = new TimeSpan(0, 0, sec);

            if (chinese)
            {
                return string.Format(((int)ts.TotalMinutes).ToString() + "分" + ts.Seconds.ToString() + "秒");

            }
            else
            {
                return string.Format(((int)ts.TotalMinutes).ToString()+"m"+ts.Seconds.ToString()+"s");
            }
             
        }

       /// <summary>
       /// Joins the converted values with sp. An empty collection or an empty sp gives an empty
       /// string, and a null list or converter throws.
       /// </summary>
       public static string ListToString<T,U>(ICollection<T> lst,string sp, Func<T,U> convert)
       {
           if (lst.Count == 0)
           {
               return string.Empty;
           }

           if (string.IsNullOrEmpty(sp))
           {
               return string.Empty;
           }

           StringBuilder sb = new StringBuilder();

           foreach (var v in lst)
           {
               // Every item is followed by sp and the last sp is cut off afterwards; e.g. 1, 2, 3
               // with a comma builds 1,2,3, and trimming that last comma returns 1,2,3.
               sb.Append(convert.Invoke(v).ToString());
               sb.Append(sp);
           }

           sb.Remove(sb.Length - sp.Length, sp.Length);

           return sb.ToString();

       }

        /// <summary>
        /// Joins the size elements that start at index. The range is not checked against lst, so
        /// index + size past the end throws IndexOutOfRangeException. E.g. {a,b,c,d} with index 1,
        /// size 2 and sp | gives b|c.
        /// </summary>
        public static string ListToString<T>(T[] lst,int index,int size,string sp)
        {
            if (lst.Length == 0 || size <= 0)
            {
                return string.Empty;
            }

            if (string.IsNullOrEmpty(sp))
            {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder();

            for (int i = index; i < index + size;i++ )
            {
                sb.Append(lst[i].ToString());
                sb.Append(sp);
            }

            sb.Remove(sb.Length - sp.Length, sp.Length);

            return sb.ToString();

        }

        /// <summary>
        /// Follows the same joining rule as the converter overload but uses each item's own
        /// ToString, so a null item throws.
        /// </summary>
        public static string ListToString<T>(ICollection<T> lst, string sp)
        {
            if (lst.Count == 0)
            {
                return string.Empty;
            }

            if (string.IsNullOrEmpty(sp))
            {
                return string.Empty;
            }



            StringBuilder sb = new StringBuilder();

            foreach (var v in lst)
            {
                sb.Append(v.ToString());
                sb.Append(sp);
            }

            sb.Remove(sb.Length - sp.Length, sp.Length);

            return sb.ToString();

        }

       #endregion
        #region 字符串与List的转换
        /// <summary>
        /// Splits on the whole sp string and converts each piece with Convert.ChangeType under the
        /// current culture. A null or empty str gives an empty list, while an empty sp throws.
        /// </summary>
        public static List<T> StringToList<T>(string str,string sp)
        {
            List<T> lst = new List<T>();

            if (string.IsNullOrEmpty(str))
            {
                return lst;
            }
            if (string.IsNullOrEmpty(sp))
            {
                throw new ArgumentNullException("sp");
            }


            // Empty pieces are dropped, so 1,,2 with sp as a comma yields [1, 2]; a piece that
            // cannot be converted to T throws from ChangeType.
            string[] items = str.Split(new string[1] { sp }, StringSplitOptions.RemoveEmptyEntries);

            Type t = typeof(T);

            foreach (string item in items)
            {
                T tt = (T)Convert.ChangeType(item, t);
                lst.Add(tt);
            }

            return lst;
        }
        

        #endregion



        #region 集合比较


        /// <summary>
        /// Sorts two collections into items only in lst1, items only in lst2 and items in both,
        /// treating a comparer result of 0 as equal. The three out lists are always new and
        /// non-null.
        /// </summary>
        public static void  Compare<T>(ICollection<T> lst1, ICollection<T> lst2, IComparer<T> comparer,out List<T> onlyInLst1,out List<T> onlyInLst2,out List<T> common)
        {
           
            onlyInLst1 = new List<T>();
            onlyInLst2 = new List<T>();
            common = new List<T>();

            // When either side is empty, the other side is copied whole without calling comparer.
            if (lst1.Count == 0)
            {
                onlyInLst2.AddRange(lst2);
            }
            else if (lst2.Count==0)
            {
                onlyInLst1.AddRange(lst1);
            }
            else
            {
                // Each lst1 item is tested against all of lst2, so the cost is about Count1 ×
                // Count2 comparisons, and this is done twice. Duplicates are kept: lst1 [a, a]
                // with lst2 [a] puts a into common twice. common holds lst1's instances, not
                // lst2's.
                foreach (T v1 in lst1)
                {
                    bool isfind = false;
                    foreach (T v2 in lst2)
                    {
                        if (comparer.Compare(v1,v2)==0 )
                        {
                            common.Add(v1);
                            isfind = true;
                            break;
                        }
                    }
                    if (!isfind)
                    {
                        onlyInLst1.Add(v1);
                    }
                }

                // The second pass only looks for lst2 items without a match, because matches were
                // already recorded from the lst1 side.
                foreach (T v2 in lst2)
                {
                    bool isfind = false;
                    foreach (T v1 in lst1)
                    {
                        if (comparer.Compare(v1,v2)==0)
                        {
                            isfind = true;
                            break;
                        }
                    }
                    if (!isfind)
                    {
                        onlyInLst2.Add(v2);
                    }
                }



            }
        }

        #endregion
        #region 编码相关

        #region 随机字符串
        /// <summary>
        /// 31-character alphabet made of the digits 2 to 9 and the lowercase letters without i, l
        /// and o.
        /// </summary>
        private readonly static char[] m_rndstring = { '2', '3', '4', '5', '6', '7', '8', '9', 'a', 'b', 'c', 'd', 'e', 'f', 'g', 'h', 'j', 'k', 'm', 'n', 'p', 'q', 'r', 's', 't', 'u', 'v', 'w', 'x', 'y', 'z' };
        /// <summary>
        /// Shared cryptographic random generator used by GetRandString.
        /// </summary>
        private static readonly RandomNumberGenerator m_rnd = RandomNumberGenerator.Create();

        /// <summary>
        /// size must be zero or more; zero returns an empty string.
        /// </summary>
        public static string GetRandString(int size)
        {
            char[] rndchars = new char[size];
            byte[] rndbytes = new byte[size];
            m_rnd.GetBytes(rndbytes);

            for (int i = 0; i < size; i++)
            {
                // Each random byte picks a character by its remainder; e.g. byte 40 gives 40 % 31
                // = 9, which is b.
                rndchars[i] = m_rndstring[rndbytes[i] % m_rndstring.Length];
            }

            return new string(rndchars);
        }
        #endregion

        #region 字符串与字节流类型的转换
        /// <summary>
        /// Null gives an empty string; otherwise each byte becomes two lowercase hex digits, so
        /// {0x0A, 0xFF} becomes 0aff.
        /// </summary>
        public static string BytesToHexString(byte[] data)
        {
            if (data==null)
            {
               return string.Empty ;
            }

            // Create a new Stringbuilder to collect the bytes   
            // and create a string.   
            StringBuilder sBuilder = new StringBuilder();


            // Loop through each byte of the hashed data   
            // and format each one as a hexadecimal string.   
            foreach (byte b in data)
            {
                // ToString("x") drops the leading zero for values under 16, so PadLeft restores
                // the fixed two-digit width that HexStringToBytes relies on.
                sBuilder.Append(b.ToString("x").PadLeft(2, '0'));
            }

            return sBuilder.ToString();

           

          }

        /// <summary>
        /// Formats data[offset] through data[offset + count - 1]; the range is not checked, so it
        /// must lie inside data.
        /// </summary>
        public static string BytesToHexString(byte[] data, int offset, int count)
        {
            if (data == null)
            {
                return string.Empty;
            }

            // Create a new Stringbuilder to collect the bytes   
            // and create a string.   
            StringBuilder sBuilder = new StringBuilder();


            // Loop through each byte of the hashed data   
            // and format each one as a hexadecimal string.   
            for (int i = offset; i <offset+count; i++)
            {
                sBuilder.Append(data[i].ToString("x").PadLeft(2, '0'));
            }

            return sBuilder.ToString();



        }



        /// <summary>
        /// Reverse of BytesToHexString. Null or empty input gives null, an odd length throws
        /// ArgumentException, and a non-hex pair throws from byte.Parse. E.g. 0aFF gives {0x0A,
        /// 0xFF}; letter case does not matter.
        /// </summary>
        public static unsafe byte[] HexStringToBytes(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return null;
            }
            fixed (char* p = s)
            {
                int length = s.Length;
                int blength = length / 2;
                if (length % 2 != 0)
                {
                    throw new ArgumentException("s的长度必须为2的整数倍");
                }


                byte[] result = new byte[blength];
                int i = 0;
                for (int j = 0; j < length; j += 2)
                {
                    // Takes the two characters at j and j + 1 straight from the pinned string.
                    string a = new string(p, j, 2);

                    result[i] = byte.Parse(a, System.Globalization.NumberStyles.HexNumber);
                    i += 1;
                }

                return result;
            }

        }  

        #endregion

        #region MD5
        /// <summary>
        /// Hashes the UTF-8 bytes of s into 16 bytes; null or empty input gives null rather than
        /// the hash of nothing.
        /// </summary>
        public static byte[] GetStringMD5(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return null;
            }

            return MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(s));
        }

        /// <summary>
        /// Hashes from the stream's current position to its end, so the caller must position the
        /// stream first.
        /// </summary>
        public static byte[] GetStreamMD5(Stream s)
        {
            if (s == null)
            {
                return null;
            }


            return MD5.Create().ComputeHash(s);
        }

        /// <summary>
        /// Unlike the string and stream versions, a null buffer throws here.
        /// </summary>
        public static byte[] GetBufferMD5(byte[] buf)
        {
            if (buf==null)
            {
                throw new ArgumentNullException("buf");
            }

            return MD5.Create().ComputeHash(buf);

         }
        #endregion

        #region DES加解密

        //加密使用指定的密钥串
        public static byte[] DES_Encrypt(string key, string value)
        {
            // Both key and value must be non-empty. The string is encrypted as UTF-8 and the raw
            // ciphertext is returned, so a caller who wants text must Base64-encode it to match
            // DES_DecryptBase64String.
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentNullException("key");
            }

            if (string.IsNullOrEmpty(value))
            {
                throw new ArgumentNullException("value");
            }

            //被加密的数据是UTF8
            byte[] sc = Encoding.UTF8.GetBytes(value);
            return DES_Encrypt(key, sc);
        }

        //解密使用指定的密钥串
        public static string DES_DecryptBase64String(string key, string value)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentNullException("key");
            }

            if (string.IsNullOrEmpty(value))
            {
                throw new ArgumentNullException("value");
            }

            // This is the counterpart of Base64-encoding the output of DES_Encrypt; malformed
            // Base64 throws FormatException here.
            byte[] Base64TosB = Convert.FromBase64String(value);
            return DES_DecryptAsString(key, Base64TosB);
        }

        //加密，字节集合，使用默认的设置
        public static byte[] DES_Encrypt(string key, byte[] value)
        {
            if (string. IsNullOrEmpty(key))
            {
                throw new ArgumentNullException("key");
            }

            if (value == null || value.Length == 0)
            {
                throw new ArgumentNullException("value");
            }

            //把密钥转换为字节集合(UTF8)
            byte[] bmpkey = Encoding.UTF8.GetBytes(key);

            //如果不是所需的长度，则调整它
            if (bmpkey.Length != 8)
            {
                // The key's UTF-8 bytes are forced to exactly eight: longer keys are cut and
                // shorter ones are padded with zero bytes. So abc becomes a, b, c followed by five
                // zeros, and any two keys that share their first eight bytes encrypt alike.
                Array.Resize(ref bmpkey, 8);
            }

            // Uses the provider's default mode and padding with the class-level desIV; DES_Decrypt
            // must use the same key string and IV.
            DESCryptoServiceProvider des = new DESCryptoServiceProvider();

            using (ICryptoTransform ct = des.CreateEncryptor(bmpkey, desIV))
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms,ct,CryptoStreamMode.Write))
                    {
                         cs.Write(value, 0, value.Length);
                         // FlushFinalBlock writes the padded last block into ms before ToArray
                         // reads it; without it the final block would be missing from the result.
                         cs.FlushFinalBlock();
                         return ms.ToArray();
                    }
                }
            }

            
        }

        //解密，字节集合，使用默认的设置
        public static byte[] DES_Decrypt(string key, byte[] value)
        {
            if (string.IsNullOrEmpty( key))
            {
                throw new ArgumentNullException("key");
            }

            if (value == null || value.Length == 0)
            {
                throw new ArgumentNullException("value");
            }

            //把密钥转换为字节集合(UTF8)
            byte[] bmpkey = Encoding.UTF8.GetBytes(key);

            //如果不是所需的长度，则调整它
            if (bmpkey.Length != 8)
            {
                // Same eight-byte key derivation as DES_Encrypt; the two must stay identical for
                // data to round-trip.
                Array.Resize(ref bmpkey, 8);
            }

          

            DESCryptoServiceProvider des = new DESCryptoServiceProvider();

            using (ICryptoTransform ct = des.CreateDecryptor(bmpkey, desIV))
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, ct, CryptoStreamMode.Write))
                    {
                        // The ciphertext is pushed through a decrypting stream in write mode, so
                        // the plaintext collects in ms and the padding is removed when
                        // FlushFinalBlock runs.
                        cs.Write(value, 0, value.Length);
                        cs.FlushFinalBlock();
                        return ms.ToArray();
                    }
                }
            }

        }

        /// <summary>
        /// Decrypts the bytes and reads them as UTF-8, the same encoding DES_Encrypt(string,
        /// string) used.
        /// </summary>
        public static string DES_DecryptAsString(string key, byte[] value)
        {
            byte[] result=DES_Decrypt( key, value);

            return Encoding.UTF8.GetString(result, 0, result.Length);
        }

        #endregion

        #region RSA加解密

        public static void RSA_CreateKey(out string publicKey,out string privateKey )
        {
            // A new provider generates a fresh key pair, and ExportParameters(true) includes the
            // private parts needed for the second document.
            RSA rsa = new RSACryptoServiceProvider();
            RSAParameters parameters  =  rsa.ExportParameters(true);


            // Keys are stored as a small XML document with a root element whose child elements
            // hold Base64 text. The public document has only Modulus and Exponent, which
            // CreateRSAEncryptProvider reads back.
            string pub = "<root>\n<Modulus>" + Convert.ToBase64String(parameters.Modulus) + "</Modulus>";
            pub += "\n<Exponent>" + Convert.ToBase64String(parameters.Exponent) + "</Exponent>\n</root>";


            // The private document repeats the public values and adds D, DP, P, Q, DQ and
            // InverseQ, the full set that CreateRSADecryptProvider expects.
            string pri = "<root>\n<Modulus>" + Convert.ToBase64String(parameters.Modulus) + "</Modulus>";
            pri += "\n<Exponent>" + Convert.ToBase64String(parameters.Exponent) + "</Exponent>";
            pri += "\n<D>" + Convert.ToBase64String(parameters.D) + "</D>";
            pri += "\n<DP>" + Convert.ToBase64String(parameters.DP) + "</DP>";
            pri += "\n<P>" + Convert.ToBase64String(parameters.P) + "</P>";
            pri += "\n<Q>" + Convert.ToBase64String(parameters.Q) + "</Q>";
            pri += "\n<DQ>" + Convert.ToBase64String(parameters.DQ) + "</DQ>";
            pri += "\n<InverseQ>" + Convert.ToBase64String(parameters.InverseQ) + "</InverseQ>\n</root>";
         
                publicKey = pub;
            
                privateKey = pri;
          
        }

        public static string RSA_Encrypt_Base64(string key, string data)
        {

            // A new provider is built from the public-key XML on every call.
            RSACryptoServiceProvider pvd = CreateRSAEncryptProvider(key);

            return RSA_Encrypt_Base64(pvd, data);

        }



        public static string RSA_Encrypt_Base64(RSACryptoServiceProvider pvd, string data)
        {
            if (pvd==null)
            {
                throw new ArgumentNullException("pvd");
            }

            if (string.IsNullOrEmpty(data))
            {
                throw new ArgumentNullException("data");
            }

            byte[] buf = Encoding.UTF8.GetBytes(data);
            // true selects OAEP padding, which limits how long the UTF-8 input can be. With SHA-1
            // OAEP a 128-byte modulus allows at most 86 bytes, and longer input throws
            // CryptographicException.
            buf = pvd.Encrypt(buf, true);
            return Convert.ToBase64String(buf);
        }

        /// <summary>
        /// Same as the Base64 version but returns the ciphertext as lowercase hex, which
        /// RSA_Decrypt_HexString accepts.
        /// </summary>
        public static string RSA_Encrypt_HexString(string key, string data)
        {
            RSACryptoServiceProvider pvd = CreateRSAEncryptProvider(key);

            return RSA_Encrypt_HexString(pvd, data);
        }

        public static string RSA_Encrypt_HexString(RSACryptoServiceProvider pvd, string data)
        {
            if (pvd == null)
            {
                throw new ArgumentNullException("pvd");
            }

            if (string.IsNullOrEmpty(data))
            {
                throw new ArgumentNullException("data");
            }

            byte[] buf = Encoding.UTF8.GetBytes(data);
            buf = pvd.Encrypt(buf, true);

            return BytesToHexString(buf);

        }




        public static string RSA_Decrypt_Base64(string key,string data)
        {
            // Decrypting needs the private-key XML, because the public document lacks fields that
            // this parser requires.
            RSACryptoServiceProvider pvd = CreateRSADecryptProvider(key);

            return RSA_Decrypt_Base64( pvd, data);
        }

        
        public static string RSA_Decrypt_Base64(RSACryptoServiceProvider pvd,string data)
        {
            if (pvd==null)
            {
                throw new ArgumentNullException("pvd");
            }

            if (string.IsNullOrEmpty(data))
            {
                throw new ArgumentNullException("data");
            }

            // Undoes the Base64 step of RSA_Encrypt_Base64 before the shared byte decryption.
            byte[] buf=Convert.FromBase64String(data);

            return RSA_Decrypt( pvd,  buf);

        }

        public static  string RSA_Decrypt(RSACryptoServiceProvider pvd,byte[] buf)
        {
           if (pvd==null)
           {
               throw new ArgumentNullException("pvd");
           }

           if (buf == null)
           {
               throw new ArgumentNullException("buf");
           }


            // OAEP must match the encrypting side; ciphertext made with another key or another
            // padding throws CryptographicException.
            byte[] result=pvd.Decrypt(buf,true);

            return Encoding.UTF8.GetString(result);


        }


        public static string RSA_Decrypt_HexString(string key, string data)
        {
            RSACryptoServiceProvider pvd = CreateRSADecryptProvider(key);

            return RSA_Decrypt_HexString(pvd, data);
        }

        public static string RSA_Decrypt_HexString(RSACryptoServiceProvider pvd, string data)
        {
            if (pvd == null)
            {
                throw new ArgumentNullException("pvd");
            }

            if (string.IsNullOrEmpty(data))
            {
                throw new ArgumentNullException("data");
            }

            // Turns the hex text from RSA_Encrypt_HexString back into bytes; an odd length or
            // non-hex characters throw.
            byte[] buf = HexStringToBytes(data);

            return RSA_Decrypt(pvd, buf);

        }





        public static RSACryptoServiceProvider CreateRSADecryptProvider(string privateKeyXml)
        {
            RSAParameters rp = new RSAParameters();
            // Setting XmlResolver to null stops LoadXml from resolving external resources while it
            // parses the key text.
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(privateKeyXml);
            // Expects the root element produced by RSA_CreateKey. A missing root or child element
            // leaves SelectSingleNode returning null, and the next line then throws
            // NullReferenceException.
            XmlElement root = doc.SelectSingleNode("root") as XmlElement;
            rp.Modulus = Convert.FromBase64String(root.SelectSingleNode("Modulus").InnerText);
            rp.Exponent = Convert.FromBase64String(root.SelectSingleNode("Exponent").InnerText);
            rp.D = Convert.FromBase64String(root.SelectSingleNode("D").InnerText);
            rp.DP = Convert.FromBase64String(root.SelectSingleNode("DP").InnerText);
            rp.DQ = Convert.FromBase64String(root.SelectSingleNode("DQ").InnerText);
            rp.P = Convert.FromBase64String(root.SelectSingleNode("P").InnerText);
            rp.Q = Convert.FromBase64String(root.SelectSingleNode("Q").InnerText);
            rp.InverseQ = Convert.FromBase64String(root.SelectSingleNode("InverseQ").InnerText);

            // UseMachineKeyStore puts the provider's key container in the machine store rather
            // than the user profile; the imported parameters replace the key it generated.
            RSACryptoServiceProvider pvd = new RSACryptoServiceProvider(new CspParameters() { Flags = CspProviderFlags.UseMachineKeyStore });
            pvd.ImportParameters(rp);

            return pvd;
        }

        /// <summary>
        /// Reads only Modulus and Exponent, so either key document works here.
        /// </summary>
        public static RSACryptoServiceProvider CreateRSAEncryptProvider(string publicKeyXml)
        {
            RSAParameters rp = new RSAParameters();
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(publicKeyXml  );
            XmlElement root = doc.SelectSingleNode("root") as XmlElement;
            rp.Modulus = Convert.FromBase64String(root.SelectSingleNode("Modulus").InnerText);
            rp.Exponent = Convert.FromBase64String(root.SelectSingleNode("Exponent").InnerText);

           

            RSACryptoServiceProvider pvd = new RSACryptoServiceProvider(new CspParameters() { Flags = CspProviderFlags.UseMachineKeyStore });
            pvd.ImportParameters(rp);

            return pvd;
        }


        #endregion


        /// <summary>
        /// Two nulls count as equal and a single null as unequal. Otherwise the lengths are
        /// compared, then the bytes, stopping at the first difference.
        /// </summary>
        public static bool IsEqual(byte[] source, byte[] target)
        {
            if (source==null&&target==null)
            {
                return true;
            }
                               

            if (source == null || target == null)
            {
                return false;
            }
                
            if (source.Length!=target.Length)
	        {
                return false;
	        }

            for (int index = 0; index < source.Length; index++)
            {
                if (source[index]!=target[index])
                {
                    return false;
                }
            }

            return true;
        }


        #endregion
        #region 网络相关
        /// <summary>
        /// Unescapes first, so a%20b.txt comes back as a b.txt, then takes the text after the last
        /// '/'. A query string is not removed, and a url with no '/' after its first character
        /// gives an empty string.
        /// </summary>
        public static string GetFileNameFromUrl(String url)
        {

            string temp = Uri.UnescapeDataString(url);
            int pos = temp.LastIndexOf("/");

            if (pos > 0)
            {
                String filename = temp.Substring(pos + 1, temp.Length - pos - 1);
                return filename;
            }
            else
            {
                return string.Empty;
            }
        }

        #endregion  
        #region 重启

        /// <summary>
        /// Restarts through a temporary batch file. The script waits, then starts mainApp (or this
        /// process's own executable when mainApp is empty) with args, then deletes itself;
        /// meanwhile the current process is killed right after the script is launched.
        /// </summary>
        public static void RebootSelf(string mainApp, string[] args)
        {

            #region 参数拼接
            Process the_App = Process.GetCurrentProcess();

            string exename = mainApp;

            if (string.IsNullOrEmpty(mainApp))
            {
                exename = the_App.MainModule.FileName;
            }


            string arg_Concat = String.Empty;
            #endregion

            #region 拼接参数


            if (args != null)
            {
                foreach (var v in args)
                {
                    // Each argument has its own quotes removed, has % doubled because batch files
                    // treat % as a variable marker, and is then wrapped in double quotes. Null
                    // arguments become empty quoted strings.
                    arg_Concat += "\"" + (v ?? string.Empty).Replace("\"", "").Replace("%", "%%") + "\"" + " ";
                }

            }


            #endregion

            #region 拼接reboot.bat参数与内容

            string tempPath = Path.GetTempPath();

            // A random file name in the temp folder means each call writes its own script.
            tempPath = Path.Combine(tempPath, Path.GetRandomFileName() + ".bat");

            using (StreamWriter sw = new StreamWriter(tempPath, false, Encoding.Default))
            {
                // Pinging the loopback address three times gives a pause of about two seconds,
                // leaving this process time to be killed before the new one starts.
                sw.WriteLine("ping -n 3 127.0.0.1>nul");
                sw.WriteLine("cd /d \"" + Path.GetDirectoryName(exename) + "\"");
                sw.WriteLine("start \"\" \"" + exename + "\" " + arg_Concat);
                // The script deletes its own file once the new process has been started.
                sw.WriteLine("del \"" + tempPath + "\"");
                sw.WriteLine("echo OK");
            }

            RunBatch(tempPath);

            // Kill ends this process at once without normal shutdown; the batch file is already
            // running on its own by then.
            the_App.Kill();

            #endregion

        }

        /// <summary>
        /// Counts down by calling callback once per second, then starts this executable again with
        /// arg and kills the current process. E.g. seconds 3 calls callback with 3, 2 and 1,
        /// sleeping one second after each call.
        /// </summary>
        public static void ReStartAfter(int seconds, string arg, bool async, Action<int> callback)
        {
            // The synchronous path blocks the caller for the whole countdown and never returns,
            // because the process is killed at the end.
            if (!async)
            {
                for (int i = seconds; i > 0; i--)
                {
                    if (callback != null)
                    {
                        callback.Invoke(i);
                    }

                    Thread.Sleep(1000);
                }

                string exe = Process.GetCurrentProcess().MainModule.FileName;

                ProcessStartInfo pinfo = new ProcessStartInfo(exe);

                // An empty arg leaves Arguments unset here, while the asynchronous path passes arg
                // directly.
                if (!string.IsNullOrEmpty(arg))
                {
                    pinfo.Arguments = arg;
                }

                pinfo.WorkingDirectory = Path.GetDirectoryName(exe);

                Process.Start(pinfo);

                Process.GetCurrentProcess().Kill();
            }
            else
            {
                Action<int> countDown = (start) =>
                {
                    for (int i = start; i > 0; i--)
                    {
                        if (callback != null)
                        {
                            callback.Invoke(i);
                        }

                        Thread.Sleep(1000);
                    }

                    string exe = Process.GetCurrentProcess().MainModule.FileName;

                    Process.Start(new ProcessStartInfo(exe, arg) { WorkingDirectory = Path.GetDirectoryName(exe) });

                    Process.GetCurrentProcess().Kill();

                };

                // BeginInvoke runs the countdown on a thread-pool thread, so callback is invoked
                // there and not on the caller's thread, and this call returns at once.
                countDown.BeginInvoke(seconds, null, null);
            }

        }

        /// <summary>
        /// Starts the batch file with a hidden window; it then runs independently of this process.
        /// </summary>
        static void RunBatch(string filename)
        {

            Process.Start(new ProcessStartInfo(filename) { CreateNoWindow = false, WindowStyle = ProcessWindowStyle.Hidden });

        }
        #endregion

        #region 目录操作

        /// <summary>
        /// Creates path and any missing parents, parents first, through recursion. The recursion
        /// stops at an existing directory, a null or empty path, or a path ending in ':' such as a
        /// bare drive like C:.
        /// </summary>
        public static void CheckDirectory(string path)
        {
            if (Directory.Exists(path) || string.IsNullOrEmpty(path)||path.EndsWith(":"))
            {
                return;
            }
            else
            {
                // For a root such as C:\ this yields null, which the check above treats as the
                // end.
                string parentdir = Path.GetDirectoryName(path);

                CheckDirectory(parentdir);

                Directory.CreateDirectory(path);
            }

        }

        #endregion
        #region SQL注入风险检查
        /// <summary>
        /// Removes underscores, asterisks, spaces, double and single quotes, brackets, percent,
        /// colon, semicolon, plus, braces and slashes. It then replaces 1=1, |, &lt; and &gt; with
        /// a space. E.g. a b_c' becomes abc. A null str throws.
        /// </summary>
        public static string CheckSQLString(string str)
        {
            str = str.Replace("_", "");
            str = str.Replace("*", "");
            str = str.Replace(" ", "");
            str = str.Replace("\"", "");
            str = str.Replace("\'", "");
            str = str.Replace("[", "");
            str = str.Replace("]", "");
            str = str.Replace("%", "");
            str = str.Replace(":", "");
            str = str.Replace(";", "");
            str = str.Replace("+", "");
            str = str.Replace("{", "");
            str = str.Replace("}", "");
            str = str.Replace("/", "");
            str = str.Replace("'", " ");
            str = str.Replace(";", " ");
            str = str.Replace("1=1", " ");
            str = str.Replace("|", " ");

            str = str.Replace("<", " ");
            str = str.Replace(">", " ");

            return str;
        }

        #endregion

        #region IP检查
        public static bool IsIPv4Endpoint(string value, string sp)
        {
            if (string.IsNullOrEmpty(value))
            {
                throw new ArgumentNullException("value");

            }

            if (!string.IsNullOrEmpty(sp))
            {
                if (!(sp==" "||sp==","||sp==":"))
                {
                    throw new ArgumentException ("sp必须为空格或者,或者:");
                }
            }

            if (string.IsNullOrEmpty(sp))
            {
                return ParseIPV4(value);
                
            }

            if (value.Contains(sp))
            {
                // Only sp's first character is used for splitting, and only the first two pieces
                // are examined.
                string[] temp= value.Split(new char[1] { sp[0] });

                if(ParseIPV4(temp[0]))
                {
                    int port;
                    if (int.TryParse(temp[1], out port))
                    {
                        // Valid ports run from 1 to 65535.
                        return port <= 65535 && port > 0;
                    }
                    else
                    {
                        return false;
                    }
   
                }
                else
                {
                    return false;
                }

            }
            else
            {
                return false;
            }

           
        }

        private static bool ParseIPV4(string value)
        {
             if (value==".")
             {
                 return false;

             }

              string[] temp = value.Split(new char[1] { '.' });

              if (temp.Length != 4)
              {
                  return false;
              }

              foreach (var item in temp)
              {
                  int v;
                  if (!int.TryParse(item, out v))
                  {
                      return false;
                  }

                  if (v>255 || v<0)
                  {
                      return false;
                  }

              }

              return true;

        }

        /// <summary>
        /// Looser check for text that is still being typed. Empty text is accepted, text without a
        /// dot must be one number from 1 to 255, and with a dot the address may be incomplete and
        /// the port may be empty.
        /// </summary>
        public static bool IsInputIPv4Endpoint(string value, string sp)
        {
            if (string.IsNullOrEmpty(value))
            {
                return true;
            }

            if (value.Contains("."))
            {
                // If sp is empty or not present, the whole value is checked as a partial address.
                if (!string.IsNullOrEmpty(sp)&&value.Contains(sp))
                {
                    string[] temp = value.Split(new char[1] { sp[0] });

                    if (IsInputIPv4(temp[0]))
                    {
                        if (string.IsNullOrEmpty( temp[1]))
                        {
                            return true;
                        }
                        else
                        {
                            int port;
                            if (int.TryParse(temp[1], out port))
                            {
                                return port > 0 && port < 65536;
                            }
                            else
                            {
                                return false;
                            }
                        }
                    
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return IsInputIPv4(value);
                }
            }
            else
            {
                int num = 0;
                if (int.TryParse(value, out num))
                {
                    // A lone first octet such as 19 passes, while 0 and 256 do not.
                    return num < 256 && num > 0;
                }
                else
                {
                    return false;
                }
            }

        }

        /// <summary>
        /// Allows up to four parts and skips empty ones, so 192.168. and 1..2 pass, while each
        /// filled part must still be from 0 to 255.
        /// </summary>
        private static bool IsInputIPv4(string value)
        {
            if (value == ".")
            {
                return false;

            }

            string[] temp = value.Split(new char[1] { '.' });

            if (temp.Length > 4)
            {
                return false;
            }

            foreach (var item in temp)
            {

                if (string.IsNullOrEmpty(item))
                {
                    continue;
                }


                int v;
                if (!int.TryParse(item, out v))
                {
                    return false;
                }

                if (v > 255 || v < 0)
                {
                    return false;
                }

            }

            return true;
        }
        #endregion

        #region 获取本机IP地址
       

        /// <summary>
        /// Resolves this host's own name and keeps only the IPv4 addresses, as text, in the order
        /// DNS returns them; an empty list means none were found.
        /// </summary>
        public static List<string> GetLocalIp()
        {
            IPAddress[] ary = Dns.GetHostAddresses(Dns.GetHostName());

            List<string> lst = new List<string>();

            foreach (IPAddress ip in ary)
            {
                if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    lst.Add(ip.ToString());
                }
            }

            return lst;
        }
        #endregion

        




        #region GetAvilableUrl

        /// <summary>
        /// 在多个URL中取一个可用的，如果没有可用的，则返回String.Empty
        /// </summary>
        /// <param name="urls">URL列表</param>
        /// <param name="timeout">超时时间，毫秒</param>
        /// <returns></returns>
        public static string GetAvilableUrl(string[] urls, int timeout)
        {
            // Tries urls in order and returns the first one that answers. Each try waits up to
            // timeout milliseconds, so the worst case is about urls.Length times timeout.
            foreach (var url in urls)
            {
                HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;

                request.Timeout = timeout;

                try
                {
                    var resp = request.GetResponse();

                    // Closing releases the connection; only reaching a response matters, not its
                    // content.
                    resp.Close();

                    return url;
                }
                catch (Exception)
                {
                    // Any failure moves on to the next url, including a timeout, a network error,
                    // or an error status that GetResponse raises as a WebException.
                    continue;
                }
            }

            return string.Empty;



        }

        #endregion

        #region Xml日期时间格式

        /// <summary>
        /// Fixed year-month-day pattern with a 24-hour clock, which is one of the shapes
        /// GetTimeFromFormatString tries.
        /// </summary>
        public static string GetSafeDateTimeStringForXml(DateTime dt)
        {

            return dt.ToString("yyyy-MM-dd HH:mm:ss");

        }
        #endregion




        /// <summary>
        /// Tries a culture-aware parse first, then each exact pattern in order, stopping at the
        /// first that succeeds. If none match it returns default(DateTime), which callers cannot
        /// tell apart from a parsed value equal to that minimum.
        /// </summary>
        public static DateTime GetTimeFromFormatString(string datetimeStr)
        {
            DateTime dt = default(DateTime);
            
            bool parsedr = DateTime.TryParse(datetimeStr, out dt);
             if (!parsedr)
             {
                 // The exact patterns use the current culture because the provider is null. They
                 // cover underscore, slash, dot and compact separators, plus a short
                 // two-digit-year form without seconds.
                 parsedr = DateTime.TryParseExact(datetimeStr, "yyyy-MM-dd_HH-mm-ss", null, System.Globalization.DateTimeStyles.None, out dt);
             }

             if (!parsedr)
             {
                 parsedr = DateTime.TryParseExact(datetimeStr, "yyyy-MM-dd HH:mm:ss", null, System.Globalization.DateTimeStyles.None, out dt);
             }

             if (!parsedr)
             {
                 parsedr = DateTime.TryParseExact(datetimeStr, "yyyy/M/dd HH:mm:ss", null, System.Globalization.DateTimeStyles.None, out dt);
             }

             if (!parsedr)
             {
                 parsedr = DateTime.TryParseExact(datetimeStr, "yyyy/MM/dd HH:mm:ss", null, System.Globalization.DateTimeStyles.None, out dt);
             }
             if (!parsedr)
             {
                 parsedr = DateTime.TryParseExact(datetimeStr, "yy-MM-dd HH:mm", null, System.Globalization.DateTimeStyles.None, out dt);
             }

             if (!parsedr)
             {
                 parsedr = DateTime.TryParseExact(datetimeStr, "yyyy-M-dd HH:mm:ss", null, System.Globalization.DateTimeStyles.None, out dt);
             }
             if (!parsedr)
             {
                 parsedr = DateTime.TryParseExact(datetimeStr, "yyyy/MM/d HH:mm:ss", null, System.Globalization.DateTimeStyles.None, out dt);
             }

             if (!parsedr)
             {
                 parsedr = DateTime.TryParseExact(datetimeStr, "yyyy.MM.dd HH:mm:ss", null, System.Globalization.DateTimeStyles.None, out dt);
             }

             if (!parsedr)
             {
                 parsedr = DateTime.TryParseExact(datetimeStr, "yyyyMMdd_HHmmss", null, System.Globalization.DateTimeStyles.None, out dt);
             }


             return dt;
        }


        #region 发送HTTP请求校验
        /// <summary>
        /// Builds key=value pairs in the collection's order with no separator between pairs,
        /// appends salt, and returns the lowercase hex MD5 of 32 characters. E.g. a=1 and b=2 with
        /// salt s hash a=1b=2s, so both sides must add keys in the same order. An empty collection
        /// gives an empty string.
        /// </summary>
        public static string GetNamedValueCheckSign(NameValueCollection nc, string salt)
        {
            if (nc.Count == 0)
            {
                return string.Empty;
            }

            StringBuilder sb=new StringBuilder();

            foreach (string key in nc.Keys)
            {
                sb.Append(key);
                sb.Append("=");
                // For a key added more than once, the indexer returns its values joined by commas.
                sb.Append(nc[key]);
            }

            byte[] md5 = GetStringMD5(sb.ToString() + salt);

            return BytesToHexString(md5);
        }
        #endregion

       /// <summary>
       /// Fixed eight-byte IV shared by DES_Encrypt and DES_Decrypt; changing it breaks decryption
       /// of anything already encrypted.
       /// </summary>
       private static  byte[] desIV = {12,22,77,88,230,22,69,157};

        public static bool IsEmail(string email)
        {
            string express = "^\\w+([-+.]\\w+)*@\\w+([-.]\\w+)*\\.\\w+([-.]\\w+)*$";

            Regex regex = new Regex(express);

            Match m=regex.Match(email);

            return m.Success ;

        }

        #region 在XML里面写属性添加的公用方法
        /// <summary>
        /// Fragment conformance lets the writer emit a lone attribute with no enclosing element;
        /// the writer escapes value and appends the result to sb.
        /// </summary>
        public static void Xml_WriteAttr(StringBuilder sb, string name, string value)
        {
            XmlWriterSettings settings = new XmlWriterSettings();

            settings.ConformanceLevel = ConformanceLevel.Fragment;

            XmlWriter xw = XmlWriter.Create(sb, settings);

            xw.WriteAttributeString(name, value);

            // Flush is needed because the writer buffers; without it, nothing may reach sb.
            xw.Flush();
        }
        
        /// <summary>
        /// Same as the StringBuilder overload but returns the attribute text on its own.
        /// </summary>
        public static string Xml_WriteAttrSB(string name, string value)
        {
            StringBuilder sb = new StringBuilder(); 

            XmlWriterSettings settings = new XmlWriterSettings();

            settings.ConformanceLevel = ConformanceLevel.Fragment;

            XmlWriter xw = XmlWriter.Create(sb, settings);

            xw.WriteAttributeString(name, value);

            xw.Flush();


            return sb.ToString();
        }

        /// <summary>
        /// Copies tw's encoding into the settings and writes the escaped attribute directly to tw.
        /// </summary>
        public static void Xml_WriteAttr(TextWriter tw, string name, string value)
        {
            XmlWriterSettings settings = new XmlWriterSettings();

            settings.ConformanceLevel = ConformanceLevel.Fragment;
            settings.Encoding = tw.Encoding;
            XmlWriter xw = XmlWriter.Create(tw, settings);

            xw.WriteAttributeString(name, value);

            xw.Flush();
        }

        /// <summary>
        /// Appends one complete element with value as its escaped text content.
        /// </summary>
        public static void Xml_WriteEle(StringBuilder sb, string name, string value)
        {
            XmlWriterSettings settings = new XmlWriterSettings();

            settings.ConformanceLevel = ConformanceLevel.Fragment;

            XmlWriter xw = XmlWriter.Create(sb, settings);

            xw.WriteElementString(name, value);

            xw.Flush();
        }

        /// <summary>
        /// Returns an open fragment writer on tw; the caller must Flush or dispose it, or buffered
        /// output may never reach tw.
        /// </summary>
        public static XmlWriter Xml_GetFragmentXmlWriter(TextWriter tw)
        {
            XmlWriterSettings settings = new XmlWriterSettings();

            settings.ConformanceLevel = ConformanceLevel.Fragment;
            settings.Encoding = tw.Encoding;
            XmlWriter xw = XmlWriter.Create(tw, settings);

            return xw;
        }

        /// <summary>
        /// StringBuilder variant of the method above; flush the writer before reading sb.
        /// </summary>
        public static XmlWriter Xml_GetFragmentXmlWriter(StringBuilder sb)
        {
            XmlWriterSettings settings = new XmlWriterSettings();

            settings.ConformanceLevel = ConformanceLevel.Fragment;
  
          
            XmlWriter xw = XmlWriter.Create(sb, settings);

            return xw;
        }

        /// <summary>
        /// Appends an empty element that carries one attribute.
        /// </summary>
        public static void Xml_WriteEle(StringBuilder sb, string elename, string attrname, string attrValue)
        {
            XmlWriterSettings settings = new XmlWriterSettings();

            settings.ConformanceLevel = ConformanceLevel.Fragment;

            XmlWriter xw = XmlWriter.Create(sb, settings);
            xw.WriteStartElement(elename);
            xw.WriteAttributeString(attrname, attrValue);
            xw.WriteEndElement();

            xw.Flush();
        }

        /// <summary>
        /// Builds the element in a StringBuilder first and writes the finished text to tw in one
        /// call, so tw receives nothing until the element is closed.
        /// </summary>
        public static void Xml_WriteEle(TextWriter tw, string elename, string attrname, string attrValue)
        {
            StringBuilder sb = new StringBuilder() ;

            XmlWriterSettings settings = new XmlWriterSettings();

            settings.ConformanceLevel = ConformanceLevel.Fragment;
            settings.Encoding = tw.Encoding;
            XmlWriter xw = XmlWriter.Create(sb, settings);
            xw.WriteStartElement(elename);
            xw.WriteAttributeString(attrname, attrValue);
            xw.WriteEndElement();

            xw.Flush();

            tw.Write(sb.ToString());
        }
        #endregion
        #region 字符串只加掩码

        /// <returns> 0****_1234123123 </returns>
        public static string str_Mask(string s, string sp, string maskchar)
        {
            // Only the part before the first sp is masked. Its first and last characters stay,
            // each character between them becomes maskchar, and the rest from sp onward is copied
            // unchanged.
            int pos = s.IndexOf(sp);

            string str = s;

            // When sp is absent or at position 0, or sp is empty so IndexOf returns 0, the whole
            // string is masked instead.
            if (pos>0)
            {
                str = s.Substring(0, pos);
            }
            
            if (str.Length == 0)
            {
                return s;
            }

            StringBuilder sb = new StringBuilder();

            // E.g. s 01234_99 with sp _ and maskchar * gives 0***4_99; abcd with no sp gives a**d;
            // a single character comes back as it is.
            sb.Append(str[0]);

            for (int i = 1; i < str.Length-1; i++)
            {
                sb.Append(maskchar);
            }


            // This guard stops a one-character input from having its only character written twice.
            if (str.Length > 1)
            {
                sb.Append(str[str.Length - 1]);
            }

            if (pos > 0)
            {
                sb.Append(s.Substring(pos, s.Length - pos));
            }

            return sb.ToString();


        }
        #endregion
    }


}
