/*
 * Classifies IPv4 addresses against fixed bounds and against ranges parsed from text. Each address
 * becomes an integer by passing IPAddress.Address through HostToNetworkOrder. IsPrivateIP shifts
 * that down to 32 bits. ToRange and IPRange keep the unshifted 64-bit form, so InIPRange can
 * compare an address with each stored range directly.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace FensaVo.Base.Utility
{
    /// <summary>
    ///  Utility class for determining if an ip address is within a given subnet
    /// </summary>
    public static class IPHelper
    {
        #region Methods

        /// <summary>
        /// Three inclusive lower and upper bound pairs, tested against the 32-bit value IsPrivateIP
        /// derives; matching any pair gives true.
        /// </summary>
        private static readonly uint ip_a_start = 167772160;
        private static readonly uint ip_a_end__ = 184549375;
        private static readonly uint ip_b_start = 2886729728;
        private static readonly uint ip_b_end__ = 2887778303;
        private static readonly uint ip_c_start = 3232235520;
        private static readonly uint ip_c_end__ = 3232301055;

        public static bool IsPrivateIP(string ip)
        {
            IPAddress addr;
            if (!IPAddress.TryParse(ip, out addr))
            {
                throw new ArgumentException("ip");
            }
            if (addr.AddressFamily != AddressFamily.InterNetwork)
            {
                throw new ArgumentException("不是IPv4 " + ip);
            }
            var ipNumber = addr.Address;
            // On a little-endian host Address holds the first octet in its lowest byte; reversing
            // all eight bytes puts the address in the top 32 bits, first octet most significant,
            // so the shift gives 0x01020304 for 1.2.3.4.
            var netWork = (uint) (IPAddress.HostToNetworkOrder(ipNumber) >> 32);
            return (netWork >= ip_c_start && netWork <= ip_c_end__) || (netWork >= ip_b_start && netWork <= ip_b_end__) || (netWork >= ip_a_start && netWork <= ip_a_end__);
        }

        public static bool IsPrivateIP(IPAddress addr)
        {
            if (addr.AddressFamily != AddressFamily.InterNetwork)
            {
                throw new ArgumentException("不是IPv4 " + addr.ToString());
            }
            var ipNumber = addr.Address;
            var netWork = (uint) (IPAddress.HostToNetworkOrder(ipNumber) >> 32);
            return (netWork >= ip_c_start && netWork <= ip_c_end__) || (netWork >= ip_b_start && netWork <= ip_b_end__) || (netWork >= ip_a_start && netWork <= ip_a_end__);
        }


        /// <summary>
        /// Expects a value in IPAddress.Address form and converts it the same way, without a family
        /// check.
        /// </summary>
        public static bool IsPrivateIP(long ip)
        {
            var netWork = (uint) (IPAddress.HostToNetworkOrder(ip) >> 32);
            return (netWork >= ip_c_start && netWork <= ip_c_end__) || (netWork >= ip_b_start && netWork <= ip_b_end__) || (netWork >= ip_a_start && netWork <= ip_a_end__);
        }


        /// <summary>
        ///  Determines if an IP is within the range of a given IP subnet
        /// </summary>
        /// <param name="range"> IP Subnet to check against</param>
        /// <param name="ip"> IP Address that you are checking to see if its within the given IP subnet</param>
        /// <returns> True if the ip is within the given subnet </returns>
        public static bool InIPRange(IPRange[] range, IPAddress ip)
        {
            // This value is not shifted down, unlike in IsPrivateIP: the address sits in the top
            // 32 bits, as in RangeStart and RangeEnd, so they are compared as unsigned.
            var intIp = IPAddress.HostToNetworkOrder(ip.Address);
            // Returns at the first range holding the address, bounds inclusive; an empty array
            // gives false.
            foreach (var range1 in range)
            {
                if ((ulong)range1.RangeStart <= (ulong)intIp && (ulong)range1.RangeEnd >= (ulong)intIp)
                {
                    return true;
                }
            }
            return false;
        }

        public static bool InIPRange(string range, IPAddress ip)
        {
            var rr = ToRange(range);
            return InIPRange(rr.ToArray(), ip);
        }

        /// <summary>
        /// Reads each '|'-separated entry by the first form that fits: address/prefix, start-end, a
        /// trailing ".0" as /24, else one address. A separator at index 0 is not taken as one. A
        /// bad entry throws rather than being skipped, including an empty one from a doubled or
        /// trailing '|'.
        /// </summary>
        public static List<IPRange> ToRange(string range)
        {
            var list = new List<IPRange>();
            var intips = range.Split('|');
            foreach (var intip in intips)
            {
                var p = intip.IndexOf('/');
                if (p > 0)
                {
                    var sp = intip.Split('/');
                    var row = new IPRange(IPAddress.Parse(sp[0]), byte.Parse(sp[1]));
                    list.Add(row);
                    continue;
                }

                p = intip.IndexOf('-');
                if (p > 0)
                {
                    var sp = intip.Split('-');
                    var row = new IPRange(IPAddress.HostToNetworkOrder(IPAddress.Parse(sp[0]).Address), IPAddress.HostToNetworkOrder(IPAddress.Parse(sp[1]).Address));
                    list.Add(row);
                    continue;
                }

                if (intip.EndsWith(".0"))
                {
                    var row = new IPRange(IPAddress.Parse(intip), 24);
                    list.Add(row);
                    continue;
                }

                var ad = IPAddress.Parse(intip);
                // A single address becomes a range with equal start and end.
                var r = new IPRange(IPAddress.HostToNetworkOrder(ad.Address), IPAddress.HostToNetworkOrder(ad.Address));
                list.Add(r);
            }
            return list;
        }

        #endregion

        #region Records

        /// <summary>
        /// Stores inclusive bounds in the form InIPRange compares; Addr and Mask are filled only by
        /// the prefix constructor.
        /// </summary>
        public struct IPRange
        {
            public IPAddress Addr;
            public byte Mask;
            public long RangeEnd;
            public long RangeStart;

            public IPRange(IPAddress addr, byte mask)
            {
                Addr = addr;
                Mask = mask;
                // Bounds come from the network's FirstUsable and LastUsable, converted as ToRange
                // converts hyphen ranges.
                var ipn = IPNetwork.Parse(addr.ToString(), mask);
                RangeStart = IPAddress.HostToNetworkOrder(ipn.FirstUsable.Address);
                RangeEnd = IPAddress.HostToNetworkOrder(ipn.LastUsable.Address);
            }

            /// <summary>
            /// Callers must pass bounds already run through HostToNetworkOrder.
            /// </summary>
            public IPRange(long start, long end)
            {
                Addr = IPAddress.None;
                Mask = 0;
                RangeStart = start;
                RangeEnd = end;
            }

            public override string ToString()
            {
                // NetworkToHostOrder undoes the stored conversion so bounds print as dotted
                // addresses.
                return string.Format("{0}/{1} {2}-{3}", Addr.ToString(), Mask, new IPAddress(IPAddress.NetworkToHostOrder(RangeStart)), new IPAddress(IPAddress.NetworkToHostOrder(RangeEnd)));
            }
        }

        #endregion
    }
}
