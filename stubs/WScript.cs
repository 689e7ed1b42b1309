// Stand-in for Windows' WScript.Shell COM object, for machines without COM (Mono): Setup.cs
// takes it from WScript.dll beside IxtaNo-Setup.exe. Only the members that Setup.cs calls; a
// shortcut is written as a text file holding its target and working folder.
using System.IO;

namespace WScript {
    public class Shell {
        public Shortcut CreateShortcut(string chemin) {
            return new Shortcut(chemin);
        }
    }

    public class Shortcut {
        readonly string chemin;
        public string TargetPath { get; set; }
        public string WorkingDirectory { get; set; }

        public Shortcut(string chemin) { this.chemin = chemin; }

        public void Save() {
            File.WriteAllText(chemin, "TargetPath=" + TargetPath + "\nWorkingDirectory=" + WorkingDirectory + "\n");
        }
    }
}
