using System.IO;
using System.Text;
using FensaVo.Base.IO;
using FensaVo.Base.Mail;
using Xunit;

namespace FensaVo.Tests
{
    public class TextTests
    {
        [Fact]
        public void StringHelper_CountsWideCharactersTwice()
        {
            // GetLength counts an ASCII character as 1 and a CJK character as 2, so "ab中文" is
            // 1+1+2+2 = 6.
            Assert.Equal(0, StringHelper.GetLength(""));
            Assert.Equal(6, StringHelper.GetLength("ab中文"));
            // GetPreStr pads with spaces up to the width: "ab中" is 4 wide, so two spaces make 6. A
            // longer input is cut instead, so "ab中文字" at 4 keeps "ab中".
            Assert.Equal("ab中  ", StringHelper.GetPreStr("ab中", 6));
            Assert.Equal("ab中", StringHelper.GetPreStr("ab中文字", 4));
            // a wide character that ends exactly at len stays, one that passes it goes
            Assert.Equal("a中", StringHelper.GetPreStr("a中", 3));
            // At width 3 the 中 would end at 4, so it is dropped and one space fills the third
            // column.
            Assert.Equal("ab ", StringHelper.GetPreStr("ab中", 3));
            string after = null;
            // MutiSubString returns the head that fits and puts the remainder in the ref argument.
            // When everything fits, the remainder is the empty string, not null.
            Assert.Equal("a", StringHelper.MutiSubString("a中", 2, ref after));
            Assert.Equal("中", after);
            Assert.Equal("abc", StringHelper.MutiSubString("abc", 10, ref after));
            Assert.Equal("", after);
        }

        [Fact]
        public void ChineseStringConverter_NumberCode_AndUnicodeRoundTrip()
        {
            // 中 is B0..F7-led in GB2312 (D6D0); ASCII stays as it is
            Assert.Equal("a_D6D0b", ChineseStringConverter.SimplifiedToNumberCode("a中b"));
            Assert.Equal("", ChineseStringConverter.SimplifiedToNumberCode(null));
            string u = ChineseStringConverter.ToUnicode("中A");
            Assert.Equal("\\u4e2d\\u0041", u);
            Assert.Equal("中A", ChineseStringConverter.ToGB2312(u));
        }

        [Fact]
        public void MailTemplate_Load_ReadsKeysAndBody()
        {
            string file = Path.Combine(TestHelper.TempDir(), "mail.txt");
            // Mixes comment lines, values with surrounding spaces and a Body_BEGIN/Body_END block.
            // The empty "Port:" after the block must not replace the 25 read earlier.
            File.WriteAllText(file, string.Join("\n",
                "// a comment",
                "emailserver: smtp.example.com",
                "port:  25 ",
                "From: a@example.com",
                "To: b@example.com",
                "FromDisp: 系统",
                "Subject: Hello @username@",
                "Pwd: secret",
                "Body_BEGIN",
                "Dear @username@,",
                "// not in the body",
                "line two",
                "Body_END",
                "Port:"), Encoding.UTF8);
            var t = MailTemplate.Load(file);
            Assert.Equal("smtp.example.com", t.EmailServer);
            Assert.Equal(25, t.Port);
            Assert.Equal("a@example.com", t.From);
            Assert.Equal("b@example.com", t.To);
            Assert.Equal("系统", t.FromDisp);
            Assert.Equal("Hello @username@", t.Subject);
            Assert.Equal("secret", t.Pwd);
            // Each body line is followed by Environment.NewLine, and comment lines inside the
            // block are left out.
            Assert.Equal("Dear @username@," + System.Environment.NewLine + "line two" + System.Environment.NewLine, t.Body);
        }
    }
}
