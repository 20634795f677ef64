using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using TORNENOR.GerenciadorUniversal.Services;
using TORNENOR.Shared.Install;
using TORNENOR.Shared.Native;
using TORNENOR.Shared.Scenarios;
using TORNENOR.Shared.Security;
using TORNENOR.Shared.Storage;
using TORNENOR.Shared.Logging;
using Microsoft.Win32;

namespace TORNENOR.Uninstaller.Services;

public sealed class UninstallLogic
{
    public static readonly string DebugLog = Path.Combine(Path.GetTempPath(), "tornenor_uninstall_debug.txt");
    private static readonly object _logLock = new();

    public sealed record Cenario(string IdPasta, string Icao, string? PastaExterna, string? Pid, string? Email);

    public event EventHandler<string>? Log;
    public event EventHandler<string>? LogUser;

    // Log mínimo (fase do botão "Desinstalar"): etapas alto nível na UI + log técnico/debug detalhado.
    private void Emit(string msg)
    {
        SystemLog.Log(msg);
        // File errors are swallowed so that logging can never abort an uninstall step. The lock
        // serialises appends coming from the UI and async continuations.
        try { lock (_logLock) File.AppendAllText(DebugLog, $"[{DateTime.Now:HH:mm:ss}] {msg}{Environment.NewLine}"); } catch { }
        Log?.Invoke(this, msg);
    }

    // Log alto nível sem duplicar no log técnico (para emissões já detalhadas na Emit).
    private void EmitUser(string msg)
    {
        // This writes to the debug file and the user-facing event only. SystemLog is skipped so
        // that detail already emitted through Emit is not duplicated.
        try { lock (_logLock) File.AppendAllText(DebugLog, $"[{DateTime.Now:HH:mm:ss}] {msg}{Environment.NewLine}"); } catch { }
        LogUser?.Invoke(this, msg);
    }

    // "TORNENOR_Airport_SBFZ_Fortaleza_Br" → "SBFZ Fortaleza Br" (pasta/externa técnicas não aparecem ao usuário).
    private static string NomeAmigavel(string idPasta)
    {
        var s = idPasta ?? string.Empty;
        if (s.StartsWith("TORNENOR_Airport_", StringComparison.OrdinalIgnoreCase)) s = s["TORNENOR_Airport_".Length..];
        s = s.Replace('_', ' ').Trim();
        // If stripping the prefix leaves nothing, the raw folder id is returned instead of an
        // empty label.
        return string.IsNullOrEmpty(s) ? idPasta ?? string.Empty : s;
    }

    public string MachineGuid { get; } = HardwareId.GetOrCreateMachineGuid();

    public UninstallLogic()
    {
        // The constructor overwrites the debug file, so each run starts a fresh log.
        try { File.WriteAllText(DebugLog, $"=== TORNENOR Uninstall debug — {DateTime.Now:dd/MM/yyyy HH:mm:ss} ==={Environment.NewLine}"); } catch { }
    }

    public bool LocalizouHwid() => !string.IsNullOrEmpty(MachineGuid);

    // Lê cofres + community + UserCache e monta a lista de cenários TORNENOR detectados.
    // Mapa ref_icao → (slot, owner) vem dos cofres (ownership do cenário).
    public List<Cenario> DetectarCenarios()
    {
        var result = new List<Cenario>();

        // 1. Owners do cofre (para preencher PID/email quando a pasta é junction).
        var refToSlot = new Dictionary<string, (string slot, string owner)>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var vault in SecureStorage.ListAllVaultsData())
            {
                if (vault.TryGetValue("owned_items", out var owned) && owned.ValueKind == JsonValueKind.Object)
                {
                    foreach (var prop in owned.EnumerateObject())
                    {
                        var ic = (TryStr(prop.Value, "ref_icao") ?? string.Empty).ToUpperInvariant();
                        if (string.IsNullOrEmpty(ic)) continue;
                        var ownerB64 = TryStr(prop.Value, "owner_b64") ?? TryStr(prop.Value, "owner_hash") ?? string.Empty;
                        // If the Base64 is malformed, DecodeB64 returns an empty owner instead of
                        // throwing. A bad entry therefore leaves the email blank without dropping
                        // the scenario.
                        var owner = string.IsNullOrEmpty(ownerB64) ? string.Empty : DecodeB64(ownerB64);
                        // The first vault that mentions an ICAO keeps it, so later vaults never
                        // overwrite the slot/owner pair. Keys are upper-cased and matched
                        // case-insensitively.
                        if (!refToSlot.ContainsKey(ic)) refToSlot[ic] = (prop.Name, owner);
                    }
                }
            }
        }
        catch (Exception ex) { Emit("Falha lendo cofres: " + ex.GetType().Name + ": " + ex.Message); }

        // 2. Untracked external links (pasta fora do community, registrado no UserCache).
        var links = UserCache.ListarLinksExternos();

        // Caminhos do community (override → fixos → descobrir HKCU/XML).
        var prefs = AppPreferences.Load();
        var overrides = new Dictionary<string, string>();
        if (!string.IsNullOrEmpty(prefs.OverridePath2020)) overrides["path_2020"] = prefs.OverridePath2020!;
        if (!string.IsNullOrEmpty(prefs.OverridePath2024)) overrides["path_2024"] = prefs.OverridePath2024!;
        var communityPaths = CommunityPathFinder.DescobrirCommunityPaths(overrides);

        // 3. Pastas TORNENOR no community + detecção por padrão/DNA.
        foreach (var cp in communityPaths)
        {
            if (!Directory.Exists(cp)) continue;
            string[] entries;
            try { entries = Directory.GetFileSystemEntries(cp); } catch { continue; }
            foreach (var entryPath in entries)
            {
                var nome = Path.GetFileName(entryPath);
                // Both real directories and reparse points are accepted. Loose files in Community
                // are ignored.
                if (!Directory.Exists(entryPath) && !IsJunction(entryPath)) continue;

                var match = ScenarioIdentifier.IsTornenorScenario(entryPath, nome);
                if (!match.IsTornenor) continue;
                if (DnaFile.DnaEhBlacklisted(entryPath)) { Emit("Preservado (blacklist): " + nome); continue; }

                var icao = ExtrairIcao(match, nome);
                string? pasta = null;

                // A folder name registered in UserCache takes priority: its Origem parent becomes
                // the external folder. The junction target is only used for entries UserCache does
                // not know.
                if (links.TryGetValue(nome, out var e)) pasta = Path.GetDirectoryName(e.Origem);
                else if (IsJunction(entryPath))
                {
                    try { var t = Directory.ResolveLinkTarget(entryPath, true)?.FullName; if (!string.IsNullOrEmpty(t)) pasta = Path.GetDirectoryName(t); }
                    catch (Exception ex) { Emit("Falha resolvendo junction " + nome + ": " + ex.GetType().Name); }
                }

                var (pid, email) = (string.Empty, string.Empty);
                // The PID/email pair is filled only when the ICAO is known and one of the vaults
                // owns it. Otherwise both stay empty, and the scenario is later treated as local
                // instead of server-owned.
                if (!string.IsNullOrEmpty(icao) && refToSlot.TryGetValue(icao, out var so)) (pid, email) = so;

                // The same folder name can show up in both the 2020 and 2024 Community paths. Only
                // the first occurrence is kept, compared case-insensitively.
                if (!result.Exists(c => string.Equals(c.IdPasta, nome, StringComparison.OrdinalIgnoreCase)))
                    result.Add(new Cenario(nome, icao, pasta, pid, email));
            }
        }

        return result;
    }

    public void EncerrarGerenciador()
    {
        try
        {
            var procs = Process.GetProcessesByName("TORNENOR.GerenciadorUniversal");
            if (procs.Length == 0) { Emit("Gerenciador nao estava em execucao."); return; }
            foreach (var p in procs)
            {
                // The code waits up to 5 seconds per process after Kill, so that files the manager
                // holds are released before removal. A failure on one PID does not stop the
                // others.
                try { p.Kill(); p.WaitForExit(5000); Emit($"Gerenciador encerrado (PID {p.Id})."); }
                catch (Exception ex) { Emit($"Falha encerrando gerenciador PID {p.Id}: {ex.GetType().Name}"); }
                finally { p.Dispose(); }
            }
        }
        catch (Exception ex) { Emit("Falha ao encerrar gerenciador: " + ex.GetType().Name + ": " + ex.Message); }
    }

    public async Task RemoverCenariosAsync(IReadOnlyList<Cenario> cenarios)
    {
        var prefs = AppPreferences.Load();
        var paths = new SimulatorPaths();
        paths.DetectarTodosCaminhos(new SimulatorPaths.OverridePaths(prefs.OverridePath2020, prefs.OverridePath2024));
        var svc = new UninstallService(paths, new OwnershipApiClient());
        foreach (var c in cenarios)
        {
            // Server mode depends only on a non-empty PID from the vault. The email is passed as
            // null rather than as an empty string.
            var isServer = !string.IsNullOrEmpty(c.Pid);
            var displayName = string.IsNullOrEmpty(c.Icao) ? c.IdPasta : c.Icao;
            var opts = new UninstallService.UninstallOptions(
                displayName, c.IdPasta, null, isServer, isServer ? c.Pid : null,
                string.IsNullOrEmpty(c.Email) ? null : c.Email, MachineGuid, c.PastaExterna);
            EmitUser("Removendo " + NomeAmigavel(c.IdPasta) + "...");
            Emit(isServer ? "Servidor: resetando permissões — " + displayName + "..." : "Removendo cenário — " + displayName + "...");
            await svc.ExecutarComUiAsync(opts);
            Emit("  " + displayName + ": Community + pasta externa limpas.");
        }

        // Tokens and vaults are cleared once, after every scenario has gone through the service.
        // This means that in server mode each scenario runs while local credentials still exist.
        LimparCofresETokens();
    }

    private void LimparCofresETokens()
    {
        try
        {
            // 1. Tokens cacheados (device tokens / JWTs) — força recriação no próximo uso.
            var cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Microsoft", "Windows", "Themes", "CacheFiles");
            if (Directory.Exists(cache))
            {
                // Only files that match this prefix are deleted from the cache folder. Other files
                // there are left untouched, and a file that fails to delete is skipped.
                foreach (var f in Directory.EnumerateFiles(cache, "cache_theme_win_*"))
                {
                    try { File.Delete(f); } catch { }
                }
            }
            StealthDrm.LimparTodosTokens();
            StealthDrm.LimparBackupsBglXor();
            Emit("Cofres, tokens HWID+ICAO e backups XOR deletados.");
        }
        catch (Exception ex) { Emit("Falha limpando cofres: " + ex.GetType().Name + ": " + ex.Message); }
    }

    // Reset geral no apply: apaga, do disco, o conteudo da pasta de TODO cenario TORNENOR registrado no
    // UserCache (links externos), inclusive de programas que nao estao em execucao. Pasta dentro do
    // Community fica intacta. Le o Origem (caminho real no disco) antes de tocar em qualquer
    // coisa. Tambem apaga o link correspondente se for junction/symlink (LinkAtual), para nao deixar
    // um link orfao depois.
    private void LimparPastasRegistradasNoUserCache()
    {
        foreach (var (nome, e) in UserCache.ListarLinksExternos())
        {
            var origem = e.Origem;
            var link = e.LinkAtual;
            try
            {
                if (!string.IsNullOrEmpty(origem) && Directory.Exists(origem))
                {
                    // Blacklisted DNA keeps the external folder contents. The link check below
                    // still runs for that entry.
                    if (DnaFile.DnaEhBlacklisted(origem)) Emit("Preservado (blacklist): " + nome);
                    else
                    {
                        // Attributes are reset on each file first, because a recursive
                        // Directory.Delete fails on read-only files.
                        foreach (var f in Directory.EnumerateFiles(origem, "*", SearchOption.AllDirectories))
                        {
                            try { WindowsApi.SetNormal(f); } catch { }
                        }
                        Directory.Delete(origem, true);
                        Emit("Pasta do cenário removida: " + nome);
                    }
                }
                if (!string.IsNullOrEmpty(link) && IsJunction(link))
                {
                    // A non-recursive delete of a reparse point removes only the link itself,
                    // never the target it points to.
                    Directory.Delete(link, false);
                }
            }
            catch (Exception ex) { Emit($"Falha removendo {nome}: {ex.GetType().Name}: {ex.Message}"); }
        }
    }

    public async Task RemoverApp()
    {
        // 1. Atalhos Desktop / Menu Iniciar / Inicializar (criados pelo instalador MSI) — feito ANTES
        // de abrir o Painel de Controle para a remoção do app tentar apagar uma pasta já limpa
        // (o Painel tenta apagar a pasta toda e depois pergunta se deseja remover os atalhos).
        RemoverAtalhos();
        // 2. Reset do dono por email — libera todas as adesões desta conta no servidor — antes de
        // desinstalar (a credencial ainda existe localmente).
        try
        {
            // The credential is read before anything is deleted, because the server reset by email
            // needs it. A missing email skips the reset silently.
            var email = CredentialsCache.Read()?.Email;
            if (!string.IsNullOrEmpty(email))
            {
                var api = new OwnershipApiClient();
                var okAll = await api.ResetTodosPorEmailAsync(email);
                Emit(okAll ? "Servidor: reset geral por email OK — " + email : "Servidor: reset geral por email falhou (best-effort) — " + email);
            }
        }
        catch (Exception ex) { Emit("Falha no reset geral por email: " + ex.GetType().Name + ": " + ex.Message); }

        // 2b. Rede de segurança Asobo: reativa o airport default se algum dia foi desativado — feito
        // ANTES de remover o app.
        try
        {
            var prefs = AppPreferences.Load();
            var paths = new SimulatorPaths();
            paths.DetectarTodosCaminhos(new SimulatorPaths.OverridePaths(prefs.OverridePath2020, prefs.OverridePath2024));
            AsoboConflictManager.RestaurarTodosConflitos(AsoboConflictManager.Simulador.Sim2020, paths.PathCommunity2020);
            // For 2024 no Community path is passed. Only the 2020 restore receives the detected
            // path.
            AsoboConflictManager.RestaurarTodosConflitos(AsoboConflictManager.Simulador.Sim2024, null);
            Emit("Rede de seguranca Asobo: defaults SBFI/SBFN/SBRJ reativados (se estavam desativados).");
        }
        catch (Exception ex) { Emit("Falha na rede de seguranca Asobo: " + ex.GetType().Name + ": " + ex.Message); }

        // 3. Apaga, do disco, o conteúdo de cada pasta externa de cenário TORNENOR registrado no UserCache —
        // inclusive os que nao estao em execucao. Cobre todos os programas de uma vez, sem depender de
        // cada um estar aberto.
        LimparPastasRegistradasNoUserCache();

        // 4. user_cache fica intacto — preferencias e chaves de runtime ficam preservadas.
        PreservarUserCacheLimpandoCenarios();

        // 5. Dispara remoção do app via Painel de Controle (processo externo — sobrevive já que a pasta será apagada).
        try
        {
            var cmd = AcharBundleQuietUninstall();
            // Nothing is started when the registry has no matching key or when the executable path
            // does not exist on disk. Only the missing-command case is logged.
            if (!string.IsNullOrEmpty(cmd))
            {
                var (exe, args) = SplitCmd(cmd);
                if (!string.IsNullOrEmpty(exe) && File.Exists(exe))
                {
                    // With UseShellExecute the uninstaller starts as an independent shell process,
                    // so it is not tied to this process, whose folder is about to be deleted.
                    Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = true });
                    Emit("Removendo o aplicativo (pasta + Painel de Controle)...");
                }
            }
            else
            {
                Emit("Comando do instalador não encontrado — remova pelo Painel.");
            }
        }
        catch (Exception ex) { Emit("Falha disparando remoção do app: " + ex.GetType().Name + ": " + ex.Message); }
    }

    // Remove os atalhos do app (Desktop, Menu Iniciar, Inicializar) que o instalador MSI cria (HKCU,
    // per-user). O Painel de Controle pergunta se deseja removê-los separadamente; aqui removemos antes.
    private void RemoverAtalhos()
    {
        try
        {
            var lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "TORNENOR Gerenciador Universal.lnk");
            if (File.Exists(lnk)) { File.Delete(lnk); Emit("Atalho removido: Desktop\\TORNENOR Gerenciador Universal.lnk"); }
        }
        catch (Exception ex) { Emit("Falha removendo atalho Desktop: " + ex.GetType().Name + ": " + ex.Message); }

        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "TORNENOR Gerenciador Universal");
            if (Directory.Exists(dir)) { Directory.Delete(dir, true); Emit("Atalho removido: Menu Iniciar\\TORNENOR Gerenciador Universal\\"); }
        }
        catch (Exception ex) { Emit("Falha removendo atalho Menu Iniciar: " + ex.GetType().Name + ": " + ex.Message); }

        try
        {
            var lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "TORNENOR Gerenciador Universal.lnk");
            if (File.Exists(lnk)) { File.Delete(lnk); Emit("Atalho removido: Inicializar\\TORNENOR Gerenciador Universal.lnk"); }
        }
        catch (Exception ex) { Emit("Falha removendo atalho Inicializar: " + ex.GetType().Name + ": " + ex.Message); }
    }

    private void PreservarUserCacheLimpandoCenarios()
    {
        // Mantido intacto: o usuario so quer remover os aeroportos TORNENOR; o user_cache do Gerenciador
        // (preferencias/backups/owners) fica preservado.
        Emit("user_cache mantido intacto — nenhuma alteracao no JSON (preferencias preservadas).");
    }

    // Apaga a própria pasta (SelbeRel_System) no fim da desinstalação. O processo roda de
    // dentro dela, então um .bat em %TEMP% espera o processo fechar, remove, e se auto-apaga.
    // Falha silenciosa, best-effort.
    public void AgendarAutoExclusao()
    {
        try
        {
            var dir = Path.GetDirectoryName(Environment.ProcessPath ?? string.Empty) ?? string.Empty;
            // Self-deletion only runs when the executable's folder ends in SelbeRel_System. This
            // keeps rd /S /Q from ever targeting some other directory the process was started
            // from. An empty path also skips it.
            if (string.IsNullOrEmpty(dir) || !dir.TrimEnd('\\').EndsWith("SelbeRel_System", StringComparison.OrdinalIgnoreCase))
            {
                Emit("Auto-exclusao pulada — fora de SelbeRel_System (" + dir + ").");
                return;
            }
            var bat = Path.Combine(Path.GetTempPath(), "tornenor_final_cleanup.bat");
            // Loop de retentativa enquanto o processo desinstalador segura arquivos.
            // Remove a pasta (e tudo dentro); se ainda não acabou, espera 2s e tenta de novo, até
            // 30 vezes (cobre o intervalo do fechamento do app sem ficar preso num arquivo travado).
            var script = "@echo off"
                       + "\r\ncd /d %TEMP%"
                       + "\r\ntimeout /t 3 /nobreak >nul 2>&1"
                       + "\r\nset tentativas=0"
                       + "\r\n:loop"
                       + "\r\nrd /S /Q \"" + dir + "\" >nul 2>&1"
                       + "\r\nset /a tentativas+=1"
                       + "\r\nif exist \"" + dir + "\" if %tentativas% lss 30 ("
                       + "\r\n    timeout /t 2 /nobreak >nul 2>&1"
                       + "\r\n    goto loop"
                       + "\r\n)"
                       + "\r\ndel \"%~f0\" >nul 2>&1"
                       + "\r\nexit\r\n";
            // The file is written as UTF-8 without a BOM, because a BOM would put stray bytes in
            // front of "@echo off" and break the first command.
            File.WriteAllText(bat, script, new System.Text.UTF8Encoding(false));
            // The batch file is started through cmd.exe with no window and with its working
            // directory in %TEMP%, so the child process holds no handle on the folder it is about
            // to delete.
            Process.Start(new ProcessStartInfo { FileName = "cmd.exe", Arguments = "/c \"" + bat + "\"", UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = Path.GetTempPath() });
            Emit("Auto-exclusao da pasta agendada.");
        }
        catch (Exception ex) { Emit("Falha agendando auto-exclusao: " + ex.GetType().Name + ": " + ex.Message); }
    }

    // Ler o QuietUninstallString do bundle: procurar a chave HKCU onde DisplayName = "TORNENOR Gerenciador Universal".
    private static string? AcharBundleQuietUninstall()
    {
        try
        {
            using var u = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall");
            if (u is null) return null;
            foreach (var k in u.GetSubKeyNames())
            {
                using var sk = u.OpenSubKey(k);
                if (sk is null) continue;
                // A key only matches on the exact, case-sensitive DisplayName, and it must also
                // have a BundleCachePath. Keys without a bundle cache are skipped, and the first
                // key that passes both checks is used.
                if (sk.GetValue("DisplayName") as string != "TORNENOR Gerenciador Universal") continue;
                if (string.IsNullOrEmpty(sk.GetValue("BundleCachePath") as string)) continue;
                // The quiet command is preferred. The plain UninstallString is only used as a
                // fallback, and null comes back when neither value is a string.
                return sk.GetValue("QuietUninstallString") as string ?? sk.GetValue("UninstallString") as string;
            }
        }
        catch { /* falha silenciosa */ }
        return null;
    }

    // ── helpers ──

    private static readonly Regex _icaoRgx = new(@"\b([A-Z]{4})\b", RegexOptions.Compiled);
    private static string ExtrairIcao(ScenarioIdentifier.TornenorScenarioMatch match, string nome)
    {
        var icao = string.Empty;
        if (match.DnaData is { } d && d.ValueKind == JsonValueKind.Object)
            icao = TryStr(d, "icao") ?? TryStr(d, "id") ?? string.Empty;
        // The DNA value ("icao", then "id") is tried before the folder name. In each one, the
        // first isolated run of four capital letters wins. An empty string means no code was
        // found.
        foreach (var c in new[] { icao, nome })
        {
            if (string.IsNullOrEmpty(c)) continue;
            // Underscores and hyphens become spaces so that \b can find the four-letter code
            // inside a folder name. For example, "TORNENOR_Airport_SBFZ_Fortaleza_Br" becomes
            // "TORNENOR AIRPORT SBFZ FORTALEZA BR", and the match is "SBFZ".
            var up = c.ToUpperInvariant().Replace('_', ' ').Replace('-', ' ');
            var m = _icaoRgx.Match(up);
            if (m.Success) return m.Groups[1].Value;
        }
        return string.Empty;
    }

    private static bool IsJunction(string path)
    {
        // If the attributes cannot be read, the path counts as not being a link.
        try { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; } catch { return false; }
    }

    private static (string exe, string args) SplitCmd(string cmd)
    {
        cmd = cmd.Trim();
        if (cmd.StartsWith("\"", StringComparison.Ordinal))
        {
            // For a quoted command, the executable is the text between the first pair of quotes.
            // For example, "\"C:\\x\\a.exe\" /uninstall /quiet" gives ("C:\\x\\a.exe", "/uninstall
            // /quiet"). An unclosed quote falls through to the split on the first space.
            var end = cmd.IndexOf('"', 1);
            if (end > 0) return (cmd[1..end], cmd[(end + 1)..].Trim());
        }
        var sp = cmd.IndexOf(' ');
        // An unquoted command is split at the first space, so an unquoted path that contains
        // spaces comes out cut short. The caller's File.Exists check then rejects it.
        if (sp >= 0) return (cmd[..sp], cmd[(sp + 1)..].Trim());
        return (cmd, string.Empty);
    }

    private static string DecodeB64(string s)
    {
        try { return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(s)); }
        catch { return string.Empty; }
    }

    private static string? TryStr(JsonElement el, string key)
    {
        if (el.ValueKind != JsonValueKind.Object) return null;
        if (!el.TryGetProperty(key, out var v)) return null;
        // A property that is not a string (number, null, object) is reported as missing.
        return v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }
}
