/*
 * Scans the LAN for routers in a modal dialog and lets the operator pick one. When the form is
 * first shown, StartScan runs RouterScanner.Scan on a thread-pool thread and uses BeginInvoke to
 * fill the ListView back on the UI thread, storing each DiscoveredRouter in its row's Tag.
 * Selecting exactly one row enables "Use selected"; that button or a double-click sets Chosen and
 * closes with OK. Rescan clears the list and repeats the same path.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;

namespace TorsaTor
{
  // A modal dialog that scans the LAN for MikroTik routers and lets the operator
  // pick one. On OK, Chosen holds the selected DiscoveredRouter.
  public class ScanDialog : Form
  {
    /// <summary>
    /// Only Accept assigns this, so after Cancel or the window's close box it keeps whatever it
    /// held before (null for a fresh dialog).
    /// </summary>
    public DiscoveredRouter Chosen; // set when the form closes with DialogResult.OK

    private ListView list;
    private Label status;
    private Button rescan;
    private Button use;

    public ScanDialog()
    {
      Text = "Find routers";
      ClientSize = new Size(560, 470);
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = false;
      MinimizeBox = false;
      StartPosition = FormStartPosition.CenterParent;
      BackColor = Theme.Card;
      Font = Theme.F(9.75f);

      Panel head = new Panel();
      head.Dock = DockStyle.Top; head.Height = 60; head.BackColor = Theme.Blue;
      // The title is drawn by hand on each paint; the font and brush are created and disposed per
      // paint call.
      head.Paint += delegate (object s, PaintEventArgs e)
      {
        Theme.SetAA(e.Graphics);
        using (Font fb = Theme.FB(13f))
        using (SolidBrush b = new SolidBrush(Color.White))
          e.Graphics.DrawString("Find routers", fb, b, Theme.Sp(20), Theme.Sp(18));
      };
      Controls.Add(head);

      status = new Label();
      status.Text = "Scanning the network…";
      status.ForeColor = Theme.Text2;
      status.Font = Theme.F(9.5f);
      status.Location = new Point(Theme.Sp(20), Theme.Sp(70));
      status.AutoSize = true;
      Controls.Add(status);

      list = new ListView();
      list.View = View.Details;
      list.FullRowSelect = true;
      // Keeps the chosen row highlighted while focus is on a button.
      list.HideSelection = false;
      list.Font = Theme.F(9.5f);
      list.Location = new Point(Theme.Sp(20), Theme.Sp(96));
      list.Size = new Size(ClientSize.Width - Theme.Sp(40), Theme.Sp(300));
      list.Columns.Add("Name", Theme.Sp(170));
      list.Columns.Add("Address", Theme.Sp(140));
      list.Columns.Add("Board", Theme.Sp(110));
      list.Columns.Add("RouterOS", Theme.Sp(90));
      list.SelectedIndexChanged += delegate (object s, EventArgs e) { SyncUse(); };
      // A double-click goes through the same guard as the button, so it does nothing unless
      // exactly one row is selected.
      list.DoubleClick += delegate (object s, EventArgs e) { Accept(); };
      Controls.Add(list);

      rescan = MakeButton("Rescan", false);
      rescan.Location = new Point(Theme.Sp(20), Theme.Sp(410));
      rescan.Width = Theme.Sp(100);
      rescan.Click += delegate (object s, EventArgs e) { StartScan(); };

      use = MakeButton("Use selected", true);
      // Right-aligned: client width minus the 20 margin minus the 150 button width; Cancel sits a
      // further 110 left, its 100 width plus a 10 gap.
      use.Location = new Point(ClientSize.Width - Theme.Sp(20) - Theme.Sp(150), Theme.Sp(410));
      use.Width = Theme.Sp(150);
      use.Enabled = false;
      use.Click += delegate (object s, EventArgs e) { Accept(); };

      Button cancel = MakeButton("Cancel", false);
      cancel.Location = new Point(ClientSize.Width - Theme.Sp(20) - Theme.Sp(150) - Theme.Sp(110), Theme.Sp(410));
      cancel.Width = Theme.Sp(100);
      cancel.Click += delegate (object s, EventArgs e)
      {
        DialogResult = DialogResult.Cancel;
        Close();
      };

      Controls.Add(rescan);
      Controls.Add(use);
      Controls.Add(cancel);
    }

    protected override void OnShown(EventArgs e)
    {
      base.OnShown(e);
      // Started here rather than in the constructor so the form has a window handle before the
      // worker's BeginInvoke runs.
      StartScan();
    }

    // Enable "Use selected" only when exactly one row is highlighted.
    private void SyncUse()
    {
      use.Enabled = (list.SelectedItems.Count == 1);
    }

    // Accepting a row sets Chosen and closes with OK; the caller reads
    // `Chosen` after ShowDialog returns OK.
    private void Accept()
    {
      if (list.SelectedItems.Count != 1) return;
      // Tag was set to the row's DiscoveredRouter when the row was filled in StartScan.
      Chosen = (DiscoveredRouter)list.SelectedItems[0].Tag;
      DialogResult = DialogResult.OK;
      Close();
    }

    private void StartScan()
    {
      list.Items.Clear();
      use.Enabled = false;
      // Disabled so a second scan cannot overlap this one; only the completion callback turns it
      // back on.
      rescan.Enabled = false;
      status.ForeColor = Theme.Text2;
      status.Text = "Scanning the network… (MNDP)";

      ThreadPool.QueueUserWorkItem(delegate (object state)
      {
        // Starts empty so a scan that throws is reported as "No routers answered" instead of
        // leaving the dialog stuck.
        List<DiscoveredRouter> found
          = new List<DiscoveredRouter>();
        // Scan blocks for the whole 9000 ms listening window, which is why it runs off the UI
        // thread.
        try { found = RouterScanner.Scan(9000); }
        catch { /* a scan that throws still ends cleanly with an empty list */ }

        try
        {
          // Controls may only be touched on the UI thread, so all list and status updates are
          // marshalled here.
          this.BeginInvoke((MethodInvoker)delegate ()
          {
            rescan.Enabled = true;
            for (int i = 0; i < found.Count; i++)
            {
              DiscoveredRouter r = found[i];
              ListViewItem it = new ListViewItem(r.Identity);
              // A router whose reply carried no usable IPv4 has an empty Ip, so this cell then
              // begins with the colon.
              it.SubItems.Add(r.Ip + ":" + r.Port);
              it.SubItems.Add(r.Board);
              it.SubItems.Add(r.Version);
              it.Tag = r;
              list.Items.Add(it);
            }
            status.ForeColor = found.Count > 0 ? Theme.Success : Theme.Text2;
            status.Text = found.Count == 0
              ? "No routers answered. Make sure this PC is on the same LAN."
              : found.Count + " router(s) found - pick one and press Use selected.";
          });
        }
        catch
        {
          // Form was closed while the scan finished — nothing left to update.
        }
      });
    }

    private Button MakeButton(string text, bool primary)
    {
      Button b = new Button();
      b.Text = text;
      b.Height = Theme.Sp(34);
      b.FlatStyle = FlatStyle.Flat;
      b.Cursor = Cursors.Hand;
      b.Font = Theme.FB(9.75f);
      // Primary buttons rely on their fill color and get no border; secondary ones get a one-pixel
      // line border.
      b.FlatAppearance.BorderSize = primary ? 0 : 1;
      if (primary)
      {
        b.BackColor = Theme.Blue;
        b.ForeColor = Color.White;
        b.FlatAppearance.MouseOverBackColor = Theme.BlueDark;
      }
      else
      {
        b.BackColor = Theme.Card;
        b.ForeColor = Theme.Text;
        b.FlatAppearance.BorderColor = Theme.Line;
        b.FlatAppearance.MouseOverBackColor = Theme.BlueSoft;
      }
      return b;
    }
  }
}
