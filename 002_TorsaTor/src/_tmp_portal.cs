// TEMPORARY compile placeholder; replaced by the real portal classes.
using System.Collections.Generic;
namespace TorsaTor {
 public class PortalDesign {
  public class Theme { public string Name, Accent, Button, Page; }
  public static List<Theme> Themes = new List<Theme>();
  public string Brand, Title, Subtitle, Button, Footer, Phone, Telegram, Facebook, Notice, Primary, ButtonColor, PageColor, Layout, LogoPath, BgPath, TemplateId;
  public bool ShowPrices;
  public string AccentHex() { return Primary; } public string ButtonHex() { return ButtonColor; } public string PageHex() { return PageColor; }
  public static PortalDesign Load() { return new PortalDesign(); } public static void Save(PortalDesign d) { } public static PortalDesign Default() { return new PortalDesign(); }
  public static string NormHex(string h) { return h; } public PortalDesign Clone() { return (PortalDesign)MemberwiseClone(); }
 }
 public class PortalTemplate {
  public string Id, Name, Category, Layout, Primary, Button, Page, Title, Subtitle, ButtonLabel, Footer, Brand, ThumbRes, BgRes;
  public PortalTemplate(string a,string b,string c,string d,string e,string f,string g,string h,string i,string j,string k,string l) {}
 }
 public static class PortalImages { public static string Fit(string p, bool bg) { return p; } }
 public static class TemplateInstaller {
  public static string BuildPlanList(List<Plan> p) { return ""; }
  public static string BuildPreviewHtml(PortalDesign d, string s) { return ""; }
  public static Dictionary<string, byte[]> BuildFiles(PortalDesign d, string s) { return new Dictionary<string, byte[]>(); }
  public static List<string> Upload(RouterConfig r, List<string> dirs, Dictionary<string, byte[]> f) { return new List<string>(); }
 }
}
