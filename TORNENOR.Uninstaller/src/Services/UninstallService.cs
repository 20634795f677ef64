using System.IO;
using TORNENOR.Shared.Logging;
using TORNENOR.Shared.Native;

namespace TORNENOR.GerenciadorUniversal.Services;

/// <summary>
/// Remove um cenário: reset no servidor (modo servidor), a entrada dele em cada Community e a pasta externa.
/// O user_cache fica como está.
/// </summary>
public sealed class UninstallService
{
    private readonly SimulatorPaths _paths;
    private readonly OwnershipApiClient _api;

    /// <summary>Progresso: o gancho da UI (cada etapa também vai ao SystemLog).</summary>
    public sealed record UninstallOptions(string DisplayName, string IdPasta, IProgress<string>? Progresso, bool IsServer,
        string? Pid, string? Email, string MachineGuid, string? PastaExterna);

    public UninstallService(SimulatorPaths paths, OwnershipApiClient api)
    {
        _paths = paths;
        _api = api;
    }

    public async Task ExecutarComUiAsync(UninstallOptions o)
    {
        void Etapa(string msg)
        {
            SystemLog.Log("[UNINSTALL] " + msg);
            o.Progresso?.Report(msg);
        }

        if (o.IsServer && !string.IsNullOrEmpty(o.Pid))
        {
            // Recusa do servidor não impede a remoção local.
            var ok = await _api.ResetarAsync(o.Pid, o.Email, o.MachineGuid);
            Etapa(ok ? $"{o.DisplayName}: reset no servidor OK." : $"{o.DisplayName}: servidor recusou o reset — removendo mesmo assim.");
        }

        foreach (var cp in new[] { _paths.PathCommunity2020, _paths.PathCommunity2024 })
            if (!string.IsNullOrEmpty(cp)) Remover(Path.Combine(cp, o.IdPasta), Etapa);

        if (!string.IsNullOrEmpty(o.PastaExterna)) Remover(Path.Combine(o.PastaExterna, o.IdPasta), Etapa);
    }

    // Junction/symlink: só o link sai. Pasta real: sai com o conteúdo (atributos zerados antes).
    private static void Remover(string alvo, Action<string> etapa)
    {
        try
        {
            if (new DirectoryInfo(alvo).LinkTarget != null)
            {
                Directory.Delete(alvo, false);
                etapa("Link removido: " + alvo);
                return;
            }
            if (!Directory.Exists(alvo)) return;
            foreach (var f in Directory.EnumerateFiles(alvo, "*", SearchOption.AllDirectories)) WindowsApi.SetNormal(f);
            Directory.Delete(alvo, true);
            etapa("Pasta removida: " + alvo);
        }
        catch (Exception ex) { etapa($"Falha removendo {alvo}: {ex.GetType().Name}: {ex.Message}"); }
    }
}
