using TORNENOR.Shared.Logging;
using System;
using System.IO;
using System.Linq;

namespace TORNENOR.Shared.Install
{
    /// <summary>
    /// Aeroportos default da Asobo que conflitam com cenários TORNENOR. Desativado = a pasta do pacote
    /// (em Official/&lt;loja&gt;/ ao lado do Community) renomeada com o sufixo _OFF.
    /// </summary>
    public static class AsoboConflictManager
    {
        public enum Simulador { Sim2020, Sim2024 }

        private const string SufixoOff = "_OFF";
        private static readonly string[] _icaosConflito = ["SBFI", "SBFN", "SBRJ"];

        /// <summary>
        /// Reativa os defaults SBFI/SBFN/SBRJ desativados. communityPath null: o Community descoberto do
        /// simulador. Sem pasta Official: nada a fazer.
        /// </summary>
        public static void RestaurarTodosConflitos(Simulador sim, string? communityPath)
        {
            communityPath ??= CommunityPathFinder.DescobrirCommunity(sim == Simulador.Sim2024 ? "2024" : "2020");
            if (string.IsNullOrEmpty(communityPath)) return;
            var official = Path.Combine(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(communityPath)) ?? "", "Official");
            if (!Directory.Exists(official)) return;

            foreach (var dir in Directory.GetDirectories(official).SelectMany(Directory.GetDirectories))
            {
                var nome = Path.GetFileName(dir);
                if (!nome.StartsWith("asobo-airport-", StringComparison.OrdinalIgnoreCase)
                    || !nome.EndsWith(SufixoOff, StringComparison.OrdinalIgnoreCase)
                    || !_icaosConflito.Any(i => nome.Contains(i, StringComparison.OrdinalIgnoreCase))) continue;
                try
                {
                    Directory.Move(dir, dir[..^SufixoOff.Length]);
                    SystemLog.Log($"[ASOBO] Reativado ({sim}): {nome[..^SufixoOff.Length]}");
                }
                catch (Exception ex)
                {
                    SystemLog.Log($"[ASOBO] Falha reativando {nome}: {ex.GetType().Name}: {ex.Message}");
                }
            }
        }
    }
}
