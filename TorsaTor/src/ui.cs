/*
 * Owner-drawn WinForms controls for a router list screen: a gradient header with three round icon
 * buttons, an empty-state placeholder, a status chip, icon buttons and badges, and a spinning
 * progress ring. Each of the six controls turns on UserPaint with double buffering and draws
 * itself in OnPaint. Theme supplies scaling (Sp), fonts, anti-aliasing and paths, and Icons
 * supplies the glyphs. RouterHeader owns its buttons and re-raises their clicks as its own events.
 * Its timer turns the refresh glyph by writing the button's SpinAngle, while Spinner runs the same
 * 45 ms, 24-degree step on its own arc.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TorsaTor {
  // ---------------- header (blue gradient bar) ----------------
  public class RouterHeader : Panel {
    /// <summary>
    /// These are read only in OnPaint, and setting them does not repaint, so a caller has to
    /// Invalidate the header after changing them.
    /// </summary>
    public string Title; public string Subtitle; public Image Logo;
    /// <summary>
    /// spinAngle is shared by StartSpin, StopSpin and the timer tick, and it is copied into
    /// btnRefresh.SpinAngle on every tick.
    /// </summary>
    IconCircleButton btnAdd, btnAccount, btnRefresh; Timer spinTimer; float spinAngle;
    /// <summary>
    /// Each event is raised only from its button's Click handler, and the null checks let a click
    /// with no subscribers do nothing.
    /// </summary>
    public event EventHandler AddClicked; public event EventHandler AccountClicked; public event EventHandler RefreshClicked;
    public RouterHeader() {

      Title = "Ticket Pro"; Subtitle = "MikroTik RouterOS devices";
      SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
      BackColor = Theme.Bg;
      Height = Theme.Sp(84);
      // buttons on the right
      btnAdd = new IconCircleButton(Icons.Glyph.Add, Theme.White, Theme.Blue); btnAdd.Round = true; btnAdd.Click += (s,e)=>{ if(AddClicked!=null) AddClicked(this,EventArgs.Empty); };
      // The account and refresh buttons use white at alpha 46 as a translucent fill over the
      // gradient, with a stronger alpha 90 white ring.
      btnAccount = new IconCircleButton(Icons.Glyph.Person, Color.FromArgb(46,255,255,255), Theme.White); btnAccount.Round = true; btnAccount.Ring = Color.FromArgb(90,255,255,255);
      btnAccount.Click += (s,e)=>{ if(AccountClicked!=null) AccountClicked(this,EventArgs.Empty); };
      btnRefresh = new IconCircleButton(Icons.Glyph.Refresh, Color.FromArgb(46,255,255,255), Theme.White); btnRefresh.Round = true; btnRefresh.Ring = Color.FromArgb(90,255,255,255);
      btnRefresh.Click += (s,e)=>{ if(RefreshClicked!=null) RefreshClicked(this,EventArgs.Empty); };
      spinTimer = new Timer(); spinTimer.Interval = 45;
      // At 24 degrees per 45 ms tick, a full turn takes 15 ticks, or 675 ms. Subtracting 360 keeps
      // the angle in the range 0 to below 360.
      spinTimer.Tick += delegate { spinAngle += 24f; if (spinAngle >= 360f) spinAngle -= 360f; btnRefresh.SpinAngle = spinAngle; btnRefresh.Invalidate(); };
      Controls.Add(btnAdd); Controls.Add(btnAccount); Controls.Add(btnRefresh);
      // Button positions are computed from Width, so they must be recomputed on every resize to
      // stay pinned to the right edge.
      Resize += delegate { LayoutButtons(); };
      LayoutButtons();
    }
    /// <summary>
    /// Resetting to 0 makes each spin start from the upright glyph.
    /// </summary>
    public void StartSpin() { if (spinTimer != null) { spinAngle = 0f; spinTimer.Start(); } }
    /// <summary>
    /// SpinAngle is set back to 0 so the button takes its untransformed drawing path and the glyph
    /// comes to rest upright.
    /// </summary>
    public void StopSpin() { if (spinTimer != null) spinTimer.Stop(); spinAngle = 0f; if (btnRefresh != null) { btnRefresh.SpinAngle = 0f; btnRefresh.Invalidate(); } }
    protected override void Dispose(bool disposing) { if (disposing && spinTimer != null) { try { spinTimer.Stop(); spinTimer.Dispose(); } catch { } } base.Dispose(disposing); }
    void LayoutButtons() {
      // y centres the s-sized buttons in the 44-unit band that starts at 18, which is the same
      // band the logo uses. For example, if Sp(n) were n and Width 400, then right is 380 and y is
      // 21, giving account at x 342, add at 294 and refresh at 246.
      int right = Width - Theme.Sp(20), s = Theme.Sp(38), y = Theme.Sp(18) + (Theme.Sp(44) - s) / 2;
      btnAccount.SetBounds(right - s, y, s, s);
      btnAdd.SetBounds(right - s * 2 - Theme.Sp(10), y, s, s);
      btnRefresh.SetBounds(right - s * 3 - Theme.Sp(10) * 2, y, s, s);
    }
    protected override void OnPaint(PaintEventArgs e) {
      Theme.SetAA(e.Graphics); Graphics g = e.Graphics;
      // The whole client area is first filled with the page background, so anything outside the
      // rounded path shows Theme.Bg.
      using (SolidBrush br = new SolidBrush(Theme.Bg)) g.FillRectangle(br, ClientRectangle);
      RectangleF rect = new RectangleF(0, 0, Width, Height + 24f);
      using (GraphicsPath path = Theme.BottomRounded(rect, 24f))
      using (LinearGradientBrush gr = new LinearGradientBrush(new Rectangle(0,0, Math.Max(1,Width), Math.Max(1, Height)), Theme.BlueDark, Theme.Blue, LinearGradientMode.Horizontal)) g.FillPath(gr, path);
      int x = Theme.Sp(20);
      int iconSize = Theme.Sp(44);
      int iy = Theme.Sp(18);
      // The logo is scaled to the icon height with its aspect ratio kept. A 200×100 logo at height
      // 44 is drawn 88 wide, and the text then starts 88 plus Sp(12) further right.
      if (Logo != null) { int w = (int)(Logo.Width * ((double)iconSize / Logo.Height)); g.DrawImage(Logo, new Rectangle(x, iy, w, iconSize)); x += w + Theme.Sp(12); }
      using (Font f = Theme.FB(19)) using (SolidBrush br = new SolidBrush(Theme.White)) g.DrawString(Title, f, br, x, iy + Theme.Sp(1));
      // The subtitle sits 28 units below the title in white at alpha 217, so it reads as slightly
      // dimmer than the title.
      using (Font f = Theme.F(12)) using (SolidBrush br = new SolidBrush(Color.FromArgb(217,255,255,255))) g.DrawString(Subtitle, f, br, x + 1, iy + Theme.Sp(28));
      base.OnPaint(e);
    }
  }

  // ---------------- empty state ----------------
  public class EmptyBox : Panel {
    const string EMPTY_TITLE = "No routers yet";
    const string EMPTY_DESC = "Tap \"Add Router\" to save your first MikroTik device, then connect to it.";

    public EmptyBox() { this.SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); BackColor = Theme.Bg; }
    protected override void OnPaint(PaintEventArgs e) {
      Theme.SetAA(e.Graphics); Graphics g = e.Graphics;
      // The circle's top is at y 0 and it is centred horizontally. The title and description are
      // stacked below it at fixed offsets.
      int cx = Width / 2; int circle = Theme.Sp(96);
      RectangleF rect = new RectangleF(cx - circle / 2f, 0, circle, circle);
      using (SolidBrush br = new SolidBrush(Theme.BlueSoft)) g.FillEllipse(br, rect);
      // The router icon is inset 24% on every side, which fills the middle 52% of the circle.
      Icons.Router(g, new RectangleF(rect.X + circle*0.24f, rect.Y + circle*0.24f, circle*0.52f, circle*0.52f), Theme.Blue);
      float y = circle + Theme.Sp(16);
      using (Font f = Theme.FB(18)) using (SolidBrush br = new SolidBrush(Theme.Text)) 
        using (StringFormat sf = Theme.SF(StringAlignment.Center, StringAlignment.Near)) g.DrawString(EMPTY_TITLE, f, br, new RectangleF(0, y, Width, f.Height + 4), sf);
      y += Theme.Sp(34);
      // The description width is clamped to the range Sp(140) to Sp(520). At scale 1, a 300-wide
      // box gives 252 and a 900-wide box gives 520.
      int w = Width - Theme.Sp(48); if (w > Theme.Sp(520)) w = Theme.Sp(520); if (w < Theme.Sp(140)) w = Theme.Sp(140);
      using (Font f = Theme.F(12))
        TextRenderer.DrawText(g, EMPTY_DESC, f, new Rectangle(cx - w/2, (int)y, w, Theme.Sp(80)), Theme.Text2,
          TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
    }
  }

  public class StatusChip : Control {
    /// <summary>
    /// The chip shows a grey dot and "Saved" until Set is first called.
    /// </summary>
    Color dot = Theme.Text3, fore = Theme.Text3; string txt = "Saved";
    public StatusChip() { SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); BackColor = Color.Transparent; Font = Theme.FB(12); }
    public void Set(Color dotColor, Color foreColor, string text) { dot = dotColor; fore = foreColor; txt = text; Invalidate(); }
    protected override void OnPaint(PaintEventArgs e) {
      Theme.SetAA(e.Graphics); Graphics g = e.Graphics;
      int d = Theme.Sp(8);
      // The Sp(8) dot is centred vertically, and the text begins Sp(6) after it, centred on the
      // same line.
      int cy = (Height - d) / 2;
      using (SolidBrush b = new SolidBrush(dot)) g.FillEllipse(b, new Rectangle(0, cy, d, d));
      int left = d + Theme.Sp(6);
      using (SolidBrush b = new SolidBrush(fore))
      using (StringFormat sf = Theme.SF(StringAlignment.Near, StringAlignment.Center))
        g.DrawString(txt, Font, b, new RectangleF(left, 0, Width - left, Height), sf);
    }
  }
  
  public class IconCircleButton : Control {
    /// <summary>
    /// With Ring left as Color.Empty no outline is drawn, and Radius is used only when Round is
    /// false. SpinAngle is in degrees, and 0 means no rotation.
    /// </summary>
    public Color Fill, GlyphColor, Ring = Color.Empty; public bool Round = true; public float Radius = 8; public Icons.Glyph Kind; public float SpinAngle;
    bool hover;
    public IconCircleButton(Icons.Glyph kind, Color fill, Color glyph) { 
      Kind = kind; Fill = fill; GlyphColor = glyph; 
      SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); 
      BackColor = Color.Transparent; Cursor = Cursors.Hand; 
      MouseEnter += delegate { hover = true; Invalidate(); }; MouseLeave += delegate { hover = false; Invalidate(); };
    }
    protected override void OnPaint(PaintEventArgs e) { 
      Theme.SetAA(e.Graphics); 
      Graphics g = e.Graphics; 
      RectangleF rect = new RectangleF(0,0,Width,Height); 
      // Hover raises the fill alpha by 20, capped at 255, so 46 becomes 66. A fully transparent
      // fill stays transparent.
      Color c = Fill; if (hover && Fill.A > 0) c = Color.FromArgb(Math.Min(255, Fill.A + 20), Fill.R, Fill.G, Fill.B);
      // The ring is inset by half its 1.2 pen width so the stroke is not clipped at the control's
      // edges.
      if (Round) { using(SolidBrush b = new SolidBrush(c)) g.FillEllipse(b, rect); if (Ring != Color.Empty) using (Pen p = new Pen(Ring, 1.2f)) g.DrawEllipse(p, rect.X + 0.6f, rect.Y + 0.6f, rect.Width - 1.2f, rect.Height - 1.2f); }
      else { using(GraphicsPath path=Theme.Rounded(rect,Radius)) using(SolidBrush b=new SolidBrush(c)) g.FillPath(b,path); }
      float pad = Round ? 0.28f : 0.30f;
      // The glyph box is inset by pad on each side. A 38-unit round button gets a glyph box about
      // 16.7 wide, starting at about 10.6.
      RectangleF gr = new RectangleF(rect.Width*pad, rect.Height*pad, rect.Width*(1-pad*2), rect.Height*(1-pad*2));
      // The rotation turns about the control's centre, and the saved transform is restored
      // afterwards so the rotation does not carry into later drawing on this Graphics.
      if (SpinAngle != 0f) { var m = g.Transform; g.TranslateTransform(rect.Width/2f, rect.Height/2f); g.RotateTransform(SpinAngle); g.TranslateTransform(-rect.Width/2f, -rect.Height/2f); Icons.Draw(g, Kind, gr, GlyphColor); g.Transform = m; }
      else Icons.Draw(g, Kind, gr, GlyphColor); 
    }
  }
  
  public class IconBadge : Control {
    public Icons.Glyph Kind; public Color Fill, GlyphColor;
    public IconBadge(Icons.Glyph kind, Color fill, Color glyph) { Kind = kind; Fill = fill; GlyphColor = glyph; SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); BackColor = Color.Transparent; }
    /// <summary>
    /// The badge uses the same 24% inset and 52% glyph box as the empty-state router icon.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e) { Theme.SetAA(e.Graphics); Graphics g = e.Graphics; RectangleF rect = new RectangleF(0,0,Width,Height); using (SolidBrush b=new SolidBrush(Fill)) g.FillEllipse(b, rect); RectangleF gr = new RectangleF(rect.Width*0.24f, rect.Height*0.24f, rect.Width*0.52f, rect.Height*0.52f); Icons.Draw(g, Kind, gr, GlyphColor); }
  }

  public class Spinner : Control {
    Timer timer; float angle;
    public Spinner() { 
      SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); 
      // The spinner starts hidden and becomes visible only through Start.
      BackColor = Color.Transparent; Visible = false;
      timer = new Timer(); timer.Interval = 45; timer.Tick += delegate { angle += 24; if (angle >= 360) angle -= 360; Invalidate(); };
    }
    /// <summary>
    /// Start resets the angle, shows the control and repaints immediately instead of waiting for
    /// the first tick.
    /// </summary>
    public void Start() { angle = 0; Visible = true; timer.Start(); Invalidate(); }
    public void Stop() { timer.Stop(); Visible = false; }
    /// <summary>
    /// The timer is stopped and released with the control, so a spinner disposed while spinning
    /// neither keeps ticking nor stays alive through it.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing && timer != null) { try { timer.Stop(); timer.Dispose(); } catch { } } base.Dispose(disposing); }
    protected override void OnPaint(PaintEventArgs e) {
      Theme.SetAA(e.Graphics); Graphics g = e.Graphics;
      // The 3-unit inset matches the 3-unit pen width, which keeps both strokes inside the control
      // bounds.
      int pad = 3; RectangleF rect = new RectangleF(pad, pad, Width-pad*2, Height-pad*2);
      using (Pen p = new Pen(Theme.BlueLight, 3f)) g.DrawEllipse(p, rect);
      // A 90-degree arc with round caps is drawn over the full light ring. Moving its start angle
      // on each tick makes the arc appear to rotate.
      using (Pen p = new Pen(Theme.Blue, 3f)) { p.StartCap = LineCap.Round; p.EndCap = LineCap.Round; g.DrawArc(p, rect, angle, 90); }
    }
  }

}
