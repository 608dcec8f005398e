/*
 * Empty, sealed marker attribute that carries no data of its own.
 */
using System;

namespace FensaVo.Base
{
    public sealed class SaveToFileAttribute : Attribute
    {
        public SaveToFileAttribute()
        {

        }
    }
}
