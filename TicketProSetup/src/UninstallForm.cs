using System;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace TicketProSetup {
 /// <summary>
 /// Three screens driven by step: 0 is the confirmation body, 1 the progress panel, 2 the
 /// completion view drawn on the same progress panel.
 /// </summary>
 class UninstallForm : Form {
  const float W=620f, H=430f, TOP=88f, PAD=32f;
  int step;
  DoubleBufferedPanel top, body, prog;
  RButton btnGo, btnCancel, btnClose;
  RCheck chkData;
  [DllImport("user32.dll")] static extern bool ReleaseCapture();
  [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int m, int w, int l);
  [DllImport("gdi32.dll")] static extern IntPtr CreateRoundRectRgn(int l, int t, int r, int b, int w, int h);
  [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr h);
  System.Windows.Forms.Timer t; int phase; int progVal=8; string progStatus="Preparing...";
  public UninstallForm() {
   Text="Uninstall Ticket Pro"; FormBorderStyle=FormBorderStyle.None; StartPosition=FormStartPosition.CenterScreen;
   ClientSize=new Size(U.P(W), U.P(H)); BackColor=Pal.White; Font=U.F(10f); MaximizeBox=false;
   // A missing or unreadable icon resource leaves the default icon.
   try{ using(var s=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("nstp.ico")){ if(s!=null) Icon=new Icon(s,U.P(32),U.P(32)); }}catch{}
   top=new DoubleBufferedPanel(); top.Paint+=PaintTop; top.MouseDown+=Drag; Controls.Add(top);
   body=new DoubleBufferedPanel(); body.BackColor=Pal.White; body.MouseDown+=Drag; Controls.Add(body);
   chkData=new RCheck(); chkData.Text="Also delete my account, license and saved data"; chkData.Set(true); chkData.Font=U.F(10f); chkData.SetBounds(U.P(PAD),U.P(206),U.P(556),U.P(26)); body.Controls.Add(chkData);
   btnGo=new RButton(); btnGo.Style=BtnStyle.Danger; btnGo.Text="Remove"; btnGo.Click+=delegate{ Go(); }; Controls.Add(btnGo);
   btnCancel=new RButton(); btnCancel.Style=BtnStyle.Ghost; btnCancel.Text="Cancel"; btnCancel.Click+=delegate{ Close(); }; Controls.Add(btnCancel);
   btnGo.BringToFront(); btnCancel.BringToFront();
   prog=new DoubleBufferedPanel(); prog.BackColor=Pal.White; prog.Visible=false; prog.Paint+=PaintProg; Controls.Add(prog);
   Resize+=delegate{ LayoutControls(); }; LayoutControls(); body.Paint+=PaintBody;
  }
  /// <summary>
  /// Sends WM_NCLBUTTONDOWN with HTCAPTION so the borderless window drags like a title bar; without
  /// user32 (Mono) the window just stays put.
  /// </summary>
  void Drag(object s, MouseEventArgs e){ if(e.Button==MouseButtons.Left){ try{ ReleaseCapture(); SendMessage(Handle,0xA1,2,0); }catch{} } }
  /// <summary>
  /// The region is rebuilt on every resize so the rounded corners follow the new size; the extra
  /// pixel covers the right and bottom edges. Region.FromHrgn copies the region, so the handle is
  /// deleted afterwards; the Region setter disposes the Region it replaces.
  /// </summary>
  protected override void OnResize(EventArgs e){ base.OnResize(e); try{ IntPtr rgn=CreateRoundRectRgn(0,0,Width+1,Height+1,U.P(16),U.P(16)); Region=Region.FromHrgn(rgn); DeleteObject(rgn); }catch{} }
  void LayoutControls(){
   int cw=ClientSize.Width, ch=ClientSize.Height;
   top.Bounds=new Rectangle(0,0,cw,U.P(TOP)); body.Bounds=new Rectangle(0,U.P(TOP),cw,ch-U.P(TOP)); prog.Bounds=new Rectangle(0,U.P(TOP),cw,ch-U.P(TOP));
   btnGo.SetBounds(cw-U.P(172), ch-U.P(76), U.P(140), U.P(46));
   btnCancel.SetBounds(btnGo.Left-U.P(116), ch-U.P(76), U.P(104), U.P(46));
  }
  void PaintTop(object s, PaintEventArgs e){
   Graphics g=e.Graphics; g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias; g.TextRenderingHint=System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
   var r=new Rectangle(0,0,top.Width,top.Height);
   using(var b=new System.Drawing.Drawing2D.LinearGradientBrush(r,Pal.BlueDeep,Pal.Blue,25f)) g.FillRectangle(b,r);
   var mark=U.LoadImg("brand_mark_white.png"); if(mark!=null) g.DrawImage(mark,U.P(24),U.P(20),U.P(48),U.P(48));
   U.Text(g,"Uninstall Ticket Pro",U.FB(16f),Pal.White,U.P(84),U.P(22));
   U.Text(g,"This will remove Ticket Pro from your computer",U.F(9.5f),Pal.A(Pal.White,200),U.P(85),U.P(50));
  }
  void PaintBody(object s, PaintEventArgs e){
   Graphics g=e.Graphics; g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias; g.TextRenderingHint=System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
   using(var b=new SolidBrush(Pal.White)) g.FillRectangle(b,body.ClientRectangle);
   if(step!=0) return;
   int pad=U.P(PAD);
   int icon=U.P(64); var q=new Rectangle(pad,U.P(28),icon,icon);
   U.FillRound(g,Pal.AmberSoft,q,icon/2);
   using(var fq=U.FB(30f)) U.TextW(g,"!",fq,Pal.Amber,q,U.Center());
   U.Text(g,"Are you sure you want to remove Ticket Pro?",U.FB(14f),Pal.Text,U.P(116),U.P(34));
   U.Text(g,"The application, desktop and Start Menu shortcuts will be removed.",U.F(9.5f),Pal.Text2,U.P(116),U.P(62));
   var keep=new Rectangle(pad,U.P(112),body.Width-U.P(64),U.P(80));
   U.FillRound(g,Pal.PanelBg,keep,U.P(12)); U.StrokeRound(g,Pal.Line,keep,U.P(12),1f);
   U.Text(g,"-  Application files and the uninstaller",U.F(9.5f),Pal.Text,U.P(50),U.P(126));
   U.Text(g,"-  Desktop and Start Menu shortcuts",U.F(9.5f),Pal.Text,U.P(50),U.P(148));
   U.Text(g,"You can reinstall Ticket Pro at any time.",U.F(9.5f),Pal.Text2,U.P(50),U.P(170));
  }
  void Go(){
   // Both buttons are disabled so the window cannot be closed or the run restarted while the timer
   // is working.
   step=1; prog.Visible=true; prog.BringToFront(); btnGo.Enabled=false; btnCancel.Enabled=false;
   phase=0; progVal=12; progStatus="Preparing...";
   t=new System.Windows.Forms.Timer(); t.Interval=320; t.Tick+=delegate{ Tick(); }; t.Start(); prog.Invalidate();
  }
  /// <summary>
  /// One phase per 320 ms tick, so each status line stays visible; phase advances only after the
  /// step returns. Any exception stops the timer, reports it and jumps straight to the completion
  /// screen, skipping later phases.
  /// </summary>
  void Tick(){
   try{
    switch(phase){
     case 0: progStatus="Preparing..."; progVal=20; break;
     case 1: RemoveLinks(); progStatus="Removing shortcuts and registry entries..."; progVal=55; break;
     // The status and percentage advance even when the box is unchecked, so the bar always moves
     // through the same values.
     case 2: if(chkData.Checked) RemoveData(); progStatus="Removing saved data..."; progVal=80; break;
     // The application is stopped just before the folder delete is scheduled, so its open files no
     // longer hold the folder.
     case 3: KillApp(); progStatus="Removing application files..."; progVal=95; break;
     case 4: ScheduleDirDelete(); progStatus="Finishing..."; progVal=100; break;
     // Disposing and nulling t here keeps the catch block from stopping it a second time.
     case 5: t.Stop(); t.Dispose(); t=null; ShowDone(); return;
    }
   }catch(Exception ex){ if(t!=null){ t.Stop(); t.Dispose(); t=null; } Msg.Info(this,"Uninstall","Some items could not be removed:\n\n"+ex.Message); ShowDone(); return; }
   phase++; prog.Invalidate();
  }
  void KillApp(){
   try{
    foreach(var p in System.Diagnostics.Process.GetProcessesByName(System.IO.Path.GetFileNameWithoutExtension(Brand.ExeName)))
     try{ p.Kill(); }catch{}
   }catch{}
  }
  void RemoveLinks(){
   try{
    string desk=Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
    System.IO.File.Delete(System.IO.Path.Combine(desk,"Ticket Pro.lnk"));
   }catch{}
   try{
    string sm=Environment.GetFolderPath(Environment.SpecialFolder.Programs);
    System.IO.File.Delete(System.IO.Path.Combine(sm,"Ticket Pro.lnk"));
   }catch{}
   // Both hives are tried because the entry may have been written per machine or per user; a
   // missing key or denied access is ignored.
   try{ Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\"+Brand.UninstallKey,false); }catch{}
   try{ Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\"+Brand.UninstallKey,false); }catch{}
  }
  void RemoveData(){
   // A failed delete is told, since the completion screen would read as if the data were gone; the
   // timer is held meanwhile so the message box does not let the next tick run this phase again.
   try{ if(System.IO.Directory.Exists(Brand.DataDir)) System.IO.Directory.Delete(Brand.DataDir,true); }catch(Exception ex){ t.Stop(); Msg.Info(this,"Uninstall","Your account, license and saved data could not be fully removed:\n\n"+ex.Message); t.Start(); }
  }
  /// <summary>
  /// The running executable cannot delete its own folder, so a detached batch script pings
  /// localhost for about two seconds, then retries the delete every second until the folder is gone,
  /// for a minute at most (a locked file may never let go), and finally deletes itself.
  /// </summary>
  void ScheduleDirDelete(){
   string bat=System.IO.Path.Combine(System.IO.Path.GetTempPath(),"tp_uninstall_"+Guid.NewGuid().ToString("N")+".bat");
   // The GUID in the file name keeps repeated runs from overwriting one another's script; dir is
   // quoted because install paths may contain spaces.
   System.IO.File.WriteAllText(bat,"@echo off\r\nping 127.0.0.1 -n 3 >nul\r\nset n=0\r\n:loop\r\ndel /f /q \""+dir+"\\*.*\" >nul 2>&1\r\nrd /s /q \""+dir+"\" >nul 2>&1\r\nset /a n+=1\r\nif exist \""+dir+"\" if %n% lss 60 (\r\n  ping 127.0.0.1 -n 2 >nul\r\n  goto loop\r\n)\r\ndel \"%~f0\"\r\n",System.Text.Encoding.Default);
   try{ System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe","/c \""+bat+"\""){WindowStyle=System.Diagnostics.ProcessWindowStyle.Hidden,CreateNoWindow=true}); }catch{}
  }
  /// <summary>
  /// Folder of the running uninstaller; the batch script deletes it, so the uninstaller must sit
  /// inside the install folder it removes.
  /// </summary>
  string dir=System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
  /// <summary>
  /// Close takes the Remove button's place and bounds, since both old buttons are hidden.
  /// </summary>
  void ShowDone(){ step=2; prog.Invalidate(); btnClose=new RButton(); btnClose.Style=BtnStyle.Primary; btnClose.Text="Close"; btnClose.SetBounds(ClientSize.Width-U.P(172),ClientSize.Height-U.P(76),U.P(140),U.P(46)); btnClose.Click+=delegate{ Close(); }; Controls.Add(btnClose); btnClose.BringToFront(); btnGo.Visible=false; btnCancel.Visible=false; }
  void PaintProg(object s, PaintEventArgs e){
   Graphics g=e.Graphics; g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias; g.TextRenderingHint=System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
   using(var b=new SolidBrush(Pal.White)) g.FillRectangle(b,prog.ClientRectangle);
   int cx=prog.Width/2, cy=prog.Height/2-U.P(10);
   if(step==2){
    int cc=U.P(72); var q=new Rectangle(cx-cc/2,cy-U.P(70),cc,cc);
    U.FillRound(g,Pal.GreenSoft,q,cc/2);
    using(var pen=new Pen(Pal.Green,U.P(6))){ pen.StartCap=pen.EndCap=System.Drawing.Drawing2D.LineCap.Round; pen.LineJoin=System.Drawing.Drawing2D.LineJoin.Round; g.DrawLines(pen,new[]{new PointF(q.X+cc*0.28f,q.Y+cc*0.52f),new PointF(q.X+cc*0.44f,q.Y+cc*0.68f),new PointF(q.X+cc*0.74f,q.Y+cc*0.34f)}); }
    U.TextW(g,"Ticket Pro has been removed",U.FB(15f),Pal.Text,new Rectangle(0,cy+U.P(14),prog.Width,U.P(30)),U.Center());
    U.TextW(g,"Thank you for using Ticket Pro.",U.F(9.5f),Pal.Text2,new Rectangle(0,cy+U.P(46),prog.Width,U.P(24)),U.Center());
    return;
   }
   var mark=U.LoadImg("brand_mark_white.png");
   int disc=U.P(60);
   U.FillRound(g,Pal.Red,new Rectangle(cx-disc/2,cy-disc-U.P(4),disc,disc),disc/2);
   if(mark!=null){ g.InterpolationMode=System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic; g.DrawImage(mark,cx-disc/2+U.P(6),cy-disc+U.P(2),disc-U.P(12),disc-U.P(12)); }
   U.TextW(g,"Uninstalling Ticket Pro...",U.FB(14f),Pal.Text,new Rectangle(0,cy+U.P(6),prog.Width,U.P(30)),U.Center());
   U.TextW(g,progStatus,U.F(9.5f),Pal.Text2,new Rectangle(0,cy+U.P(36),prog.Width,U.P(24)),U.Center());
   int bw=U.P(340), bh=U.P(10); var r=new Rectangle(cx-bw/2,cy+U.P(72),bw,bh);
   U.FillRound(g,Pal.Bg,r,bh/2);
   // The fill is never narrower than the bar height, so at low values it still draws as a round
   // dot; 340 wide at 55% gives 187.
   int v=(int)(bw*(progVal/100.0)); if(v<bh) v=bh; U.FillRound(g,Pal.Red,new Rectangle(r.X,r.Y,v,bh),bh/2);
   U.TextW(g,progVal+" %",U.FB(9f),Pal.Text2,new Rectangle(0,r.Bottom+U.P(8),prog.Width,U.P(20)),U.Center());
  }
 }
}
