/*
 * Lists the PDF files found in a per-user voucher folder as cards, with a file count above them
 * and Open and Delete buttons on each card. Dir builds the folder path and creates the folder when
 * it is missing. The constructor lays out the count label and a scrolling panel, then calls
 * Render. Render empties the panel and rebuilds every row from a fresh directory listing. Delete
 * calls Render again after each removal, so the list reflects the folder after every action.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace TorsaTor
{
    // Generated voucher PDFs, with Open / Delete.
    public class FilesForm : SDialog
    {
        private readonly Label count;
        private readonly Panel list;

        /// <summary>
        /// Gives the vouchers folder under the roaming application data folder and creates it first
        /// if needed, so callers always receive a folder that exists.
        /// </summary>
        public static string Dir()
        {
            string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "TorsaTor", "vouchers");
            if (!Directory.Exists(d)) Directory.CreateDirectory(d);
            return d;
        }

        public FilesForm() : base("Files", "Generated voucher PDFs", 520, 580)
        {
            int p = Theme.Sp(24f), w, y;
            w = ClientSize.Width - Theme.Sp(48f);
            y = Theme.Sp(18f);
            count = SUi.Label("", Theme.F(11f), Theme.Text2, p, y, w, Theme.Sp(20f));
            SBody.Controls.Add(count);
            y += Theme.Sp(30f);

            list = new Panel();
            list.SetBounds(p, y, w, ClientSize.Height - y - Theme.Sp(20f));
            list.BackColor = Theme.Bg;
            list.AutoScroll = true;
            SBody.Controls.Add(list);

            Render();
        }

        /// <summary>
        /// Safe to call repeatedly: each call rebuilds the panel from nothing, and the Delete
        /// handler depends on that.
        /// </summary>
        private void Render()
        {
            // The old rows are disposed, since leaving the controls collection does not free
            // their handles.
            for (int i = list.Controls.Count - 1; i >= 0; i--) { Control c = list.Controls[i]; list.Controls.RemoveAt(i); c.Dispose(); }
            string[] files;
            // Any failure while listing leaves an empty array, so the dialog shows its empty state
            // instead of throwing.
            try { files = Directory.GetFiles(Dir(), "*.pdf"); }
            catch { files = new string[0]; }
            // Culture-sensitive sort by full path, so rows follow file name order, not date.
            Array.Sort(files);
            count.Text = string.Concat(files.Length, " file(s)");

            // With no files, two hint labels take the place of the rows, and the early return
            // skips the card loop.
            if (files.Length == 0)
            {
                list.Controls.Add(SUi.Label("No files yet", Theme.FB(11f), Theme.Text, 0, Theme.Sp(6f), list.Width, Theme.Sp(20f)));
                list.Controls.Add(SUi.Label("Voucher PDFs you generate (A4) will be listed here.", Theme.F(10f), Theme.Text2, 0, Theme.Sp(28f), list.Width, Theme.Sp(40f)));
                return;
            }

            int y = 0;
            for (int i = 0; i < files.Length; i++)
            {
                string path = files[i];
                int rh = Theme.Sp(60f);
                FileInfo fi = new FileInfo(path);
                // Size rounds up to whole kilobytes: 1 byte and 1024 bytes both show 1 KB, 1025
                // bytes shows 2 KB, and an empty file shows 0 KB.
                long kb = (fi.Length + 1023L) / 1024L;

                list.Controls.Add(SUi.Label(fi.Name, Theme.FB(10.5f), Theme.Text,
                    Theme.Sp(14f), y + Theme.Sp(10f), list.Width - Theme.Sp(200f), Theme.Sp(20f)));
                list.Controls.Add(SUi.Label(kb + " KB  ·  " + fi.LastWriteTime.ToString("dd MMM yyyy HH:mm"),
                    Theme.F(9f), Theme.Text2, Theme.Sp(14f), y + Theme.Sp(32f), list.Width - Theme.Sp(200f), Theme.Sp(18f)));

                Button open = SUi.Btn("Open", false, list.Width - Theme.Sp(180f), y + Theme.Sp(13f), Theme.Sp(76f), Theme.Sp(34f));
                // path is declared inside the loop, so each handler captures its own file and not
                // the last one. Any exception from Process.Start becomes a warning box.
                open.Click += delegate { try { Process.Start(path); } catch { MessageBox.Show(this, "No app can open this file", "Ticket Pro", MessageBoxButtons.OK, MessageBoxIcon.Warning); } };
                list.Controls.Add(open);

                Button del = SUi.Btn("Delete", false, list.Width - Theme.Sp(96f), y + Theme.Sp(13f), Theme.Sp(76f), Theme.Sp(34f));
                del.ForeColor = Theme.Red;
                del.Click += delegate
                {
                    if (MessageBox.Show(this, "\"" + Path.GetFileName(path) + "\" will be removed from this device.",
                            "Delete file?", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
                    {
                        // A failed delete is ignored. Render still runs, so a file that could not
                        // be removed just stays in the list.
                        try { File.Delete(path); } catch { }
                        Render();
                    }
                };
                list.Controls.Add(del);

                // The card is added after the row's labels and buttons. y then moves down by the
                // row height plus a gap for the next row.
                SUi.Card(list, new Rectangle(0, y, list.Width - Theme.Sp(20), rh));
                y += rh + Theme.Sp(10f);
            }
        }
    }
}
