using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;

namespace PiLib.Accessor
{
    /// <summary>
    /// ネットワーク情報
    /// アドレス類はinterfacesファイル（address, netmask, gateway, dns-nameservers）から、
    /// MACアドレスとリンク速度は指定した名前のネットワークインタフェースから取得する
    /// </summary>
    public class NetworkInfo
    {
        private static readonly string noAddress = "0.0.0.0";
        private static readonly string arpFile = "/proc/net/arp";

        public string IpV4Address { get; private set; }
        public string NetMask { get; private set; }
        public string DefaultGateway { get; private set; }
        public string DnsServer { get; private set; }
        public string WebPort { get; private set; }
        /// <summary>
        /// インタフェースがない場合は全て0の6バイト
        /// </summary>
        public byte[] MacAddressBytes { get; private set; }
        /// <summary>
        /// MACアドレス 16進12桁
        /// </summary>
        public string MacAddr { get; private set; }
        /// <summary>
        /// リンク速度（例 100Mbps）。リンクダウン、インタフェースなしは空文字
        /// </summary>
        public string LinkSpeed { get; private set; }

        public NetworkInfo(string nic, string interfacesFile, string webPortFile)
        {
            IpV4Address = NetMask = DefaultGateway = DnsServer = noAddress;
            try
            {
                foreach (var line in File.ReadAllLines(interfacesFile))
                {
                    // Only the first value after the key is kept, so a dns-nameservers line
                    // listing two servers stores just the first; when a key appears twice, the
                    // later line wins.
                    var item = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (item.Length < 2)
                    {
                        continue;
                    }
                    switch (item[0])
                    {
                        case "address": IpV4Address = item[1]; break;
                        case "netmask": NetMask = item[1]; break;
                        case "gateway": DefaultGateway = item[1]; break;
                        case "dns-nameservers": DnsServer = item[1]; break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Values read before the failure stay, and the rest keep 0.0.0.0.
                Console.WriteLine(ex.Message);
            }

            WebPort = "80";
            try
            {
                // The whole trimmed file is taken as the port, so an empty file yields an empty
                // string rather than 80.
                WebPort = File.ReadAllText(webPortFile).Trim();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            MacAddressBytes = new byte[6];
            LinkSpeed = "";
            var device = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.Name == nic);
            if (device != null)
            {
                MacAddressBytes = device.GetPhysicalAddress().GetAddressBytes();
                if (device.OperationalStatus == OperationalStatus.Up)
                {
                    // Speed is in bits per second and is divided with integer division, so
                    // 100000000 becomes "100Mbps".
                    LinkSpeed = string.Format("{0}Mbps", device.Speed / 1000000);
                }
            }
            // BitConverter gives uppercase hex pairs joined by hyphens; the hyphens are removed so
            // that MacAddr matches the ARP comparison below.
            MacAddr = BitConverter.ToString(MacAddressBytes).Replace("-", "");
        }

        /// <summary>
        /// DNSサーバが設定されているか
        /// </summary>
        public bool isDnsServerEnable()
        {
            return DnsServer.Length > 0 && DnsServer != noAddress;
        }

        /// <summary>
        /// 自分のアドレスに別のホストが応答しているか（ARPテーブルに自分以外のMACで載っている）
        /// </summary>
        public bool isDupAddress
        {
            get
            {
                try
                {
                    // Skips the header line, then takes the first column as the IP and the fourth
                    // as the hardware address. Colons are stripped and letters uppercased so the
                    // address compares with MacAddr, and an all-zero hardware address does not
                    // count.
                    return File.ReadAllLines(arpFile).Skip(1)
                        .Select(line => line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                        .Any(item => item.Length >= 4 && item[0] == IpV4Address
                            && item[3].Replace(":", "").ToUpper() != MacAddr && item[3] != "00:00:00:00:00:00");
                }
                catch
                {
                    return false;
                }
            }
        }
    }
}
