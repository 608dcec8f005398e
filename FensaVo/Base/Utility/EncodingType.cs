/*
 * Lists the text encodings a caller can pick: ANSI, UTF-8, Unicode.
 */
namespace FensaVo.Base.Utility
{
    public enum EncodingType
    {
        ANSI,
        UTF8,
        Unicode
    }
}
