using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TORNENOR.Shared.Install
{
    /// <summary>
    /// Descobre as pastas Community do MSFS 2020 e 2024 pelo InstalledPackagesPath do UserCfg.opt.
    /// </summary>
    public static class CommunityPathFinder
    {
        /// <summary>
        /// 2020 e depois 2024: o override (path_2020 / path_2024) quando definido, senão o Community
        /// descoberto. Sem vazios e sem repetidos.
        /// </summary>
        public static List<string> DescobrirCommunityPaths(Dictionary<string, string> overrides)
        {
            var result = new List<string>();
            foreach (var ano in new[] { "2020", "2024" })
            {
                var path = overrides.TryGetValue("path_" + ano, out var o) && !string.IsNullOrEmpty(o)
                    ? o : DescobrirCommunity(ano);
                if (!string.IsNullOrEmpty(path) && !result.Contains(path, StringComparer.OrdinalIgnoreCase))
                    result.Add(path);
            }
            return result;
        }

        /// <summary>
        /// Community do simulador ("2020" ou "2024"): InstalledPackagesPath do primeiro UserCfg.opt
        /// encontrado (Store, depois Steam) + "Community". Null se não achou.
        /// </summary>
        public static string? DescobrirCommunity(string ano)
        {
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var candidatos = ano == "2024"
                ? new[] { Path.Combine(local, "Packages", "Microsoft.Limitless_8wekyb3d8bbwe", "LocalCache", "UserCfg.opt"),
                          Path.Combine(roaming, "Microsoft Flight Simulator 2024", "UserCfg.opt") }
                : new[] { Path.Combine(local, "Packages", "Microsoft.FlightSimulator_8wekyb3d8bbwe", "LocalCache", "UserCfg.opt"),
                          Path.Combine(roaming, "Microsoft Flight Simulator", "UserCfg.opt") };
            foreach (var cfg in candidatos)
            {
                if (!File.Exists(cfg)) continue;
                try
                {
                    foreach (var linha in File.ReadLines(cfg))
                    {
                        // InstalledPackagesPath "D:\MSFS"
                        var l = linha.Trim();
                        if (!l.StartsWith("InstalledPackagesPath", StringComparison.OrdinalIgnoreCase)) continue;
                        int ini = l.IndexOf('"'), fim = l.LastIndexOf('"');
                        if (fim > ini + 1) return Path.Combine(l[(ini + 1)..fim], "Community");
                    }
                }
                catch { }
                return null;
            }
            return null;
        }
    }
}
