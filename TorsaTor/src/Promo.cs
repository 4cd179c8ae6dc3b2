using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace TorsaTor
{
    /// <summary>One promo slide as PromoForm shows it.</summary>
    public class PromoAd
    {
        public string Id = "", Title = "", Desc = "", ImageUrl = "", BtnText = "", BtnUrl = "";
        public bool Active = true;
    }

    /// <summary>The promo node: a master switch and the slides in key order.</summary>
    public class PromoConfig
    {
        public bool Enabled;
        public List<PromoAd> Ads = new List<PromoAd>();

        /// <summary>The slides switched on, in order; a new list on every call.</summary>
        public List<PromoAd> ActiveAds()
        {
            return Ads.FindAll(delegate(PromoAd a) { return a.Active; });
        }
    }

    /// <summary>
    /// Startup banners kept as a node of the cloud database:
    /// {"enabled":true,"ads":{"a1":{"title","desc","imageUrl","btnText","btnUrl","active"}}}.
    /// </summary>
    public static class Promo
    {
        /// <summary>The database node read; "promo_test" for the promotest switch.</summary>
        public static string Node = "promo";

        /// <summary>Reads the node; null when it is missing or cannot be read in time.</summary>
        public static PromoConfig Fetch(int timeoutMs)
        {
            string url = CloudDb.RTDB + "/" + Node + ".json?auth=" + Uri.EscapeDataString(AccountStore.FreshToken());
            object root = Json.Parse(Encoding.UTF8.GetString(Download(url, timeoutMs)));
            if (Json.AsObj(root) == null) return null;
            PromoConfig c = new PromoConfig();
            c.Enabled = Json.B(root, "enabled", false);
            Dictionary<string, object> ads = Json.AsObj(Json.Get(root, "ads"));
            if (ads == null) return c;
            List<string> keys = new List<string>(ads.Keys);
            keys.Sort(StringComparer.Ordinal);
            foreach (string k in keys)
            {
                object o = ads[k];
                c.Ads.Add(new PromoAd
                {
                    Id = k, Title = Json.S(o, "title"), Desc = Json.S(o, "desc"), ImageUrl = Json.S(o, "imageUrl"),
                    BtnText = Json.S(o, "btnText"), BtnUrl = Json.S(o, "btnUrl"), Active = Json.B(o, "active", true)
                });
            }
            return c;
        }

        /// <summary>A banner picture; null for "" or on any failure.</summary>
        public static Image LoadImage(string url, int timeoutMs)
        {
            if (string.IsNullOrEmpty(url)) return null;
            try { return Image.FromStream(new MemoryStream(Download(url, timeoutMs))); }
            catch (Exception) { return null; }
        }

        static byte[] Download(string url, int timeoutMs)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            using (WebResponse resp = req.GetResponse())
            using (Stream s = resp.GetResponseStream())
            using (MemoryStream ms = new MemoryStream())
            {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }

    /// <summary>Shows the promo once per run over the first main window that asks, unless suppressed.</summary>
    public static class PromoGate
    {
        public static bool Suppressed;
        static bool asked;

        public static void MaybeShow(Form owner)
        {
            if (Suppressed || asked) return;
            asked = true;
            // The fetch waits on the network, so it runs off the UI thread; the form is shown
            // back on it, and only while the owner is still open.
            new Thread(delegate()
            {
                PromoConfig c = null;
                try { c = Promo.Fetch(5000); } catch (Exception) { }
                if (c == null || !c.Enabled || c.ActiveAds().Count == 0) return;
                try { owner.BeginInvoke((MethodInvoker)delegate { if (!owner.IsDisposed) new PromoForm(c.ActiveAds()).Show(owner); }); }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }
    }
}
