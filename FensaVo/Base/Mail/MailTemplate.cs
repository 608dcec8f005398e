/*
 * Reads a UTF-8 text template into a MailTemplate holding server, port, sender, recipient,
 * password, sender display name, subject and body. Load scans the file once, line by line, and
 * tests each line against every header key through getitem. A flag tracks whether the current line
 * lies between the Body_BEGIN and Body_END markers. Header values and the gathered body text end
 * up in the returned instance's properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace FensaVo.Base.Mail
{
    public class MailTemplate
    {
        /// <summary>
        /// Placeholder tokens wrapped in @ signs. Load does not substitute them, so any that appear
        /// in the body remain as literal text.
        /// </summary>
        public const string USERNAME_TEMP = "@username@";
        public const string PWD_TEMP = "@pwd@";
        public const string DATE_TEMP = "@date@";
        public const string SIGN_TEMP = "@sign@";
        public const string ACTIVECODE_TEMP = "@activecode@";
        public const string ACTIVE_URL_TEMP = "@active_url@";

        private string emailserver;
        public string EmailServer
        {
            get { return emailserver; }
            set { emailserver = value; }
        }

        private int port;
        public int Port
        {
            get { return port; }
            set { port = value; }
        }

        private string from;
        public string From
        {
            get { return from; }
            set { from = value; }
        }

        private string to;
        public string To
        {
            get { return to; }
            set { to = value; }
        }

        private string fromDisp;
        public string FromDisp
        {
            get { return fromDisp; }
            set { fromDisp = value; }
        }

        private string subject;
        public string Subject
        {
            get { return subject; }
            set { subject = value; }
        }

        private string pwd;
        public string Pwd
        {
            get { return pwd; }
            set { pwd = value; }
        }

        private string body;
        public string Body
        {
            get { return body; }
            set { body = value; }
        }

        public static MailTemplate Load(string tempfile)
        {
            MailTemplate model = new MailTemplate();
            using (StreamReader streamReader = new StreamReader(tempfile, Encoding.UTF8))
            {
                StringBuilder bodyInfo = new StringBuilder();
                bool getBody = false;
                // True only for lines strictly between Body_BEGIN and Body_END.
                while (!streamReader.EndOfStream)
                {
                    string str = streamReader.ReadLine();
                    // Lines starting with // are dropped everywhere, including inside the body, so
                    // a body line can never begin with //.
                    if (str.StartsWith(@"//"))
                        continue;

                    string emailserver = getitem(str, "emailserver:");
                    // An empty value leaves the property unchanged. When a key appears again with
                    // a value, the later line wins. Inside the body, lines are text, not keys.
                    if (!getBody && !string.IsNullOrEmpty(emailserver))
                    {
                        model.EmailServer = emailserver;
                    }
                    string port = getitem(str, "Port:");
                    if (!getBody && !string.IsNullOrEmpty(port))
                    {
                        // int.Parse throws FormatException on a non-numeric value, and that
                        // exception leaves Load. Without a Port line, Port stays 0.
                        model.Port = int.Parse(port);
                    }
                    string from = getitem(str, "From:");
                    if (!getBody && !string.IsNullOrEmpty(from))
                    {
                        model.From = from;
                    }
                    string to = getitem(str, "To:");
                    if (!getBody && !string.IsNullOrEmpty(to))
                    {
                        model.To = to;
                    }
                    string pwd = getitem(str, "Pwd:");
                    if (!getBody && !string.IsNullOrEmpty(pwd))
                    {
                        model.Pwd = pwd;
                    }
                    string fromdisp = getitem(str, "FromDisp:");
                    if (!getBody && !string.IsNullOrEmpty(fromdisp))
                    {
                        model.FromDisp = fromdisp;
                    }
                    string subject = getitem(str, "Subject:");
                    if (!getBody && !string.IsNullOrEmpty(subject))
                    {
                        model.Subject = subject;
                    }

                    // The marker must be the whole line, matched case-insensitively, so
                    // surrounding spaces prevent a match. The end marker is tested before
                    // appending and the begin marker after, so neither marker line lands in the
                    // body.
                    if (str.Equals("Body_END", StringComparison.OrdinalIgnoreCase)){
                        getBody = false;
                        // Body is assigned only here, so a file without Body_END leaves Body null.
                        // bodyInfo is never cleared, so a second begin/end block yields the text
                        // of both blocks.
                        model.Body = bodyInfo.ToString();
                    }
                    if (getBody)
                    {
                        // AppendLine adds a line break after every line, so the body ends with
                        // one.
                        bodyInfo.AppendLine(str);
                    }
                    if (str.Equals("Body_BEGIN", StringComparison.OrdinalIgnoreCase))
                    {
                        getBody = true;
                    }
                }
            }
            return model;
        }

        /// <summary>
        /// Case-insensitive prefix match that returns the trimmed remainder. For example, "subject:
        /// Hi " with head "Subject:" gives "Hi". "FromDisp:" does not match "From:" because 'D'
        /// differs from ':'.
        /// </summary>
        private static string getitem(string line, string head)
        {
            if (line.StartsWith(head, StringComparison.OrdinalIgnoreCase))
            {
                return line.Remove(0, head.Length).Trim();
            }

            return string.Empty;
        }
    }
}
