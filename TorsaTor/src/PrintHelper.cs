using System;
using System.Collections.Generic;

namespace TorsaTor
{
    public class PrintResult
    {
        public string Message;
        /// <summary>
        /// Null for every other output and when writing the PDF fails.
        /// </summary>
        public string File; // only for A4 PDF — the file written
        public PrintResult(string message) { Message = message; }
        public PrintResult(string message, string file) { Message = message; File = file; }
    }

    // The shared print routine: one function, so every place that prints produces the same voucher.
    // It picks A4 PDF / a printer / paperless and returns the result text.
    public static class PrintHelper
    {
        public static PrintResult Send(List<Ticket> tickets, PrintOutput output, string planLabel, string shopName)
        {
            // Loads the saved design on every call, so a print uses the layout saved most
            // recently.
            VoucherDesign d = VoucherDesign.Load();
            if (output == PrintOutput.A4_PDF)
            {
                try
                {
                    string file = VoucherPdf.Write(tickets, planLabel, shopName, d);
                    return new PrintResult(tickets.Count + " voucher(s) → A4 PDF", file);
                }
                catch (Exception e)
                {
                    // Failures come back as a result message rather than an exception, so callers
                    // only read the message.
                    return new PrintResult("Could not write the PDF: " + e.Message);
                }
            }
            if (output == PrintOutput.BLUETOOTH)
            {
                // With a saved Bluetooth address the ESC/POS bytes go straight to the printer;
                // otherwise the receipt goes to the saved printer by name.
                string name = PrinterForm.Saved();
                string mac = PrinterForm.SavedMac();
                // A saved address takes precedence; the printer name is then only used as the
                // display label, falling back to the address when it is empty.
                if (!string.IsNullOrEmpty(mac))
                {
                    string err = BluetoothPrinter.Send(mac, name, VoucherPrint.EscPos(tickets, d, shopName));
                    // A null error string means success.
                    if (err == null)
                        return new PrintResult(tickets.Count + " voucher(s) printed on " + (string.IsNullOrEmpty(name) ? mac : name));
                    return new PrintResult("Print failed: " + err);
                }
                string error = VoucherPrint.PrintReceipt(name, tickets, d, shopName);
                if (error == null)
                    return new PrintResult(tickets.Count + " voucher(s) printed on " + name);
                return new PrintResult("Print failed: " + error);
            }
            // Any other output prints nothing and only reports the count.
            return new PrintResult(tickets.Count + " voucher(s) ready (paperless)");
        }
    }
}
