using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace TorsaTor
{
  // ---- LAN discovery via MNDP (MikroTik Neighbor Discovery Protocol) ----------
  // Routers broadcast presence on UDP/5678. We send a 4-byte probe to every
  // directly-connected IPv4 network's broadcast address and parse the replies as
  // TLVs {type:uint16 BE, len:uint16 BE, value}, starting at the MAC TLV.
  // Type 1 = MAC, 2 and 5 = identity, 7 = RouterOS version, 8 = platform,
  // 10 = uptime, 12 = board name, 17 = IPv4. Replies are deduplicated by MAC.
  public static class RouterScanner
  {
    /// <summary>
    /// MNDP replies arrive on this port, so binding it locally is what lets broadcast answers reach
    /// the socket; the probes are sent to the same port.
    /// </summary>
    private const int MNDP_PORT = 5678;

    private const int T_MAC = 1, T_IDENTITY = 2, T_IDENTITY5 = 5, T_VERSION = 7,
                      T_PLATFORM = 8, T_UPTIME = 10, T_BOARD = 12, T_IPV4 = 17;

    /// <summary>
    /// The probe content is never inspected by this code; only its length is passed to Send.
    /// </summary>
    private static readonly byte[] MNDP_PROBE = new byte[4]; // 4 zero bytes

    // Broadcast for `timeoutMs` and return every distinct router that answered,
    // sorted by identity. Never throws — an unreachable network yields empty list.
    public static List<DiscoveredRouter> Scan(int timeoutMs)
    {
      Dictionary<string, DiscoveredRouter> byMac
        = new Dictionary<string, DiscoveredRouter>(StringComparer.OrdinalIgnoreCase);

      UdpClient udp = null;
      try
      {
        // Binding the fixed port fails if another program already holds it; the ephemeral fallback
        // still sends probes but only sees replies addressed back to that source port.
        try { udp = new UdpClient(MNDP_PORT); }
        catch { udp = new UdpClient(); } // fall back to an ephemeral source port
        try { udp.EnableBroadcast = true; } catch { }
        // Receive blocks at most 700 ms so the loop can resend and recheck the deadline; keep this
        // above the 600 ms resend interval or probes go out every pass.
        try { udp.Client.ReceiveTimeout = 700; } catch { }

        List<IPAddress> targets = BroadcastTargets();
        long deadline = NowMs() + timeoutMs;
        // Starting at zero makes the first pass send immediately, since now minus zero always
        // exceeds 600.
        long lastSend = 0;

        while (NowMs() < deadline)
        {
          // (re)broadcast probes every ~600 ms while we keep listening
          long now = NowMs();
          if (now - lastSend >= 600)
          {
            for (int i = 0; i < targets.Count; i++)
            {
              try { udp.Send(MNDP_PROBE, MNDP_PROBE.Length, new IPEndPoint(targets[i], MNDP_PORT)); }
              catch { /* that target may be unreachable — skip it */ }
            }
            lastSend = now;
          }

          try
          {
            IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
            byte[] pkt = udp.Receive(ref remote);
            DiscoveredRouter r = Parse(pkt, pkt.Length);
            // A router without a MAC cannot be deduplicated, so it is dropped.
            if (r == null || r.Mac.Length == 0) continue;
            string key = r.Mac.ToUpperInvariant();
            DiscoveredRouter existing;
            // A later reply replaces the stored one only when the stored entry had no IPv4 address
            // and the new one does; otherwise the first answer per MAC wins.
            if (!byMac.TryGetValue(key, out existing) || (existing.Ip.Length == 0 && r.Ip.Length > 0))
              byMac[key] = r;
          }
          catch (SocketException) { /* receive timeout — just resend on the next loop pass */ }
          catch (Exception) { /* one bad datagram shouldn't kill the scan */ }
        }
      }
      catch
      {
        // Socket setup failed entirely — nothing to add.
      }
      finally
      {
        try { if (udp != null) udp.Close(); } catch { }
      }

      List<DiscoveredRouter> list = new List<DiscoveredRouter>(byMac.Values);
      // Identity is never empty for parsed routers because it falls back to the MAC, so every
      // entry has a sort key.
      list.Sort(delegate(DiscoveredRouter a, DiscoveredRouter b) { return string.Compare(a.Identity, b.Identity, StringComparison.OrdinalIgnoreCase); });
      return list;
    }

    private static long NowMs()
    {
      // Milliseconds since the Unix epoch from wall-clock time; a clock change during a scan
      // shifts the deadline with it.
      return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
    }

    // The limited broadcast plus every directly-connected IPv4 network's
    // directed broadcast address.
    private static List<IPAddress> BroadcastTargets()
    {
      List<IPAddress> targets = new List<IPAddress>();
      try { targets.Add(IPAddress.Parse(System.Configuration.ConfigurationManager.AppSettings["ScanBroadcast"] ?? "255.255.255.255")); } catch { }

      try
      {
        foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
        {
          if (nic.OperationalStatus != OperationalStatus.Up) continue;
          if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
          IPInterfaceProperties ipProps = nic.GetIPProperties();
          UnicastIPAddressInformationCollection addrs = ipProps.UnicastAddresses;
          for (int i = 0; i < addrs.Count; i++)
          {
            if (addrs[i].Address.AddressFamily != AddressFamily.InterNetwork) continue; // IPv4 only
            // Interfaces without an IPv4 mask cannot yield a directed broadcast, so they
            // contribute nothing.
            if (addrs[i].IPv4Mask == null) continue;
            IPAddress directed = BroadcastOf(addrs[i].Address, addrs[i].IPv4Mask);
            // Contains compares addresses by value, so two NICs on the same subnet add that
            // broadcast only once.
            if (directed != null && !targets.Contains(directed)) targets.Add(directed);
          }
        }
      }
      catch
      {
        // NetworkInterface enumeration can fail (no network stack at all) — the
        // limited broadcast we already added is still better than nothing.
      }

      return targets;
    }

    // address | ~mask, byte by byte — the directed-broadcast of addr/mask.
    private static IPAddress BroadcastOf(IPAddress addr, IPAddress mask)
    {
      try
      {
        byte[] a = addr.GetAddressBytes();
        byte[] m = mask.GetAddressBytes();
        if (a.Length != 4 || m.Length != 4) return null;
        byte[] b = new byte[4];
        for (int i = 0; i < 4; i++) b[i] = (byte)(a[i] | (byte)~m[i]);
        return new IPAddress(b);
      }
      catch { return null; }
    }

    // Parse one MNDP reply as {type uint16 BE, len uint16 BE, value} TLVs.
    // Returns null if no MAC TLV.
    private static DiscoveredRouter Parse(byte[] data, int len)
    {
      // Parsing starts at the MAC TLV (type 1, length 6), which serves as the
      // sync anchor for the TLV stream.
      int macAnchor = IndexOfMacTlv(data, len);
      // Bytes before the first 00 01 00 06 are skipped, so a reply without a 6-byte MAC TLV yields
      // no router.
      if (macAnchor < 0) return null;

      string mac = "", identity = "", identity5 = "", version = "", platform = "",
             board = "", ip = "";
      long uptime = 0;

      int off = macAnchor;
      while (off + 4 <= len)
      {
        int type = (data[off] << 8) | data[off + 1];
        int tlen = (data[off + 2] << 8) | data[off + 3];
        off += 4;
        // A length running past the datagram ends parsing but keeps fields already read; tlen is
        // at most 65535 and never negative here.
        if (tlen < 0 || off + tlen > len) break; // malformed/truncated — keep what we have
        byte[] v = new byte[tlen];
        Array.Copy(data, off, v, 0, tlen);
        off += tlen;

        switch (type)
        {
          // A MAC TLV of another length is ignored, leaving mac empty unless a later valid one
          // appears.
          case T_MAC:       if (tlen == 6) mac = MacString(v); break;
          case T_IDENTITY:  identity = Str(v); break;
          case T_IDENTITY5: identity5 = Str(v); break;
          case T_VERSION:   version = Str(v); break;
          case T_PLATFORM:  platform = Str(v); break;
          case T_BOARD:     board = Str(v); break;
          case T_UPTIME:    if (tlen == 4) uptime = LeU32(v); break;
          case T_IPV4:
            // Only the first non-zero IPv4 TLV is kept; later ones are ignored.
            if (tlen == 4 && ip.Length == 0)
            {
              string dotted = Ipv4(v);
              if (dotted != "0.0.0.0") ip = dotted; // 0.0.0.0 means "sender didn't say"
            }
            break;
        }
      }

      // Guards against the anchor match not actually being read as a MAC TLV.
      if (mac.Length == 0) return null;

      DiscoveredRouter r = new DiscoveredRouter();
      r.Mac = mac;
      r.Ip = ip;
      // Display name falls back from identity to type-5 identity, then board name, then the MAC
      // itself.
      r.Identity = FirstNonEmpty(identity, identity5, board, mac);
      r.Version = version;
      r.Platform = platform.Length > 0 ? platform : "MikroTik";
      r.Board = board;
      r.UptimeSec = uptime;
      return r;
    }

    private static int IndexOfMacTlv(byte[] data, int len)
    {
      for (int i = 0; i + 4 <= len; i++)
      {
        // Matches the big-endian header of type 1 with length 6.
        if (data[i] == 0x00 && data[i + 1] == 0x01 && data[i + 2] == 0x00 && data[i + 3] == 0x06)
          return i;
      }
      return -1;
    }

    private static string FirstNonEmpty(params string[] vals)
    {
      for (int i = 0; i < vals.Length; i++)
        if (!string.IsNullOrEmpty(vals[i])) return vals[i];
      return "";
    }

    private static string Str(byte[] v)
    {
      // Trim runs before TrimEnd, so whitespace left in front of trailing NULs survives.
      return System.Text.Encoding.UTF8.GetString(v).Trim().TrimEnd('\0');
    }

    private static string MacString(byte[] v)
    {
      System.Text.StringBuilder sb = new System.Text.StringBuilder();
      for (int i = 0; i < v.Length; i++)
      {
        if (i > 0) sb.Append(':');
        sb.Append(v[i].ToString("X2"));
      }
      return sb.ToString();
    }

    private static string Ipv4(byte[] v)
    {
      return v[0] + "." + v[1] + "." + v[2] + "." + v[3];
    }

    // A 4-byte little-endian unsigned integer (MNDP encodes uptime that way).
    private static long LeU32(byte[] v)
    {
      // Example: bytes 10 0E 00 00 give 0x0E10 = 3600 seconds.
      return (long)v[0]
           | ((long)v[1] << 8)
           | ((long)v[2] << 16)
           | ((long)v[3] << 24);
    }
  }
}
