/*
 * One mail to send, carrying its own server, port and login next to sender, recipient and content.
 * Also declares the store for such mails: Add, Get and Remove handle single entries, and Dump
 * hands entries to a callback and takes a flag named remove.
 */
using System;

namespace FensaVo.Base.Mail
{
    /// <summary>
    /// 待发送的邮件
    /// </summary>
    public class MailInfo
    {
        public long Id { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public string FromDispName { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public string Server { get; set; }
        public int Port { get; set; }
        public string Username { get; set; }
        public string UserPwd { get; set; }
        public DateTime SendDate { get; set; }
    }

    /// <summary>
    /// 邮件发送队列的存储
    /// </summary>
    public interface IMailInfoStore
    {
        void Add(MailInfo info);
        MailInfo Get();
        void Remove(MailInfo info);
        void Dump(Boolean remove, Action<MailInfo> cb);
    }
}
