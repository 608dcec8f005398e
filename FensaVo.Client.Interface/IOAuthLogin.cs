/*
 * Declares a disposable OAuth login contract that takes a URL and client version and returns a
 * string, plus an exception carrying an error code.
 */
using System;



namespace FensaVo.Client.Interface
{
    public class OAuthLoginException : Exception
    {
        public OAuthErrorCode ErrCode { get; set; }
        public OAuthLoginException(OAuthErrorCode errCode,string msg, Exception inner) : base(msg, inner) {
            this.ErrCode = errCode;
        }

    }
    public enum OAuthErrorCode
    {
        /// <summary>
        /// Zero, so an unset or default error code reads as success.
        /// </summary>
        ERR_OK = 0,
        ERR_UserNameOrPwd = 1,
        ERR_Net = 2,
        ERR_Server = 3,
    }

    public interface IOAuthLogin : IDisposable
    {
        string Login_OAuthGetCode(string url,string clientVer);
    }
}
