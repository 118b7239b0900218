/* ───────────────────────── Vantage MAP MAKER ─────────────────────────
 *  A visual 3D map editor, for Windows. It opens in its own window
 *  (edge/chrome --app=... , so it looks like a real program, not a website).
 *
 *  How it works
 *  ------------
 *  This little program runs 'http://127.0.0.1:PORT/?k=KEY' on your own
 *  computer and shows the editor page. The page talks back to THIS program:
 *    - Save: the program pops up a normal Save dialog and writes the .vmap,
 *            so you can save straight into your server's Map folder.
 *    - Open: pops up a normal Open dialog, so you can edit a map that is
 *            already a .vmap.
 *  The KEY in the address means no other program on your computer can use it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace VMM
{
    static class Program
    {
        /// <summary>
        /// A new key is made for each run, so an address from an earlier run is refused.
        /// </summary>
        static readonly string Key = Guid.NewGuid().ToString("N");
        static TcpListener Listener;
        static byte[] Page;
        static MainForm Window;

        // --- The last folder you used, so the Map folder opens in the same place every time.
        static string SettingsFile() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VantageMapMaker.txt"); }
        static string LastDir = "";

        /// <summary>
        /// This reads the port the listener was given, so it is valid only after Listener.Start().
        /// </summary>
        public static string Url { get { return "http://127.0.0.1:" + ((IPEndPoint)Listener.LocalEndpoint).Port + "/?k=" + Key; } }
        // --- Our own build number, and a way to replace ourselves (see SelfUpdate).
        public static int Build = 1;
        static string MyExe() { return Assembly.GetExecutingAssembly().Location; }
        static string SerialFile() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VantageMapMaker.ver"); }
        public static string Version { get { return VL.LauncherInfo.MapMakerVersion(Build); } }
        // --- The addresses baked into this copy of the program: the first one that answers is used.
        static System.Collections.Generic.Dictionary<string, string> BuiltIn()
        {
            var d = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("update.cfg"))
                {
                    if (s == null) return d;
                    using (StreamReader rd = new StreamReader(s, Encoding.UTF8))
                    {
                        string ln;
                        while ((ln = rd.ReadLine()) != null)
                        {
                            int eq = ln.IndexOf('=');
                            // Lines starting with '#' and lines without a key before '=' are
                            // skipped. A later duplicate key replaces an earlier one.
                            if (eq > 0 && !ln.TrimStart().StartsWith("#")) d[ln.Substring(0, eq).Trim()] = ln.Substring(eq + 1).Trim();
                        }
                    }
                }
            }
            catch { }
            return d;
        }

        // --- If the server taught us a newer build, install it and start that instead.
        //     Returns true when the new copy has been started and this one should stop.
        static bool SelfUpdate(string[] args)
        {
            string exe = MyExe();
            string neu = exe + ".new", old = exe + ".old";
            for (int tries = 0; tries < 10; tries++)
            {
                // The .old copy can stay locked for a moment while the previous process exits.
                // This tries 10 times, 200 ms apart (up to about 2 s).
                try { if (File.Exists(old)) File.Delete(old); if (File.Exists(neu)) File.Delete(neu); break; }
                catch { Thread.Sleep(200); }
            }
            string have = "";
            // The serial file holds "BUILD SHA". Its build is used only when the SHA matches this
            // exe's bytes and the build is higher than the one read from the exe.
            try { have = VL.Util.Sha(File.ReadAllBytes(exe)); Build = Math.Max(1, VL.LauncherInfo.BuildOf(exe)); var ser = File.Exists(SerialFile()) ? File.ReadAllText(SerialFile()).Trim().Split(' ') : new string[0]; int b; if (ser.Length == 2 && ser[1] == have && int.TryParse(ser[0], out b) && b > Build) Build = b; } catch { }
            // Without a hash of this exe there is nothing to compare, so no update is tried.
            if (Array.IndexOf(args, "-noupdate") >= 0 || have.Length == 0) return false;
            var cfg = BuiltIn(); string servers, key;
            if (!cfg.TryGetValue("server", out servers) || !cfg.TryGetValue("key", out key)) return false;
            bool hasPub = false; try { hasPub = File.Exists(Path.Combine(Path.GetDirectoryName(exe), "..", "Publisher", "VantagePublisher.exe")); } catch { }
            foreach (string serverUrl in servers.Split(';'))
            {
                // A trailing '/' is trimmed so the paths below don't get "//". Empty entries, such
                // as after a final ';', are skipped.
                string s = serverUrl.Trim().TrimEnd('/'); if (s.Length == 0) continue;
                try
                {
                    byte[] info;
                    int code = VL.Net.Send("GET", s + "/mapmaker/info", null, null, null, out info, 5000);
                    // Code 0 means no answer, so the next address in the list is tried. Any other
                    // failure stops the update.
                    if (code == 0) continue;                       // this address refuses us - try the next one
                    if (code != 200) return false;                 // it answered, but has no copy of this program
                    byte[] sig;
                    if (VL.Net.Send("GET", s + "/mapmaker/sig", null, null, null, out sig, 5000) != 200 || !VL.Sign.Check(info, sig, key)) return false;
                    var li = VL.LauncherInfo.Parse(Encoding.ASCII.GetString(info), "mapmaker");
                    // This copy is already the published one, so its build number is recorded and
                    // it keeps running.
                    if (li.Sha == have) { Build = li.Build; try { File.WriteAllText(SerialFile(), li.Build + " " + li.Sha); } catch { } return false; }
                    if (li.Build <= Build || hasPub) return false; // older copies are never downloaded; the Publisher runs its own copy
                    byte[] exeBytes;
                    if (VL.Net.Send("GET", s + "/mapmaker/exe", null, null, null, out exeBytes, 120000) != 200 || exeBytes.Length != li.Size || VL.Util.Sha(exeBytes) != li.Sha) return false;
                    // The download is already checked against the size and hash from the signed
                    // info, so nothing here runs on a bad copy.
                    File.WriteAllBytes(neu, exeBytes);
                    // The running exe is renamed aside, not deleted, before the new copy takes its
                    // name. If that second move fails, the old name is put back.
                    File.Move(exe, old);
                    try { File.Move(neu, exe); }
                    catch { File.Move(old, exe); throw; }
                    try { File.WriteAllText(SerialFile(), li.Build + " " + li.Sha); } catch { }
                    // Each argument is re-quoted for the new process. Embedded quotes are dropped
                    // so they cannot split arguments.
                    var sb = new StringBuilder(); foreach (string a in args) sb.Append('"').Append(a.Replace("\"", "")).Append("\" ");
                    Process.Start(new ProcessStartInfo(exe, sb.ToString()) { UseShellExecute = false });
                    return true;
                }
                catch { return false; }
            }
            return false;
        }

        [STAThread]
        static int Main(string[] args)
        {
            // Get the newest copy of itself first, and start that instead.
            if (SelfUpdate(args)) return 0;
            // The editor page is built into this program.
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("mapmaker.html"))
            {
                // Exit code 1 tells a wrapper that the page resource is missing.
                if (s == null) { MessageBox.Show("This copy of the Map Maker is incomplete (the editor page is missing).", "Vantage Map Maker"); return 1; }
                using (var ms = new MemoryStream()) { s.CopyTo(ms); Page = ms.ToArray(); }
                // Stamp this program's build number into the page's title bar and "About".
                Page = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(Page).Replace("<!--VERSION-->", Version));
            }
            try { if (File.Exists(SettingsFile())) LastDir = File.ReadAllText(SettingsFile()).Trim(); } catch { }

            // Port 0 lets the system choose a free port, so the address changes every run.
            Listener = new TcpListener(IPAddress.Loopback, 0);   // 127.0.0.1, on a port nothing else uses
            Listener.Start();
            var t = new Thread(Serve); t.IsBackground = true; t.Start();

            if (Array.IndexOf(args, "-nobrowser") < 0) OpenEditor();
            for (int i = 0; i < args.Length; i++)          // for the wrapper: write the address somewhere
                if (args[i].StartsWith("-urlfile=")) { try { File.WriteAllText(args[i].Substring(9), Url); } catch { } }

            // The program's OWN window: a small panel with the controls.
            Application.EnableVisualStyles();
            Window = new MainForm();
            Application.Run(Window);
            return 0;
        }

        // Open the editor. We give it its own window if a Chrome or Edge is installed (no address
        // bar, no tabs - it looks like a real program), and otherwise just a web browser.
        public static void OpenEditor()
        {
            string[] pick = new[] {
                Environment.ExpandEnvironmentVariables(@"%ProgramFiles(x86)%\Microsoft\Edge\Application\msedge.exe"),
                Environment.ExpandEnvironmentVariables(@"%ProgramFiles%\Microsoft\Edge\Application\msedge.exe"),
                Environment.ExpandEnvironmentVariables(@"%ProgramFiles%\Google\Chrome\Application\chrome.exe"),
                Environment.ExpandEnvironmentVariables(@"%ProgramFiles(x86)%\Google\Chrome\Application\chrome.exe"),
                Environment.ExpandEnvironmentVariables(@"%LocalAppData%\Google\Chrome\Application\chrome.exe") };
            foreach (string b in pick)
                try {
                    // The URL is quoted because it contains '?' and '='.
                    if (File.Exists(b)) { Process.Start(new ProcessStartInfo(b, "--app=\"" + Url + "\" --window-size=1500,920") { UseShellExecute = false }); return; }
                } catch { }
            try { Process.Start(new ProcessStartInfo(Url) { UseShellExecute = true }); } catch { }
        }

        // ------------- a tiny web server, for this machine only -------------
        static void Serve()
        {
            while (true)
            {
                TcpClient c;
                // Accept throws once the listener stops, which ends this loop.
                try { c = Listener.AcceptTcpClient(); } catch { break; }
                // c is declared inside the loop, so each queued delegate closes its own
                // connection.
                ThreadPool.QueueUserWorkItem(delegate { try { Handle(c); } catch { } finally { try { c.Close(); } catch { } } });
            }
        }

        static void Handle(TcpClient c)
        {
            c.ReceiveTimeout = 30000;
            var ns = c.GetStream();
            // read the request line + headers
            var head = new MemoryStream();
            int cr = 0, got;
            // cr counts how much of the blank line "\r\n\r\n" that ends the headers has been read.
            // A stray '\r' restarts the count at 1, not 0, so "\r\r\n\r\n" still ends the headers.
            while (cr < 4)
            {
                // A closed connection or more than 64 KiB of headers ends the request with no
                // reply.
                got = ns.ReadByte(); if (got < 0 || head.Length > 65536) return;
                head.WriteByte((byte)got);
                if      (got == '\r' && (cr == 0 || cr == 2)) ++cr;
                else if (got == '\n' && (cr == 1 || cr == 3)) ++cr;
                else cr = got == '\r' ? 1 : 0;
            }
            string text = Encoding.ASCII.GetString(head.ToArray());
            string[] lines = text.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 0) return;
            string[] parts = lines[0].Split(' ');
            if (parts.Length < 2) return;
            string method = parts[0], url = parts[1];
            long len = 0; string host = "";
            for (int i = 1; i < lines.Length; i++)
            {
                int k = lines[i].IndexOf(':');
                if (k <= 0) continue;
                string name = lines[i].Substring(0, k).Trim().ToLowerInvariant();
                string val = lines[i].Substring(k + 1).Trim();
                if (name == "content-length") long.TryParse(val, out len);
                if (name == "host") host = val;
            }
            string path = url, query = "";
            int qm = url.IndexOf('?');
            if (qm >= 0) { path = url.Substring(0, qm); query = url.Substring(qm + 1); }
            var q = new System.Collections.Generic.Dictionary<string, string>();        // values are already decoded
            // '+' becomes a space before unescaping. Pairs with no name are ignored, and a
            // repeated name keeps its last value.
            foreach (string kv in query.Split('&')) { int e = kv.IndexOf('='); if (e > 0) q[kv.Substring(0, e)] = Uri.UnescapeDataString(kv.Substring(e + 1).Replace('+', ' ')); }

            // nothing is served unless the right key and host are used
            // (the host header check stops a web page in your browser reaching this program; the key stops other programs)
            string gotkey;
            bool okay = host.StartsWith("127.0.0.1:") && q.TryGetValue("k", out gotkey) && gotkey == Key;
            if (!okay) { Reply(ns, "403 Forbidden", "text/plain", Encoding.UTF8.GetBytes("Open the editor from the Vantage Map Maker window.")); return; }

            if (method == "GET" && path == "/")
            {
                Reply(ns, "200 OK", "text/html; charset=utf-8", Page);
            }
            else if (method == "POST" && path == "/api/save")
            {
                // A missing, zero or negative Content-Length, or one over 1 GiB, is refused before
                // the body buffer is allocated.
                if (len <= 0 || len > 1024L * 1024 * 1024) { Reply(ns, "400 Bad Request", "text/plain", new byte[0]); return; }
                byte[] body = new byte[len];
                int at = 0;
                // Read returns fewer bytes than asked for, so this loops until the whole body is
                // in. If the stream ends early, nothing is saved.
                while (at < body.Length) { int r = ns.Read(body, at, body.Length - at); if (r <= 0) return; at += r; }
                string name; q.TryGetValue("name", out name);
                // Ask where to save, on the one windows thread (the little window is where that is drawn from)
                string saved = null;
                // This waits at most 200 × 50 ms = 10 s for the window handle.
                WaitForWindow();
                // Invoke blocks this pool thread until the dialog closes, so the page's request
                // stays open while the user picks a file.
                Window.Invoke((MethodInvoker)delegate {
                    Window.BringUp();
                    using (SaveFileDialog d = new SaveFileDialog())
                    {
                        d.Title = "Export the map (put it in your dedicated server's Map folder)";
                        d.Filter = "Vantage map (*.vmap)|*.vmap";
                        // GetFileName keeps only the file part of the name the page suggests, so
                        // the page cannot pick the folder.
                        d.FileName = Path.GetFileName(string.IsNullOrEmpty(name) ? "my_map.vmap" : name);
                        if (Directory.Exists(LastDir)) d.InitialDirectory = LastDir;
                        if (d.ShowDialog(Window) == DialogResult.OK)
                        {
                            File.WriteAllBytes(d.FileName, body);
                            saved = d.FileName;
                            Remember(Path.GetDirectoryName(d.FileName));
                        }
                    }
                });
                Reply(ns, "200 OK", "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(saved != null ? saved : "cancelled"));
            }
            else if (method == "GET" && path == "/api/open")
            {
                byte[] data = null;
                WaitForWindow();
                Window.Invoke((MethodInvoker)delegate {
                    Window.BringUp();
                    using (OpenFileDialog d = new OpenFileDialog())
                    {
                        d.Title = "Open a map";
                        d.Filter = "Vantage map (*.vmap)|*.vmap";
                        if (Directory.Exists(LastDir)) d.InitialDirectory = LastDir;
                        if (d.ShowDialog(Window) == DialogResult.OK) { data = File.ReadAllBytes(d.FileName); Remember(Path.GetDirectoryName(d.FileName)); }
                    }
                });
                if (data == null) { Reply(ns, "204 No Content", "text/plain", new byte[0]); return; }
                Reply(ns, "200 OK", "application/octet-stream", data);
            }
            else
                Reply(ns, "404 Not Found", "text/plain", new byte[0]);
        }

        // The little window is made and drawn on the (one) windows thread; this waits for it to exist.
        static void WaitForWindow() { for (int i = 0; i < 200 && !(Window != null && Window.IsHandleCreated); i++) Thread.Sleep(50); }

        /// <summary>
        /// A null folder is stored as "", which Directory.Exists rejects, so the dialogs fall back
        /// to their default folder.
        /// </summary>
        static void Remember(string dir) { LastDir = dir != null ? dir : ""; try { File.WriteAllText(SettingsFile(), LastDir); } catch { } }

        static void Reply(NetworkStream ns, string status, string type, byte[] body)
        {
            // Connection: close matches Handle, which serves one request and then closes the
            // client.
            var head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: " + type + "\r\nContent-Length: " + body.Length +
                                               "\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n");
            ns.Write(head, 0, head.Length);
            // A 204 reply never carries a body, whatever is passed in.
            if (body.Length > 0 && !status.StartsWith("204")) ns.Write(body, 0, body.Length);
            ns.Flush();
        }
    }

    // ---- The program's own little window. It opens with the editor and stays, with the controls. -------
    class MainForm : Form
    {
        public MainForm()
        {
            Text = "Vantage Map Maker " + Program.Version; ClientSize = new System.Drawing.Size(430, 190);
            FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
            BackColor = System.Drawing.Color.FromArgb(28, 31, 37); ForeColor = System.Drawing.Color.FromArgb(217, 221, 227);
            Font = new System.Drawing.Font("Segoe UI", 9.5f);
            try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); } catch { }

            var title = new Label { Text = "VANTAGE  Map Maker", Font = new System.Drawing.Font("Segoe UI", 15f, System.Drawing.FontStyle.Bold), AutoSize = true, Location = new System.Drawing.Point(20, 16), ForeColor = System.Drawing.Color.White };
            var note  = new Label { Text = "The editor is open in its own window.\nKeep this small window open while you work: it saves and opens\nyour map files. Closing it closes the Map Maker.", AutoSize = true, Location = new System.Drawing.Point(22, 56) };
            var show  = new Button { Text = "Show the editor", Location = new System.Drawing.Point(22, 132), Size = new System.Drawing.Size(170, 34), FlatStyle = FlatStyle.Flat, BackColor = System.Drawing.Color.FromArgb(210, 54, 47), ForeColor = System.Drawing.Color.White };
            show.FlatAppearance.BorderSize = 0;
            show.Click += delegate { Program.OpenEditor(); };
            var quit  = new Button { Text = "Quit", Location = new System.Drawing.Point(204, 132), Size = new System.Drawing.Size(100, 34), FlatStyle = FlatStyle.Flat, BackColor = System.Drawing.Color.FromArgb(35, 39, 47), ForeColor = System.Drawing.Color.White };
            quit.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(51, 57, 68);
            quit.Click += delegate { Close(); };

            Controls.AddRange(new Control[] { title, note, show, quit });
        }

        // Bring this little window forward (it is normally hidden away behind the editor).
        public void BringUp()
        {
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            // Setting TopMost on and then off again brings the window to the front without leaving
            // it always on top.
            TopMost = true; Activate(); TopMost = false;
        }
    }
}
