/*
 * Exercises the setup form and its two embedded PowerShell scripts against a stubbed Windows-like
 * tree: the install/repair worker and the recovery script. Each test that touches the system calls
 * Fresh first, then drives either the form or a script directly and checks the service
 * registration through sc.exe, the server config files and the backup folders. Private form
 * members are reached by reflection through Field and Call. The expected server name is read from
 * the worker script itself, so the assertions follow whatever host that script embeds.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs under stubs/windows (README's test command): each test lays the Windows-like tree anew.
public class SetupTests {
    static string Env(string name) => Environment.GetEnvironmentVariable(name);
    static string Temp => Path.Combine(Path.GetTempPath(), "VALTAZA", "RustDeskSetup", "1.3.17");
    static string Backups => Path.Combine(Env("ProgramData"), "VALTAZA", "RustDeskSetup", "Backups");
    static string Personal => Path.Combine(Env("APPDATA"), "RustDesk", "config");
    static string Service => Path.Combine(Env("SystemRoot"), "ServiceProfiles", "LocalService", "AppData", "Roaming", "RustDesk", "config");
    /// <summary>
    /// Looks up a private instance field by reflection; a wrong name gives a null FieldInfo and so
    /// fails with a NullReferenceException rather than a clear message.
    /// </summary>
    static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    static object Call(object o, string name, params object[] args) => o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args);

    static void Fresh() {
        // Directory.Delete throws when a folder is missing, so these four variables must name
        // folders that exist before each reset.
        foreach (var v in new[] { "ProgramFiles", "ProgramData", "SystemRoot", "USERPROFILE" }) Directory.Delete(Env(v), true);
        Run("windows", "true"); Directory.SetCurrentDirectory(Env("ProgramFiles"));
    }
    static int Run(string file, string arguments) { using var p = Process.Start(file, arguments); p.WaitForExit(); return p.ExitCode; }
    // Extracts the embedded script and runs it as the form does.
    static int Script(string resource, string arguments) {
        var script = Path.Combine(Temp, resource + ".ps1");
        // File.Create overwrites an earlier copy but does not create folders, so Temp must already
        // exist.
        using (var stream = typeof(SetupForm).Assembly.GetManifestResourceStream(resource)) using (var f = File.Create(script)) stream.CopyTo(f);
        return Run("powershell.exe", $"-NoProfile -ExecutionPolicy Bypass -File \"{script}\" {arguments}");
    }
    static string Worker(string switches) {
        var status = Path.Combine(Temp, "status.txt");
        Script("worker", $"-StatusFile \"{status}\" {switches}");
        // The exit code is ignored: the outcome is the "percent|text" line in the status file,
        // with a leading byte-order mark stripped in case the script writes one.
        return File.ReadAllText(status).TrimStart('\uFEFF');
    }
    static string Result => Path.Combine(Temp, "resultado-recuperacao.txt");
    static int Recover() => Script("recovery", $"-ResultFile \"{Result}\" -TargetUser \"{Environment.UserName}\"");
    /// <summary>
    /// Pulls the quoted value of the $Servidor assignment out of the worker script, so a different
    /// host there changes what the tests expect.
    /// </summary>
    static string Host => Regex.Match(new StreamReader(typeof(SetupForm).Assembly.GetManifestResourceStream("worker")).ReadToEnd(), @"\$Servidor='([^']*)'").Groups[1].Value;
    static SetupForm Shown() {
        // A WindowsFormsSynchronizationContext posts async continuations back to this thread, and
        // DoEvents lets the form's startup messages run before the test reads it.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var form = new SetupForm(); form.Show(); Application.DoEvents(); return form;
    }

    [Fact]
    public void StartOffersRepairOnlyWhenTheServiceExists() {
        Fresh();
        using (var form = Shown()) Assert.Equal("Instalar", Field<Button>(form, "install").Text);
        // Registering a dummy service with binPath x is enough for the form to switch to repair
        // mode.
        Run("sc.exe", "create RustDesk binPath= x");
        using (var form = Shown()) {
            Assert.Equal("Reparar", Field<Button>(form, "install").Text);
            Assert.Contains("Reparar", Field<Label>(form, "status").Text);
        }
    }

    [Fact]
    public void UpdateStatusFollowsTheProgressLine() {
        using var form = new SetupForm();
        var bar = Field<ProgressBar>(form, "bar"); var status = Field<Label>(form, "status");
        var file = Path.GetTempFileName();
        int Update(string line) { File.WriteAllText(file, line); return (int)Call(form, "UpdateStatus", file); }
        // Only the first pipe splits the line: 40 goes to the bar and "a|b" becomes the status
        // text.
        Assert.Equal(0, Update("40|a|b")); Assert.Equal(40, bar.Value); Assert.Equal("a|b", status.Text);
        Assert.Equal(0, Update("\uFEFF50|b")); Assert.Equal(50, bar.Value);
        // 150 is clamped to 100, and the return value of 1 marks completion.
        Assert.Equal(1, Update("150|c")); Assert.Equal(100, bar.Value);
        // A negative value returns -1, leaves the bar at 100 and turns the status text Firebrick.
        Assert.Equal(-1, Update("-1|d")); Assert.Equal(100, bar.Value); Assert.Equal(Color.Firebrick, status.ForeColor);
        // A line without a pipe moves the bar but keeps the previous text "d".
        Assert.Equal(0, Update("60")); Assert.Equal("d", status.Text);
        // A missing status file counts as no progress and returns 0 instead of throwing.
        File.Delete(file); Assert.Equal(0, (int)Call(form, "UpdateStatus", file));
    }

    [Fact]
    public void InstallSetsUpAndConfiguresTheService() {
        Fresh();
        using var form = Shown();
        var run = (Task)Call(form, "Run");
        // Continuations of Run are posted to this thread, so the loop pumps messages while
        // polling; a blocking Wait would stop them from ever running.
        while (!run.IsCompleted) { Application.DoEvents(); Thread.Sleep(50); }
        Assert.Equal(100, Field<ProgressBar>(form, "bar").Value);
        Assert.False(Field<Button>(form, "install").Visible);
        Assert.Equal(0, Run("sc.exe", "query RustDesk"));
        Assert.Contains($"custom-rendezvous-server = '{Host}'", File.ReadAllText(Path.Combine(Service, "RustDesk2.toml")));
    }

    [Fact]
    public void RepairReplacesOnlyTheServerLines() {
        Fresh(); Run("sc.exe", "create RustDesk binPath= x"); Directory.CreateDirectory(Personal);
        // The server, custom-rendezvous, key and relay lines must be rewritten, while
        // direct-server and the separate id file must survive untouched.
        var before = "rendezvous_server = 'outro:21116'\n[options]\ncustom-rendezvous-server = 'outro'\nkey = 'outro'\nrelay-server = 'outro'\ndirect-server = 'Y'\n";
        File.WriteAllText(Path.Combine(Personal, "RustDesk2.toml"), before);
        File.WriteAllText(Path.Combine(Personal, "RustDesk.toml"), "id = '123456789'\n");
        Assert.StartsWith("100|", Worker("-RepararExistente"));
        var after = File.ReadAllText(Path.Combine(Personal, "RustDesk2.toml"));
        Assert.DoesNotContain("outro", after); Assert.Contains($"rendezvous_server = '{Host}:21116'", after);
        Assert.Contains($"relay-server = '{Host}'", after); Assert.Contains("direct-server = 'Y'", after);
        Assert.Contains("123456789", File.ReadAllText(Path.Combine(Personal, "RustDesk.toml")));
        // Exactly one backup copy must exist, and it must match the original byte for byte.
        Assert.Equal(before, File.ReadAllText(Directory.GetFiles(Backups, "RustDesk2.toml", SearchOption.AllDirectories).Single()));
    }

    [Fact]
    public void IncompleteInstallIsRepairedOnlyWhenAuthorised() {
        Fresh(); Directory.CreateDirectory(Path.Combine(Env("ProgramFiles"), "RustDesk"));
        File.Copy(Path.Combine(Temp, "rustdesk.exe"), Path.Combine(Env("ProgramFiles"), "RustDesk", "rustdesk.exe"));
        // A program folder without a service counts as incomplete: without authorisation the
        // worker reports failure with a leading "-" and leaves no service and no backup folder.
        Assert.StartsWith("-", Worker(""));
        Assert.NotEqual(0, Run("sc.exe", "query RustDesk")); Assert.False(Directory.Exists(Backups));
        Assert.StartsWith("100|", Worker("-AutorizarReparacaoIncompleta"));
        Assert.Equal(0, Run("sc.exe", "query RustDesk"));
    }

    [Fact]
    public void RecoveryGivesBackThePersonalConfiguration() {
        Fresh(); Directory.CreateDirectory(Personal); var file = Path.Combine(Personal, "RustDesk2.toml");
        File.WriteAllText(file, "rendezvous_server = 'pessoal:21116'\n");
        Assert.StartsWith("100|", Worker("")); Assert.StartsWith("100|", Worker("-RepararExistente"));
        Assert.Equal(0, Recover());
        Assert.Equal("rendezvous_server = 'pessoal:21116'\n", File.ReadAllText(file));
        // The last folder name in sort order is taken as the newest backup, which assumes the
        // names sort by time.
        var newest = Directory.GetDirectories(Backups).OrderBy(d => d).Last();
        Assert.Contains(Host, File.ReadAllText(Path.Combine(newest, "utilizador", "RustDesk2.toml")));
    }

    [Fact]
    public void RecoveryWithoutBackupChangesNothing() {
        Fresh();
        // With no backup to restore, recovery exits with 1 and must not create the backup or
        // personal config folders.
        Assert.Equal(1, Recover());
        Assert.Contains("Nenhuma alteração", File.ReadAllText(Result));
        Assert.False(Directory.Exists(Backups)); Assert.False(Directory.Exists(Personal));
    }
}
