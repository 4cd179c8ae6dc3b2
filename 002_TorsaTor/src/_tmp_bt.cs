// TEMPORARY compile placeholder.
using System.Collections.Generic;
namespace TorsaTor {
 public static class BluetoothPrinter { public class Device { public string Name, Mac; public bool Connected; } public static List<Device> Paired() { return new List<Device>(); } public static bool RadioPresent() { return false; } public static string Send(string m, string n, byte[] d) { return "x"; } }
}
