using System;
using System.IO;

namespace TORNENOR.Shared.Native;

/// <summary>
/// Machine guid desta instalação, gravado em machine_guid.dat na pasta de dados.
/// </summary>
public static class HardwareId
{
    private const string GuidFilename = "machine_guid.dat";

    /// <summary>
    /// Devolve o guid gravado; sem ele, cria um novo e grava. "" se não dá pra ler nem gravar.
    /// </summary>
    public static string GetOrCreateMachineGuid()
    {
        try
        {
            var path = Path.Combine(AppPaths.GetDataDir(), GuidFilename);
            if (File.Exists(path))
            {
                var lido = File.ReadAllText(path).Trim();
                if (!string.IsNullOrEmpty(lido)) return lido;
            }
            var novo = Guid.NewGuid().ToString();
            File.WriteAllText(path, novo);
            return novo;
        }
        catch
        {
            return string.Empty;
        }
    }
}
