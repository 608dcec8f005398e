using System.Collections.Generic;

namespace FensaVo.Base.Mail
{
    /// <summary>
    /// A plain list of MailInfo items with no added behaviour.
    /// </summary>
    public class MailCollection : List<MailInfo>
    {
        public MailCollection() : base()
        {

        }
    }
}
