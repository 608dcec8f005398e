using System.Collections.Generic;

namespace FensaVo.Base.Mail
{
    /// <summary>
    /// A plain list of Mail items with no added behaviour.
    /// </summary>
    public class MailCollection : List<Mail>
    {
        public MailCollection() : base()
        {

        }
    }
}
