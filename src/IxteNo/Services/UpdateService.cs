using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace IxteNo.Services;

/// <summary>Estado da atualização mostrado no painel.</summary>
public record UpdateState(string Current, string? Available, string? Notes, int Progress, string Phase, string? Error);

/// <summary>
/// Atualização pelo Velopack: <c>UpdateManager</c> consulta o servidor de atualização, baixa o
/// pacote e, depois de um backup da pasta de dados, aplica a atualização e reinicia o app.
/// </summary>
public class UpdateService
{
    private readonly Database _db;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _cfg;
    private readonly BackupService _backups;

    public UpdateService(Database db, Microsoft.Extensions.Configuration.IConfiguration cfg, BackupService backups)
    { _db = db; _cfg = cfg; _backups = backups; _phase = "idle"; }

    private UpdateManager? _mgr;
    private UpdateInfo? _pending;
    private volatile int _progress;
    private volatile string _phase;     // idle | checking | available | downloading | installing | uptodate
    private string? _error;

    private UpdateManager Manager()
    {
        // The address stored in the database wins over configuration; the manager is built once
        // and reused after that.
        var src = _db.Get("update_url") ?? _cfg["UpdateUrl"]
            ?? throw new InvalidOperationException("Endereço de atualização não configurado.");
        return _mgr ??= new UpdateManager(new SimpleWebSource(src));
    }

    /// <summary>Versão em uso — quando o app está instalado, a do Velopack; em desenvolvimento,
    /// a do assembly.</summary>
    public string CurrentVersion =>
        (_mgr ??= TryManager())?.CurrentVersion?.ToString()
        ?? typeof(UpdateService).Assembly.GetName().Version?.ToString(3) ?? "dev";

    private UpdateManager? TryManager() { try { return Manager(); } catch { return null; } }

    public UpdateState State() => new(CurrentVersion, _pending?.TargetFullRelease.Version.ToString(),
        _pending?.TargetFullRelease.NotesMarkdown, _progress, _phase, _error);

    public async Task<UpdateState> CheckAsync()
    {
        _error = null;
        _phase = "checking";
        try
        {
            var mgr = Manager();
            if (!mgr.IsInstalled)
            {
                _phase = "idle";
                _error = "Rodando fora do instalador (modo desenvolvimento): atualização indisponível.";
                return State();
            }
            _pending = await mgr.CheckForUpdatesAsync();
            // _pending stays null when up to date, and ApplyAsync refuses to run then.
            _phase = _pending is null ? "uptodate" : "available";
            _db.Log("update", _pending is null ? "Verificado: já está na última versão."
                                               : $"Nova versão disponível: {_pending.TargetFullRelease.Version}");
        }
        catch (Exception ex)
        {
            _error = "Não foi possível consultar o servidor de atualização: " + ex.Message;
            _phase = "idle";
            _db.Log("erro", _error);
        }
        return State();
    }

    /// <summary>Pasta "packages" do Velopack, ao lado de "current"; pode ser indicada pelo ambiente.</summary>
    private static string? PackagesDir()
    {
        var env = Environment.GetEnvironmentVariable("IXTENO_PACKAGES");
        if (!string.IsNullOrEmpty(env)) return env;
        // A Velopack install runs from a "current" folder, so "packages" is its sibling; null when
        // that folder does not exist.
        var cur = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('\\', '/'));
        var pkg = cur.Name.Equals("current", StringComparison.OrdinalIgnoreCase) && cur.Parent is not null
            ? Path.Combine(cur.Parent.FullName, "packages") : null;
        return pkg is not null && Directory.Exists(pkg) ? pkg : null;
    }

    private static (long free, string drive)? FreeSpace()
    {
        try
        {
            // Free space is measured on the drive holding the packages, or the app folder when
            // there is none.
            var root = Path.GetPathRoot(Path.GetFullPath(PackagesDir() ?? AppContext.BaseDirectory));
            var di = new DriveInfo(root!);
            return (di.AvailableFreeSpace, di.Name);
        }
        catch { return null; }
    }

    public object Disk()
    {
        var dir = PackagesDir();
        var files = dir is null ? Array.Empty<FileInfo>() : new DirectoryInfo(dir).GetFiles();
        var fs = FreeSpace();
        return new
        {
            packagesMb = files.Sum(f => f.Length) / 1048576,
            oldFiles   = files.Length,
            freeMb     = fs is null ? (long?)null : fs.Value.free / 1048576,
            drive      = fs?.drive,
            packagesDir = dir,
        };
    }

    /// <summary>Apaga os pacotes antigos de atualização, mantendo o pacote completo da versão
    /// instalada. Não mexe em nada durante o download ou a instalação.</summary>
    public (int files, long bytes) CleanPackages()
    {
        int files = 0; long bytes = 0;
        try
        {
            var phase = _phase;
            // Deleting during these phases could remove the package being downloaded or applied.
            if (phase is "downloading" or "installing") return (0, 0);
            var dir = PackagesDir();
            if (dir is null) return (0, 0);
            // For version 1.2.3 the kept name ends in "-1.2.3-full.nupkg"; every other file in the
            // folder is deleted.
            var keep = "-" + CurrentVersion + "-full.nupkg";
            foreach (var f in new DirectoryInfo(dir).GetFiles())
            {
                if (f.Name.EndsWith(keep, StringComparison.OrdinalIgnoreCase)) continue;
                // A file in use is skipped and not counted.
                try { var n = f.Length; f.Delete(); files++; bytes += n; }
                catch { }
            }
            if (files > 0) _db.Log("update", $"Limpeza: {files} arquivo(s) antigo(s) de atualização apagado(s), {bytes / 1048576} MB liberados.");
        }
        catch { }
        return (files, bytes);
    }

    /// <summary>Baixa a atualização pendente, faz o backup da pasta de dados e aplica
    /// (o app é reiniciado): exceção fica em State().error.</summary>
    public async Task ApplyAsync()
    {
        if (_pending is null) throw new InvalidOperationException("Nenhuma atualização pendente. Verifique primeiro.");
        _error = null;
        try
        {
            // Libera os pacotes antigos e confere o espaço antes de baixar (3x o pacote + 200 MB).
            CleanPackages();
            // For a 100 MB package, need is 300 + 200 = 500 MB. When free space cannot be read the
            // check is skipped.
            var need = _pending.TargetFullRelease.Size * 3 + 200L * 1024 * 1024;
            var fs = FreeSpace();
            if (fs is not null && fs.Value.free < need)
            {
                _error = $"Espaço insuficiente no disco {fs.Value.drive}: a atualização precisa de pelo menos {need / 1048576} MB livres e há {fs.Value.free / 1048576} MB. Libere espaço (esvazie a Lixeira, apague arquivos que não usa) e tente de novo.";
                _phase = "idle";
                _db.Log("erro", _error);
                return;
            }
            _phase = "downloading";
            _progress = 0;
            await Manager().DownloadUpdatesAsync(_pending, p => _progress = p);
            _phase = "installing";
            // The backup runs after the download succeeds, so a failed download leaves no extra
            // backup, and it always comes before the restart.
            var bk = _backups.Run("antes-da-" + _pending.TargetFullRelease.Version);
            _db.Log("update", $"Backup criado ({bk.File}{(bk.ExternalOk ? ", também na cópia externa" : "")}). Aplicando {_pending.TargetFullRelease.Version}…");
            // On success the process restarts, so the lines after this are not reached; errors
            // land in _error and the phase returns to idle.
            Manager().ApplyUpdatesAndRestart(_pending.TargetFullRelease);
        }
        catch (Exception ex)
        {
            _error = "Falha ao atualizar: " + ex.Message + (ex is IOException ? " Libere espaço no disco e tente de novo." : "");
            _phase = "idle";
            _db.Log("erro", _error);
        }
    }
}
