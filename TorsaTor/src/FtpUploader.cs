using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace TorsaTor
{
  public class FtpException : Exception
  {
    public FtpException(string message) : base(message) { }
  }

  // Passive-mode FTP client: control connection for commands, one data socket per
  // upload. MikroTik's FTP is strict about the basics only — USER/PASS, CWD with
  // absolute paths, MKD, TYPE I, PASV, STOR, DELE, SIZE — so the client sticks
  // to exactly those.
  public class FtpUploader
  {
    private readonly string host;
    private readonly string user;
    private readonly string password;
    private readonly int port;
    private readonly int timeoutMs;

    private Socket ctrl;
    private StreamReader ctrlIn;
    private StreamWriter ctrlOut;

    // The last dir passed to EnsureDir — remembered so a reconnect can re-enter it.
    private string currentDir;

    // Socket read/write timeout: at least 2 minutes, even if the connect uses a
    // shorter timeout — uploads of larger media files can stall briefly on slow
    // links without being actually dead.
    private int DataTimeoutMs { get { return timeoutMs >= 120000 ? timeoutMs : 120000; } }

    public FtpUploader(string host, string user, string password, int port, int timeoutMs)
    {
      this.host = host;
      this.user = user;
      this.password = password;
      // Zero or negative port falls back to 21 and timeout to 10 seconds.
      this.port = port <= 0 ? 21 : port;
      this.timeoutMs = timeoutMs <= 0 ? 10000 : timeoutMs;
    }

    // Open the control connection and log in.
    public void Connect()
    {
      Socket sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
      IAsyncResult ar;
      try
      {
        ar = sock.BeginConnect(host, port, null, null);
        // BeginConnect plus WaitOne gives a connect timeout, which a plain Connect lacks.
        if (!ar.AsyncWaitHandle.WaitOne(timeoutMs, false))
        {
          try { sock.Close(); } catch { }
          throw new FtpException("cannot reach FTP on " + host + ":" + port + " - timed out (is FTP enabled? IP > Services > ftp)");
        }
        sock.EndConnect(ar);
      }
      catch (FtpException) { throw; }
      catch (Exception e)
      {
        try { sock.Close(); } catch { }
        throw new FtpException("cannot reach FTP on " + host + ":" + port + " - " + (e.Message == null ? "network error" : e.Message) + " (is FTP enabled? IP > Services > ftp)");
      }
      sock.ReceiveTimeout = DataTimeoutMs;
      sock.SendTimeout = DataTimeoutMs;
      ctrl = sock;

      // The stream owns the socket, so closing the stream also closes ctrl.
      NetworkStream ns = new NetworkStream(sock, true);
      // ISO-8859-1: byte-transparent round-trip for any greeting text.
      ctrlIn = new StreamReader(ns, Encoding.GetEncoding("ISO-8859-1"));
      ctrlOut = new StreamWriter(ns, Encoding.GetEncoding("ISO-8859-1"));
      ctrlOut.NewLine = "\r\n";
      ctrlOut.AutoFlush = true;

      // The server greets before any command, so this read must happen before USER.
      string greeting = ReadReply();
      if (!greeting.StartsWith("220")) throw new FtpException("FTP greeting: " + greeting.Trim());

      string r = Command("USER " + user);
      // 331 means a password is needed; a direct 230 means login completed without PASS.
      if (r.StartsWith("331"))
      {
        string p = Command("PASS " + password);
        if (!p.StartsWith("230")) throw new FtpException("FTP login failed: " + p.Trim());
      }
      else if (!r.StartsWith("230"))
      {
        throw new FtpException("FTP user rejected: " + r.Trim());
      }
      // Binary mode keeps uploaded bytes unchanged; its reply is not checked.
      Command("TYPE I");
    }

    // Close the control connection gracefully (QUIT), swallowing any errors.
    public void Quit()
    {
      try { Command("QUIT"); } catch { }
      try { if (ctrl != null) ctrl.Close(); } catch { }
    }

    // Absolute CWD, then CWD/MKD each missing segment. Remembers the path so a
    // later reconnect (see Store) can return here without the caller's help.
    public void EnsureDir(string path)
    {
      currentDir = path;
      // Starting from the root makes each call absolute regardless of where the previous one left
      // off.
      Command("CWD /");
      string[] segs = path.Replace('\\', '/').Split(new char[] { '/' });
      foreach (string seg in segs)
      {
        if (seg.Length == 0 || seg == ".") continue;
        string r = Command("CWD " + seg);
        if (r.StartsWith("250")) continue;
        // A failed CWD is taken as a missing directory; MKD may answer 257 or 250.
        string mk = Command("MKD " + seg);
        if (!mk.StartsWith("257") && !mk.StartsWith("250"))
          throw new FtpException("cannot create dir '" + seg + "': " + mk.Trim());
        string chk = Command("CWD " + seg);
        if (!chk.StartsWith("250")) throw new FtpException("cannot enter dir '" + seg + "': " + chk.Trim());
      }
    }

    // Upload `bytes` as `name` in the current dir, overwriting, then verify the
    // size via SIZE. On a transfer error (including a control connection that
    // went stale), wait briefly, reconnect and restore the last dir, then
    // retry — up to 4 attempts total.
    public void Store(string name, byte[] bytes)
    {
      Exception lastErr = null;
      for (int attempt = 1; attempt <= 4; attempt++)
      {
        try
        {
          StoreOnce(name, bytes);
          return;
        }
        catch (Exception e)
        {
          lastErr = e;
          // Back-off grows per attempt: 200, 400, 600, 800 ms; a reconnect also follows the final
          // failure.
          try { Thread.Sleep(200 * attempt); } catch { }
          TryReconnect();
        }
      }
      // FtpException keeps its own message; other errors are wrapped with the file name.
      if (lastErr is FtpException) throw lastErr;
      throw new FtpException("transfer of " + name + " failed: " + (lastErr == null ? "unknown" : lastErr.Message));
    }

    // Best-effort reconnect (close whatever's left of the old session, then Connect
    // + re-enter the remembered dir). Swallows its own errors — Store's next
    // attempt will see the failure naturally and either retry or give up.
    private void TryReconnect()
    {
      try { if (ctrl != null) ctrl.Close(); } catch { }
      // Nulling the streams makes Command throw "not connected" if Connect fails below.
      ctrl = null;
      ctrlIn = null;
      ctrlOut = null;
      try
      {
        Connect();
        if (!string.IsNullOrEmpty(currentDir))
          EnsureDir(currentDir);
      }
      catch { /* next attempt will surface the failure */ }
    }

    // SIZE of `name` in the current dir, or -1 if the server won't tell.
    public long Size(string name)
    {
      string r = Command("SIZE " + name);
      if (!r.StartsWith("213")) return -1;
      string[] parts = r.Trim().Split(new char[] { ' ' });
      long n;
      return parts.Length >= 2 && long.TryParse(parts[1], out n) ? n : -1;
    }

    // ---- one upload attempt ------------------------------------------------

    private void StoreOnce(string name, byte[] bytes)
    {
      // Deleting first makes STOR act as an overwrite on servers that refuse to replace files.
      Command("DELE " + name); // ignore the result — a missing file is fine

      int dataPort = PassivePort();

      Socket dataSock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
      int dataTimeout = DataTimeoutMs;
      // The data connection goes to host, not the address in the PASV reply, so NAT-rewritten
      // addresses do not matter.
      IAsyncResult ar = dataSock.BeginConnect(host, dataPort, null, null);
      if (!ar.AsyncWaitHandle.WaitOne(dataTimeout, false))
      {
        try { dataSock.Close(); } catch { }
        throw new FtpException("FTP data connection to " + host + ":" + dataPort + " timed out");
      }
      // A refused or reset data connection throws here; the socket is closed first so each retry
      // does not leave one open.
      try { dataSock.EndConnect(ar); }
      catch { try { dataSock.Close(); } catch { } throw; }
      dataSock.ReceiveTimeout = dataTimeout;
      dataSock.SendTimeout = dataTimeout;

      // The data socket is connected before STOR is sent; the server's 150/125 only arrives after
      // that.
      string storeReply = Command("STOR " + name);
      if (!storeReply.StartsWith("150") && !storeReply.StartsWith("125"))
      {
        try { dataSock.Close(); } catch { }
        throw new FtpException("STOR " + name + " rejected: " + storeReply.Trim());
      }

      // Write the whole file, half-close to signal EOF, then close.
      try
      {
        NetworkStream ns = new NetworkStream(dataSock, true);
        ns.Write(bytes, 0, bytes.Length);
        ns.Flush();
        // Half-closing the send side tells the server the file has ended, after which it sends
        // 226.
        try { dataSock.Shutdown(SocketShutdown.Send); } catch { }
        ns.Close();
      }
      finally
      {
        try { dataSock.Close(); } catch { }
      }

      // Completion reply is read only after the data socket is closed, otherwise the server may
      // still wait for data.
      string done = ReadReply();
      if (!done.StartsWith("226") && !done.StartsWith("250"))
        throw new FtpException("transfer of " + name + " failed: " + done.Trim());

      long size = Size(name);
      // A server that answers SIZE with -1 skips the check instead of failing.
      if (size >= 0 && size != bytes.Length)
        throw new FtpException("size mismatch for " + name + " (" + size + " != " + bytes.Length + ")");
    }

    // PASV → "227 Entering Passive Mode (a,b,c,d,p1,p2)" → port = p1*256 + p2.
    private int PassivePort()
    {
      string r = Command("PASV");
      Match m = Regex.Match(r, @"\(([0-9]+),([0-9]+),([0-9]+),([0-9]+),([0-9]+),([0-9]+)\)");
      if (!m.Success) throw new FtpException("PASV not understood: " + r.Trim());
      int p1 = int.Parse(m.Groups[5].Value);
      int p2 = int.Parse(m.Groups[6].Value);
      // Example: (192,168,88,1,195,80) gives 195*256 + 80 = 50000.
      return p1 * 256 + p2;
    }

    // ---- control connection helpers ----------------------------------------

    private string Command(string cmd)
    {
      // Reads the field into a local so a concurrent reset to null is seen once, not between check
      // and use.
      StreamWriter outp = ctrlOut;
      if (outp == null) throw new FtpException("not connected");
      outp.Write(cmd);
      outp.Write("\r\n");
      outp.Flush();
      return ReadReply();
    }

    // FTP replies are "NNN text\r\n" or, for multi-line, "NNN-text" lines
    // terminated by a "NNN text\r\n" line. Read until the final "NNN " line and
    // return the whole accumulated text.
    private string ReadReply()
    {
      StreamReader inp = ctrlIn;
      if (inp == null) throw new FtpException("not connected");
      StringBuilder sb = new StringBuilder();
      while (true)
      {
        string line = inp.ReadLine();
        if (line == null) throw new FtpException("FTP connection closed");
        sb.Append(line).Append('\n');
        if (line.Length >= 4 && line[3] == ' ' && char.IsDigit(line[0]) && char.IsDigit(line[1]) && char.IsDigit(line[2]))
          break; // final line of the reply
        // A bare three-digit line also ends the reply, for servers that omit the trailing text.
        if (line.Length == 3 && char.IsDigit(line[0]) && char.IsDigit(line[1]) && char.IsDigit(line[2]))
          break;
      }
      return sb.ToString();
    }
  }
}
