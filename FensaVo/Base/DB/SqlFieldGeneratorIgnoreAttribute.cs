/*
 * Marker attribute that makes SqlFieldGenerator leave a property out.
 */
using System;

namespace FensaVo.Base.DB
{
    public class SqlFieldGeneratorIgnoreAttribute : Attribute
    {
        public SqlFieldGeneratorIgnoreAttribute()
        {

        }
    }
}
