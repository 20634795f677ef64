using System;
using System.Text.Json;
using TORNENOR.Shared.Security;

namespace TORNENOR.Shared.Scenarios;

/// <summary>
/// Reconhece uma pasta de cenário TORNENOR: pelo DNA (tornenor_dna.dat legível) ou pelo nome "TORNENOR_*".
/// </summary>
public static class ScenarioIdentifier
{
    /// <summary>DnaData: o objeto JSON do DNA quando a pasta foi reconhecida por ele; senão null.</summary>
    public sealed record TornenorScenarioMatch(bool IsTornenor, JsonElement? DnaData);

    public static TornenorScenarioMatch IsTornenorScenario(string path, string nome)
    {
        var dna = DnaFile.LerDnaJson(path);
        if (dna != null)
            return new TornenorScenarioMatch(true, JsonSerializer.SerializeToElement(dna));
        return new TornenorScenarioMatch(nome.StartsWith("TORNENOR_", StringComparison.OrdinalIgnoreCase), null);
    }
}
