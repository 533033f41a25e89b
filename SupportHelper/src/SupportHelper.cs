/*
 * Lists the current user's windowed desktop applications as JSON, or asks one of them to close.
 * Both commands filter processes through Eligible, which rejects other sessions, other users
 * (compared by token SID via Sid), a fixed set of shell, console and security-tool names, and
 * executables under the Windows folder. The close command also needs the process start time in UTC
 * ticks, so a reused process ID cannot match a different process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Web.Script.Serialization;

internal class SupportHelper {
    [DllImport("advapi32.dll", SetLastError = true)] static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);

    static string Sid(Process p) {
        // Access 8 is TOKEN_QUERY, enough to read the user SID; a failed open yields an empty
        // string, which never equals the caller's SID.
        IntPtr h; if (!OpenProcessToken(p.Handle, 8, out h)) return "";
        try { using (var i = new WindowsIdentity(h)) return i.User.Value; }
        finally { CloseHandle(h); }
    }

    // Strict user-session and protection checks.
    static bool Eligible(Process p) {
        try {
            // Rejects this helper itself, processes in another session and those without a main
            // window.
            if (p.Id == Process.GetCurrentProcess().Id || p.SessionId != Process.GetCurrentProcess().SessionId ||
                p.MainWindowHandle == IntPtr.Zero) return false;
            using (var me = WindowsIdentity.GetCurrent()) if (Sid(p) != me.User.Value) return false;
            string n = p.ProcessName.ToLowerInvariant();
            if (n == "data server" || n == "device home" || n.StartsWith("device-home-") || n == "supporthelper" ||
                 n == "explorer" || n == "taskmgr" || n == "systemsettings" || n == "shellexperiencehost" ||
                 n == "startmenuexperiencehost" || n == "applicationframehost" || n == "cmd" || n == "powershell" ||
                 n == "pwsh" || n == "windowsterminal" || n == "regedit" || n == "mmc" || n == "consent" ||
                 n.Contains("defender") || n.Contains("security") || n.Contains("antivirus") ||
                 n.StartsWith("msmp") || n.StartsWith("msse") || n.Contains("avast") || n.Contains("kaspersky") ||
                 n.Contains("bitdefender") || n.Contains("malwarebytes") || n.Contains("eset")) return false;
            // MainModule can throw for processes that cannot be inspected; the catch turns that
            // into false.
            string path = Path.GetFullPath(p.MainModule.FileName);
            string win = Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) + Path.DirectorySeparatorChar;
            // The trailing separator keeps C:\WindowsApps\x.exe from matching the C:\Windows\
            // prefix.
            return path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && !path.StartsWith(win, StringComparison.OrdinalIgnoreCase) && File.Exists(path);
        } catch { return false; }
    }

    // Emits bounded JSON and returns a stable status code.
    static int Main(string[] args) {
        var serializer = new JavaScriptSerializer();
        try {
            if (args.Length == 1 && args[0] == "list") {
                var apps = new List<object>();
                foreach (var p in Process.GetProcesses()) using (p) {
                    // The cap of 50 counts only eligible entries, bounding the output.
                    if (apps.Count >= 50) break;
                    if (!Eligible(p)) continue;
                    apps.Add(new { pid = p.Id, name = p.ProcessName, path = p.MainModule.FileName,
                        startTicks = p.StartTime.ToUniversalTime().Ticks.ToString() });
                }
                Console.Write(serializer.Serialize(apps));
                return 0;
            }
            int pid; long ticks;
            // Any other argument shape, such as "close 0 5" or "close 12 abc", returns 2 without
            // touching a process.
            if (args.Length != 3 || args[0] != "close" || !int.TryParse(args[1], out pid) || pid <= 0 ||
                !long.TryParse(args[2], out ticks)) return 2;
            // A missing pid makes GetProcessById throw, which the outer catch maps to 3.
            using (var p = Process.GetProcessById(pid)) {
                if (!Eligible(p) || p.StartTime.ToUniversalTime().Ticks != ticks) return 2;
                bool request = p.CloseMainWindow();
                // True only if the close request was sent and the process exited within 2.5
                // seconds; the requested field carries this value.
                bool closed = request && p.WaitForExit(2500);
                Console.Write(serializer.Serialize(new { requested = closed }));
                return 0;
            }
        } catch { return 3; }
    }
}
