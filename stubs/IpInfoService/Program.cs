// Stand-in for the outside IP information web service that NetHelper.GetIpAddrInfoByTaobao asks.
// HTTP on 127.0.0.1:PORT, reached as a proxy (the request line then carries the absolute URL) or
// directly; it answers GET /service/getIpInfo.php?ip=... for any host name by looking the IP up in
// ranges.txt beside it: {"code":0,"data":{...}} for an IP in a range, {"code":1,"data":null} for
// an IP in none or a malformed one.
// Usage: mono IpInfoService.exe PORT
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web;

namespace IpInfoService
{
    class Program
    {
        static string[][] s_Ranges;

        static void Main(string[] args)
        {
            s_Ranges = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ranges.txt"))
                .Where(l => l.Trim().Length > 0 && !l.StartsWith("#"))
                .Select(l => l.Split(new[] { ' ' }, 4)).ToArray();
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("listening on " + listener.LocalEndpoint);
            while (true)
            {
                using (var client = listener.AcceptTcpClient())
                {
                    try { Serve(client.GetStream()); }
                    catch (IOException) { }
                }
            }
        }

        static void Serve(NetworkStream stream)
        {
            var reader = new StreamReader(stream, Encoding.ASCII);
            string[] requestLine = (reader.ReadLine() ?? "").Split(' ');
            while (!string.IsNullOrEmpty(reader.ReadLine())) { }
            if (requestLine.Length < 2)
                return;
            var uri = new Uri(new Uri("http://localhost/"), requestLine[1]);
            string status = "200 OK", body;
            if (uri.AbsolutePath != "/service/getIpInfo.php")
            {
                status = "404 Not Found";
                body = "not found";
            }
            else
            {
                string ip = HttpUtility.ParseQueryString(uri.Query)["ip"];
                body = Lookup(ip);
                Console.WriteLine("GET " + requestLine[1] + " -> " + body);
            }
            byte[] data = Encoding.UTF8.GetBytes(body);
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: application/json\r\nContent-Length: " + data.Length + "\r\nConnection: close\r\nProxy-Connection: close\r\n\r\n");
            stream.Write(head, 0, head.Length);
            stream.Write(data, 0, data.Length);
        }

        static string Lookup(string ip)
        {
            IPAddress addr;
            if (ip != null && ip.Count(c => c == '.') == 3 && IPAddress.TryParse(ip, out addr))
            {
                uint n = ToUInt(addr);
                foreach (var r in s_Ranges)
                {
                    if (ToUInt(IPAddress.Parse(r[0])) <= n && n <= ToUInt(IPAddress.Parse(r[1])))
                        return "{\"code\":0,\"data\":{\"ip\":\"" + ip + "\",\"region\":\"" + r[3] + "\",\"region_id\":\"" + r[2] + "\"}}";
                }
            }
            return "{\"code\":1,\"data\":null}";
        }

        static uint ToUInt(IPAddress addr)
        {
            byte[] b = addr.GetAddressBytes();
            return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
        }
    }
}
