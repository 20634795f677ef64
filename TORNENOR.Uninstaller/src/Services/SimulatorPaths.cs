using TORNENOR.Shared.Install;

namespace TORNENOR.GerenciadorUniversal.Services;

/// <summary>Pastas Community do MSFS 2020 e 2024: o override do usuário, senão a descoberta.</summary>
public sealed class SimulatorPaths
{
    public sealed record OverridePaths(string? Path2020, string? Path2024);

    public string? PathCommunity2020 { get; private set; }
    public string? PathCommunity2024 { get; private set; }

    public void DetectarTodosCaminhos(OverridePaths overrides)
    {
        // An empty override counts as unset, and that version falls back to discovery.
        PathCommunity2020 = string.IsNullOrEmpty(overrides.Path2020) ? CommunityPathFinder.DescobrirCommunity("2020") : overrides.Path2020;
        PathCommunity2024 = string.IsNullOrEmpty(overrides.Path2024) ? CommunityPathFinder.DescobrirCommunity("2024") : overrides.Path2024;
    }
}
