/*
 * Starts stubs/panel.py once for the test class, serving a temp folder that the tests fill, and
 * kills it on dispose.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;

// One panel stand-in (stubs/panel.py) for the whole run, serving a folder that the tests fill.
public class PanelFixture : IDisposable {
    public readonly string Repo, Served = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "raldaren-panel-" + Guid.NewGuid())).FullName;
    private readonly Process server;

    public PanelFixture() {
        string d = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(d, "stubs", "panel.py"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
        Repo = d;
        server = Process.Start(new ProcessStartInfo("python3", "stubs/panel.py " + Served) { WorkingDirectory = Repo, UseShellExecute = false });
        // Polls port 443 every 100 ms and rethrows after 101 attempts or once the server has
        // exited.
        for (int i = 0; ; i++) {
            try { using (new TcpClient("127.0.0.1", 443)) return; }
            catch (SocketException) { if (i == 100 || server.HasExited) throw; Thread.Sleep(100); }
        }
    }

    public void Dispose() { server.Kill(); server.WaitForExit(); }
}
