/*
 * Exercises IRQ_Utility's bit, hex, hash, cipher, address, string, date, XML, directory, encoding
 * and list helpers, IPHelper's private-address and range checks, and the shared ByteBuffer pool.
 * Most cases are round-trips or small traced inputs, with empty, malformed and out-of-range values
 * checked for their exact result or exception. The tests are independent except for the ByteBuffer
 * test, which relies on the pool being shared by the whole process and holding 1024 slices of 4096
 * bytes. That test returns every slice it takes, so the pool is full again for any later caller.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using FensaVo.Base.Bufferr;
using FensaVo.Base.Utility;
using Xunit;

namespace FensaVo.Tests
{
    public class UtilityTests
    {
        [Fact]
        public void Bits_SetClearAndRead()
        {
            // Bit positions start at 1: position 3 of 0b1001 has value 4, so setting it gives
            // 0b1101 and clearing it goes back. Position 0 leaves the value unchanged.
            Assert.Equal(0b1101, IRQ_Utility.SetBit1(0b1001, 3));
            Assert.Equal(0b1001, IRQ_Utility.SetBit0(0b1101, 3));
            Assert.Equal(5, IRQ_Utility.SetBit1(5, 0));
            // GetBit uses the same 1-based positions: 0b100 has its third bit set and its second
            // clear. Position 32 throws ArgumentOutOfRangeException.
            Assert.Equal(1, IRQ_Utility.GetBit(0b100, 3));
            Assert.Equal(0, IRQ_Utility.GetBit(0b100, 2));
            Assert.Throws<ArgumentOutOfRangeException>(() => IRQ_Utility.GetBit(1, 32));
        }

        [Fact]
        public void Hex_Md5_AndSign()
        {
            // Each byte becomes two lowercase hex digits. The overload with offset 1 and count 2
            // skips the leading 00 and gives ff10.
            Assert.Equal("00ff10", IRQ_Utility.BytesToHexString(new byte[] { 0, 255, 16 }));
            Assert.Equal("ff10", IRQ_Utility.BytesToHexString(new byte[] { 0, 255, 16 }, 1, 2));
            // Parsing accepts upper-case digits. An empty string gives null rather than an empty
            // array, and an odd number of digits throws ArgumentException.
            Assert.Equal(new byte[] { 0, 255, 16 }, IRQ_Utility.HexStringToBytes("00FF10"));
            Assert.Null(IRQ_Utility.HexStringToBytes(""));
            Assert.Throws<ArgumentException>(() => IRQ_Utility.HexStringToBytes("abc"));
            // The string and stream hashes agree when the stream holds the UTF-8 bytes of the same
            // text. An empty string hashes to null.
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", IRQ_Utility.BytesToHexString(IRQ_Utility.GetStringMD5("abc")));
            Assert.Equal(IRQ_Utility.GetStringMD5("abc"), IRQ_Utility.GetStreamMD5(new MemoryStream(Encoding.UTF8.GetBytes("abc"))));
            Assert.Null(IRQ_Utility.GetStringMD5(""));
            var nc = new NameValueCollection { { "a", "1" }, { "b", "2" } };
            // The sign joins name=value pairs in collection order with no separator, appends the
            // salt, hashes the result and renders it as hex, here from "a=1b=2salt". An empty
            // collection gives the empty string, not a hash of the salt alone.
            Assert.Equal(IRQ_Utility.BytesToHexString(IRQ_Utility.GetStringMD5("a=1b=2salt")), IRQ_Utility.GetNamedValueCheckSign(nc, "salt"));
            Assert.Equal("", IRQ_Utility.GetNamedValueCheckSign(new NameValueCollection(), "salt"));
        }

        [Fact]
        public void DesAndRsa_RoundTrip()
        {
            // The key is longer than eight characters, and Chinese text survives the trip through
            // Base64. An empty key throws ArgumentNullException.
            byte[] enc = IRQ_Utility.DES_Encrypt("longer-than-eight", "机器人 data");
            Assert.Equal("机器人 data", IRQ_Utility.DES_DecryptBase64String("longer-than-eight", Convert.ToBase64String(enc)));
            Assert.Throws<ArgumentNullException>(() => IRQ_Utility.DES_Encrypt("", "x"));
            string pub, pri;
            // RSA_CreateKey returns both keys as strings. The Base64 and hex forms each decrypt
            // back to the plaintext.
            IRQ_Utility.RSA_CreateKey(out pub, out pri);
            Assert.Equal("secret", IRQ_Utility.RSA_Decrypt_Base64(pri, IRQ_Utility.RSA_Encrypt_Base64(pub, "secret")));
            Assert.Equal("secret", IRQ_Utility.RSA_Decrypt_HexString(pri, IRQ_Utility.RSA_Encrypt_HexString(pub, "secret")));
        }

        [Fact]
        public void IPv4Checks()
        {
            // The separator splits address from port, and a null separator means the text is an
            // address alone. Port 0 and an octet of 256 fail, and so does a separator that is
            // absent from the text. ";" as separator throws ArgumentException, and empty input
            // throws ArgumentNullException.
            Assert.True(IRQ_Utility.IsIPv4Endpoint("127.0.0.1:80", ":"));
            Assert.True(IRQ_Utility.IsIPv4Endpoint("127.0.0.1", null));
            Assert.False(IRQ_Utility.IsIPv4Endpoint("127.0.0.1:0", ":"));
            Assert.False(IRQ_Utility.IsIPv4Endpoint("127.0.0.256 80", " "));
            Assert.False(IRQ_Utility.IsIPv4Endpoint("127.0.0.1", ","));
            Assert.Throws<ArgumentException>(() => IRQ_Utility.IsIPv4Endpoint("127.0.0.1;80", ";"));
            Assert.Throws<ArgumentNullException>(() => IRQ_Utility.IsIPv4Endpoint("", ":"));
            // while typing: partial addresses and an empty port are accepted
            Assert.True(IRQ_Utility.IsInputIPv4Endpoint("", ":"));
            Assert.True(IRQ_Utility.IsInputIPv4Endpoint("127.0.", ":"));
            Assert.True(IRQ_Utility.IsInputIPv4Endpoint("127.0.0.1:", ":"));
            Assert.True(IRQ_Utility.IsInputIPv4Endpoint("12", ":"));
            Assert.False(IRQ_Utility.IsInputIPv4Endpoint("300", ":"));
            Assert.False(IRQ_Utility.IsInputIPv4Endpoint("127.0.0.1:70000", ":"));
            Assert.False(IRQ_Utility.IsInputIPv4Endpoint("1.2.3.4.5", ":"));
        }

        [Fact]
        public void Strings_UrlSqlEmailMaskAndQuotedPrintable()
        {
            // Takes the last path segment and URL-decodes it, so %20 becomes a space. Text without
            // a slash gives "".
            Assert.Equal("a b.zip", IRQ_Utility.GetFileNameFromUrl("http://host/dir/a%20b.zip"));
            Assert.Equal("", IRQ_Utility.GetFileNameFromUrl("nofile"));
            // The expected strings pin CheckSQLString's exact output: the star, the brackets and
            // the 1=1 are gone, one trailing space stays, and a pipe becomes a space.
            Assert.Equal("selectfromtwhere ", IRQ_Utility.CheckSQLString("select * from [t] where 1=1"));
            Assert.Equal("a b", IRQ_Utility.CheckSQLString("a|b"));
            Assert.True(IRQ_Utility.IsEmail("a.b@example.com"));
            Assert.False(IRQ_Utility.IsEmail("not-an-address"));
            // Before the separator, the first and last characters stay and those between become
            // the mask character, so abcde becomes a###e. A single character without the separator
            // comes back unchanged.
            Assert.Equal("a###e@example.com", IRQ_Utility.str_Mask("abcde@example.com", "@", "#"));
            Assert.Equal("a", IRQ_Utility.str_Mask("a", "@", "*"));
            // =XX escapes are gathered as bytes and decoded with the given encoding, so three
            // escapes form one UTF-8 character while plain text passes through. Empty input throws
            // ArgumentNullException.
            Assert.Equal("中", IRQ_Utility.Quoted_printable_ToString("=E4=B8=AD", Encoding.UTF8));
            Assert.Equal("ab 中cd", IRQ_Utility.Quoted_printable_ToString("ab=20=E4=B8=ADcd", Encoding.UTF8));
            Assert.Throws<ArgumentNullException>(() => IRQ_Utility.Quoted_printable_ToString("", Encoding.UTF8));
        }

        [Fact]
        public void GetTimeFromFormatString_ReadsTheListedFormats()
        {
            var expected = new DateTime(2024, 3, 5, 14, 7, 9);
            // The same moment is written in three formats. The two-digit-year form reads as 2024
            // with zero seconds. Unparsable text gives default(DateTime) instead of throwing.
            Assert.Equal(expected, IRQ_Utility.GetTimeFromFormatString("2024-03-05 14:07:09"));
            Assert.Equal(expected, IRQ_Utility.GetTimeFromFormatString("2024-03-05_14-07-09"));
            Assert.Equal(expected, IRQ_Utility.GetTimeFromFormatString("20240305_140709"));
            Assert.Equal(new DateTime(2024, 3, 5, 14, 7, 0), IRQ_Utility.GetTimeFromFormatString("24-03-05 14:07"));
            Assert.Equal(default(DateTime), IRQ_Utility.GetTimeFromFormatString("not a date"));
        }

        [Fact]
        public void XmlWriters_WriteFragments()
        {
            var sb = new StringBuilder();
            // Element text and attribute values are XML-escaped, so < becomes &lt; and & becomes
            // &amp;. The attribute form is a self-closing tag with a space before />, and the
            // StringBuilder and TextWriter overloads write the same text.
            IRQ_Utility.Xml_WriteEle(sb, "name", "a<b");
            Assert.Equal("<name>a&lt;b</name>", sb.ToString());
            // Emptied so the next assertion sees only the second fragment.
            sb.Clear();
            IRQ_Utility.Xml_WriteEle(sb, "item", "id", "1&2");
            Assert.Equal("<item id=\"1&amp;2\" />", sb.ToString());
            Assert.Equal("a=\"1&lt;2\"", IRQ_Utility.Xml_WriteAttrSB("a", "1<2"));
            var sw = new StringWriter();
            IRQ_Utility.Xml_WriteEle(sw, "item", "id", "x");
            Assert.Equal("<item id=\"x\" />", sw.ToString());
        }

        [Fact]
        public void CopyDir_CopiesTheTreeIntoTheTarget()
        {
            string root = TestHelper.TempDir();
            string src = Path.Combine(root, "src");
            Directory.CreateDirectory(Path.Combine(src, "sub"));
            File.WriteAllText(Path.Combine(src, "a.txt"), "A");
            File.WriteAllText(Path.Combine(src, "sub", "b.txt"), "B");
            // The target is two levels that do not exist yet, so CopyDir must create missing
            // parents and copy the subfolder recursively.
            string dst = Path.Combine(root, "dst", "deep");
            IRQ_Utility.CopyDir(src, dst);
            Assert.Equal("A", File.ReadAllText(Path.Combine(dst, "a.txt")));
            Assert.Equal("B", File.ReadAllText(Path.Combine(dst, "sub", "b.txt")));
            string cwd = Directory.GetCurrentDirectory();
            // The second copy uses relative paths, so the process-wide current directory is
            // switched to the temp root and always restored in finally.
            Directory.SetCurrentDirectory(root);
            try
            {
                Directory.CreateDirectory(Path.Combine("data", "metadata"));
                File.WriteAllText(Path.Combine("data", "metadata", "olddata.csv"), "C");
                IRQ_Utility.CopyDir("data", "backup");
                Assert.Equal("C", File.ReadAllText(Path.Combine("backup", "metadata", "olddata.csv")));
            }
            finally
            {
                Directory.SetCurrentDirectory(cwd);
            }
            // The temp tree is deleted only when every assertion passed.
            Directory.Delete(root, true);
        }

        [Fact]
        public void GetEncoding_ByBom()
        {
            // The byte-array overload looks for a byte order mark at the given start index: EF BB
            // BF means UTF8, FF FE (here at index 1) means Unicode, and no mark means ANSI. The
            // stream overload must leave Position at 0 so the caller reads from the start.
            Assert.Equal(EncodingType.UTF8, IRQ_Utility.GetEncoding(new byte[] { 0xef, 0xbb, 0xbf }, 0));
            Assert.Equal(EncodingType.Unicode, IRQ_Utility.GetEncoding(new byte[] { 0, 0xff, 0xfe, 0 }, 1));
            Assert.Equal(EncodingType.ANSI, IRQ_Utility.GetEncoding(new byte[] { 0x41, 0x42, 0x43 }, 0));
            var ms = new MemoryStream(new byte[] { 0xef, 0xbb, 0xbf, 0x41 });
            Assert.Equal(EncodingType.UTF8, IRQ_Utility.GetEncoding(ms));
            Assert.Equal(0, ms.Position);
            ms = new MemoryStream(new byte[] { 0x41, 0x42, 0x43, 0x44 });
            Assert.Equal(EncodingType.ANSI, IRQ_Utility.GetEncoding(ms));
            Assert.Equal(0, ms.Position);
        }

        [Fact]
        public void ListsStringsAndCompare()
        {
            // Items are joined with the separator. The index overload takes start 1 and count 2,
            // giving elements 2 and 3. The selector overload maps each item before joining. An
            // empty list gives "".
            Assert.Equal("1,2,3", IRQ_Utility.ListToString(new List<int> { 1, 2, 3 }, ","));
            Assert.Equal("2|3", IRQ_Utility.ListToString(new[] { 1, 2, 3 }, 1, 2, "|"));
            Assert.Equal("2;4", IRQ_Utility.ListToString(new List<int> { 1, 2 }, ";", x => x * 2));
            Assert.Equal("", IRQ_Utility.ListToString(new List<int>(), ","));
            // Empty pieces between separators are skipped, empty input gives an empty list, and an
            // empty separator throws ArgumentNullException.
            Assert.Equal(new List<int> { 1, 2, 3 }, IRQ_Utility.StringToList<int>("1,,2,3", ","));
            Assert.Empty(IRQ_Utility.StringToList<int>("", ","));
            Assert.Throws<ArgumentNullException>(() => IRQ_Utility.StringToList<int>("1", ""));
            List<int> only1, only2, common;
            // Compare sorts items into those only in the first sequence, only in the second, and
            // in both, using the comparer. With an empty first sequence, everything from the
            // second lands in only2.
            IRQ_Utility.Compare(new[] { 1, 2, 3 }, new[] { 2, 3, 4 }, Comparer<int>.Default, out only1, out only2, out common);
            Assert.Equal(new[] { 1 }, only1);
            Assert.Equal(new[] { 4 }, only2);
            Assert.Equal(new[] { 2, 3 }, common);
            IRQ_Utility.Compare(new int[0], new[] { 5 }, Comparer<int>.Default, out only1, out only2, out common);
            Assert.Equal(new[] { 5 }, only2);
        }

        [Fact]
        public void GetLocalIp_GivesIPv4Addresses()
        {
            // Every returned string must parse as an IPv4 address. An empty result also passes.
            foreach (string ip in IRQ_Utility.GetLocalIp())
                Assert.Equal(System.Net.Sockets.AddressFamily.InterNetwork, IPAddress.Parse(ip).AddressFamily);
        }

        [Fact]
        public void IPHelper_PrivateAddresses()
        {
            // IsPrivateIP takes a string, an IPAddress or the numeric Address value. In the 172
            // block, a second octet of 32 falls outside the private range. IPv6 text and
            // unparsable text throw ArgumentException.
            Assert.True(IPHelper.IsPrivateIP("192.168.1.20"));
            Assert.True(IPHelper.IsPrivateIP("172.16.0.1"));
            Assert.True(IPHelper.IsPrivateIP(IPAddress.Parse("10.1.2.3")));
            Assert.False(IPHelper.IsPrivateIP("8.8.8.8"));
            Assert.False(IPHelper.IsPrivateIP("172.32.0.1"));
            Assert.True(IPHelper.IsPrivateIP(IPAddress.Parse("192.168.0.1").Address));
            Assert.Throws<ArgumentException>(() => IPHelper.IsPrivateIP("::1"));
            Assert.Throws<ArgumentException>(() => IPHelper.IsPrivateIP("x"));
        }

        [Fact]
        public void IPHelper_InIPRange_CidrStartEndNetAndSingle()
        {
            // Entries are separated by "|": a CIDR block, a start-end pair, a bare network address
            // and a single host. The bare entry admits .254 but not .255 of its last octet. The
            // pair admits .15 but not .21. The single host matches only itself.
            string ranges = "10.0.0.0/8|192.168.1.10-192.168.1.20|172.16.5.0|8.8.8.8";
            Assert.True(IPHelper.InIPRange(ranges, IPAddress.Parse("10.200.1.1")));
            Assert.True(IPHelper.InIPRange(ranges, IPAddress.Parse("192.168.1.15")));
            Assert.False(IPHelper.InIPRange(ranges, IPAddress.Parse("192.168.1.21")));
            Assert.True(IPHelper.InIPRange(ranges, IPAddress.Parse("172.16.5.254")));
            Assert.False(IPHelper.InIPRange(ranges, IPAddress.Parse("172.16.5.255")));
            Assert.True(IPHelper.InIPRange(ranges, IPAddress.Parse("8.8.8.8")));
            Assert.False(IPHelper.InIPRange(ranges, IPAddress.Parse("8.8.8.9")));
            // An address just past the upper bound of a pair is outside it.
            Assert.True(IPHelper.InIPRange("100.0.0.0-200.0.0.0", IPAddress.Parse("150.0.0.1")));
            Assert.False(IPHelper.InIPRange("100.0.0.0-200.0.0.0", IPAddress.Parse("200.0.0.1")));
        }

        [Fact]
        public void ByteBuffer_GetGivesDistinctSlices_FreeReturnsThem()
        {
            // Each Get hands out a 4096-byte segment of a shared array at its own offset. A freed
            // slice is the next one handed out, so Get after Free(b) returns b's offset, and the
            // second Free(b) returns that slice again.
            var a = ByteBuffer.Get();
            var b = ByteBuffer.Get();
            Assert.Equal(4096, a.Count);
            Assert.NotEqual(a.Offset, b.Offset);
            ByteBuffer.Free(b);
            Assert.Equal(b.Offset, ByteBuffer.Get().Offset);
            ByteBuffer.Free(b);
            ByteBuffer.Free(a);

            // with every slice taken, Get waits until another caller frees one
            var taken = new List<ArraySegment<byte>>();
            // Taking 1024 slices empties the pool, so the Get on another thread blocks. The 200 ms
            // wait shows it is waiting, and freeing one slice wakes it with that same slice.
            for (int i = 0; i < 1024; i++)
                taken.Add(ByteBuffer.Get());
            var waiting = System.Threading.Tasks.Task.Run(() => ByteBuffer.Get());
            Assert.False(waiting.Wait(200));
            ByteBuffer.Free(taken[0]);
            Assert.True(waiting.Wait(5000));
            Assert.Equal(taken[0].Offset, waiting.Result.Offset);
            // Replacing the entry makes every slice handed out get freed exactly once, leaving the
            // pool full.
            taken[0] = waiting.Result;
            taken.ForEach(ByteBuffer.Free);
        }
    }
}
