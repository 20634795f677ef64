using System.Collections.Generic;
using System.Text.Json;

namespace TORNENOR.Shared.Storage;

/// <summary>
/// Preferências do usuário, guardadas no user_cache: caminhos do Community escolhidos à mão
/// (override_path_2020 / override_path_2024; ausente ou vazio = null).
/// </summary>
public sealed record AppPreferences(string? OverridePath2020, string? OverridePath2024)
{
    public static AppPreferences Load()
    {
        var d = UserCache.LoadAll();
        return new AppPreferences(LerTexto(d, "override_path_2020"), LerTexto(d, "override_path_2024"));
    }

    private static string? LerTexto(Dictionary<string, JsonElement> d, string key) =>
        d.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(v.GetString())
            ? v.GetString() : null;
}
