/*
 * Hands a self-update to a separate Windows PowerShell process. BuildCommand renders a script that
 * shows a small progress window and waits up to 60 seconds for the given process id to exit. It
 * then checks the setup file's size, SHA-256 and, when the release is signed, its Authenticode
 * status. It runs the file silently with /S and finally relaunches the application, adding
 * --update-recovery after any failure. Start runs that script for the current executable and
 * process.
 */
using System.Diagnostics;
using System.Text;

namespace IxriVia;

// The active EXE must not be overwritten or locked by the installer. A tiny script waits for
// this process to exit, verifies the SHA-256 digest recorded in the release, installs it, then
// starts the updated desktop application again.
internal static class UpdateInstaller
{
    // Localized text for the script, produced by the caller under whichever
    // culture is in effect at click time.
    internal sealed record ProgressText(string Waiting, string Verifying, string Installing, string Restarting);

    internal static string BuildCommand(string setup, string executable, int processId, DesktopRelease release, ProgressText? text = null)
    {
        // Each string is embedded as base64 of its UTF-8 bytes and decoded inside PowerShell, so
        // quotes, dollar signs or non-ASCII characters cannot break the script. For example, a'b
        // becomes 'YSdi'.
        string Literal(string value) => "[Text.Encoding]::UTF8.GetString([Convert]::FromBase64String('" + Convert.ToBase64String(Encoding.UTF8.GetBytes(value)) + "'))";
        // Without caller-supplied text, fixed Turkish messages fill the four progress stages.
        text ??= new("Program kapanıyor. Güncellemeden sonra yeniden başlayacak.", "Paket doğrulanıyor…", "Güncelleme yükleniyor. Program otomatik yeniden başlayacak.", "Program yeniden başlatılıyor…");
        // The $$ raw string keeps single braces as literal PowerShell and fills only double-brace
        // holes. release.Bytes, release.Sha256 and the lowercased Signed value go in unencoded, so
        // True becomes the PowerShell variable $true. The finally block relaunches the app
        // whenever its file still exists, even after a failure, then deletes the setup file's
        // entire parent folder.
        return $$"""
$ErrorActionPreference='Stop'
# Windows PowerShell can inherit a PowerShell 7 module path from its parent.
# Resolve only this host's built-in modules, without changing machine policy.
$env:PSModulePath=Join-Path $PSHOME 'Modules'
$setup={{Literal(setup)}}
$app={{Literal(executable)}}
Add-Type -AssemblyName System.Windows.Forms
Add-Type -AssemblyName System.Drawing
[System.Windows.Forms.Application]::EnableVisualStyles()
$window=New-Object System.Windows.Forms.Form
$window.Text={{Literal("Tabnex")}}
$window.ClientSize=New-Object System.Drawing.Size(500,180)
$window.StartPosition='CenterScreen'
$window.FormBorderStyle='FixedDialog'
$window.ControlBox=$false
$window.TopMost=$false
$label=New-Object System.Windows.Forms.Label
$label.Dock='Top'
$label.Height=95
$label.TextAlign='MiddleCenter'
$label.Text={{Literal(text.Waiting)}}
$bar=New-Object System.Windows.Forms.ProgressBar
$bar.Dock='Top'
$bar.Height=24
$bar.Style='Marquee'
$window.Controls.Add($bar)
$window.Controls.Add($label)
$window.Show()
function Refresh-Progress { [System.Windows.Forms.Application]::DoEvents(); Start-Sleep -Milliseconds 100 }
$failed=$false
try {
 Write-Output 'waiting-for-app-exit'
 $deadline=[DateTime]::UtcNow.AddSeconds(60)
 while (Get-Process -Id {{processId}} -ErrorAction SilentlyContinue) {
  if ([DateTime]::UtcNow -gt $deadline) { throw 'Application did not close.' }
  Refresh-Progress
 }
 $label.Text={{Literal(text.Verifying)}}
 Refresh-Progress
 Write-Output 'verifying-installer'
 $file=Get-Item -LiteralPath $setup
 if ($file.Length -ne {{release.Bytes}} -or (Get-FileHash -LiteralPath $setup -Algorithm SHA256).Hash -ne '{{release.Sha256}}') { throw 'Güncelleme paketi doğrulanamadı.' }
 if (${{release.Signed.ToString().ToLowerInvariant()}} -and (Get-AuthenticodeSignature -LiteralPath $setup).Status -ne 'Valid') { throw 'Paket imzası doğrulanamadı.' }
 Write-Output 'installing'
 $label.Text={{Literal(text.Installing)}}
 Refresh-Progress
 # Never cover Windows publisher/Run confirmation or an installer dialog.
 # Keep the Internet zone and all hash/signature checks intact.
 $window.Hide()
 Refresh-Progress
 $installed=Start-Process -FilePath $setup -ArgumentList '/S' -PassThru
 while (-not $installed.HasExited) { Refresh-Progress; $installed.Refresh() }
 $installed.WaitForExit()
 Write-Output ('installer-exit-code: '+$installed.ExitCode)
 if ($installed.ExitCode -ne 0) { throw 'Kurulum tamamlanamadı. Kurulum dosyasını yeniden çalıştırın.' }
} catch {
 Write-Output ('update-error: '+$_.Exception.Message)
 $failed=$true
 $window.Hide()
 [System.Windows.Forms.MessageBox]::Show($_.Exception.Message,'Tabnex güncelleme') | Out-Null
} finally {
 Write-Output 'restarting-app'
 $window.Show()
 $label.Text={{Literal(text.Restarting)}}
 Refresh-Progress
 if (Test-Path -LiteralPath $app) {
  if ($failed) { Start-Process -FilePath $app -ArgumentList '--update-recovery' }
  else { Start-Process -FilePath $app }
 }
 $window.Close()
 $window.Dispose()
 Write-Output 'restart-command-sent'
 Remove-Item -LiteralPath (Split-Path -Parent $setup) -Recurse -Force -ErrorAction SilentlyContinue
}
""";
    }

    internal static void Start(string setup, DesktopRelease release, ProgressText? text = null)
    {
        // The executable path and process id tie the script to this exact running instance, which
        // it waits on and later relaunches.
        var script = BuildCommand(setup, Application.ExecutablePath, Environment.ProcessId, release, text);
        // Use the system's own Windows PowerShell. The helper waits for this exact process id to exit
        // before the installer replaces the EXE.
        // Unlike a CreateNoWindow stub that immediately exits, WaitForExit observes a real refusal to start.
        using var process = Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe")) {
            // CreateNoWindow only takes effect with UseShellExecute false. -EncodedCommand expects
            // base64 of UTF-16LE text, which Encoding.Unicode produces, so the script needs no
            // command-line quoting.
            UseShellExecute = false,
            CreateNoWindow = true,
            // STA is required for WinForms.
            ArgumentList = { "-STA", "-NoProfile", "-NonInteractive", "-EncodedCommand", Convert.ToBase64String(Encoding.Unicode.GetBytes(script)) }
        }) ?? throw new InvalidOperationException("Güncelleme başlatılamadı.");
        // A working helper stays alive while this process is still running, so an exit within 500
        // ms means it failed. Throwing lets the caller keep the current program open.
        if (process.WaitForExit(500)) throw new InvalidOperationException("Güncelleme yardımcısı çalıştırılamadı. Mevcut program açık kalıyor.");
    }
}
