/*
 * Holds two network helpers: one sends an address to a web IP lookup service and returns its
 * parsed location record, the other lists this machine's IPv4 addresses that were set manually or
 * by DHCP.
 */
using System.Net.NetworkInformation;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace FensaVo.Base.Net
{
    public static class NetHelper
    {

        /// <summary>
        /// Returns null for a null or empty ip or a nonzero code; network errors and timeouts come
        /// out as exceptions from GetResponse.
        /// </summary>
        public static IPAddrInfo GetIpAddrInfoByTaobao(string ip)
        {
            if (string.IsNullOrEmpty(ip)) {
                return null;
            }

            // The ip is put into the query string without escaping.
            string url = string.Format("http://ip.taobao.com/service/getIpInfo.php?ip={0}", ip);
            WebRequest req = WebRequest.Create(url);
            // Timeout is in milliseconds, so this allows ten seconds.
            req.Timeout = 10 * 1000;

            using (WebResponse rsp = req.GetResponse())
            using (StreamReader sr = new StreamReader(rsp.GetResponseStream()))
            {
                string json = sr.ReadToEnd();

                var rst =JsonConvert.DeserializeObject<TaobaoIPInfo>(json);

                if (rst.code == 0)
                {
                    //替换澳门、香港、台湾的行政区划代码。
                    if (rst.data.region_id == "MO_01") { rst.data.region_id = "820000"; }
                    else if (rst.data.region_id == "HK_01") { rst.data.region_id = "810000"; }
                    else if (rst.data.region_id == "TW_01") { rst.data.region_id = "710000"; }
                    return rst.data;
                }
                else
                {
                    return null;
                }
            }

        }

        /// <summary>
        /// Shape of the service's JSON reply; the property names match its field names so
        /// JsonConvert can fill them.
        /// </summary>
        public class TaobaoIPInfo
        {
            ///<summary>
            /// 0是查询成功， 1就是失败。失败里也有很多可能，比如IP格式不正确，IP地址不存在等等。
            ///</summary>
            public int code { get; set; }
            public IPAddrInfo data { get; set; }
        }

        /// <summary>
        /// Keeps only IPv4, non-loopback addresses whose prefix origin is Manual or Dhcp, so
        /// addresses with any other origin are left out; the list is empty when none qualify.
        /// </summary>
        public static List<IPAddress> GetLocalIP()
        {
            var result = new List<IPAddress>();
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (var info in adapter.GetIPProperties().UnicastAddresses)
                {
                    var ip = info.Address;
                    if ((!IPAddress.IsLoopback(ip))
                        && ip.AddressFamily == AddressFamily.InterNetwork
                        && (
                            info.PrefixOrigin == PrefixOrigin.Manual
                            || info.PrefixOrigin == PrefixOrigin.Dhcp
                        ))
                    {
                        result.Add(ip);
                    }
                }
            }

            return result;
        }
    }
}
