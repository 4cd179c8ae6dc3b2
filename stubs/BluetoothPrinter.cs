using System;
using System.Collections.Generic;
using System.IO;

namespace TorsaTor
{
    /// <summary>
    /// Stand-in for the Windows Bluetooth stack, which nothing served reaches from here: a radio
    /// that is always present, one paired receipt printer, and a Send that appends every byte it
    /// is given to %APPDATA%\TorsaTor\bt-printer.bin, where a person can read what would print.
    /// </summary>
    public static class BluetoothPrinter
    {
        public class Device
        {
            public string Name = "";
            public string Mac = "";
            public bool Connected;
        }

        const string NAME = "Receipt Printer 58mm";
        const string MAC = "66:22:B3:4D:1A:07";

        /// <summary>The file the printer keeps what it is sent in.</summary>
        static string OutputFile
        {
            get { return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorsaTor"), "bt-printer.bin"); }
        }

        // A new list on each call, as a fresh query of the stack would give.
        public static List<Device> Paired()
        {
            List<Device> list = new List<Device>();
            Device d = new Device();
            d.Name = NAME;
            d.Mac = MAC;
            list.Add(d);
            return list;
        }

        public static bool RadioPresent() { return true; }

        /// <summary>Null on success, else the error text; only the paired address answers.</summary>
        public static string Send(string mac, string name, byte[] data)
        {
            if (!string.Equals(mac, MAC, StringComparison.OrdinalIgnoreCase))
                return "Bluetooth device " + mac + " is not paired or out of range";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(OutputFile));
                using (FileStream fs = new FileStream(OutputFile, FileMode.Append, FileAccess.Write))
                {
                    if (data != null) fs.Write(data, 0, data.Length);
                }
                return null;
            }
            catch (Exception e) { return e.Message; }
        }
    }
}
