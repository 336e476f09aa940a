/*
 * Resolves one output folder for all saved files, falling back to a default pictures subfolder
 * when the stored setting is empty or points to a missing folder. Ask either returns a
 * non-colliding path in that folder or shows a save dialog, and Remember then persists the
 * dialog's folder as the new setting. Ask, ChooseFolder and OpenFolder all read Folder, so they
 * share the same resolved location.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using System.Windows;

namespace NorbeNor;

/// <summary>
/// Ekran görüntüsü, PDF, Word, çizim — her çıktı için tek bir "nereye kaydedelim" seçimi.
/// Varsayılan: Resimler içindeki "IxdaBex" klasörü; kullanıcı ayarlar ekranından
/// değiştirirse son seçilen klasör hatırlanır.
/// </summary>
public static class SaveTarget
{
    public static string DefaultFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "IxdaBex");

    public static string Folder
    {
        get
        {
            var chosen = Storage.Settings.SaveDir;
            // A saved folder that no longer exists is not recreated; the default is used instead,
            // and the stored setting is left unchanged.
            if (string.IsNullOrEmpty(chosen) || !Directory.Exists(chosen)) chosen = DefaultFolder;
            // Creation errors are swallowed, so the returned folder may still not exist.
            try { Directory.CreateDirectory(chosen); } catch { }
            return chosen;
        }
    }

    /// <summary>
    /// Ayar açıksa ya da forceAsk verilmişse "Farklı kaydet" diyaloğunu gösterir; aksi halde
    /// kayıt klasöründe çakışmayan bir dosya yolu döndürür.
    /// </summary>
    public static string? Ask(Window owner, string title, string fileName, string ext, string filter, bool forceAsk = false)
    {
        fileName = Clean(fileName);
        // Without a dialog, an existing file is never overwritten, because Unique picks a free
        // name.
        if (!Storage.Settings.AskSaveLocation && !forceAsk) return Unique(Path.Combine(Folder, fileName + ext));
        var dlg = new SaveFileDialog { Title = title, FileName = fileName, DefaultExt = ext, Filter = filter, InitialDirectory = Folder };
        if (dlg.ShowDialog(owner) != true) return null;   // İptal — kayıt iptal edilir (sessizce başka yere kaydetmez).
        Remember(Path.GetDirectoryName(dlg.FileName));    // son yapılan bu tür kararı da hatırla
        return dlg.FileName;
    }

    public static void Remember(string? dir)
    {
        // A null or empty directory leaves the stored setting untouched.
        if (string.IsNullOrEmpty(dir)) return;
        Storage.Settings.SaveDir = dir;
        Storage.SaveSettings();
    }

    /// <summary>Ayarlar'daki "Kaydetme konumu → Gözat" bunu çağırır; seçilen klasör hatırlanır.</summary>
    public static void ChooseFolder(Window owner)
    {
        var dlg = new OpenFolderDialog { Title = "Ekran görüntüsü, Word belgesi ve çizimler hangi klasöre kaydedilsin?", InitialDirectory = Folder };
        if (dlg.ShowDialog(owner) != true) return;
        Remember(dlg.FolderName);
        MessageBox.Show(owner, "Kayıt klasörü:\n" + dlg.FolderName, "Kayıt klasörü", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>Kaydettikten sonra kullanıcı dosyayı BULABİLSİN diye klasörü açar.</summary>
    public static void OpenFolder()
    {
        try { Process.Start(new ProcessStartInfo(Folder) { UseShellExecute = true }); } catch { }
    }
    static string Clean(string name)
    {
        // Each invalid character becomes an underscore, so "a:b?c" becomes "a_b_c"; a name that
        // ends up empty becomes "dosya".
        name = string.Join("_", (name ?? "").Split(Path.GetInvalidFileNameChars())).Trim();
        if (name.Length > 80) name = name[..80];
        return name.Length == 0 ? "dosya" : name;
    }
    static string Unique(string path)
    {
        if (!File.Exists(path)) return path;
        var dir = Path.GetDirectoryName(path)!; var b = Path.GetFileNameWithoutExtension(path); var x = Path.GetExtension(path);
        // Numbering starts at 2: if "shot.png" exists, it tries "shot (2).png", then "shot
        // (3).png", until a name is free.
        for (var n = 2; ; n++) { var p = Path.Combine(dir, $"{b} ({n}){x}"); if (!File.Exists(p)) return p; }
    }
}
