/*
 * Shows a setup window that installs, repairs or restores RustDesk by writing PowerShell scripts
 * from embedded resources into a temp folder and running them elevated. Run starts the worker
 * script and polls a status file it writes, in the form "percent|message", until that file reports
 * an end state, the process exits, or a time limit passes. RecoverOriginal runs a separate
 * recovery script and waits for it to exit, then shows its result file. ServiceExists queries the
 * RustDesk Windows service and decides whether the window offers install or repair.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

class SetupForm : Form {
    readonly Color Blue = Color.FromArgb(62,104,140);
    readonly Color Orange = Color.FromArgb(255,122,26);
    Label title, sub, status;
    ProgressBar bar;
    Button install, cancel, recover;
    /// <summary>
    /// Both operations write their script and their status or result file in this folder, so each
    /// one deletes its own stale output before starting.
    /// </summary>
    readonly string temp = Path.Combine(Path.GetTempPath(),"VALTAZA","RustDeskSetup","1.3.17");

    public SetupForm() {
        Text="VALTAZA · Assistência Remota";
        // If the icon cannot be read, the error is ignored and the form keeps its default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        ClientSize=new Size(720,440); FormBorderStyle=FormBorderStyle.FixedDialog; MaximizeBox=false;
        StartPosition=FormStartPosition.CenterScreen; Font=new Font("Segoe UI",10); BackColor=Color.White;
        var logo=new PictureBox{Location=new Point(36,25),Size=new Size(300,86),SizeMode=PictureBoxSizeMode.Zoom};
        // The image reads from its stream for as long as it lives, so the stream stays open.
        var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("ipdatalogo"); if(stream!=null) logo.Image=Image.FromStream(stream);
        title=new(){Text="Assistência Remota VALTAZA",Font=new Font("Segoe UI Semibold",18),ForeColor=Color.FromArgb(45,45,45),AutoSize=true,Location=new Point(36,118)};
        sub=new(){Text="Instala e configura automaticamente o RustDesk oficial para ligação ao servidor privado VALTAZA.",MaximumSize=new Size(640,0),AutoSize=true,ForeColor=Color.DimGray,Location=new Point(39,160)};
        status=new(){Text="Pronto para instalar.",AutoSize=false,Size=new Size(640,95),Location=new Point(39,218)};
        bar=new(){Location=new Point(39,322),Size=new Size(640,18)};
        install=new(){Text="Instalar",Size=new Size(120,38),Location=new Point(419,367),BackColor=Blue,ForeColor=Color.White,FlatStyle=FlatStyle.Flat}; install.FlatAppearance.BorderSize=0;
        cancel=new(){Text="Cancelar",Size=new Size(120,38),Location=new Point(549,367),FlatStyle=FlatStyle.Flat};
        recover=new(){Text="Recuperar RustDesk original",Size=new Size(250,28),Location=new Point(39,365),FlatStyle=FlatStyle.Flat,ForeColor=Blue}; recover.FlatAppearance.BorderSize=0;
        recover.Click += async (_,__) => await RecoverOriginal();
        install.Click += async (_,__) => await Run(); cancel.Click += (_,__)=>Close();
        // The check runs once the window is visible, so sc.exe can block the UI thread for up to
        // four seconds without delaying the first paint.
        Shown += (_,__) => { if (ServiceExists()) { install.Text = "Reparar"; status.Text = "RustDesk detetado. Clique em Reparar para verificar e recuperar a ligação VALTAZA, se necessário."; } };
        Controls.AddRange(new Control[]{logo,title,sub,status,bar,install,cancel,recover});
    }

    async Task RecoverOriginal() {
        var result = MessageBox.Show("Esta operação destina-se apenas a recuperar o RustDesk pessoal anterior à configuração VALTAZA.\n\nO acesso de assistência VALTAZA poderá deixar de funcionar. Será criada uma cópia de segurança antes de qualquer alteração.\n\nPretende continuar?", "Recuperar RustDesk original", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        if (result != DialogResult.Yes) return;
        // The buttons stay disabled until the finally block turns them back on, whether the
        // recovery succeeds, fails or times out.
        install.Enabled=recover.Enabled=cancel.Enabled=false; bar.Value=5;
        Directory.CreateDirectory(temp); var script=Path.Combine(temp,"Recuperar-Original.ps1");
        using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("recovery")) using(var file=File.Create(script)) stream.CopyTo(file);
        var output=Path.Combine(temp,"resultado-recuperacao.txt"); if(File.Exists(output)) File.Delete(output);
        try {
            // The "runas" verb raises a UAC prompt and only works with UseShellExecute set to
            // true. The user name is read here, before elevation, and passed to the script. If the
            // prompt is declined, Start throws and the catch below shows the message.
            var psi=new ProcessStartInfo("powershell.exe",$"-NoProfile -ExecutionPolicy Bypass -File \"{script}\" -ResultFile \"{output}\" -TargetUser \"{Environment.UserName}\"") {UseShellExecute=true,Verb="runas",WindowStyle=ProcessWindowStyle.Hidden};
            using var proc=Process.Start(psi) ?? throw new Exception("Não foi possível iniciar a recuperação.");
            // The three-minute wait runs on a worker thread so the form stays responsive. If the
            // wait times out, the method returns and the script keeps running.
            if(!await Task.Run(()=>proc.WaitForExit(180000))){status.Text="A recuperação excedeu o tempo previsto. Consulte o diagnóstico antes de repetir.";return;}
            status.Text=File.Exists(output)?File.ReadAllText(output):"Consulte o registo de recuperação em C:\\ProgramData\\VALTAZA\\RustDeskSetup.";
            // Exit code 0 means success: the action buttons are hidden and Cancel becomes Close.
            status.ForeColor=proc.ExitCode==0?Color.FromArgb(45,45,45):Color.Firebrick; bar.Value=proc.ExitCode==0?100:0; if(proc.ExitCode==0){install.Visible=recover.Visible=false;cancel.Text="Fechar";}
        } catch(Exception ex){ status.Text="Não foi possível concluir a recuperação: "+ex.Message; status.ForeColor=Color.Firebrick; bar.Value=0; }
        finally { install.Enabled=recover.Enabled=cancel.Enabled=true; }
    }

    /// <summary>
    /// "sc query" returns exit code 0 only when the service exists. If the process has not exited
    /// after four seconds, reading ExitCode throws. That exception, like any other here, returns
    /// true, so the form leans toward repair.
    /// </summary>
    static bool ServiceExists() {
        try {
            var psi=new ProcessStartInfo("sc.exe","query RustDesk"){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true};
            using var process=Process.Start(psi); if(process==null)return false; process.WaitForExit(4000);return process.ExitCode==0;
        } catch{return true;}
    }

    async Task Run() {
        install.Enabled=false; cancel.Enabled=false; Directory.CreateDirectory(temp);
        var script=Path.Combine(temp,"InstallWorker.ps1");
        using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("worker"))
        using(var file=File.Create(script)) stream.CopyTo(file);
        // Deleting the old status file keeps the poll from reading a finished state left by an
        // earlier run.
        var statusPath=Path.Combine(temp,"status.txt"); if(File.Exists(statusPath)) File.Delete(statusPath);

        var serviceExists = ServiceExists();
        if(serviceExists && MessageBox.Show("Pretende verificar e tentar reparar a ligação VALTAZA? Será criada uma cópia de segurança. O ID e as configurações pessoais serão preservados.","Reparar ligação",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes){
            status.Text="Operação cancelada. Nenhuma alteração efetuada."; install.Enabled=true;cancel.Enabled=true;return;
        }
        // The executable is installed but the service is missing. The service is queried again
        // here. When serviceExists is already true, this condition is normally false.
        var incompleteRepair = File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"RustDesk","rustdesk.exe")) && !ServiceExists();
        if(incompleteRepair && !serviceExists && MessageBox.Show("Foi encontrado o RustDesk sem o servico Windows. Pretende tentar reparar a instalacao incompleta? As configuracoes existentes serao guardadas antes de qualquer alteracao. A configuracao pessoal de outros utilizadores nao sera modificada.","Confirmar reparacao",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes){
            status.Text="Reparacao cancelada. Nenhuma alteracao efetuada."; install.Enabled=true;cancel.Enabled=true;return;
        }
        // Example: with the service present and the executable found, only -RepararExistente is
        // added, because the second query still finds the service.
        var arguments=$"-NoProfile -ExecutionPolicy Bypass -File \"{script}\" -StatusFile \"{statusPath}\"{(incompleteRepair?" -AutorizarReparacaoIncompleta":"")}{(serviceExists?" -RepararExistente":"")}";
        var psi=new ProcessStartInfo("powershell.exe",arguments){UseShellExecute=true,Verb="runas",WindowStyle=ProcessWindowStyle.Hidden};
        Process? workerProcess;
        // terminal holds 0 while running, 1 on success and -1 on failure.
        try{workerProcess=Process.Start(psi);}catch{status.Text="A instalação foi cancelada.";install.Enabled=true;cancel.Enabled=true;return;}int terminal=0;var started=DateTime.UtcNow;
        // Each 350 ms pass reads the status file before checking HasExited, so a final line
        // written just before exit is still seen. Start can return null under shell execute, and
        // then only the status file or the 12-minute limit ends the loop.
        while(terminal==0){terminal=UpdateStatus(statusPath);if(terminal==0 && workerProcess!=null && workerProcess.HasExited){status.Text="O processo terminou sem comunicar o resultado. Consulte o diagnóstico em C:\\ProgramData\\VALTAZA\\RustDeskSetup.";terminal=-1;}if(terminal==0 && DateTime.UtcNow-started>TimeSpan.FromMinutes(12)){status.Text="Tempo limite atingido. Consulte o diagnóstico antes de repetir a instalação.";terminal=-1;}if(terminal==0)await Task.Delay(350);}
        workerProcess?.Dispose();
        // On success the worker's last message stays on screen. A generic text is used only if
        // that message is blank.
        if(terminal==1){bar.Value=100;status.ForeColor=Color.FromArgb(45,45,45);if(string.IsNullOrWhiteSpace(status.Text))status.Text="Operação terminada. Confirme o estado Pronto no RustDesk.";install.Visible=false;cancel.Text="Fechar";cancel.Enabled=true;}
        else{bar.Value=0;install.Text="Tentar novamente";install.Enabled=true;cancel.Text="Fechar";cancel.Enabled=true;}
    }

    /// <summary>
    /// Example: "40|A instalar" sets the bar to 40 and returns 0. "100|Concluído" returns 1.
    /// "-1|Erro" turns the text red and returns -1. A missing file, a line without '|', a
    /// non-numeric prefix, or a read error while the worker is still writing all return 0, and the
    /// next poll tries again.
    /// </summary>
    int UpdateStatus(string statusPath) {
        try {
            if(!File.Exists(statusPath))return 0;
            // The byte-order mark is stripped so the number parses. The limit of 2 keeps any
            // further '|' inside the message.
            var line=File.ReadAllText(statusPath).Trim().TrimStart('\uFEFF').Split(new[]{'|'},2);
            if(line.Length<2)return 0;
            if(int.TryParse(line[0],out int value)) {
                // Values above 100 are clamped, and any value of 100 or more ends the loop.
                // Negative values leave the bar as it is.
                if(value>=0)bar.Value=Math.Max(0,Math.Min(100,value)); else status.ForeColor=Color.Firebrick;
                status.Text=line[1]; if(value>=100)return 1; if(value<0)return -1;
            }
        } catch { }
        return 0;
    }
}
