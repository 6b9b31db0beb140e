# Installs or repairs the remote-desktop service and points it at the private server. The setup form
# runs it elevated and reads its progress from -StatusFile, one line "percent|message".
param([string]$StatusFile,[switch]$AutorizarReparacaoIncompleta,[switch]$RepararExistente)
# Set both before building: the private server's host and its public key.
$Servidor='SERVIDOR.PRIVADO'
$Chave='CHAVE-PUBLICA-DO-SERVIDOR'
$Versao='1.4.0'
$ErrorActionPreference='Stop'; $ProgressPreference='SilentlyContinue'
$Diag=Join-Path $env:ProgramData 'VALTAZA\RustDeskSetup'
$Servico=Join-Path $env:SystemRoot 'ServiceProfiles\LocalService\AppData\Roaming\RustDesk\config'
$Pessoal=Join-Path $env:APPDATA 'RustDesk\config'

function Estado($p,$m){
    Set-Content -Path $StatusFile -Value "$p|$m" -Encoding UTF8
    Add-Content -Path (Join-Path $Diag 'instalacao.log') -Value "$(Get-Date -Format s) $p $m"
}
function Espera($e){
    for($i=0;$i -lt 60;$i++){ $s="$(sc.exe query RustDesk)"; if(-not $LASTEXITCODE -and $s -match $e){return}; Start-Sleep 1 }
    throw "O serviço RustDesk não ficou no estado $e."
}
function Configura($f){
    $l=@(); if(Test-Path $f){$l=@(Get-Content $f)} else {New-Item -ItemType Directory -Force (Split-Path $f) | Out-Null}
    $o=@("custom-rendezvous-server = '$Servidor'","relay-server = '$Servidor'","key = '$Chave'")
    $out=@("rendezvous_server = '${Servidor}:21116'"); $sec=''; $feito=$false
    foreach($x in $l){
        if($x -match '^\s*\['){$sec=$x.Trim()}
        if(($sec -eq '' -and $x -match '^\s*rendezvous_server\s*=') -or ($sec -eq '[options]' -and $x -match '^\s*(custom-rendezvous-server|relay-server|key)\s*=')){continue}
        $out+=$x; if($x.Trim() -eq '[options]'){$out+=$o; $feito=$true}
    }
    if(-not $feito){$out+='[options]'; $out+=$o}
    [IO.File]::WriteAllLines($f,[string[]]$out)
}

try {
    New-Item -ItemType Directory -Force $Diag | Out-Null
    Estado 5 'A verificar o RustDesk instalado...'
    $exe=Join-Path $env:ProgramFiles 'RustDesk\rustdesk.exe'
    sc.exe query RustDesk | Out-Null; $existe=$RepararExistente -or $LASTEXITCODE -eq 0
    if(-not $existe -and (Test-Path $exe) -and -not $AutorizarReparacaoIncompleta){
        Estado -1 'Foi encontrado o RustDesk sem o serviço Windows e a reparação não foi autorizada. Nenhuma alteração efetuada.'; exit 1
    }
    $copia=Join-Path $Diag ('Backups\'+(Get-Date -Format 'yyyyMMdd-HHmmss-fff'))
    New-Item -ItemType Directory -Force $copia | Out-Null
    if(Test-Path $Servico){Copy-Item $Servico (Join-Path $copia 'servico') -Recurse}
    if(Test-Path $Pessoal){Copy-Item $Pessoal (Join-Path $copia 'utilizador') -Recurse}
    Estado 15 "Cópia de segurança criada em $copia."
    if($existe){ Estado 40 'Serviço RustDesk existente. Nada a instalar.' }
    else {
        if(Test-Path $exe){ Estado 30 'A reparar a instalação incompleta...'; $p=Start-Process -FilePath $exe -ArgumentList '--install-service' -PassThru }
        else {
            $inst=Join-Path $PSScriptRoot 'rustdesk.exe'
            if(-not (Test-Path $inst)){
                Estado 20 "A transferir o RustDesk $Versao oficial..."
                [Net.ServicePointManager]::SecurityProtocol=[Net.ServicePointManager]::SecurityProtocol -bor [Net.SecurityProtocolType]::Tls12
                Invoke-WebRequest -UseBasicParsing -Uri "https://github.com/rustdesk/rustdesk/releases/download/$Versao/rustdesk-$Versao-x86_64.exe" -OutFile "$inst.part"
                Move-Item "$inst.part" $inst
            }
            Estado 30 'A instalar o RustDesk...'; $p=Start-Process -FilePath $inst -ArgumentList '--silent-install' -PassThru
        }
        $p.WaitForExit(); Estado 45 'A aguardar o registo do serviço RustDesk...'; Espera 'STATE'
    }
    Estado 55 'A parar o serviço RustDesk...'; sc.exe stop RustDesk | Out-Null; Espera 'STOPPED'
    Estado 65 'A configurar a ligação ao servidor VALTAZA...'; Configura (Join-Path $Servico 'RustDesk2.toml'); Configura (Join-Path $Pessoal 'RustDesk2.toml')
    Estado 85 'A iniciar o serviço RustDesk...'; sc.exe start RustDesk | Out-Null; Espera 'RUNNING'
    Estado 100 'RustDesk instalado e configurado para o servidor VALTAZA. Confirme o estado Pronto no RustDesk.'
} catch {
    Estado -1 ("Não foi possível concluir: "+$_.Exception.Message+" Consulte o diagnóstico em $Diag.")
    exit 1
}
