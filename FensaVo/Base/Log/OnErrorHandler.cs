/*
 * Error severities, mildest first, and a delegate reporting a level, message and detail.
 */
namespace FensaVo.Base.Log
{
    /// <summary>
    /// 错误级别
    /// </summary>
    public enum NetErrorLevel
    {
        Normal,
        Warning,
        Error,
        Fatal
    }

    public delegate void OnErrorHandler(NetErrorLevel level, string msg, string detail);
}
