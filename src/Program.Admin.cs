using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;
using IxteNo.Services;

partial class Program
{
    static void MapAdmin(WebApplication app)
    {
        var admin = app.MapGroup("/api").RequireAuthorization(Roles.Admin);

        // ---- Usuários (somente administrador) ----
        admin.MapGet("/users", (Users users) =>
            users.List().Select(x => UserObj(x, users)));

        admin.MapPost("/users", (UserReq r, Users users, Database d) =>
        {
            var err = UserCheck(r.Username);
            if (err is not null) return Results.BadRequest(new { error = err });
            if (string.IsNullOrWhiteSpace(r.Name)) return Results.BadRequest(new { error = "Informe o nome." });
            if (!users.ValidRole(r.Role)) return Results.BadRequest(new { error = "Perfil inválido." });
            var pwErr = PassCheck(r.Password);
            if (pwErr is not null) return Results.BadRequest(new { error = pwErr });
            // Duplicate usernames are checked here, after field validation. So the first invalid
            // field is reported before a name clash.
            if (users.ByName(r.Username) is not null)
                return Results.BadRequest(new { error = "Já existe um usuário com esse nome de acesso." });
            // New users must change the initial password at first login. Password resets below set
            // the same flag.
            users.Create(r.Username, r.Name, r.Role, r.Password, mustChange: true);
            d.Log("usuário", $"Usuário \"{r.Username}\" criado ({RoleLbl(users, r.Role)}).");
            return Results.Ok();
        });

        admin.MapPut("/users/{id:long}", (long id, UserReq r, HttpContext h, Users users, Database d) =>
        {
            var u = users.Get(id);
            if (u is null) return Results.NotFound();
            if (string.IsNullOrWhiteSpace(r.Name)) return Results.BadRequest(new { error = "Informe o nome." });
            if (!users.ValidRole(r.Role)) return Results.BadRequest(new { error = "Perfil inválido." });
            bool willBeAdmin = r.Role == "admin" && r.Active;
            // Blocks the edit only when it would turn the current active admin into a non-admin or
            // inactive user and that admin is the last one. With 2 active admins, demoting one
            // passes; with 1, it is refused. Editing a non-admin user never hits this check.
            if (u.Role == "admin" && u.Active && !willBeAdmin && users.ActiveAdmins() <= 1)
                return Results.BadRequest(new { error = "Precisa existir pelo menos um administrador ativo." });
            if (id == UserId(h) && !r.Active)
                return Results.BadRequest(new { error = "Você não pode desativar o próprio usuário." });
            users.Update(id, r.Name, r.Role, r.Active);
            d.Log("usuário", $"Usuário \"{u.Username}\" alterado ({RoleLbl(users, r.Role)}, {(r.Active ? "ativo" : "inativo")}).");
            return Results.Ok();
        });

        admin.MapPost("/users/{id:long}/reset-password", (long id, PasswordReq r, Users users, Database d) =>
        {
            var u = users.Get(id);
            if (u is null) return Results.NotFound();
            var pwErr = PassCheck(r.Password);
            if (pwErr is not null) return Results.BadRequest(new { error = pwErr });
            users.SetPassword(id, r.Password, mustChange: true);
            d.Log("usuário", $"Senha provisória definida para \"{u.Username}\".");
            return Results.Ok();
        });

        // Novo código de recuperação (somente administrador: o código redefine a senha de um administrador).
        app.MapPost("/api/me/recovery-code", (HttpContext h, PasswordReq r, Users users, Database d) =>
        {
            // Asks for the current password again before issuing a new code. The code is returned
            // only in this response.
            if (!Passwords.Check(r.Current ?? "", users.HashOf(UserId(h))))
                return Results.BadRequest(new { error = "A senha atual está incorreta." });
            var code = Passwords.NewRecoveryCode();
            SetRecoveryCode(d, code);
            d.Log("usuário", "Novo código de recuperação gerado.");
            return Results.Ok(new { code });
        }).RequireAuthorization(Roles.Admin);

        // ---- Formas de pagamento (a lista é lida em GET /api/pay-methods) ----
        admin.MapPost("/pay-methods", (PayMethodReq r, PayMethods pm, Database d) =>
        {
            var err = pm.Validate(r, null, out var ok);
            if (err is not null) return Results.BadRequest(new { error = err });
            var id = pm.Create(ok);
            d.Log("financeiro", $"Forma de pagamento \"{ok.Name}\" criada.");
            return Results.Ok(new { id });
        });

        admin.MapPut("/pay-methods/{id:long}", (long id, PayMethodReq r, PayMethods pm, Database d) =>
        {
            if (pm.Get(id) is null) return Results.NotFound();
            var err = pm.Validate(r, id, out var ok);
            if (err is not null) return Results.BadRequest(new { error = err });
            pm.Update(id, ok);
            d.Log("financeiro", $"Forma de pagamento \"{ok.Name}\" alterada.");
            return Results.Ok();
        });

        admin.MapDelete("/pay-methods/{id:long}", (long id, PayMethods pm, Database d) =>
        {
            if (pm.Get(id) is not { } m) return Results.NotFound();
            var err = pm.Delete(m);
            if (err is not null) return Results.BadRequest(new { error = err });
            d.Log("financeiro", $"Forma de pagamento \"{m.Name}\" excluída.");
            return Results.Ok();
        });

        admin.MapPost("/pay-methods/{id:long}/move", (long id, MoveReq r, PayMethods pm) =>
        {
            if (pm.Get(id) is null) return Results.NotFound();
            pm.Move(id, r.Dir);
            return Results.Ok();
        });

        // ---- Fiscal: dados da empresa e NFC-e ----
        admin.MapGet("/fiscal/config", (Fiscal f) => f.Get());

        admin.MapPost("/fiscal/config", (FiscalCfg r, Fiscal f) =>
        {
            var err = f.Validate(r, out var ok);
            if (err is not null) return Results.BadRequest(new { error = err });
            f.Save(ok);
            return Results.Ok(f.Get());
        });

        admin.MapGet("/fiscal/pending", (Fiscal f) => f.Pending());

        admin.MapPost("/fiscal/apply-defaults", (Fiscal f) => Results.Ok(new { updated = f.ApplyDefaults() }));

        admin.MapGet("/fiscal/nfce/config", (Nfce n) => n.Config());

        admin.MapPost("/fiscal/nfce/config", (NfceEnvReq r, Nfce n) =>
        {
            var err = n.SetConfig(r);
            return err is null ? Results.Ok(n.Config()) : Results.BadRequest(new { error = err });
        });

        admin.MapPost("/fiscal/nfce/ping", async (Nfce n) => Results.Ok(await n.Ping()));

        // ---- Perfis de acesso ----
        admin.MapGet("/profiles", (Users users) => new
        {
            areas = Users.Areas.Select(a => new { key = a.Key, label = a.Label }),
            profiles = users.Profiles(),
        });

        admin.MapPost("/profiles", (AccessProfileReq r, Users users, Database d) =>
        {
            var err = users.ValidateProfile(r, null, out var perms, out var name);
            if (err is not null) return Results.BadRequest(new { error = err });
            var id = users.CreateProfile(name, perms);
            d.Log("usuário", $"Perfil de acesso \"{name}\" criado.");
            return Results.Ok(new { id });
        });

        admin.MapPut("/profiles/{id:long}", (long id, AccessProfileReq r, Users users, Database d) =>
        {
            if (users.Profile(id) is null) return Results.NotFound();
            var err = users.ValidateProfile(r, id, out var perms, out var name);
            if (err is not null) return Results.BadRequest(new { error = err });
            users.UpdateProfile(id, name, perms);
            d.Log("usuário", $"Perfil de acesso \"{name}\" alterado.");
            return Results.Ok();
        });

        admin.MapDelete("/profiles/{id:long}", (long id, Users users, Database d) =>
        {
            if (users.Profile(id) is not { } p) return Results.NotFound();
            var err = users.DeleteProfile(p);
            if (err is not null) return Results.BadRequest(new { error = err });
            d.Log("usuário", $"Perfil de acesso \"{p.Name}\" excluído.");
            return Results.Ok();
        });

        // ---- Configurações ----
        admin.MapPost("/settings", (SettingsReq r, Database d) =>
        {
            // Ports below 1024 are refused. The new value is only stored and takes effect after
            // the next restart.
            if (r.Port < 1024 || r.Port > 65535)
                return Results.BadRequest(new { error = "Porta deve estar entre 1024 e 65535." });
            d.Set("port", r.Port.ToString());
            d.Set("lan", r.Lan ? "1" : "0");
            // A blank URL leaves the stored update address unchanged. It does not clear it.
            if (!string.IsNullOrWhiteSpace(r.UpdateUrl)) d.Set("update_url", r.UpdateUrl.Trim());
            d.Log("config", $"Configuração alterada (porta {r.Port}, rede {(r.Lan ? "ligada" : "desligada")}). Aplicada ao reiniciar.");
            return Results.Ok(new { restart = true });
        });

        admin.MapPost("/restart", () => { Startup.Restart(); return Results.Ok(); });

        // Lidos pela tela de venda em GET /api/settings/receipt, /label e /sales.
        admin.MapPost("/settings/receipt", (ReceiptSetReq r, Database d) =>
        {
            d.Set("receipt_name", r.Name?.Trim() ?? "");
            d.Set("receipt_doc", r.Doc?.Trim() ?? "");
            d.Set("receipt_address", r.Address?.Trim() ?? "");
            d.Set("receipt_phone", r.Phone?.Trim() ?? "");
            d.Set("receipt_footer", r.Footer?.Trim() ?? "");
            d.Set("receipt_paper", string.IsNullOrWhiteSpace(r.Paper) ? "80" : r.Paper.Trim());
            d.Log("config", "Dados do cupom alterados.");
            return Results.Ok();
        });

        admin.MapPost("/settings/label", (LabelCfg r, Database d) =>
        {
            d.Set("label_cfg", System.Text.Json.JsonSerializer.Serialize(r, System.Text.Json.JsonSerializerOptions.Web));
            d.Log("config", "Modelo de etiqueta alterado.");
            return Results.Ok();
        });

        admin.MapPost("/settings/sales", (SalesSetReq r, Database d) =>
        {
            d.Set("allow_neg_stock", r.AllowNegative ? "1" : "0");
            d.Log("config", r.AllowNegative ? "Venda sem saldo em estoque liberada." : "Venda sem saldo em estoque bloqueada.");
            return Results.Ok();
        });

        // ---- Cadastro e licença ----
        app.MapPost("/api/license/register", async (RegisterReq r, OnlineLicense ol, LicenseService lic) =>
        {
            // A second registration is allowed only when the installation is not registered yet,
            // or its licence currently checks as invalid.
            if (ol.Registered && lic.Check().State != "invalid")
                return Results.BadRequest(new { error = "Esta instalação já está cadastrada." });
            var (ok, msg) = await ol.RegisterAsync(r);
            return ok ? Results.Ok(lic.Check()) : Results.BadRequest(new { error = msg });
        }).RequireAuthorization(Roles.Admin);

        app.MapGet("/api/license/status", async (OnlineLicense ol, LicenseService lic) =>
        {
            // Contacts the online service first, so the local check that follows reflects the
            // latest answer.
            await ol.CheckAsync();
            return lic.Check();
        }).RequireAuthorization(Roles.Admin);

        app.MapPost("/api/license/extension", async (OnlineLicense ol) =>
        {
            var (ok, msg) = await ol.RequestExtensionAsync();
            return ok ? Results.Ok(new { ok = true }) : Results.BadRequest(new { error = msg });
        }).RequireAuthorization(Roles.Admin);

        app.MapPost("/api/license/install", (LicenseReq r, LicenseService lic, Database d) =>
        {
            try
            {
                var info = lic.Install(r.Json ?? "");
                d.Log("licença", info.Status);
                return Results.Ok(info);
            }
            catch
            {
                return Results.BadRequest(new { error = "Arquivo de licença inválido." });
            }
        }).RequireAuthorization(Roles.Admin);

        // ---- Atualizações ----
        // Verifica/baixa/aplica é por HTTP; o reinício em si é o /api/restart.
        admin.MapGet("/updates", (UpdateService u) => u.State());
        admin.MapGet("/updates/disk", (UpdateService u) => u.Disk());
        admin.MapPost("/updates/clean", (UpdateService u) =>
        {
            var (removed, bytes) = u.CleanPackages();
            // Bytes are converted to whole megabytes by integer division, so 1,500,000 bytes gives
            // 1.
            return new { removed, freedMb = bytes / 1048576 };
        });
        admin.MapPost("/updates/check", async (UpdateService u) => await u.CheckAsync());
        admin.MapPost("/updates/apply", (UpdateService u) =>
        {
            // Applying runs in the background and the request answers 202 right away. The restart
            // itself is requested through /api/restart.
            _ = Task.Run(u.ApplyAsync);
            return Results.Accepted();
        });

        // ---- Painel ----
        app.MapGet("/api/dashboard", (Database d, Finance fi, HttpContext h) =>
        {
            object? sales = null;
            object? finance = null;
            object? stock = null;
            // Each block is filled only when the user has at least level 1 in that area. Otherwise
            // the field is returned as null, so the page can hide that section.
            if (Users.Level(h.User, "vendas") >= 1)
            {
                // SQL only returns days that had completed sales. The loop below fills in the
                // missing days, so the chart always shows 7 entries.
                var dias = d.Query("SELECT date(created_at),COUNT(*),COALESCE(SUM(total),0) FROM sales WHERE status='concluida' AND date(created_at)>=date('now','localtime','-6 days') GROUP BY 1",
                    r => (Day: r.GetString(0), Count: r.GetInt32(1), Total: Convert.ToDecimal(r.GetDouble(2))));
                var hoje = DateTime.Now.Date;
                // Builds the 7 days ending today, oldest first. Index 6 is today and index 5 is
                // yesterday. When a day has no row, FirstOrDefault gives a default tuple, so count
                // and total come out as 0.
                var semana = Enumerable.Range(0, 7)
                    .Select(i => hoje.AddDays(i - 6))
                    .Select(dt =>
                    {
                        var k = dt.ToString("yyyy-MM-dd");
                        var p = dias.FirstOrDefault(y => y.Day == k);
                        return new { day = k, count = p.Count, total = p.Total };
                    })
                    .ToList();
                var ultimo = semana[6];
                var anterior = semana[5];
                sales = new
                {
                    count = ultimo.count,
                    total = ultimo.total,
                    ticket = ultimo.count > 0 ? Math.Round(ultimo.total / ultimo.count, 2) : 0m,
                    yesterday = anterior.total,
                    days = semana,
                };
            }
            if (Users.Level(h.User, "financeiro") >= 1)
            {
                var contas = fi.Accounts().Where(a => a.Active).ToList();
                finance = new { balance = contas.Sum(a => a.Balance), accounts = contas.Count, pagar = fi.Summary("pagar"), receber = fi.Summary("receber"), cartoes = fi.CardsDue() };
            }
            if (Users.Level(h.User, "estoque") >= 1)
            {
                // Stock on hand is the sum of all movement quantities for a product, with no
                // movements counting as 0. Only active products with a positive minimum are
                // counted.
                var abaixoMinimo = d.Query("SELECT COUNT(*) FROM (SELECT p.id FROM products p WHERE p.active=1 AND COALESCE(p.min_stock,0)>0\n            AND COALESCE((SELECT SUM(qty) FROM stock_movements m WHERE m.product_id=p.id),0) < p.min_stock)",
                    r => r.GetInt32(0)).First();
                var semCusto = d.Query("SELECT COUNT(*) FROM products WHERE active=1 AND COALESCE(cost_price,0)<=0",
                    r => r.GetInt32(0)).First();
                stock = new { belowMin = abaixoMinimo, noCost = semCusto };
            }
            return new { sales, finance, stock };
        }).RequireAuthorization();

        // ---- Comissões ----
        admin.MapGet("/commissions", (Database d) => new
        {
            sellers = d.Query("SELECT username,name,commission_pct FROM users WHERE active=1 ORDER BY name",
                r => new { username = r.GetString(0), name = r.GetString(1), pct = r.IsDBNull(2) ? (double?)null : r.GetDouble(2) }),
            products = d.Query("SELECT id,name,reference,commission_pct FROM products WHERE commission_pct IS NOT NULL ORDER BY name",
                r => new { id = r.GetInt64(0), name = r.GetString(1), reference = r.IsDBNull(2) ? null : r.GetString(2), pct = r.GetDouble(3) }),
        });

        admin.MapPost("/commissions/seller", (RateReq r, Database d) =>
        {
            // A null percentage skips the range check and is stored as NULL, which clears the
            // rate. Values are rounded to 2 places, so 12.345 is stored as 12.35 (banker's
            // rounding applies at ties).
            if (r.Pct is < 0m or > 100m)
                return Results.BadRequest(new { error = "O percentual deve ficar entre 0 e 100." });
            if (d.Query("SELECT 1 FROM users WHERE username=$u", x => 1, ("$u", r.Key)).Count == 0)
                return Results.NotFound();
            d.Execute("UPDATE users SET commission_pct=$p WHERE username=$u",
                ("$p", r.Pct.HasValue ? (double)Math.Round(r.Pct.Value, 2) : null),
                ("$u", r.Key));
            d.Log("sistema", $"Comissão de {r.Key}: {(r.Pct.HasValue ? r.Pct + "%" : "sem comissão")}.");
            return Results.Ok();
        });

        admin.MapPost("/commissions/product", (RateReq r, Database d) =>
        {
            if (r.Pct is < 0m or > 100m)
                return Results.BadRequest(new { error = "O percentual deve ficar entre 0 e 100." });
            // A key that is not a number is treated the same as an unknown product.
            if (!long.TryParse(r.Key, out var id) || d.Query("SELECT 1 FROM products WHERE id=$i", x => 1, ("$i", id)).Count == 0)
                return Results.NotFound();
            d.Execute("UPDATE products SET commission_pct=$p WHERE id=$i",
                ("$p", r.Pct.HasValue ? (double)Math.Round(r.Pct.Value, 2) : null),
                ("$i", id));
            // A product with a null rate falls back to the seller's rate, as the log text says.
            d.Log("sistema", $"Comissão do produto {id}: {(r.Pct.HasValue ? r.Pct + "%" : "usa a do vendedor")}.");
            return Results.Ok();
        });

        // ---- Registro de atividades ----
        admin.MapGet("/log", (Database d) =>
            d.RecentLog(60).Select(x => new { when = x.Item1, area = x.Item2, text = x.Item3 }));

        // ---- Backup ----
        // Backup: gera cópia na hora (útil antes de uma operação sensível).
        admin.MapPost("/backup/run", (BackupService b) =>
        {
            var r = b.Run("manual");
            return new
            {
                file = r.File,
                external = r.ExternalConfigured,
                externalOk = r.ExternalOk,
                externalError = r.ExternalError,
            };
        });

        admin.MapGet("/backup/list", (BackupService b) =>
        {
            var dest = b.Destination;
            return new
            {
                dest,
                backup = b.List(AppPaths.Backups),
                external = b.Destination is null ? new List<object>() : b.List(b.Destination),
                localPath = AppPaths.Backups,
            };
        });

        admin.MapPost("/backup/restore", (RestoreReq r, BackupService b, HttpContext h) =>
        {
            // Resolve returns null for a name or location it cannot map to a file. That case is
            // reported as not found.
            var src = b.Resolve(r.Name, r.Where);
            if (src is null) return Results.BadRequest(new { error = "Cópia não encontrada." });
            var (err, msg) = b.Restore(src, h.User.Identity?.Name, Path.GetFileName(src));
            if (err is not null) return Results.BadRequest(new { error = err });
            return Results.Ok(new { msg });
        });

        // Restaurar a partir de um arquivo enviado (escolhido em outro computador que
        // enxerga o do sistema). Vira um arquivo temporário na pasta de backups e passa pelo
        // mesmo caminho de validação.
        admin.MapPost("/backup/restore/upload", async (HttpContext h, BackupService b) =>
        {
            // Raises the body limit for this request only, so a large backup file can be sent. It
            // has to be set before the body is read below.
            h.Features.Get<IHttpMaxRequestBodySizeFeature>()!.MaxRequestBodySize = 2_000_000_000; // ~2 GB
            AppPaths.Ensure();
            // A GUID in the name keeps two uploads from sharing the same temporary file.
            var tmp = Path.Combine(AppPaths.Backups, "restaurar-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                // The file stream is closed before Restore runs, so the whole upload is on disk
                // when it is validated.
                await using (var fs = File.Create(tmp))
                    await h.Request.Body.CopyToAsync(fs);
                var (err, msg) = b.Restore(tmp, h.User.Identity?.Name, "enviada por arquivo");
                return err is null ? Results.Ok(new { msg }) : Results.BadRequest(new { error = err });
            }
            finally
            {
                // The temporary copy is always removed, whether the restore succeeds or fails. A
                // failed delete is ignored so it does not replace the restore result.
                try { File.Delete(tmp); } catch { }
            }
        });

        admin.MapPost("/backup/destination", (DestReq r, BackupService b, Database d) =>
        {
            var path = r.Path?.Trim() ?? "";
            // An empty or whitespace path turns the external copy off. It also clears the last
            // external error.
            if (path.Length == 0)
            {
                d.Set("backup_dest", "");
                d.Set("bk_ext_err", "");
                d.Log("backup", "Cópia externa desativada.");
                return Results.Ok();
            }
            // The folder is checked before it is saved, so an unusable path is never stored.
            var err = b.TestDestination(path);
            if (err is not null) return Results.BadRequest(new { error = err });
            d.Set("backup_dest", path);
            d.Log("backup", "Cópia externa configurada: " + path);
            return Results.Ok();
        });

        // Selecionar pasta para o destino da cópia externa (somente no computador onde o sistema
        // roda e só no Windows). O navegador sozinho nunca tem o caminho completo por segurança.
        admin.MapPost("/backup/destination/browse", (HttpContext h, BackupService b) =>
        {
            // Only a request made on the machine itself can open a dialog there. A remote user
            // could not see the window anyway.
            if (!IPAddress.IsLoopback(h.Connection.RemoteIpAddress))
                return Results.BadRequest(new { error = "Disponível apenas no computador onde o sistema está instalado. Digite o caminho." });
            if (!OperatingSystem.IsWindows()) return Results.BadRequest(new { error = "Indisponível neste sistema." });
#if WINDOWS
            return Results.Ok(new { path = UiHost.PickFolder(b.Destination) });
#else
            return Results.BadRequest(new { error = "Indisponível neste sistema." });
#endif
        });

        // Abre a pasta de backup no Explorador de Arquivos do servidor.
        admin.MapPost("/backup/open-folder", (OpenReq r, HttpContext h, BackupService b) =>
        {
            // Same loopback rule as the folder picker, because Explorer opens on the server's
            // desktop.
            if (!IPAddress.IsLoopback(h.Connection.RemoteIpAddress))
                return Results.BadRequest(new { error = "Disponível apenas no computador onde o sistema está instalado." });
            var path = r.Where == "external" ? b.Destination : AppPaths.Backups;
            if (path is null || !Directory.Exists(path))
                return Results.BadRequest(new { error = "Pasta não encontrada." });
            // UseShellExecute hands the folder path to the shell, which opens it in the default
            // file manager.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            return Results.Ok();
        });
    }

    static void MapSystem(WebApplication app, WebApplicationBuilder builder, int port, bool lan)
    {
        // Old update packages are removed in the background at startup, so startup is not delayed.
        _ = Task.Run(() => app.Services.GetRequiredService<UpdateService>().CleanPackages());

        app.MapGet("/api/settings", (Database d) =>
            new { port, lan, updateUrl = d.Get("update_url") ?? builder.Configuration["UpdateUrl"] })
            .RequireAuthorization(Roles.Admin);

        app.MapPost("/api/firewall", (Database d) =>
        {
            var ok = Startup.OpenFirewall(port);
            d.Log("rede", ok ? $"Porta {port} liberada no firewall." : "Liberação do firewall não confirmada.");
            return Results.Ok(new { ok });
        }).RequireAuthorization(Roles.Admin);

        // ---- Diagnóstico (para o suporte) ----
        app.MapGet("/api/diagnostics", async (LicenseService lic) =>
        {
            var (items, text) = await Diagnostics.BuildAsync(port, lan, lic);
            return Results.Ok(new { items, text, lanIp = LanAddresses().FirstOrDefault()?.ToString() });
        }).RequireAuthorization(Roles.Admin);
    }

    /// <summary>
    /// Returns IPv4 addresses of active, non-loopback interfaces. 169.254.x.x link-local addresses
    /// are skipped because other computers cannot reach them.
    /// </summary>
    static IEnumerable<IPAddress> LanAddresses() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(a => a.Address)
            .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !a.ToString().StartsWith("169.254"));

    /// <summary>
    /// Sorts by creation time, oldest first.
    /// </summary>
    static IEnumerable<FileInfo> OldestFirst(IEnumerable<FileInfo> files) =>
        files.OrderBy(f => f.CreationTime);
}
