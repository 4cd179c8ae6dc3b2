// TEMPORARY compile placeholder.
using System.Collections.Generic;
namespace TorsaTor {
 public class PromoAd { public string Id, Title, Desc, ImageUrl, BtnText, BtnUrl; }
 public class PromoConfig { public bool Enabled; public List<PromoAd> ActiveAds() { return new List<PromoAd>(); } }
 public static class Promo { public static string Node = "promo"; public static PromoConfig Fetch(int t) { return null; } public static System.Drawing.Image LoadImage(string u, int t) { return null; } }
 public static class PromoGate { public static bool Suppressed; public static void MaybeShow(System.Windows.Forms.Form f) { } }
}
