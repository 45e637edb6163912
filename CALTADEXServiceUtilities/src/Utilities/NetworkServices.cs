/*
 * Network helpers that send JSON POST requests, build listener prefixes for the local host,
 * classify addresses and endpoints (private, local, multicast, broadcast, LDAP), validate address
 * text, match addresses against subnets and set up a proxy. Range matching goes from
 * IsIPAddressInRange to a subnet check for each address family. IsLocalIP hands off to IPv4
 * interface-mask comparison or to IPv6 prefix rules. Shared state is a lock around prefix building
 * and an IPv4 multicast range that is built lazily. SetProxy changes the process-wide default
 * proxy that later SendRequest calls pick up.
 */
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Logger;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using CALTADEX.Service.Utilities.Helpers;

namespace CALTADEX.Service.Utilities
{
    public class NetworkServices
    {
        /// <summary>
        /// Only GetListenerPrefixes takes this lock, so it serializes calls to that method alone.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Built on the first IPv4 multicast check and reused after that.
        /// </summary>
        private static IPAddressRange _ipv4MulticastRange = null;
        /// <summary>
        /// Posts content as a UTF-8 JSON body and returns the response body as text. The timeout,
        /// 7000 ms by default, limits getting the request stream and the response. Errors are not
        /// caught and reach the caller, including error HTTP statuses, which GetResponse raises as
        /// WebException.
        /// </summary>
        public static string SendRequest(string requestUri, string content, int timeoutMS=7000)
        {
            string responseString = "";
            byte[] dataBytes = Encoding.UTF8.GetBytes(content);
            HttpWebRequest request = (HttpWebRequest) WebRequest.Create(requestUri);
            request.Timeout = timeoutMS;
            request.Method = "POST";
            request.ContentType = "application/json";
            // The length is the UTF-8 byte count, not the character count, so non-ASCII content is
            // sized to match the bytes written.
            request.ContentLength = dataBytes.Length;
            using (var stream = request.GetRequestStream())
            {
                stream.Write(dataBytes, 0, dataBytes.Length);
            }
            using (HttpWebResponse response = (HttpWebResponse) request.GetResponse())
            {
                using (StreamReader streamRead = new StreamReader(response.GetResponseStream()))
                {
                    responseString = streamRead.ReadToEnd();
                }
            }

            return responseString;
        }

        public static List<string> GetListenerPrefixes(int port)
        {
            lock (_lock) 
            {
                List<string> prefixes = new List<string>();
                try
                {
                    //adding local hostname
                    string hostName = Dns.GetHostName();
                    if (!String.IsNullOrEmpty(hostName))
                    {
                        prefixes.Add(string.Format("http://{0}:{1}/", hostName, port));
                    }

                    // If name resolution throws, the catch returns the prefixes added so far,
                    // which may be only the host-name one or none at all.
                    IPHostEntry host = Dns.GetHostEntry(hostName);
                    foreach (IPAddress ip in host.AddressList)
                    {
                        if (ip.AddressFamily == AddressFamily.InterNetwork)
                        {
                            prefixes.Add(string.Format("http://{0}:{1}/", ip, port));
                        }
                        else if (ip.AddressFamily == AddressFamily.InterNetworkV6)
                        {
                            prefixes.Add(string.Format("http://[{0}]:{1}/", ip, port));
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }

                return prefixes;
            }
        }

        public static bool IsPrivateIPAddress(System.Net.IPAddress ipAddress)
        {
            bool bIsLan = false;
            try
            {
                byte[] bytes = ipAddress.GetAddressBytes();
                string str = ipAddress.ToSafeString();
                if (str.StartsWith("10.") ||
                    str.StartsWith("192.168.") ||
                    (bytes.Length == 16 && (str.Substring(0, 4).ToLower().Equals("fe80"))) ||
                    (bytes.Length == 4 && bytes[0] == 172 &&
                    bytes[1] >= 16 && bytes[1] <= 31 &&
                    bytes[2] >= 0 && bytes[2] <= 255 &&
                    bytes[3] >= 0 && bytes[3] <= 255))
                {
                    bIsLan = true;
                }
            }
            catch
            {
            }
            // Any exception yields false. For example, ::1 is only three characters long, so
            // Substring(0, 4) throws and the result is false.
            return bIsLan;
        }

        /// <summary>
        /// For IPv4, local means inside the subnet of some interface address. For IPv6, local is
        /// decided by the kind of address alone. Other families are never local.
        /// </summary>
        public static bool IsLocalIP(IPAddress address)
        {
            if (address.AddressFamily == AddressFamily.InterNetwork)
            {
                return IsLocalIPv4(address);
            }
            else if (address.AddressFamily == AddressFamily.InterNetworkV6)
            {
                return IsLocalIPv6(address);
            }

            return false;
        }
        public static bool IsLocalIPv4(IPAddress address)
        {
            // Interfaces are listed again on every call, so the result follows the current network
            // configuration.
            var interfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (var item in interfaces)
            {
                var properties = item.GetIPProperties();

                //check all the assigned IPs
                foreach (var ua in properties.UnicastAddresses)
                {
                    // Addresses without an IPv4 mask or of another family are skipped. The first
                    // interface subnet that contains the target returns true.
                    if (ua.IPv4Mask != null
                        && ua.Address.AddressFamily == AddressFamily.InterNetwork
                        && CheckMask(ua.Address, ua.IPv4Mask, address))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        public static bool IsMulticastIP(IPEndPoint ipEndPoint, ProtocolType protocol)
        {
            // Only UDP endpoints count as multicast here; TCP always yields false.
            if (protocol != ProtocolType.Udp)
                return false;

            try
            {
                if(ipEndPoint.AddressFamily == AddressFamily.InterNetwork)
                {
                    if (_ipv4MulticastRange == null)
                    {
                        _ipv4MulticastRange = new IPAddressRange(IPAddress.Parse("224.0.0.0"), IPAddress.Parse("239.255.255.255"));
                    }
                    return _ipv4MulticastRange.IsInRange(ipEndPoint.Address);
                }
                else if(ipEndPoint.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    return ipEndPoint.Address.IsIPv6Multicast;
                }
            }
            catch(Exception e)
            {
                // Failures, such as a null endpoint, are logged and fall through to false.
                Log.Exception(e);
            }

            
            return false;
        }
        public static bool IsNetworkBroadcastIP(IPEndPoint ipEndPoint, ProtocolType protocol)
        {
            if (protocol != ProtocolType.Udp)
                return false;

            if (ipEndPoint.AddressFamily == AddressFamily.InterNetwork)
            {
                return ipEndPoint.Address.Equals(IPAddress.Parse("255.255.255.255"));
            }

            return false;
        }

        /// <summary>
        /// Matches LDAP port 389 over UDP or TCP, and port 636 (LDAP over TLS) over TCP only. Any
        /// other protocol returns false.
        /// </summary>
        public static bool IsLDAP(IPEndPoint ipEndPoint,ProtocolType protocol)
        {
            try
            {
                if (protocol == ProtocolType.Udp)
                {
                    return ipEndPoint.Port == 389;
                }
                else if (protocol == ProtocolType.Tcp)
                {
                    return ipEndPoint.Port == 389 || ipEndPoint.Port == 636;
                }
            }
            catch(Exception e)
            {
                Log.Exception(e);
            }
            return false;
        }

        //https://stackoverflow.com/a/14979410
        private static bool CheckMask(IPAddress address, IPAddress mask, IPAddress target)
        {
            if (mask == null)
                return false;

            byte[] ba = address.GetAddressBytes();
            byte[] bm = mask.GetAddressBytes();
            byte[] bb = target.GetAddressBytes();

            // All three must have the same byte count, so an IPv4 mask never matches an IPv6
            // target.
            if (ba.Length != bm.Length || bm.Length != bb.Length)
                return false;

            for (int i = 0; i < ba.Length; i++)
            {
                int m = bm[i];
                int a = ba[i] & m;
                int b = bb[i] & m;
                if (a != b)
                    return false;
            }

            return true;
        }
        public static bool IsLocalIPv6(IPAddress address)
        {
            //https://stackoverflow.com/a/70990463
            bool status = false;
            // Input that is not IPv6 is reported on the console and returns false.
            if (address.AddressFamily != AddressFamily.InterNetworkV6)
            {
                Console.WriteLine($"The Given IP Address is Not a Valid IPv6 IP Address");
            }
            else
            {
                string ipaddr = address.ToString();
                // Takes the first non-empty colon group of the text form, which .NET writes in
                // lowercase hex. For example, fd12:3456::1 gives fd12, and a leading :: is skipped
                // because empty groups are dropped.
                string ipsubstr = ipaddr.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
                if (ipaddr == "::1")
                {
                    status = true;
                }
                //ipv6 site local IP
                else if (address.IsIPv6SiteLocal)
                {
                    status = true;
                }
                else if (ipsubstr.Length >= 4 && ipsubstr.Substring(0, 2) == "fc")
                {
                    status = true;
                }
                else if (ipsubstr.Length >= 4 && ipsubstr.Substring(0, 2) == "fd")
                {
                    status = true;
                }
                else if (ipsubstr == "fe80")
                {
                    status = true;
                }
                //100:: is a Discard-Only Address Block
                else if (ipsubstr == "100")
                {
                    status = true;
                }
                else
                {
                    status = false;
                }
            }
            return status;
        }

        public static bool IsValidIP(string ipAddress)
        {
            return IsValidIPV4(ipAddress) || IsValidIPV6(ipAddress);
        }
        public static bool IsValidIPV4(string ipAddress)
        {
            IPAddress parsedIPAddress;
            string strIP = ipAddress.Split(new char[] { '/', ':' })[0];
            bool b = false;
            if (IPAddress.TryParse(strIP, out parsedIPAddress))
            {
                b = parsedIPAddress.AddressFamily == AddressFamily.InterNetwork;
            }
            // TryParse also accepts short forms such as 10.1, so the regex also requires four
            // dotted decimal octets of 0–255 with no leading zeros. As a result, 10.1 returns
            // false.
            return b && Regex.IsMatch(strIP, @"^(([0-9]|[1-9][0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-5])\.){3}([0-9]|[1-9][0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-5])$");
        }
        public static bool IsValidIPV6(string ipAddress)
        {
            IPAddress parsedIPAddress;
            //Format -> FE80::3974:4a13:4521:d44a%16
            if (ipAddress.Contains("%"))
            {
                // The zone index after % is removed before parsing, because only the bare address
                // decides the family.
                if (IPAddress.TryParse(ipAddress.Substring(0, ipAddress.IndexOf("%")), out parsedIPAddress))
                {
                    return parsedIPAddress.AddressFamily == AddressFamily.InterNetworkV6;
                }
            }
            else
            {
                if (IPAddress.TryParse(ipAddress, out parsedIPAddress))
                {
                    return parsedIPAddress.AddressFamily == AddressFamily.InterNetworkV6;
                }
            }
            return false;
        }

        //https://stackoverflow.com/a/20972566
        //https://qawithexperts.com/questions/609/check-if-ip-address-is-in-the-same-subnet-as-another-c
        private static bool IsInIP4Subnet(uint ipAddressBits, IPAddress address, string subnetMask)
        {
            // ipAddressBits is the address as a host-order uint supplied by the caller. subnetMask
            // is either a single address, compared as exact text, or CIDR base/bits.
            try
            {
                if (address.AddressFamily != AddressFamily.InterNetwork)
                    return false;

                int index = subnetMask.IndexOf("/");
                if (index == -1)
                {
                    if (address.ToString() == subnetMask)
                        return true;

                    return false;
                }

                IPAddress baseAddress = IPAddress.Parse(subnetMask.Substring(0, index));

                if (baseAddress.AddressFamily != AddressFamily.InterNetwork)
                    return false;

                int ipMaskBits = int.Parse(subnetMask.Substring(index + 1));
                uint ipAddress = BitConverter.ToUInt32(baseAddress.GetAddressBytes().Reverse().ToArray(), 0);
                // A prefix of 0 is handled on its own because C# masks a uint shift count to five
                // bits, so << 32 would shift by 0 and give all ones. For /24 the mask is
                // 0xFFFFFFFF << 8 = 0xFFFFFF00.
                uint ipMask = ipMaskBits == 0 ? 0 : uint.MaxValue << (32 - ipMaskBits);

                return (ipAddress & ipMask) == (ipAddressBits & ipMask);
            }
            catch(Exception e)
            {
                // A base address or bit count that fails to parse is logged here and gives false.
                Log.Exception(e.Message + " - " + address + "; " + subnetMask,e);
            }
            return false;
        }
        //https://qawithexperts.com/questions/609/check-if-ip-address-is-in-the-same-subnet-as-another-c
        private static bool IsInIP6Subnet(BitArray ipAddressBits,IPAddress address, string subnetMask)
        {
            try
            {
                if (subnetMask.StartsWith("["))
                {
                    // A bracketed range like [fe80::/10] loses its first and last characters,
                    // giving fe80::/10.
                    subnetMask = subnetMask.Substring(1, subnetMask.Length - 2);
                }
                // The address is in the form 'remoteaddress/size'. Calculate remoteaddress and remotesize from this
                if (address.AddressFamily != AddressFamily.InterNetworkV6)
                    return false;
                int index = subnetMask.IndexOf("/");
                if (index == -1)
                {
                    if (address.ToString() == subnetMask)
                        return true;

                    return false;
                }

                IPAddress baseAddress = IPAddress.Parse(subnetMask.Substring(0, index));

                if (baseAddress.AddressFamily != AddressFamily.InterNetworkV6)
                    return false;

                int ipMaskBits = int.Parse(subnetMask.Substring(index + 1));

                if (baseAddress.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    // BitArray stores each byte least significant bit first, so prefix bit i,
                    // counted from the most significant bit, sits at index (i/8)*8 + 7 - i%8.
                    BitArray baseAddressbits = new BitArray(baseAddress.GetAddressBytes());
                    if (baseAddressbits.Length != ipAddressBits.Length)
                    {
                        // This is thrown inside the try, so it is logged and the method returns
                        // false.
                        throw new ArgumentException("Length of IP Address and Subnet Mask do not match.");
                    }

                    for (int i = 0; i < ipMaskBits; i++)
                    {
                        // Example: i = 0 maps to 7, the top bit of byte 0, and i = 9 maps to 8 + 7
                        // - 1 = 14, the second-highest bit of byte 1. A /0 prefix skips the loop
                        // and returns true.
                        int bit = (i / 8) * 8 + 7 - (i % 8);
                        if (ipAddressBits[bit] != baseAddressbits[bit])
                        {
                            return false;
                        }
                    }

                    return true;
                }
            }
            catch (Exception e)
            {
                Log.Exception(e.Message + " - " + address, e);
            }
            return false;

        }

        /// <summary>
        /// Checks an address against one range string, which is either a single address or CIDR
        /// notation. A null address, or a family other than IPv4 and IPv6, returns false.
        /// </summary>
        public static bool IsIPAddressInRange(IPAddress ipAddress, string ipRange)
        {
            // Check if we're dealing with IPv4 or IPv6
            // and get the equivalent bytes for testing.
            // To convert the IP address to uint use the 
            // BitConvertor, then to be able to correctly 
            // check the bytes we have to reverse the array 
            // as the conversion will be the wrong way around 
            // due to Endianness

            if (ipAddress != null)
            {
                if (ipAddress.AddressFamily == AddressFamily.InterNetwork)
                {
                    uint ipAddressBytes = BitConverter.ToUInt32(ipAddress.GetAddressBytes().Reverse().ToArray(), 0);

                    if (IsInIP4Subnet(ipAddressBytes, ipAddress, ipRange))
                    {
                        return true;
                    }
                }
                else if (ipAddress.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    // The BitArray holds the 16 address bytes for the bit-by-bit prefix walk in
                    // IsInIP6Subnet.
                    var bytes = new BitArray(ipAddress.GetAddressBytes());

                    if (IsInIP6Subnet(bytes, ipAddress, ipRange))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Any protocol other than TCP or UDP maps to Protocol.None.
        /// </summary>
        public static Protocol GetProtocol(ProtocolType driverProtocol)
        {
            if (driverProtocol == ProtocolType.Tcp)
                return Protocol.TCP;
            else if (driverProtocol == ProtocolType.Udp)
                return Protocol.UDP;

            return Protocol.None;
        }

        /// <summary>
        /// Reads proxy settings as JSON from Reg.ProxySetting and installs them as
        /// WebRequest.DefaultWebProxy. Requests created after that, including those from
        /// SendRequest, use it unless they set their own proxy. Empty settings or an empty Url
        /// return early and leave the current default proxy unchanged.
        /// </summary>
        public static void SetProxy()
        {
            try
            {
                if (String.IsNullOrEmpty(Reg.ProxySetting))
                {
                    return;
                }

                ProxySetting settings = JsonConvert.DeserializeObject<ProxySetting>(Reg.ProxySetting);
                if (String.IsNullOrEmpty(settings.Url))
                {
                    return;
                }
                // The bypass list is passed only when it is non-empty. WebProxy reads its entries
                // as regular expressions for hosts to reach directly.
                if (settings.BypassList == null || settings.BypassList.Length == 0)
                {
                    WebRequest.DefaultWebProxy = new WebProxy(new Uri(settings.Url), settings.BypassOnLocal);
                    Log.Error("Proxy set: Url:" + settings.Url + "; BypassOnLocal:" + settings.BypassOnLocal);
                }
                else
                {
                    WebRequest.DefaultWebProxy = new WebProxy(new Uri(settings.Url), settings.BypassOnLocal, settings.BypassList);
                    Log.Error("Proxy set: Url:" + settings.Url + "; BypassOnLocal:" + settings.BypassOnLocal + "; BypassList:" + String.Join(",", settings.BypassList));
                }
            }
            catch(Exception e)
            {
                // Bad JSON, a null result from deserializing, or an invalid Url end up here and
                // are logged, and the previous default proxy stays in effect.
                Log.Exception(e);
            }
        }
    }

}
