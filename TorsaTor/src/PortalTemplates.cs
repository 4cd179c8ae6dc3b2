using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace TorsaTor {
	// Built-in hotspot-portal template library.
	//
	// A template supplies a pre-authored background image (baked into the binary as an
	// embedded resource) together with its wording, colours and layout. Applying it copies
	// those onto a PortalDesign.
	public static class PortalTemplates {
		/// <summary>
		/// Sentinel filter value that Categories() lists first and InCategory() treats as "no
		/// filter"; a template whose Category equals it would be unreachable by its own filter.
		/// </summary>
		public const string CATEGORY_ALL = "All";

		private const string TP = "Powered by Ticket Pro";

		// Resources are embedded in this assembly.
		private static Assembly Asm { get { return Assembly.GetExecutingAssembly(); } }

		// Read an embedded resource fully into memory (null when it is unknown).
		public static byte[] ReadRes(string alias) {
			// A null alias (template without a resource) yields null rather than throwing, so
			// callers only need one null check.
			if (alias == null) { return null; }
			using (Stream s = Asm.GetManifestResourceStream(alias)) {
				if (s == null) { return null; }
				using (MemoryStream ms = new MemoryStream()) {
					// Copies in 8 KB chunks because a manifest stream's length is not relied on; a
					// zero-length resource returns an empty array, not null.
					byte[] buf = new byte[8192]; int k;
					while ((k = s.Read(buf, 0, buf.Length)) > 0) { ms.Write(buf, 0, k); }
					return ms.ToArray();
				}
			}
		}

		// A small preview image for a template, or null.
		public static Image Thumb(PortalTemplate t) {
			byte[] b = ReadRes(t == null ? null : t.ThumbRes);
			if (b == null) { return null; }
			// The MemoryStream is deliberately not disposed: GDI+ keeps reading the source stream
			// for the lifetime of the Image, so closing it would break later drawing. A corrupt
			// image yields null instead of an exception.
			try { MemoryStream ms = new MemoryStream(b); return Image.FromStream(ms); } catch { return null; }
		}

		// The category filters, in display order, with "All" first.
		public static List<string> Categories() {
			List<string> cats = new List<string>();
			cats.Add(CATEGORY_ALL);
			// Categories appear in first-seen order of ALL, so reordering ALL reorders the filter
			// list; duplicates are dropped (Hotel appears once although hotel-city comes after
			// cafe entries).
			for (int i = 0; i < ALL.Count; i++) { if (!cats.Contains(ALL[i].Category)) { cats.Add(ALL[i].Category); } }
			return cats;
		}

		/// <summary>
		/// Linear search with ordinal equality; ids must be unique or only the first match is ever
		/// returned. Unknown or null id gives null.
		/// </summary>
		public static PortalTemplate ById(string id) {
			for (int i = 0; i < ALL.Count; i++) { if (ALL[i].Id == id) { return ALL[i]; } }
			return null;
		}

		// Every template for a category filter (CATEGORY_ALL → everything), in source order.
		public static List<PortalTemplate> InCategory(string category) {
			// Returns the shared ALL list itself, not a copy, so callers must not add to or remove
			// from the result.
			if (category == CATEGORY_ALL) { return ALL; }
			List<PortalTemplate> list = new List<PortalTemplate>();
			for (int i = 0; i < ALL.Count; i++) { if (ALL[i].Category == category) { list.Add(ALL[i]); } }
			return list;
		}

		// Apply a template onto a design (never mutates `baseDesign`): take the template's
		// wording + colours, tag the design with the template's layout and id, and point the
		// background at a copy of the embedded image extracted to the per-user data directory.
		public static PortalDesign Apply(PortalTemplate t, PortalDesign baseDesign) {
			// Clone first so the caller's design is untouched; a null base starts from the
			// defaults.
			PortalDesign d = (baseDesign == null ? PortalDesign.Default() : baseDesign.Clone());
			d.Brand = t.Brand; d.Title = t.Title; d.Subtitle = t.Subtitle;
			d.Button = t.ButtonLabel; d.Footer = t.Footer;
			d.Primary = t.Primary; d.ButtonColor = t.Button; d.PageColor = t.Page;
			d.Layout = t.Layout; d.TemplateId = t.Id;
			// When the template has no background resource, the design keeps whatever BgPath it
			// had from the base.
			byte[] bg = ReadRes(t.BgRes);
			if (bg != null) {
				try {
					string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorsaTor", "tpl");
					Directory.CreateDirectory(dir);
					// The file name depends only on the id, so re-applying a template overwrites
					// the same file instead of piling up copies.
					string path = Path.Combine(dir, "tpl-" + t.Id + ".jpg");
					File.WriteAllBytes(path, bg);
					// BgPath is set only after a successful write; any IO failure leaves the
					// previous background in place.
					d.BgPath = path;
				} catch { }
			}
			return d;
		}

		// The whole library, in source order.
		public static readonly List<PortalTemplate> ALL = new List<PortalTemplate>(new PortalTemplate[] {
			new PortalTemplate("hotel-1",      "Hotel 1",       "Hotel",       "glass", "#8C5F3C", "#8C5F3C", "#3A2719", "Welcome", "Guest Wi-Fi · Enter your access code", "Connect", "Have a pleasant stay", "TICKET PRO"),
			new PortalTemplate("hotel-2",      "Hotel 2",       "Hotel",       "glass", "#8C5432", "#8C5432", "#3A2315", "Welcome", "Guest Wi-Fi · Enter your access code", "Connect", "Have a pleasant stay", "TICKET PRO"),
			new PortalTemplate("hotel-3",      "Hotel 3",       "Hotel",       "dark",  "#1D598C", "#1D598C", "#0C253A", "Welcome", "Guest Wi-Fi · Enter your access code", "Connect", "Have a pleasant stay", "TICKET PRO"),
			new PortalTemplate("hotel-4",      "Hotel 4",       "Hotel",       "glass", "#9F7857", "#9F7857", "#423224", "Welcome", "Guest Wi-Fi · Enter your access code", "Connect", "Have a pleasant stay", "TICKET PRO"),
			new PortalTemplate("cafe-1",       "Cafe 1",        "Cafe",        "dark",  "#8C5D40", "#8C5D40", "#3A271A", "Welcome", "Free Wi-Fi · Enter your code",           "Connect", "Enjoy your coffee",     "TICKET PRO"),
			new PortalTemplate("cafe-2",       "Cafe 2",        "Cafe",        "glass", "#8C664D", "#8C664D", "#3A2A20", "Welcome", "Free Wi-Fi · Enter your code",           "Connect", "Enjoy your coffee",     "TICKET PRO"),
			new PortalTemplate("cafe-3",       "Cafe 3",        "Cafe",        "dark",  "#906240", "#906240", "#3C291A", "Welcome", "Free Wi-Fi · Enter your code",           "Connect", "Enjoy your coffee",     "TICKET PRO"),
			new PortalTemplate("city-1",       "City 1",        "City",        "dark",  "#8C644D", "#8C644D", "#3A2A20", "Welcome", "Guest Wi-Fi · Enter your code", "Connect", "Enjoy your visit",    "TICKET PRO"),
			new PortalTemplate("city-2",       "City 2",        "City",        "dark",  "#1E468C", "#1E468C", "#0C1D3A", "Welcome", "Guest Wi-Fi · Enter your code", "Connect", "Enjoy your visit",    "TICKET PRO"),
			new PortalTemplate("city-3",       "City 3",        "City",        "glass", "#4D6C8C", "#4D6C8C", "#202D3A", "Welcome", "Guest Wi-Fi · Enter your code", "Connect", "Enjoy your visit",    "TICKET PRO"),
			new PortalTemplate("internet-1",   "Internet 1",    "Internet",    "dark",  "#003B8C", "#003B8C", "#00183A", "Wi-Fi Access", "Enter your code to connect", "Connect", "Powered by Ticket Pro", "TICKET PRO"),
			new PortalTemplate("internet-2",   "Internet 2",    "Internet",    "glass", "#366B8C", "#366B8C", "#162C3A", "Wi-Fi Access", "Enter your code to connect", "Connect", "Powered by Ticket Pro", "TICKET PRO"),
			new PortalTemplate("internet-3",   "Internet 3",    "Internet",    "dark",  "#8C613C", "#8C613C", "#3A2819", "Wi-Fi Access", "Enter your code to connect", "Connect", "Powered by Ticket Pro", "TICKET PRO"),
			new PortalTemplate("internet-4",   "Internet 4",    "Internet",    "dark",  "#1C308C", "#1C308C", "#0B143A", "Wi-Fi Access", "Enter your code to connect", "Connect", "Powered by Ticket Pro", "TICKET PRO"),
			new PortalTemplate("nature-1",     "Nature 1",      "Nature",      "glass", "#8C824D", "#8C824D", "#3A3620", "Welcome", "Free Wi-Fi · Enter your code", "Connect", "Enjoy the outdoors",  "TICKET PRO"),
			new PortalTemplate("nature-2",     "Nature 2",      "Nature",      "glass", "#548C1C", "#548C1C", "#233A0B", "Welcome", "Free Wi-Fi · Enter your code", "Connect", "Enjoy the outdoors",  "TICKET PRO"),
			new PortalTemplate("nature-3",     "Nature 3",      "Nature",      "glass", "#C0854E", "#C0854E", "#503720", "Welcome", "Free Wi-Fi · Enter your code", "Connect", "Enjoy the outdoors",  "TICKET PRO"),
			new PortalTemplate("nature-4",     "Nature 4",      "Nature",      "glass", "#668C4D", "#668C4D", "#2A3A20", "Welcome", "Free Wi-Fi · Enter your code", "Connect", "Enjoy the outdoors",  "TICKET PRO"),
			new PortalTemplate("village-1",    "Village 1",     "Village",     "glass", "#505B92", "#505B92", "#21263D", "Welcome", "Free Wi-Fi · Enter your code", "Connect", "Welcome to our village", "TICKET PRO"),
			new PortalTemplate("village-2",    "Village 2",     "Village",     "glass", "#C87946", "#C87946", "#54321D", "Welcome", "Free Wi-Fi · Enter your code", "Connect", "Welcome to our village", "TICKET PRO"),
			new PortalTemplate("village-3",    "Village 3",     "Village",     "glass", "#6D8C40", "#6D8C40", "#2D3A1A", "Welcome", "Free Wi-Fi · Enter your code", "Connect", "Welcome to our village", "TICKET PRO"),
			new PortalTemplate("coffee-warm",  "Warm Coffee",   "Coffee Shop", "glass", "#8D5524", "#8D5524", "#3A2413", "Welcome", "Free Wi-Fi · Enter your code", "Connect", "Enjoy your coffee",     "TICKET PRO"),
			new PortalTemplate("hotel-city",   "City Business", "Hotel",       "card",  "#3F51B5", "#3F51B5", "#101730", "Welcome", "Guest Wi-Fi · Enter your access code", "Connect", "Have a pleasant stay", "TICKET PRO"),
			new PortalTemplate("rest-fine",    "Fine Dining",   "Restaurant",  "dark",  "#C0392B", "#C0392B", "#1A0E0C", "Welcome", "Guest Wi-Fi · Enter your code",           "Connect", "Enjoy your meal",       "TICKET PRO"),
		});
	}
}
