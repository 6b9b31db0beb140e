# Gives back the person's own remote-desktop settings from before the first configuration: the
# oldest backup that InstallWorker.ps1 made. The setup form runs it elevated and shows -ResultFile.
param([string]$ResultFile,[string]$TargetUser)
$ErrorActionPreference='Stop'
$Diag=Join-Path $env:ProgramData 'VALTAZA\RustDeskSetup'
$Servico=Join-Path $env:SystemRoot 'ServiceProfiles\LocalService\AppData\Roaming\RustDesk\config'
$Pessoal=Join-Path (Split-Path $env:USERPROFILE) "$TargetUser\AppData\Roaming\RustDesk\config"

function Registo($m){ Add-Content -Path (Join-Path $Diag 'recuperacao.log') -Value "$(Get-Date -Format s) $m" }
function Resultado($m,$c){ Registo $m; Set-Content -Path $ResultFile -Value $m -Encoding UTF8; exit $c }
function Espera($e){
    for($i=0;$i -lt 60;$i++){ $s="$(sc.exe query RustDesk)"; if(-not $LASTEXITCODE -and $s -match $e){return}; Start-Sleep 1 }
    throw "O serviço RustDesk não ficou no estado $e."
}

try {
    New-Item -ItemType Directory -Force $Diag | Out-Null
    Registo "Recuperação pedida para o utilizador $TargetUser."
    $origem=Get-ChildItem (Join-Path $Diag 'Backups') -Directory -ErrorAction SilentlyContinue | Sort-Object Name | Select-Object -First 1
    if(-not $origem -or -not (Get-ChildItem $origem.FullName -Recurse -File)){
        Resultado 'Não existe configuração pessoal do RustDesk anterior à configuração VALTAZA para recuperar. Nenhuma alteração efetuada.' 1
    }
    $copia=Join-Path $Diag ('Backups\'+(Get-Date -Format 'yyyyMMdd-HHmmss-fff'))
    New-Item -ItemType Directory -Force $copia | Out-Null
    if(Test-Path $Servico){Copy-Item $Servico (Join-Path $copia 'servico') -Recurse}
    if(Test-Path $Pessoal){Copy-Item $Pessoal (Join-Path $copia 'utilizador') -Recurse}
    Registo "Cópia de segurança da configuração atual criada em $copia."
    sc.exe query RustDesk | Out-Null; $existe=$LASTEXITCODE -eq 0
    if($existe){ sc.exe stop RustDesk | Out-Null; Espera 'STOPPED'; Registo 'Serviço RustDesk parado.' }
    foreach($par in @(@('servico',$Servico),@('utilizador',$Pessoal))){
        $de=Join-Path $origem.FullName $par[0]
        if(Test-Path $de){
            if(Test-Path $par[1]){Remove-Item $par[1] -Recurse -Force} else {New-Item -ItemType Directory -Force (Split-Path $par[1]) | Out-Null}
            Copy-Item $de $par[1] -Recurse; Registo "Configuração reposta em $($par[1])."
        }
    }
    if($existe){ sc.exe start RustDesk | Out-Null; Espera 'RUNNING'; Registo 'Serviço RustDesk reiniciado.' }
    $data=[datetime]::ParseExact($origem.Name,'yyyyMMdd-HHmmss-fff',$null).ToString('dd/MM/yyyy HH:mm')
    Resultado "Configuração original do RustDesk de $data recuperada. A configuração VALTAZA ficou guardada em $copia." 0
} catch {
    Resultado ("Não foi possível concluir a recuperação: "+$_.Exception.Message) 1
}
