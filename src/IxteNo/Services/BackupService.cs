/*
 * Makes SQLite copies of the database with VACUUM INTO, mirrors each one to an optional external
 * folder and trims old copies per retention group, all under one static lock. Run builds the file
 * name, records timestamps in settings and prunes the folders. Restore validates a file with
 * ValidateCopy, takes a guard copy through Run, copies the chosen file over the live database and
 * migrates it, going back to the guard if migration fails. Resolve and List expose existing copies
 * by name, and AutoIfDue calls Run once the last automatic copy is thirty minutes old.
 */
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace IxteNo.Services;

// Cópias de segurança do banco: uma pasta local e, se configurada, uma pasta externa que recebe a mesma cópia.
// Nomes: `dados-AAAAMMDD-HHmmss-tipo[-n].db`. Grupos de retenção:
//   * `manual` — feitas pelo administrador;
//   * `update` — as de antes de uma restauração/atualização (`-antes-`);
//   * `auto`   — as automáticas e o resto.
public record BackupResult(string File, bool ExternalConfigured, bool ExternalOk, string? ExternalError);

public class BackupService
{
    private readonly Database Db;

    // Todas as operações sobre as cópias entram pela mesma trava.
    private static readonly object Gate = new object();

    private static readonly TimeSpan AutoEvery = TimeSpan.FromMinutes(30);

    public BackupService(Database db) { Db = db; }

    /// <summary>
    /// An empty or missing setting counts as no external folder.
    /// </summary>
    public string? Destination =>
        Db.Get("backup_dest") is { Length: > 0 } d ? d : null;

    // (local, externa): quantas cópias de cada grupo ficam em cada pasta.
    private static (int, int) Keep(string group) => group switch
    {
        "update" => (5, 10),
        "manual" => (10, 30),
        _ => (10, 30),
    };

    /// <summary>
    /// The -manual test runs first, so a name such as dados-…-antes-da-restauracao.db falls in
    /// update and any other name falls in auto.
    /// </summary>
    private static string GroupOf(string fileName) =>
        fileName.Contains("-manual") ? "manual" : fileName.Contains("-antes-") ? "update" : "auto";

    public BackupResult Run(string kind)
    {
        lock (Gate)
        {
            AppPaths.Ensure();
            var ts = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            // Lists the copies already made in the same second with the same kind, so a repeated
            // call gets a new suffix instead of overwriting one.
            var existentes = new DirectoryInfo(AppPaths.Backups).GetFiles($"dados-{ts}-{kind}*.db")
                .Select(f => f.Name).ToList();
            // A name without a numeric suffix counts as revision 1, so with dados-<ts>-manual.db
            // and dados-<ts>-manual-2.db present, the next copy gets -3.
            int rev = existentes.Count == 0 ? 1 : existentes.Max(n =>
            {
                var m = Regex.Match(n, @"-(\d+)\.db$");
                return m.Success ? int.Parse(m.Groups[1].Value) : 1;
            }) + 1;
            var name = rev == 1 ? $"dados-{ts}-{kind}.db" : $"dados-{ts}-{kind}-{rev}.db";
            var path = Path.Combine(AppPaths.Backups, name);
            // Single quotes are doubled because the path is embedded in a SQL string literal.
            Db.Execute($"VACUUM INTO '{path.Replace("'", "''")}'");
            Db.Set("bk_local_at", CarimboHora());
            if (kind == "auto") Db.Set("bk_auto_at", CarimboHora());
            var dest = Destination;
            // With no external folder, only the local copies are pruned.
            if (dest == null) { Prune(AppPaths.Backups, name, local: true); return new BackupResult(name, false, false, null); }
            try
            {
                Directory.CreateDirectory(dest);
                // Overwrites a file of the same name in the external folder.
                File.Copy(path, Path.Combine(dest, name), true);
                Prune(dest, name, local: false);
                Db.Set("bk_ext_at", CarimboHora());
                Db.Set("bk_ext_err", "");
                Prune(AppPaths.Backups, name, local: true);
                return new BackupResult(name, true, true, null);
            }
            catch (Exception ex)
            {
                // Folder and permission errors get a message naming the folder. The error is
                // stored in bk_ext_err and logged, and the local copy still stands.
                var msg = ex is DirectoryNotFoundException or IOException or UnauthorizedAccessException
                    ? $"pasta \"{dest}\" indisponível ({ex.Message})" : ex.Message;
                Db.Set("bk_ext_err", msg);
                Db.Log("backup", "Cópia externa não realizada: " + msg);
                Prune(AppPaths.Backups, name, local: true);
                return new BackupResult(name, true, false, msg);
            }
        }
    }

    /// <summary>
    /// Pooling is off, so disposing the connection releases the file.
    /// </summary>
    private static SqliteConnection ReadOnly(string path) => new(new SqliteConnectionStringBuilder
        { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());

    // null = o arquivo serve; senão, por que não (a UI mostra isso e não toca em nada).
    public static string? ValidateCopy(string path)
    {
        try
        {
            using var probe = ReadOnly(path);
            string One(string sql) { using var c = probe.CreateCommand(); c.CommandText = sql; return Convert.ToString(c.ExecuteScalar()) ?? ""; }
            probe.Open();
            // The checks run in this order: integrity, the three required tables, a schema version
            // no higher than Database.SchemaCount, and at least one active admin. The message for
            // the first failure is returned.
            if (One("PRAGMA integrity_check") != "ok") return "A cópia está corrompida e não pode ser restaurada.";
            if (One("SELECT COUNT(*) FROM sqlite_master WHERE name IN ('settings','users','schema_version')") != "3")
                return "Este arquivo não é uma cópia de segurança do IxteNo.";
            if (int.Parse(One("SELECT COALESCE(MAX(version),0) FROM schema_version")) > Database.SchemaCount)
                return "Esta cópia é de uma versão mais nova do IxteNo. Atualize o programa (Configurações → Atualização) antes de restaurá-la.";
            if (One("SELECT COUNT(*) FROM users WHERE role='admin' AND active=1") == "0")
                return "Esta cópia não tem nenhum administrador ativo: depois de restaurar, ninguém conseguiria entrar.";
            return null;
        }
        catch (SqliteException) { return "Este arquivo não é uma cópia de segurança do IxteNo."; }
    }

    // (erro, guard): nunca lança por causa de arquivo ruim — só devolve o texto.
    public (string? Error, string? Guard) Restore(string path, string user, string label)
    {
        // Run takes Gate too, and C# locks are reentrant on the same thread, so the nested call
        // does not block.
        lock (Gate)
        {
        var invalid = ValidateCopy(path);
        if (invalid != null) return (invalid, null);
        string guard;
        // The guard copy is taken before anything is overwritten. If it fails, the restore stops
        // and the database is left untouched.
        try { guard = Run("antes-da-restauracao").File; }
        catch (Exception ex)
        {
            return ("Não consegui guardar uma cópia dos dados atuais antes de restaurar (" + ex.Message + "). Nada foi alterado.", null);
        }
        try
        {
            // Copies the whole validated file over the live database.
            using (var src = ReadOnly(path)) { src.Open(); using var dst = Db.Open(); src.BackupDatabase(dst); }
        }
        catch (Exception ex) { return ("A restauração falhou (" + ex.Message + "). Seus dados atuais continuam na cópia " + guard + ".", guard); }
        try { Db.Migrate(); }
        catch (Exception ex)
        {
            try
            {
                // The guard is in the local backups folder, because Run always writes its copy
                // there first.
                using var src = ReadOnly(Path.Combine(AppPaths.Backups, guard)); src.Open();
                using var dst = Db.Open(); src.BackupDatabase(dst);
                return ("Não consegui atualizar essa cópia para a versão atual do programa (" + ex.Message + "). Seus dados de antes foram mantidos.", guard);
            }
            catch (Exception ex2) { return ("A restauração falhou e a volta automática também (" + ex2.Message + "). Seus dados anteriores estão na cópia " + guard + ": restaure-a pela lista.", guard); }
        }
        Db.Log("backup", $"Dados restaurados da cópia {label} por {user}. Cópia dos dados anteriores: {guard}.");
        return (null, guard);
        }
    }

    public string? Resolve(string? name, string? where)
    {
        // GetFileName drops any directory part, and the pattern only accepts dados-*.db names made
        // of word characters, dots and hyphens.
        var n = Path.GetFileName(name ?? "");
        if (!Regex.IsMatch(n, @"^dados-[\w.-]+\.db$")) return null;
        // Any value other than external means the local folder. The result is null when no
        // external folder is set or the file does not exist.
        var dir = where == "external" ? Destination : AppPaths.Backups;
        var path = dir == null ? null : Path.Combine(dir, n);
        return path != null && File.Exists(path) ? path : null;
    }

    // Faz a cópia automática se a última tiver mais de meia hora.
    public void AutoIfDue()
    {
        // A missing or unparsable timestamp counts as due. Failures are logged and never thrown.
        if (DateTime.TryParse(Db.Get("bk_auto_at"), out var last) && DateTime.Now - last < AutoEvery) return;
        try { Run("auto"); }
        catch (Exception ex) { Db.Log("erro", "Cópia automática falhou: " + ex.Message); }
    }

    public string? TestDestination(string path)
    {
        try
        {
            // Writes and then deletes a probe file to prove the folder is writable. Null means
            // success.
            Directory.CreateDirectory(path);
            var probe = Path.Combine(path, ".ixteno-teste");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            return null;
        }
        catch (Exception ex) { return $"Não consegui gravar em \"{path}\": " + ex.Message; }
    }

    /// <summary>
    /// Returns at most 40 copies, newest first by Order. kb uses integer division, so files under 1
    /// KB show 0.
    /// </summary>
    public List<object> List(string folder) =>
        !Directory.Exists(folder) ? new List<object>()
        : new DirectoryInfo(folder).GetFiles("dados-*.db").OrderByDescending(f => Order(f.Name)).Take(40)
            .Select(f => (object)new
            {
                arquivo = f.Name, quando = f.LastWriteTime.ToString("yyyy-MM-dd HH:mm"),
                kb = f.Length / 1024, grupo = GroupOf(f.Name),
            }).ToList();

    // Mantém as mais novas do mesmo grupo da cópia recém-feita e apaga o resto.
    private static void Prune(string folder, string justMade, bool local)
    {
        var group = GroupOf(justMade);
        var keep = local ? Keep(group).Item1 : Keep(group).Item2;
        var linhas = new DirectoryInfo(folder).GetFiles("dados-*.db")
            .Where(f => GroupOf(f.Name) == group && f.Name != justMade).OrderByDescending(f => Order(f.Name)).ToList();
        // The new copy is left out of the list, so skipping keep−1 keeps keep files in total. For
        // example, a local auto copy keeps itself plus the 9 newest others. Delete errors are
        // ignored.
        foreach (var f in linhas.Skip(keep - 1))
            try { f.Delete(); } catch { }
    }

    // Chave de ordenação: o carimbo de data/hora do nome e o número da revisão.
    private static string Order(string name)
    {
        // Characters 6 to 20 are the yyyyMMdd-HHmmss stamp after dados-. Shorter names use the
        // whole name.
        var stamp = name.Length >= 21 ? name.Substring(6, 15) : name;
        var m = Regex.Match(name, @"-(\d+)\.db$");
        // Padding to four digits makes string order match numeric order, and a name with no suffix
        // sorts as 0001.
        return stamp + "-" + (m.Success ? m.Groups[1].Value.PadLeft(4, '0') : "0001");
    }

    /// <summary>
    /// This is the format that AutoIfDue parses back from bk_auto_at.
    /// </summary>
    private static string CarimboHora() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
}
