/*
 * Holds one router's connection settings and works out how to reach it. EndpointView swaps in the
 * remote host and ports when remote use is on and ready, while Candidates builds an ordered,
 * de-duplicated address list that MatchesHost checks against. SystemResource turns raw memory and
 * traffic counts into clamped percentages and readable text, and MikrotikException carries an
 * error message.
 */
using System;
using System.Collections.Generic;

namespace TorsaTor
{
    public class RouterConfig
    {
        public string Id = System.Guid.NewGuid().ToString();
        public string Name = "";
        public string Host = "";
        public int Port = 80;
        public string User = "admin";
        public string Password = "";
        public string Sn = "";
        public string SetupMethod = "";
        public List<string> Alts = new List<string>();

        public string RemoteHost = "";
        public string AgentToken = "";
        public string Ddns = "";
        public int RemoteRestPort;
        public int RemoteFtpPort;        // พอร์ต FTP ภายนอก
        public int RemoteWinboxPort;     // พอร์ต Winbox ภายนอก
        public bool RemoteRevoked;
        public bool PwPending;

        public bool UseHttps;
        public bool UseRemote;

        public string Endpoint
        {
            get { return (UseHttps ? "https" : "http") + "://" + Host + ":" + Port; }
        }

        public bool RemoteReady
        {
            // A zero RemoteRestPort, the default, counts as not ready even when RemoteHost is set.
            get { return !string.IsNullOrEmpty(RemoteHost) && RemoteRestPort > 0; }
        }

        /// <summary>
        /// Edits a Clone so the stored config keeps its local Host and Port, but returns this
        /// itself when remote is off or not ready, so callers must not change the result.
        /// </summary>
        public RouterConfig EndpointView()
        {
            if (UseRemote && RemoteReady)
            {
                var v = Clone();
                v.Host = RemoteHost;
                v.Port = RemoteRestPort;
                // Without a remote FTP port the clone keeps the local FtpPort.
                if (RemoteFtpPort > 0) v.FtpPort = RemoteFtpPort;
                return v;
            }
            return this;
        }
        public int FtpPort = 21;

        public const string MGMT_GW     = "192.168.8.1";
        public const string HOTSPOT_GW  = "172.21.10.1";
        public const string VLAN_MGMT_GW   = "10.102.0.1";
        public const string VLAN_HOTSPOT_GW = "10.100.0.1";

        public List<string> Candidates()
        {
            var c = new List<string>();
            if (!string.IsNullOrEmpty(Host)) c.Add(Host);
            foreach (var a in Alts) if (!string.IsNullOrEmpty(a)) c.Add(a);
            c.Add(System.Configuration.ConfigurationManager.AppSettings["MgmtGw"] ?? MGMT_GW);
            c.Add(System.Configuration.ConfigurationManager.AppSettings["HotspotGw"] ?? HOTSPOT_GW);
            c.Add(System.Configuration.ConfigurationManager.AppSettings["VlanMgmtGw"] ?? VLAN_MGMT_GW);
            c.Add(System.Configuration.ConfigurationManager.AppSettings["VlanHotspotGw"] ?? VLAN_HOTSPOT_GW);

            var uniq = new List<string>();
            foreach (var x in c) if (!uniq.Contains(x)) uniq.Add(x);
            return uniq;
        }

        /// <summary>
        /// Rebuilds the list on every call and compares with exact, case-sensitive equality, so the
        /// gateway addresses match even when Host is empty.
        /// </summary>
        public bool MatchesHost(string h)
        {
            foreach (var c in Candidates()) if (c == h) return true;
            return false;
        }

        public RouterConfig Clone()
        {
            // MemberwiseClone shares the Alts list, so it is replaced to keep edits to the copy's
            // alternates out of the original.
            var c = (RouterConfig)this.MemberwiseClone();
            c.Alts = new List<string>(Alts);
            return c;
        }

        public override string ToString()
        {
            return (string.IsNullOrEmpty(Name) ? Host : Name) + "  (" + Host + ":" + Port + ")";
        }
    }

    public class SystemResource
    {
        public string Uptime = "—";
        public string BoardName = "MikroTik";
        public string Version = "—";
        public int CpuLoad;
        public long FreeMemory;
        public long TotalMemory;

        public long UsedMemory
        {
            // Clamped to zero when FreeMemory exceeds TotalMemory.
            get { var u = TotalMemory - FreeMemory; return u < 0 ? 0 : u; }
        }

        public int UsedPercent
        {
            get
            {
                if (TotalMemory <= 0) return 0;
                // Integer division rounds down: total 1000 and free 250 give used 750, so 75.
                long p = UsedMemory * 100 / TotalMemory;
                return (int)(p < 0 ? 0 : p > 100 ? 100 : p);
            }
        }

        public static string FormatBytes(long bytes)
        {
            if (bytes <= 0) return "0 B";
            double b = bytes;
            string[] u = { "B", "KB", "MB", "GB", "TB" };
            int i = 0;
            // Steps by 1024 and stops at TB: 1536 gives 1.5 KB, while values under 1024 print as
            // whole bytes.
            while (b >= 1024 && i < u.Length - 1) { b /= 1024; i++; }
            return i == 0 ? ((long)b) + " " + u[i] : b.ToString("0.#") + " " + u[i];
        }

        // รับเป็น byte → แสดงเป็นบิต (bps/Kbps/Mbps/Gbps)
        public static string FormatMbps(long bytes)
        {
            // Steps by 1000 after multiplying by 8: 1500 bytes give 12000 bits, shown as 12 Kbps.
            double bits = (double)bytes * 8.0;
            if (bits < 1000) return bits.ToString("0") + " bps";
            double kbps = bits / 1000.0;
            if (kbps < 1000) return kbps.ToString("0.#") + " Kbps";
            double mbps = kbps / 1000.0;
            if (mbps < 1000) return mbps.ToString("0.##") + " Mbps";
            return (mbps / 1000.0).ToString("0.##") + " Gbps";
        }
    }

    public class MikrotikException : Exception
    {
        public MikrotikException(string message) : base(message) { }
    }
}
