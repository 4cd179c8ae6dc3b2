using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Security.Policy;

namespace TorsaTor {

	public static class OneClickRunner {

		public class InstallResult {
			public List<string> Lines = new List<string>();
			public string AdminCode = "";
			public string AdminError = "";
		}

		public class JobResult {
			public bool Success;
			public RouterConfig UpdatedRemote;
			public int UpdatedPort;
			public string Error = "";
			public string AdminCode = "";
			public string UpdatedHost = "";
		}

		// Full one-click setup: scripts, portal, remote access, then the network template.
		public static JobResult RunJob(RouterConfig router, bool vlan, Action<int, string> onStep, Action<string> onLog) {
			JobResult res = new JobResult();
			// No-op callbacks let the job run headless without null checks at every step.
			Action<int, string> step = onStep != null ? onStep : (p, t) => { };
			Action<string> log = onLog != null ? onLog : s => { };
			try {
				step(8, "Checking login…");
				log("• Connecting to " + router.Endpoint + " …");
				MikrotikClient c = new MikrotikClient(router);
				string name = c.TestConnection();
				int live = -1;
				// The live REST port is informational only; -1 means it could not be read.
				try { live = c.WebRestPort(); } catch { }
				log("  ✓ Connected to \"" + name + "\"" + (live > 0 ? "  (live REST :" + live + ")" : ""));

				step(25, "Reading interface layout…");
				List<string> eth = new List<string>();
				List<string> radios = new List<string>();
				try { eth = c.EthernetPorts(); } catch { }
				try { radios = c.WirelessPorts(); } catch { }
				string wan = null;
				try { wan = c.WanInterface(); } catch { }
				log("  – Ports: " + (eth.Count == 0 ? "(default)" : string.Join(", ", eth.ToArray())) + (radios.Count == 0 ? "" : "  radios: " + string.Join(", ", radios.ToArray())));
				log("  – Layout: " + (vlan ? "VLAN (100/101/102)" : "Flat bridges") + (string.IsNullOrEmpty(wan) ? "" : "  WAN=" + wan));

				step(35, "Installing scripts…");
				log("• Installing router automation …");
				try {
					// Script and portal failures are logged but do not abort the job; only
					// connection and template errors fail it.
					InstallResult sres = InstallScripts(c, router, null);
					foreach (string ln in sres.Lines) { log("  – " + ln); }
					res.AdminCode = sres.AdminCode;
				} catch (Exception se) { log("  ! script: " + se.Message); }

				step(55, "Uploading portal template…");
				log("• Uploading hotspot portal …");
				try {
					foreach (string ln in InstallPortal(c, router, null)) { log("  – " + ln); }
				} catch (FtpException fe) { log("  ! portal: " + fe.Message); }
				catch (Exception pe) { log("  ! portal: " + pe.Message); }

				step(72, "Remote access (cloud)…");
				log("• Remote access (WireGuard → cloud hub) …");
				bool remoteOk = false;
				// Two attempts at most; the second failure is logged and the job continues without
				// remote access.
				for (int attempt = 1; attempt <= 2; attempt++) {
					try {
						RouterConfig rec = router.Clone();
						// The route is recorded with REST port 87, matching UpdatedPort set after
						// the template, since the router's addressing changes once
						// ProvisionOneClick runs.
						rec.Port = RouterProvision.WWW_PORT;
						res.UpdatedRemote = RemoteProvision.Enable(router, rec, false);
						remoteOk = true;
						log("  – Remote: installed ✓");
						break;
					} catch (Exception re) {
						if (attempt < 2) { log("  ! remote (try " + attempt + "): " + re.Message + " - retry…"); }
						else { log("  ! remote: " + re.Message); }
					}
				}
				if (remoteOk) {
					log(RemoteProvision.Online(router) ? "  – Remote: tunnel UP ✓" : "  – Remote: configured (awaiting cloud handshake)");
				}

				step(88, "Pushing network config…");
				log("• Applying OneClick template …");
				// Runs last because applying the template reconfigures the router and may cut this
				// connection, so later steps could not reach it.
				foreach (string ln in c.ProvisionOneClick(vlan)) { log("  – " + ln); }
				log("  ✓ Template applied. The router is reconfiguring; your link may drop now — that is expected.");
				// The management host moves to the gateway of the new layout, which depends on
				// whether VLANs were chosen.
				res.UpdatedHost = RouterProvision.MgmtGateway(vlan);
				res.UpdatedPort = RouterProvision.WWW_PORT;

				step(100, "Done");
				log("• Finished ✓");
				if (res.AdminCode.Length > 0) { log("• Admin login voucher: " + res.AdminCode + "  (note it down)"); }
				res.Success = true;
			} catch (Exception ex) {
				log("• Failed: " + ex.Message);
				res.Success = false;
				res.Error = ex.Message;
			}
			return res;
		}

		private static Assembly Asm { get { return Assembly.GetExecutingAssembly(); } }

		// A bundled router script, read from the embedded resources.
		public static string Script(string file) {
			// Throws rather than returning empty so a packaging mistake cannot install blank
			// scripts.
			using (Stream s = Asm.GetManifestResourceStream("scripts/" + file)) {
				if (s == null) { throw new Exception("bundled script missing: " + file); }
				using (StreamReader r = new StreamReader(s, Encoding.UTF8)) {
					return r.ReadToEnd();
				}
			}
		}

		// The router's agent token from the cloud, else the stored one, else "".
		public static string AgentToken(RouterConfig cfg) {
			try {
				string uid = AccountStore.Uid();
				string token = AccountStore.FreshToken();
				if (!string.IsNullOrEmpty(uid) && !string.IsNullOrEmpty(token)) {
					string agent = CloudDb.RouterAgentToken(token, uid, cfg.Id);
					if (!string.IsNullOrEmpty(agent)) { return agent; }
				}
			} catch { }
			// Cloud lookup failures fall back silently to the stored token; a null stored token
			// becomes "".
			if (cfg.AgentToken != null) { return cfg.AgentToken; }
			return "";
		}

		public static InstallResult InstallScripts(MikrotikClient c, RouterConfig cfg, List<string> profiles) {
			InstallResult res = new InstallResult();
			string agent = AgentToken(cfg);
			List<string> lines = c.InstallExpiryAutomation("Asia/Yangon", "pool.ntp.org",
				Script("nstp_expire.rsc"), Script("nstp_login.rsc"), Script("nstp_clock.rsc"), Script("nstp_push.rsc"),
				CloudDb.BackendUrl(), "YOUR_FIREBASE_API_KEY", agent, profiles);
			foreach (string ln in lines) { res.Lines.Add(ln); }
			try {
				// The admin voucher is best-effort: an empty code or an exception is recorded in
				// AdminError and the line list, never thrown.
				string code = c.CreateAdminVoucher();
				if (!string.IsNullOrEmpty(code)) {
					res.AdminCode = code;
					res.Lines.Add("Admin voucher → " + code);
				} else {
					res.AdminError = "no free admin code";
					res.Lines.Add("Admin voucher: could not create (codes exhausted)");
				}
			} catch (Exception ex) {
				res.AdminError = ex.Message;
				res.Lines.Add("Admin voucher: " + ex.Message);
			}
			return res;
		}

		public static List<string> InstallPortal(MikrotikClient c, RouterConfig live, PortalDesign design) {
			List<string> lines;
			// Directory preparation may fail without stopping the upload; its lines are then
			// simply absent.
			try { lines = c.PreparePortalDir(); } catch { lines = new List<string>(); }
			// A null design means the saved design is used.
			PortalDesign d = design == null ? PortalDesign.Load() : design;
			Dictionary<string, byte[]> files = TemplateInstaller.BuildFiles(d, null);
			return TemplateInstaller.Upload(live, lines, files);
		}
	}

	/// <summary>
	/// Reinstalls scripts and portal only; unlike RunJob it leaves network configuration and remote
	/// access alone.
	/// </summary>
	public class ScriptInstallForm : SDialog {
		public bool Success;
		private readonly RouterConfig router;
		private Label status, note;
		private ProgressRing ring;
		private TextBox log;
		private Button close;
		private bool _done;
		public string AdminCode = "";

		private readonly List<string> lines = new List<string>();

		public ScriptInstallForm(RouterConfig router) : base("Install scripts & portal", router.Name + "   ·   " + router.Endpoint, 520, 680) {
			this.router = router;
			int x = Theme.Sp(24f), w = ClientSize.Width - 2 * x;

			// status card
			Panel st = Card(x, Theme.Sp(24f), w, Theme.Sp(296f));
			int RS = Theme.Sp(150f); ring = new ProgressRing(); ring.SetBounds((st.Width - RS) / 2, Theme.Sp(28f), RS, RS); st.Controls.Add(ring); status = new Label(); status.Text = "Preparing…"; status.Font = Theme.FB(15f); status.ForeColor = Theme.Text; status.TextAlign = System.Drawing.ContentAlignment.MiddleCenter; status.SetBounds(Theme.Sp(22f), Theme.Sp(222f), st.Width - Theme.Sp(44f), Theme.Sp(48f)); st.Controls.Add(status); note = new Label(); note.Text = "Self-heal — reinstalls the automation without touching the network config."; note.Font = Theme.F(10.5f); note.ForeColor = Theme.Text3; note.TextAlign = System.Drawing.ContentAlignment.MiddleCenter; note.SetBounds(Theme.Sp(22f), Theme.Sp(274f), st.Width - Theme.Sp(44f), Theme.Sp(22f)); st.Controls.Add(note); SBody.Controls.Add(st);

			// log card
			Panel lg = Card(x, Theme.Sp(336f), w, Theme.Sp(184f));
			Label lt = new Label(); lt.Text = "Activity"; lt.Font = Theme.FB(12f); lt.ForeColor = Theme.Text; lt.SetBounds(Theme.Sp(16f), Theme.Sp(12f), Theme.Sp(200f), Theme.Sp(22f)); lg.Controls.Add(lt);
			log = new TextBox(); log.Multiline = true; log.ReadOnly = true; log.ScrollBars = ScrollBars.Vertical; log.BackColor = Theme.BlueSoft; log.ForeColor = Theme.Text; log.BorderStyle = BorderStyle.FixedSingle; log.Font = Theme.F(9f); log.TabStop = false; log.SetBounds(Theme.Sp(14f), Theme.Sp(40f), lg.Width - Theme.Sp(28f), lg.Height - Theme.Sp(54f)); lg.Controls.Add(log);
			SBody.Controls.Add(lg);

			close = SUi.Btn("Close", true, x, Theme.Sp(536f), w, Theme.Sp(46f));
			close.Enabled = false;
			close.Click += delegate { Close(); };
			SBody.Controls.Add(close);
		}

		private Panel Card(int x, int y, int w, int h) {
			Panel p = new Panel();
			p.SetBounds(x, y, w, h);
			p.BackColor = Theme.White;
			p.Paint += delegate(object s, PaintEventArgs e) {
				Theme.SetAA(e.Graphics);
				int ins; RectangleF r = Theme.CardInset(p.Width, p.Height, out ins);
				if (ins > 0) { Theme.Shadow(e.Graphics, r, Theme.Spf(16f), 2); }
				using (SolidBrush b = new SolidBrush(Theme.White)) { Theme.FillRounded(e.Graphics, r, Theme.Spf(16f), b); }
				using (Pen pen = new Pen(Theme.Line)) { Theme.DrawRounded(e.Graphics, r, Theme.Spf(16f), pen); }
			};
			return p;
		}

		protected override void OnShown(EventArgs e) {
			base.OnShown(e);
			// Work runs on a pool thread so the dialog stays responsive; all control updates go
			// through Ui.
			System.Threading.ThreadPool.QueueUserWorkItem(delegate { Run(); });
		}

		/// <summary>
		/// The full buffer is rebuilt each time so the text box always matches the list, then
		/// scrolled to the end.
		/// </summary>
		private void Append(string line) {
			lines.Add(line);
			Ui(delegate {
				log.Text = string.Join("\r\n", lines.ToArray());
				log.SelectionStart = log.TextLength;
				log.ScrollToCaret();
			});
		}

		private void SetStep(int percent, string text) {
			Ui(delegate { ring.Percent = percent; status.Text = text; });
		}

		private void Run() {
			try {
				SetStep(10, "Checking login…");
				Append("• Connecting to " + router.Endpoint + " …");
				MikrotikClient c = new MikrotikClient(router);
				string name = c.TestConnection();
				Append("  ✓ Connected to \"" + name + "\"");

				SetStep(35, "Installing scripts…");
				Append("• Installing router automation …");
				// Unlike RunJob, a script failure here aborts the whole install.
				OneClickRunner.InstallResult sres = OneClickRunner.InstallScripts(c, router, null);
				foreach (string ln in sres.Lines) { Append("  – " + ln); }
				AdminCode = sres.AdminCode;

				SetStep(70, "Uploading portal template…");
				Append("• Uploading hotspot portal …");
				try {
					foreach (string ln in OneClickRunner.InstallPortal(c, router, null)) { Append("  – " + ln); }
				} catch (FtpException fe) { Append("  ! portal: " + fe.Message); }

				SetStep(100, AdminCode.Length > 0 ? "Done · admin code " + AdminCode : "Done");
				Append("• Finished ✓");
				if (AdminCode.Length > 0) { Append("• Admin login voucher: " + AdminCode + "  (note it down)"); }
				Success = true;
				Ui(delegate {
					status.ForeColor = Theme.Success;
					ring.SetTone(Theme.Green);
					note.Text = "Install complete.";
					_done = true; close.Enabled = true;
				});
			} catch (Exception ex) {
				Append("• Failed: " + ex.Message);
				Ui(delegate {
					status.ForeColor = Theme.Danger;
					status.Text = "Failed · " + ex.Message;
					ring.SetTone(Theme.Red);
					note.Text = "The install stopped. See the log below.";
					_done = true; close.Enabled = true;
				});
			}
		}

		protected override void OnFormClosing(FormClosingEventArgs e) {
			// The dialog cannot be closed until Run finishes, so the background thread never
			// touches disposed controls.
			if (!_done) { e.Cancel = true; }
			base.OnFormClosing(e);
		}
	}

}
