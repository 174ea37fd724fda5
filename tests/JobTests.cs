/*
 * Drives RALDAREN.exe end to end under mono. Each test writes manifests and MP3s into the
 * fixture's served folder, builds a temporary cstrike tree, runs the program in sync or install
 * mode, and then reads back the files it produced. Music and ServeValid fill the served folder,
 * Cstrike builds the game folder, Run launches the process, and Ini reads the results. The served
 * folder is shared across tests: each Serve call overwrites the same manifest names, so a test
 * sees whatever the previous one left unless it serves its own.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using Xunit;

// Runs RALDAREN.exe with mono as its users do, against the panel stand-in; one class, so no two tests run at once.
public class JobTests : IClassFixture<PanelFixture> {
    /// <summary>
    /// The single fixture instance shared by every test in this class; its Served folder is the
    /// root the server publishes.
    /// </summary>
    private readonly PanelFixture panel;
    /// <summary>
    /// xUnit constructs a new JobTests for each test, so every test gets its own empty task folder.
    /// That is what lets the install test expect exactly one task file.
    /// </summary>
    private readonly string tasks = Temp();
    /// <summary>
    /// Unseeded and shared, so MP3 contents differ from run to run and their hash-based file names
    /// do not collide.
    /// </summary>
    private static readonly Random random = new Random();
    public JobTests(PanelFixture panel) { this.panel = panel; }

    /// <summary>
    /// Each call creates a fresh uniquely named folder under the temp directory and returns its
    /// full path.
    /// </summary>
    private static string Temp() { return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "raldaren-" + Guid.NewGuid())).FullName; }
    /// <summary>
    /// Lowercase hex with no separators, e.g. {0xAB, 0x01} becomes "AB-01" and then "ab01".
    /// </summary>
    private static string Hex(byte[] hash) { return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant(); }

    /// <summary>
    /// Overwrites the manifest of that name; the anonymous object's property names become the JSON
    /// keys exactly as written.
    /// </summary>
    private void Serve(string name, object manifest) { File.WriteAllText(Path.Combine(panel.Served, name), new JavaScriptSerializer().Serialize(manifest)); }

    // Serves a few hundred random bytes as music/<md5>.mp3; returns them with the fields a manifest gives them.
    private Mp3 Music() {
        // The length is 300 to 499 bytes, since Next(200) yields 0 to 199.
        var bytes = new byte[300 + random.Next(200)]; random.NextBytes(bytes);
        // Version is the MD5 hex that names the served file; Sha is the SHA-256 hex that a
        // manifest gives for verification.
        var mp3 = new Mp3 { Bytes = bytes, Version = Hex(MD5.Create().ComputeHash(bytes)), Sha = Hex(SHA256.Create().ComputeHash(bytes)) };
        Directory.CreateDirectory(Path.Combine(panel.Served, "music"));
        File.WriteAllBytes(Path.Combine(panel.Served, "music", mp3.Version + ".mp3"), bytes);
        return mp3;
    }
    /// <summary>
    /// Rel is the path under the cstrike folder where the program must place the file, and the form
    /// the ini files list it in.
    /// </summary>
    private class Mp3 { public byte[] Bytes; public string Version, Sha; public string Rel { get { return "sound/raldaren/welcome_" + Version + ".mp3"; } } }

    /// <summary>
    /// With amx false, only the configs folder exists, without dlls or plugins; the refusal test
    /// relies on this. With amx true, plugins.ini starts with one CRLF-terminated entry.
    /// </summary>
    private static string Cstrike(bool amx) {
        string root = Temp(), configs = Directory.CreateDirectory(Path.Combine(root, "addons/amxmodx/configs")).FullName;
        if (amx) { foreach (string d in new[] { "dlls", "plugins" }) Directory.CreateDirectory(Path.Combine(root, "addons/amxmodx", d)); File.WriteAllText(Path.Combine(root, "addons/amxmodx/dlls/amxmodx_mm.dll"), "");
            File.WriteAllText(Path.Combine(configs, "plugins.ini"), "admin.amxx\r\n"); }
        return root;
    }

    // Copies the program beside a folder of its own and runs it: sync with cstrike-path.txt, install with the path on stdin.
    private int Run(string app, string cstrike, bool sync, out string output) {
        // Copies from the test output folder and overwrites, so the same app folder can be run
        // twice.
        foreach (string f in new[] { "RALDAREN.exe", "RALDAREN.exe.config", "raldaren.amxx", "raldaren_sounds.amxx" })
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, f), Path.Combine(app, f), true);
        if (sync) File.WriteAllText(Path.Combine(app, "cstrike-path.txt"), cstrike);
        var psi = new ProcessStartInfo("mono", "RALDAREN.exe" + (sync ? " sync" : "")) { WorkingDirectory = app, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
        // Puts the repo's stubs folder ahead of PATH so the commands the program launches resolve
        // there first; the colon separator assumes a Unix-style host.
        psi.EnvironmentVariables["PATH"] = Path.Combine(panel.Repo, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
        psi.EnvironmentVariables["SCHTASKS_DIR"] = tasks;
        using (var p = Process.Start(psi)) {
            // The path is written even in sync mode. Closing stdin ends the input, so a read
            // cannot block forever.
            p.StandardInput.WriteLine(cstrike); p.StandardInput.Close();
            // Stdout is read to the end before waiting, so a full pipe cannot stall the child
            // while the test waits on it.
            output = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return p.ExitCode;
        }
    }

    private static string Ini(string cstrike, string name) { return File.ReadAllText(Path.Combine(cstrike, "addons/amxmodx/configs", name)); }

    // Valid manifests: messages, the music and two sounds.
    private Mp3[] ServeValid() {
        // Music first, then the kill and /hello sounds; the returned array keeps this order.
        Mp3 music = Music(), kill = Music(), hello = Music();
        Serve("messages-manifest.json", new { enabled = true, interval = 30, mode = "hud", messages = new[] { "Bem-vindo ao servidor", "Visite o site" } });
        Serve("music-manifest.json", new { enabled = true, version = music.Version, sha256 = music.Sha, bytes = music.Bytes.Length });
        // The Select index picks the trigger: rule 0 gets "kill", rule 1 gets "/hello". Sounds are
        // disabled, so the ini's first line is expected to be 0.
        Serve("sounds-manifest.json", new { enabled = false, cooldown = 15, rules = new[] { kill, hello }.Select((s, i) => new { trigger = i == 0 ? "kill" : "/hello", version = s.Version, sha256 = s.Sha, bytes = s.Bytes.Length }) });
        return new[] { music, kill, hello };
    }

    [Fact]
    public void SyncWritesTheThreeIniFilesAndTheMp3s() {
        Mp3[] mp3 = ServeValid(); string cstrike = Cstrike(true), app = Temp(), output;
        Assert.True(Run(app, cstrike, true, out output) == 0, output);
        // Expected layout: enabled as 1, then the interval, the mode, and one message per line,
        // all LF-terminated.
        Assert.Equal("1\n30\nhud\nBem-vindo ao servidor\nVisite o site\n", Ini(cstrike, "raldaren_messages.ini"));
        Assert.Equal(mp3[0].Rel + "\n", Ini(cstrike, "raldaren_music.ini"));
        Assert.Equal("0\n15\nkill " + mp3[1].Rel + "\n/hello " + mp3[2].Rel + "\n", Ini(cstrike, "raldaren_sounds.ini"));
        foreach (Mp3 m in mp3) Assert.Equal(m.Bytes, File.ReadAllBytes(Path.Combine(cstrike, m.Rel)));
        // The status file must end with " - OK" and CRLF.
        Assert.EndsWith(" - OK\r\n", File.ReadAllText(Path.Combine(app, "ultima-sincronizacao.txt")));
    }

    [Fact]
    public void InstallTwiceCopiesPluginsRegistersTheTaskAndSyncs() {
        ServeValid(); string cstrike = Cstrike(true), app = Temp(), output;
        string amx = Path.Combine(cstrike, "addons/amxmodx"), dir = Path.Combine(amx, "configs/raldaren-sync");
        // Install runs twice; the checks below confirm that the second run duplicates nothing.
        for (int i = 0; i < 2; i++) Assert.True(Run(app, cstrike, false, out output) == 0 && output.Contains("INSTALADO."), output);
        foreach (string plugin in new[] { "raldaren.amxx", "raldaren_sounds.amxx" }) {
            Assert.Equal(File.ReadAllText(Path.Combine(app, plugin)), File.ReadAllText(Path.Combine(amx, "plugins", plugin)));
            // After two installs, each plugin has exactly one backup beside it.
            Assert.Single(Directory.GetFiles(Path.Combine(amx, "plugins"), plugin + ".*.bak"));
            // Each plugin appears once in plugins.ini despite two runs.
            Assert.Single(File.ReadAllLines(Path.Combine(amx, "configs/plugins.ini")), l => l == plugin);
        }
        // plugins.ini is backed up on each run, giving two backups.
        Assert.Equal(2, Directory.GetFiles(Path.Combine(amx, "configs"), "plugins.ini.raldaren-*.bak").Length);
        Assert.Equal(File.ReadAllBytes(Path.Combine(app, "RALDAREN.exe")), File.ReadAllBytes(Path.Combine(dir, "RALDAREN.exe")));
        Assert.True(File.Exists(Path.Combine(dir, "RALDAREN.exe.config")));
        Assert.Equal(cstrike, File.ReadAllText(Path.Combine(dir, "cstrike-path.txt")));
        string task = File.ReadAllText(Path.Combine(dir, "tarefa.xml"));
        Assert.Contains("<Command>" + Path.Combine(dir, "RALDAREN.exe") + "</Command>", task);
        Assert.Contains("<Arguments>sync</Arguments>", task);
        Assert.Contains("<UserId>S-1-5-19</UserId>", task); Assert.Contains("<RunLevel>LeastPrivilege</RunLevel>", task);
        // The XML given to the task command must match tarefa.xml exactly.
        Assert.Equal(task, File.ReadAllText(Assert.Single(Directory.GetFiles(tasks, "RALDAREN-Sync-*.xml"))));
        Assert.StartsWith("1\n30\nhud\n", Ini(cstrike, "raldaren_messages.ini"));
        Assert.True(File.Exists(Path.Combine(dir, "ultima-sincronizacao.txt")));
    }

    /// <summary>
    /// Each case serves one bad manifest over otherwise valid ones. In case 1 the message list is
    /// empty. In case 2 the byte count is 100 while the real file has 300 to 499 bytes. In case 3
    /// the trigger is "jump". In case 4 the hash belongs to another MP3.
    /// </summary>
    [Theory]
    [InlineData("messages-manifest.json", "{\"enabled\":true,\"interval\":10,\"mode\":\"hud\",\"messages\":[]}", "raldaren_messages.ini", "Configuracao de mensagens invalida.")]
    [InlineData("music-manifest.json", "{\"enabled\":true,\"version\":\"{V}\",\"sha256\":\"{H}\",\"bytes\":100}", "raldaren_music.ini", "Configuracao de musica invalida.")]
    [InlineData("sounds-manifest.json", "{\"enabled\":true,\"cooldown\":15,\"rules\":[{\"trigger\":\"jump\",\"version\":\"{V}\",\"sha256\":\"{H}\",\"bytes\":{N}}]}", "raldaren_sounds.ini", "Som invalido.")]
    [InlineData("music-manifest.json", "{\"enabled\":true,\"version\":\"{V}\",\"sha256\":\"{X}\",\"bytes\":{N}}", "raldaren_music.ini", "MP3 nao passou na verificacao.")]
    public void SyncRefusesWhatItCannotTrust(string manifest, string json, string ini, string error) {
        // other only supplies a hash that does not match mp3's bytes.
        Mp3 mp3 = ServeValid()[0], other = Music(); string cstrike = Cstrike(true), app = Temp(), output;
        File.WriteAllText(Path.Combine(panel.Served, manifest), json.Replace("{V}", mp3.Version).Replace("{H}", mp3.Sha).Replace("{X}", other.Sha).Replace("{N}", mp3.Bytes.Length.ToString()));
        // An old ini is seeded so the test can check that a refused sync leaves it untouched.
        File.WriteAllText(Path.Combine(cstrike, "addons/amxmodx/configs", ini), "antigo\n");
        Assert.Equal(1, Run(app, cstrike, true, out output));
        Assert.Contains("ERRO: " + error, output);
        Assert.True(File.Exists(Path.Combine(app, "erro-raldaren.txt")));
        Assert.Equal("antigo\n", Ini(cstrike, ini));
    }

    [Fact]
    public void InstallRefusesAFolderWithoutAmxModX() {
        string output;
        // Without the dlls and plugins folders, install must fail with exit code 1.
        Assert.Equal(1, Run(Temp(), Cstrike(false), false, out output));
        Assert.Contains("ERRO: AMX Mod X nao encontrado.", output);
    }
}
