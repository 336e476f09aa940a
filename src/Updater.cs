/*
 * Runs a manual update. The user picks a file; an archive is unpacked into a fresh temp folder on
 * a worker thread and an installer is chosen from it. After name and version checks and a
 * confirmation, the installer is started and the application shuts down. Run drives each step and
 * returns early with a message at every failure or refusal. Extract reports known problems as a
 * returned string, and FindInstaller ranks candidates by file name. Settings are saved before
 * launch, and shutdown happens only after Process.Start returns without throwing.
 */
using System.Diagnostics;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;

namespace NorbeNor;

// Elle güncelleme: kullanıcı indirdiği sıkıştırılmış dosyayı (zip/rar/tar) veya
// doğrudan kurulum .exe'sini seçer; program kurulumu çalıştırır ve kapanır.
public static class Updater
{
    private const string Caption = "Güncelleme dosyası ara";

    /// <summary>
    /// Because this is async void, any exception that escapes is raised on the dispatcher and not
    /// to the caller.
    /// </summary>
    public static async void Run(Window owner)
    {
        var dlg = new OpenFileDialog
        {
            Title = "IxdaBex güncelleme dosyasını seç",
            Filter = "Güncelleme dosyaları (*.zip; *.rar; *.tar; *.exe)|*.zip;*.rar;*.tar;*.tar.gz;*.tgz;*.exe|Tüm dosyalar (*.*)|*.*",
            InitialDirectory = DownloadsFolder()
        };
        if (dlg.ShowDialog(owner) != true) return;

        var file = dlg.FileName;
        var lower = file.ToLowerInvariant();
        // The kind is taken from the extension only, ignoring case. For example, setup.EXE gives
        // exe, data.tar.gz and data.tgz give tgz, and any other extension is rejected.
        string kind = lower.EndsWith(".exe") ? "exe"
            : lower.EndsWith(".zip") ? "zip"
            : lower.EndsWith(".rar") ? "rar"
            : lower.EndsWith(".tar.gz") || lower.EndsWith(".tgz") ? "tgz"
            : lower.EndsWith(".tar") ? "tar"
            : null;
        if (kind is null)
        {
            MessageBox.Show(owner,
                "Tanınmayan dosya türü.\n\nGüncelleme olarak yalnızca zip, rar, tar veya exe dosyaları okunabilir.",
                "Tanınmayan dosya türü", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        string installer;
        if (kind == "exe")
        {
            installer = file;
        }
        else
        {
            // Each run gets its own folder, named with 8 hex characters of a new GUID, so files
            // from an earlier extraction do not mix with this one.
            var dir = Path.Combine(Path.GetTempPath(), "NorbeNor-guncelleme-" + Guid.NewGuid().ToString("N")[..8]);
            Mouse(owner, busy: true);
            string error = null;
            // Extraction runs on the thread pool so the window stays responsive. A returned
            // message and a thrown exception both end up in error, and the wait cursor is cleared
            // in either case.
            try { error = await Task.Run(() => Extract(file, kind, dir)); }
            catch (Exception ex) { error = ex.Message; }
            finally { Mouse(owner, busy: false); }

            if (error is not null)
            {
                MessageBox.Show(owner,
                    (kind == "rar"
                        ? "RAR dosyası açılamadı. Bu Windows sürümü RAR'ı açamıyor olabilir.\n"
                          + "Dosyayı WinRAR veya 7-Zip ile açıp içindeki NorbeNor-Kurulum.exe dosyasını seçebilirsin.\n\n"
                        : "Dosya açılamadı. Bozuk olabilir.\n\n") + error,
                    Caption, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            installer = FindInstaller(dir);
            if (installer is null)
            {
                MessageBox.Show(owner, "Bu dosyanın içinde IxdaBex kurulum dosyası (NorbeNor-Kurulum.exe) bulunamadı.",
                    Caption, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }

        var info = FileVersionInfo.GetVersionInfo(installer);
        // The file counts as ours if its product name starts with "ALRINIA Taray" or its file
        // name starts with "NorbeNor", both ignoring case. Otherwise the user must confirm, and No
        // is the default button.
        bool looksOurs = (info.ProductName ?? "").Trim().StartsWith("ALRINIA Taray", StringComparison.OrdinalIgnoreCase)
                         || Path.GetFileName(installer).StartsWith("NorbeNor", StringComparison.OrdinalIgnoreCase);
        if (!looksOurs)
        {
            if (MessageBox.Show(owner,
                    $"Bu dosya IxdaBex güncellemesine benzemiyor.\n\nDosya: {Path.GetFileName(installer)}\nÜrün adı: {((info.ProductName ?? "").Trim() is { Length: > 0 } n ? n : "(yok)")}\n\nYine de çalıştırılsın mı?",
                    Caption, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;
        }

        var cur = typeof(Program).Assembly.GetName().Version;
        string fileVer = (info.ProductVersion ?? info.FileVersion ?? "").Trim();
        string msg = $"Güncelleme bulundu.\n\nŞu anki sürüm: {cur.Major}.{cur.Minor}.{cur.Build}\n"
                   + (fileVer.Length > 0 ? $"Dosyadaki sürüm: {fileVer}\n" : "")
                   + "\nKurulum başlatılsın mı? IxdaBex kapanacak; açık sekmelerin, geçmişin ve ayarların korunur.";
        if (MessageBox.Show(owner, msg, Caption, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        try
        {
            Storage.SaveAll();   // kapanmadan önce her şey kaydedilsin
            // UseShellExecute lets the shell start the installer, so an installer that needs
            // elevation can prompt for it. It runs with its own folder as the working directory.
            Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(installer) ?? "" });
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, "Kurulum başlatılamadı:\n" + ex.Message, Caption, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Reached only when Process.Start did not throw.
        Application.Current.Shutdown();
    }

    // hata mesajı döndürür; başarıda null
    private static string Extract(string file, string kind, string dir)
    {
        // Returns null on success or a message for a known failure. Exceptions from the zip and
        // tar calls propagate to the catch in Run.
        Directory.CreateDirectory(dir);
        switch (kind)
        {
            case "zip":
                ZipFile.ExtractToDirectory(file, dir, overwriteFiles: true);
                return null;
            case "tar":
                TarFile.ExtractToDirectory(file, dir, overwriteFiles: true);
                return null;
            case "tgz":
                // A .tar.gz is read through a gzip stream straight into the tar reader, with no
                // intermediate .tar file.
                using (var src = File.OpenRead(file))
                using (var gz = new GZipStream(src, CompressionMode.Decompress))
                    TarFile.ExtractToDirectory(gz, dir, overwriteFiles: true);
                return null;
            case "rar":
            {
                // Windows ile gelen tar.exe RAR'ı da açabilir
                var tar = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "tar.exe");
                if (!File.Exists(tar)) return "tar.exe bulunamadı.";
                var psi = new ProcessStartInfo(tar)
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardError = true, RedirectStandardOutput = true
                };
                psi.ArgumentList.Add("-xf"); psi.ArgumentList.Add(file);
                psi.ArgumentList.Add("-C");  psi.ArgumentList.Add(dir);
                using var p = Process.Start(psi);
                // Both pipes are drained asynchronously, so neither can fill up and block tar and
                // the wait below keeps its timeout.
                var err = p.StandardError.ReadToEndAsync();
                _ = p.StandardOutput.ReadToEndAsync();
                // Waits at most 120 seconds (120_000 ms); on timeout the process is killed and a
                // message is returned.
                if (!p.WaitForExit(120_000)) { try { p.Kill(); } catch { } return "Süre doldu."; }
                // Exit code 0 means success; any other code returns tar's error text as the
                // message.
                return p.ExitCode == 0 ? null : (err.Result ?? "").Trim();
            }
            default:
                return "Tanınmayan dosya türü.";
        }
    }

    // Çıkan klasörde kurulum dosyası: önce NorbeNor-Kurulum*.exe, sonra adında
    // "Kurulum" ya da "Setup" geçen exe, en son klasördeki tek exe
    private static string FindInstaller(string dir)
    {
        // Searches subfolders too and skips NorbeNor.exe. For example, with NorbeNor.exe and
        // Setup.exe inside, Setup.exe wins, while two unrelated exe files give null.
        var all = Directory.GetFiles(dir, "*.exe", SearchOption.AllDirectories)
                           .Where(f => !Path.GetFileName(f).Equals("NorbeNor.exe", StringComparison.OrdinalIgnoreCase))
                           .ToArray();
        return all.FirstOrDefault(f => Path.GetFileName(f).StartsWith("NorbeNor-Kurulum", StringComparison.OrdinalIgnoreCase))
            ?? all.FirstOrDefault(f => Path.GetFileName(f).Contains("Kurulum", StringComparison.OrdinalIgnoreCase))
            ?? all.FirstOrDefault(f => Path.GetFileName(f).Contains("Setup", StringComparison.OrdinalIgnoreCase))
            ?? (all.Length == 1 ? all[0] : null);
    }

    private static string DownloadsFolder()
    {
        var dl = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        // Falls back to Documents when the user profile has no Downloads folder.
        return Directory.Exists(dl) ? dl : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    }

    /// <summary>
    /// Setting null clears the window's own cursor so the inherited cursor shows again.
    /// </summary>
    private static void Mouse(Window w, bool busy) => w.Cursor = busy ? Cursors.Wait : null;
}
