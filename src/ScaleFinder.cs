using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace DigiSync {
public static class ScaleFinder {
    public class Adapter {
        public string Name = "";
        public string Ip = "";
        public string Mask = "";
        /// <summary>169.254.x.x: the card has a link but got no address from DHCP.</summary>
        public bool IsApipa { get { return Ip.StartsWith("169.254."); } }
    }

    /// <summary>The PC's network cards that are up, one entry for each IPv4 address.</summary>
    public static List<Adapter> LocalAdapters() {
        var list = new List<Adapter>();
        foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces()) {
            if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            foreach (UnicastIPAddressInformation ua in ni.GetIPProperties().UnicastAddresses) {
                if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                list.Add(new Adapter { Name = ni.Name, Ip = ua.Address.ToString(), Mask = ua.IPv4Mask == null ? "" : ua.IPv4Mask.ToString() });
            }
        }
        return list;
    }

    public static string DescribeAdapters(List<Adapter> adapters) {
        if (adapters.Count == 0) return "активных сетевых карт с IPv4 нет";
        return string.Join("; ", adapters.ConvertAll(a => a.Name + " " + a.Ip + (a.IsApipa ? " (без адреса)" : "")).ToArray());
    }

    /// <summary>The subnets of LocalAdapters as "a.b.c.".</summary>
    public static List<string> LocalSubnets() {
        var subnets = new List<string>();
        foreach (Adapter a in LocalAdapters()) {
            string s = a.Ip.Substring(0, a.Ip.LastIndexOf('.') + 1);
            if (!subnets.Contains(s)) subnets.Add(s);
        }
        return subnets;
    }

    /// <summary>
    /// Tries hosts 1..254 of each subnet "a.b.c" at once, on port 2000 (OPoS) and then on 2000 +
    /// the host's last byte (SPEC 135); a host that accepts either is a scale.
    /// </summary>
    public static List<ScaleInfo> Scan(List<string> subnets, Action<string> log, int timeoutMs) {
        var found = new List<ScaleInfo>();
        foreach (string subnet in subnets) {
            log("  Поиск в " + subnet + ".1–254...");
            var probes = new Task<int>[254];
            for (int host = 1; host <= 254; host++) probes[host - 1] = Probe(subnet + "." + host, host, timeoutMs);
            Task.WaitAll(probes);
            for (int host = 1; host <= 254; host++) {
                if (probes[host - 1].Result == 0) continue;
                found.Add(new ScaleInfo("DIGI", subnet + "." + host));
                log("  Весы " + subnet + "." + host + ", порт " + probes[host - 1].Result);
            }
        }
        return found;
    }

    /// <summary>The port that accepted, or 0.</summary>
    static async Task<int> Probe(string ip, int host, int timeoutMs) {
        foreach (int port in new[] { 2000, 2000 + host }) {
            using (var client = new TcpClient()) {
                Task connect = client.ConnectAsync(ip, port);
                if (await Task.WhenAny(connect, Task.Delay(timeoutMs)) == connect && client.Connected) return port;
            }
        }
        return 0;
    }
}
}
