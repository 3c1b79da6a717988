using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace IxteNo.Services;

/// <summary>
/// Identidade da máquina: hashes curtos por componente (GUID do SO, placa-mãe
/// ou BIOS, disco e nome da máquina) e uma ficha de hardware (SO, CPU, RAM,
/// disco). A coleta é feita uma vez e fica em cache.
/// </summary>
public static class HardwareInfo
{
    public record Snapshot(
        Dictionary<string, string> Parts,   // componente → hash (a impressão)
        Dictionary<string, object?> Hw);    // CPU, RAM, disco... para a ficha

    private static readonly object Gate = new();
    private static Snapshot? _cache;

    public static Snapshot Collect()
    {
        // The cache check and the store take the lock separately, so the slow Read runs outside
        // the lock. Two threads may both miss the cache and both call Read, and the later result
        // is the one kept.
        lock (Gate) if (_cache is not null) return _cache;
        var s = Read();
        lock (Gate) _cache = s;
        return s;
    }

    // Seriais genéricos de fábrica — não identificam nada e dariam a mesma
    // impressão em máquinas diferentes.
    private static readonly Regex Junk = new(
        @"^(0+|none|n/?a|default string|to be filled.*|not specified|system serial number|unknown|123456789.*|serial ?number)$",
        RegexOptions.IgnoreCase);

    /// <summary>Descarta valores vazios ou genéricos.</summary>
    private static string? Good(string? s)
    {
        s = s?.Trim();
        return (string.IsNullOrEmpty(s) || Junk.IsMatch(s)) ? null : s;
    }

    private static string? Str(JsonElement j, string k)
        => j.TryGetProperty(k, out var v) && v.ValueKind != JsonValueKind.Null ? v.ToString() : null;

    private static string Hash(string kind, string value)
    {
        // The kind is part of the hashed input, so the same serial under "board" and under "disk"
        // gives different hashes. Trim and ToUpperInvariant make case and spacing differences hash
        // the same.
        var h = SHA256.HashData(Encoding.UTF8.GetBytes("ixteno|" + kind + "|" + value.Trim().ToUpperInvariant()));
        return Convert.ToHexString(h).ToLowerInvariant();
    }

    private static Snapshot Read()
    {
        string? winGuid = null, board = null, disk = null;
        var hw = new Dictionary<string, object?>
        {
            ["hostname"] = Environment.MachineName,
            ["os"] = RuntimeInformation.OSDescription,
        };

        try
        {
            if (OperatingSystem.IsWindows())
            {
                winGuid = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography",
                    "MachineGuid", null) as string;

                // Placa-mãe, BIOS, HD, CPU, RAM e o nome do SO numa consulta só.
                var j = QueryWindows();
                if (j is { } doc)
                {
                    // Sem serial útil da placa-mãe, vale o serial da BIOS.
                    board = Good(Str(doc, "board")) ?? Good(Str(doc, "biosSerial"));
                    disk = Good(Str(doc, "disk"));
                    var os = Str(doc, "os");
                    if (!string.IsNullOrEmpty(os)) hw["os"] = os;
                    hw["cpu"] = Str(doc, "cpu");
                    hw["disk_model"] = Str(doc, "diskModel");
                    // RAM is reported in bytes and converted to binary megabytes. For example,
                    // 8589934592 bytes becomes 8192 MB.
                    if (long.TryParse(Str(doc, "ram"), out var ram) && ram > 0) hw["ram_mb"] = ram / 1048576;
                    // Disk size uses decimal gigabytes. For example, 500107862016 bytes becomes
                    // 500 GB.
                    if (long.TryParse(Str(doc, "diskSize"), out var ds) && ds > 0) hw["disk_size_gb"] = ds / 1_000_000_000;
                }
            }
            else if (File.Exists("/etc/machine-id"))        // Linux / container
                winGuid = File.ReadAllText("/etc/machine-id").Trim();
        }
        catch { /* sem hardware legível: segue com o que tiver */ }

        // Níveis da impressão, âncora primeiro: GUID do SO, placa-mãe, disco
        // e nome da máquina. Componentes sem valor ficam de fora.
        var parts = new Dictionary<string, string>();
        // Blank values are left out entirely rather than hashed. If nothing was readable, parts
        // may hold only "host".
        void add(string k, string? v) { if (!string.IsNullOrWhiteSpace(v)) parts[k] = Hash(k, v); }
        add("win_guid", winGuid);
        add("board", board);
        add("disk", disk);
        // The host name is always added, so the fingerprint is never empty on a machine that has a
        // name.
        add("host", Environment.MachineName);

        return new Snapshot(parts, hw);
    }

    /// <summary>Uma execução de CIM via PowerShell, com saída capturada e
    /// limite de tempo; devolve null se falhar ou travar.</summary>
    private static JsonElement? QueryWindows()
    {
        var psi = new ProcessStartInfo("powershell.exe",
            ["-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-Command",
             "$ErrorActionPreference='SilentlyContinue';$b=Get-CimInstance Win32_BaseBoard;$bios=Get-CimInstance Win32_BIOS;$d=Get-CimInstance Win32_DiskDrive|Where-Object{$_.MediaType -like 'Fixed*'}|Sort-Object Index|Select-Object -First 1;$c=Get-CimInstance Win32_Processor|Select-Object -First 1;$s=Get-CimInstance Win32_ComputerSystem;$o=Get-CimInstance Win32_OperatingSystem;[pscustomobject]@{board=$b.SerialNumber;biosSerial=$bios.SerialNumber;disk=$d.SerialNumber;diskModel=$d.Model;diskSize=$d.Size;cpu=$c.Name;ram=$s.TotalPhysicalMemory;os=$o.Caption}|ConvertTo-Json -Compress"])
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        using var p = Process.Start(psi);
        if (p is null) return null;
        // Standard output is read asynchronously before waiting. Otherwise a full output pipe
        // could block the child process, and WaitForExit would only end at the timeout.
        var outTask = p.StandardOutput.ReadToEndAsync();
        if (!p.WaitForExit(15_000))
        {
            // Travou: desiste e segue com a identidade que tem.
            try { p.Kill(true); } catch { /* já saiu */ }
            return null;
        }
        var txt = outTask.GetAwaiter().GetResult().Trim();
        if (txt.Length == 0) return null;
        // A failed Parse throws here; the catch in Read absorbs it.
        using var doc = JsonDocument.Parse(txt);
        // Clone is needed because doc is disposed when this method returns, and the root element
        // would otherwise become unusable.
        return doc.RootElement.Clone();
    }
}
