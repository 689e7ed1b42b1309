/*
 * Installs a per-user copy of the program by unpacking a zip resource from the running assembly
 * into a folder under local application data, then writing two shortcuts, an uninstall batch
 * script and an Uninstall key under the current user. Main first takes a named mutex. When the
 * first argument is /S it calls Installer directly and reports any failure on stderr with exit
 * code 1. Otherwise it shows a small dialog whose Shown event runs Installer on a background
 * thread, passing progress back through the avance callback. When that finishes, the installed exe
 * is launched and the form closes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

// Microinstalleur embarqué dans IxtaNo-Setup.exe : extrait le bundle embarqué
// dans %LOCALAPPDATA%\Programs\IxtaNo, crée les raccourcis et
// l'entrée "Ajouter ou supprimer des programmes", puis démarre IxtaNo.
// Mode silencieux : IxtaNo-Setup.exe /S
internal static class Setup {
    static readonly string Cible = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Programs\IxtaNo");
    static readonly string Exe = Path.Combine(Cible, "IxtaNo.exe");

    [STAThread]
    static int Main(string[] args) {
        // Only the first argument is checked, case-insensitively, so "/s" also selects silent mode
        // and any further arguments are ignored.
        bool silencieux = args.Length > 0 && args[0].ToUpperInvariant() == "/S";
        bool neuve;
        using (var mutex = new Mutex(true, "IxtaNoSetup", out neuve)) {
            // The exit code is 2 when another instance already owns the mutex. The dialog path
            // returns 0 even after a reported failure.
            if (!neuve) return 2;   // installation déjà en cours
            if (silencieux) {
                try { Installer(p => { }); return 0; }
                catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 1; }
            }

            Application.EnableVisualStyles();
            var f = new Form();
            f.Text = "IxtaNo";
            f.ClientSize = new System.Drawing.Size(420, 130);
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.MaximizeBox = false;
            f.StartPosition = FormStartPosition.CenterScreen;
            f.BackColor = System.Drawing.Color.FromArgb(19, 33, 27);
            f.ForeColor = System.Drawing.Color.FromArgb(225, 237, 220);
            f.Font = new System.Drawing.Font("Segoe UI", 10f);
            try { f.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            var label = new Label();
            label.Text = "Installation du launcher IxtaNo…";
            label.SetBounds(24, 24, 372, 26);
            var barre = new ProgressBar();
            barre.SetBounds(24, 64, 372, 24);
            f.Controls.Add(label);
            f.Controls.Add(barre);

            bool fini = false;
            // The form cannot be closed until the worker sets fini on the UI thread, so the later
            // f.Close() call is the only one that succeeds.
            f.FormClosing += (s, e) => { if (!fini) e.Cancel = true; };
            f.Shown += (s, e) => new Thread(() => {
                Exception erreur = null;
                // Each progress report posts its own BeginInvoke, so the extraction thread never
                // waits on the UI.
                try { Installer(n => f.BeginInvoke(new Action(() => barre.Value = n))); }
                catch (Exception ex) { erreur = ex; }
                // Queued after every progress update, so the bar is drawn before fini, the error
                // box or the launch.
                f.BeginInvoke(new Action(() => {
                    fini = true;
                    if (erreur != null) {
                        MessageBox.Show(f, "L'installation a échoué :\n" + erreur.Message, "IxtaNo", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    } else {
                        var psi = new ProcessStartInfo(Exe);
                        psi.WorkingDirectory = Cible;
                        try { Process.Start(psi); } catch (Exception ex) { MessageBox.Show(f, ex.Message, "IxtaNo"); }
                    }
                    f.Close();
                }));
            }) { IsBackground = true }.Start();
            Application.Run(f);
            return 0;
        }
    }

    static void Installer(Action<int> avance) {
        // 0) Si IxtaNo tourne encore, on y met fin (l'exe est verrouillé pendant son fonctionnement)
        foreach (var p in Process.GetProcessesByName("IxtaNo")) {
            // Reading MainModule can throw for processes that cannot be inspected, and those are
            // skipped. A matching process gets up to 5 seconds to exit.
            try { if (String.Equals(p.MainModule.FileName, Exe, StringComparison.OrdinalIgnoreCase)) { p.Kill(); p.WaitForExit(5000); } }
            catch { }
        }
        Directory.CreateDirectory(Cible);
        // 1) Extraction du bundle embarqué (les zips ont parfois une enveloppe « IxtaNo/ » : on l'enlève)
        string racineSafe = Path.GetFullPath(Cible) + Path.DirectorySeparatorChar;
        using (var flux = Assembly.GetExecutingAssembly().GetManifestResourceStream("IxtaNo.zip"))
        using (var zip = new ZipArchive(flux, ZipArchiveMode.Read)) {
            int n = 0;
            foreach (var entree in zip.Entries) {
                n++;
                string nom = entree.FullName.Replace('\\', '/');
                // Drops only the "IxtaNo/" wrapper, so "IxtaNo/bin/a.dll" becomes "bin/a.dll";
                // "bin/a.dll" and a top-level "a.dll" keep their names.
                if (nom.StartsWith("IxtaNo/", StringComparison.OrdinalIgnoreCase)) nom = nom.Substring("IxtaNo/".Length);
                // Folder entries, and the bare wrapper "IxtaNo/" once it is stripped to "", are
                // skipped but still counted in n.
                if (nom == "" || nom.EndsWith("/")) continue;
                string dest = Path.GetFullPath(Path.Combine(Cible, nom.Replace('/', Path.DirectorySeparatorChar)));
                // The trailing separator on the root keeps a sibling folder such as "IxtaNo2"
                // from passing this prefix test; any entry that resolves outside the target folder
                // aborts the whole install.
                if (!dest.StartsWith(racineSafe, StringComparison.OrdinalIgnoreCase)) throw new IOException("Archive invalide.");
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                // Up to 8 attempts 400 ms apart, about 2.8 s of waiting in total, cover files
                // still locked just after the kill. The eighth failure propagates and aborts the
                // install.
                for (int essai = 1; ; essai++) {
                    try { entree.ExtractToFile(dest, true); break; }
                    catch (IOException) { if (essai >= 8) throw; Thread.Sleep(400); }
                    catch (UnauthorizedAccessException) { if (essai >= 8) throw; Thread.Sleep(400); }
                }
                // For example, entry 3 of 12 reports 3*100/12 = 25. Because skipped entries are
                // counted too, the last entry reports 100.
                avance(n * 100 / zip.Entries.Count);
            }
        }
        // 2) Raccourcis (bureau + menu Démarrer) via WScript.Shell COM
        string lnkBureau = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "IxtaNo.lnk");
        string lnkStart = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "IxtaNo.lnk");
        // The shortcuts are written before the uninstaller, whose script embeds these two paths as
        // they are now.
        Raccourci(lnkBureau); Raccourci(lnkStart);
        // 3) Désinstalleur + entrée de registre (HKCU : aucun droit admin)
        string unins = Path.Combine(Cible, "desinstaller.cmd");
        // The script has no BOM ahead of @echo off, and chcp 65001 lets cmd read the UTF-8 paths.
        // It moves to %TEMP% before rmdir removes the folder that holds the script itself, and
        // that folder is rebuilt from %LOCALAPPDATA% when the script runs.
        File.WriteAllText(unins,
            "@echo off\r\n" +
            "chcp 65001 >nul\r\n" +
            "taskkill /f /im \"IxtaNo.exe\" >nul 2>&1\r\n" +
            "timeout /t 2 /nobreak >nul\r\n" +
            "del \"" + lnkBureau + "\" \"" + lnkStart + "\" >nul 2>&1\r\n" +
            "reg delete \"HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\IxtaNo\" /f >nul\r\n" +
            "cd /d \"%TEMP%\"\r\n" +
            "(goto) 2>nul & rmdir /s /q \"%LOCALAPPDATA%\\Programs\\IxtaNo\"\r\n",
            new System.Text.UTF8Encoding(false));
        // HKCU needs no elevation. CreateSubKey opens an existing key, so a reinstall overwrites
        // the same values.
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\IxtaNo")) {
            key.SetValue("DisplayName", "IxtaNo");
            key.SetValue("DisplayIcon", Exe);
            key.SetValue("Publisher", "IxtaNo");
            key.SetValue("InstallLocation", Cible);
            // The script path is quoted, so a profile folder with spaces still works.
            key.SetValue("UninstallString", "cmd.exe /c \"" + unins + "\"");
            key.SetValue("NoModify", 1);
            key.SetValue("NoRepair", 1);
        }
        avance(100);
    }

    static void Raccourci(string lnk) {
        // The type is resolved by name first, with the ProgID as a fallback, and every member
        // after that is reached through late-bound InvokeMember calls.
        Type t = Type.GetType("WScript.Shell, WScript") ?? Type.GetTypeFromProgID("WScript.Shell");
        object shell = Activator.CreateInstance(t);
        object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
        Type sct = sc.GetType();
        sct.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { Exe });
        sct.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { Cible });
        sct.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
    }
}
