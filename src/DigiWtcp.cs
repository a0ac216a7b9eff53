using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace DigiSync {
/// <summary>
/// Runs DIGI's digiwtcp.exe (beside the program) as "digiwtcp.exe COMMAND FILE_NUMBER IP" in the
/// exchange folder, where it keeps the files SM&lt;ip&gt;F&lt;n&gt;.DAT and writes its answer to
/// the file result as "ip:code;".
/// </summary>
public class DigiWtcp {
    static readonly string[] Errors = {
        "ошибка открытия файла", "ошибка чтения файла", "ошибка записи файла", "ошибка инициализации сети",
        "весы не отвечают (ошибка подключения)", "ошибка чтения из сети", "ошибка записи в сеть", "ошибка чтения на весах",
        "ошибка записи на весах", "на весах нет записей", "на весах нет места", "неизвестная ошибка"
    };
    readonly string exePath;
    public Action<string> Log = delegate { };
    public int TimeoutSec;
    public string WorkDir { get; private set; }
    public bool IsAvailable { get { return File.Exists(exePath); } }

    public DigiWtcp(string appDir, int timeoutSec) {
        exePath = Path.Combine(appDir, "digiwtcp.exe");
        WorkDir = Path.Combine(appDir, "exchange");
        TimeoutSec = timeoutSec;
    }

    public static string Describe(int code) {
        if (code == 0) return "OK";
        return (code <= -1 && code >= -Errors.Length ? Errors[-code - 1] : "неизвестная ошибка") + " (" + code + ")";
    }

    public string UploadFileName(string ip, int table) { return "SM" + ip + "F" + table + ".DAT"; }

    public int Clear(string ip, int table, string command) { return Run(command, table, ip); }

    public int Write(string ip, int table, string hex) {
        Directory.CreateDirectory(WorkDir);
        File.WriteAllText(Path.Combine(WorkDir, UploadFileName(ip, table)), hex, Encoding.ASCII);
        return Run("WR", table, ip);
    }

    /// <summary>file is the received table on code 0, else null.</summary>
    public int Read(string ip, int table, string command, out string file) {
        int code = Run(command, table, ip);
        file = code == 0 ? Path.Combine(WorkDir, UploadFileName(ip, table)) : null;
        return code;
    }

    /// <summary>A run that overruns TimeoutSec is stopped and, like a run that leaves no answer for ip, gives -12.</summary>
    int Run(string command, int table, string ip) {
        Directory.CreateDirectory(WorkDir);
        string result = Path.Combine(WorkDir, "result");
        File.Delete(result);
        var psi = new ProcessStartInfo(exePath, command + " " + table + " " + ip) {
            WorkingDirectory = WorkDir, UseShellExecute = false, CreateNoWindow = true
        };
        using (Process p = Process.Start(psi)) {
            if (!p.WaitForExit(TimeoutSec * 1000)) {
                try { p.Kill(); } catch (InvalidOperationException) { }
                Log("  digiwtcp.exe " + command + " " + ip + ": нет ответа за " + TimeoutSec + " с — остановлена");
                return -12;
            }
        }
        if (File.Exists(result)) {
            foreach (string entry in File.ReadAllText(result).Split(';')) {
                int colon = entry.LastIndexOf(':'), code;
                if (colon > 0 && entry.Substring(0, colon).Trim() == ip && int.TryParse(entry.Substring(colon + 1), out code)) return code;
            }
        }
        Log("  digiwtcp.exe " + command + " " + ip + ": нет ответа в файле result");
        return -12;
    }
}
}
