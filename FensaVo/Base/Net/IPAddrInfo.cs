namespace FensaVo.Base.Net
{
    /// <summary>
    /// IP信息服务返回的 data 部分
    /// </summary>
    public class IPAddrInfo
    {
        /// <summary>
        /// 行政区划代码
        /// </summary>
        public string region_id { get; set; }
    }
}
