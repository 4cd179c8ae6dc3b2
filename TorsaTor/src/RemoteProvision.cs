using System;
using System.Text;
using System.IO;

namespace TorsaTor {
	// Enables / disables Remote Access from the desktop app.
	//
	// The desktop signs in with the Cloud account, asks the cloud for a hub endpoint and
	// connects the router to the hub over WireGuard.
	//
	// A remote route is always WireGuard: set up the local `tp-remote` client interface,
	// register its public key with the account's hub, and record the route on the router.
	// Disabling removes the interface and the hub peer.
	public static class RemoteProvision {
		public const string IFACE = "tp-remote";

		static string StoreDir() {
			string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorsaTor");
			try { if (!Directory.Exists(dir)) { Directory.CreateDirectory(dir); } } catch { }
			return dir;
		}
		static string StoreFile() { return Path.Combine(StoreDir(), "hub.json"); }

		public const string OK = "Remote: connected to the cloud";

		public static void SaveHub(string host, int port) {
			if (string.IsNullOrEmpty(host)) { return; }
			try {
				// A non-positive port is stored as the default, so the file never records port 0.
				string j = "{\"host\":\"" + Json.Escape(host) + "\",\"port\":" + (port > 0 ? port : HUB_PORT_DEFAULT) + "}";
				File.WriteAllText(StoreFile(), j, Encoding.UTF8);
			} catch { }
		}

		const string HUB_HOST_DEFAULT = "203.0.113.16";   // default cloud-hub address
		const int    HUB_PORT_DEFAULT = 51821;

		public static string HubHost() {
			try {
				string f = StoreFile();
				if (File.Exists(f)) {
					object o = Json.Parse(File.ReadAllText(f, Encoding.UTF8));
					// An empty or missing host in the file falls through to the default, as does
					// any read or parse error.
					string h = Json.S(o, "host", "");
					if (h.Length > 0) { return h; }
				}
			} catch { }
			return System.Configuration.ConfigurationManager.AppSettings["HubHost"] ?? HUB_HOST_DEFAULT;
		}

		// Enable remote access; returns the route. Throws on failure (no account, no
		// WireGuard, cloud refusal, RouterOS error).
		public static RouterConfig Enable(RouterConfig router, RouterConfig record, bool detectPort) {
			// With no separate record, the live router config is also the one copied into the
			// returned route.
			if (record == null) { record = router; }
			// Revoked by a transfer: this machine must not register a route.
			if (record.RemoteRevoked || router.RemoteRevoked) { throw new Exception("This router was transferred to another account. Delete it and re-add to use it here."); }
			// Called for its side effect of establishing the active identity before a token is
			// requested.
			AccountStore.Uid();   // active identity: Cloud signed in, or a local account
			string token = AccountStore.FreshToken();
			if (string.IsNullOrEmpty(token)) { throw new Exception("Not signed in - sign in to enable Remote Access."); }

			MikrotikClient mt = new MikrotikClient(router);
			// 13231 is the listen port given for the tunnel interface; an empty public key is
			// taken to mean WireGuard is unavailable.
			string pub = mt.EnsureRemoteInterface(IFACE, 13231);
			if (string.IsNullOrEmpty(pub)) { throw new Exception("This router has no WireGuard support (RouterOS v7 required)."); }

			// The stored REST port, or the live one when detection is asked for and succeeds.
			int rest = record.Port;
			if (detectPort) {
				int live = 0;
				try { live = mt.WebRestPort(); } catch { }
				// Detection failure or a non-positive result keeps the stored port rather than
				// aborting.
				if (live > 0) { rest = live; }
			}

			CloudDb.RemoteRouteResult rt = CloudDb.EnableRemote(token, router.Id, pub, router.Sn, rest);
			if (!rt.Ok) { throw new Exception(rt.Error.Length > 0 ? rt.Error : "The cloud did not return a valid remote route."); }
			// All four fields are needed to build the tunnel and mapping; a partial answer is
			// rejected even when Ok is true.
			if (string.IsNullOrEmpty(rt.HubHost) || string.IsNullOrEmpty(rt.HubPub) || string.IsNullOrEmpty(rt.TunnelIp) || rt.RestPort <= 0) { throw new Exception("The cloud did not return a valid remote route."); }

			mt.SetupRemote(rt.HubHost, rt.HubPort, rt.HubPub, rt.TunnelIp, IFACE, rt.TunnelNet, rt.TunnelPrefix);
			mt.EnsureRemoteRestRedirect(IFACE, rest);
			// Persisted only after the router side succeeded, so HubHost() reflects a hub actually
			// in use.
			SaveHub(rt.HubHost, rt.HubPort);

			// Stamp the ports the cloud actually mapped and pin the remote endpoint.
			RouterConfig c = record.Clone();
			c.RemoteHost = rt.HubHost;
			c.RemoteRestPort = rt.RestPort;
			c.RemoteFtpPort = rt.FtpPort;
			c.RemoteWinboxPort = rt.WinboxPort;
			c.UseRemote = true;
			// Keep the LAN host off the hub address: fall back to the first other alternate.
			if (c.Host == rt.HubHost) {
				string alt = null;
				foreach (string a in c.Alts) {
					if (!string.IsNullOrEmpty(a) && a != rt.HubHost) { alt = a; break; }
				}
				if (alt != null) { c.Host = alt; }
			}
			return c;
		}

		// Disable remote access.
		public static void Disable(RouterConfig router) {
			// Each half is attempted independently and failures are swallowed, so a dead router
			// still gets its cloud peer removed and vice versa.
			try { new MikrotikClient(router).RemoveRemote(IFACE); } catch { }
			try {
				string token = AccountStore.FreshToken();
				if (!string.IsNullOrEmpty(token)) { CloudDb.DisableRemote(token, router.Id); }
			} catch { }
		}

		// Is the local tunnel operational right now?
		public static bool Online(RouterConfig router) {
			// Any error while querying counts as not up.
			try { return new MikrotikClient(router).RemoteTunnelUp(IFACE); } catch { return false; }
		}
		public static bool Configured(RouterConfig router) {
			try { return new MikrotikClient(router).RemoteConfigured(IFACE); } catch { return false; }
		}
	}
}
