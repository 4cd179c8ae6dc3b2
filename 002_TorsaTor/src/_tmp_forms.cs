// TEMPORARY compile placeholder; replaced by the real forms.
using System.Collections.Generic;
namespace TorsaTor {
 public class WifiForm : SDialog { public WifiForm(RouterConfig r) : base("WiFi", "", 480, 520) { } }
 public class ActiveUsersForm : SDialog { public ActiveUsersForm(RouterConfig r) : base("Active", "", 480, 520) { } }
 public class IncomeForm : SDialog { public IncomeForm(RouterConfig r) : base("Income", "", 480, 520) { } }
 public class SuccessDialog : System.Windows.Forms.Form { public SuccessDialog(string t, List<string> l) { } }
}
