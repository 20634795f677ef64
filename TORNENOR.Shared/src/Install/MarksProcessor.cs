/*
 * Hides or restores a fixed set of scenery folders and files by renaming them with or without a
 * _FS20 suffix, and rewrites relative paths the same way. ProcessarPastasMarks scans a root tree
 * and collects rename tasks for matching folders and files without touching the disk. It then
 * sorts and executes them, counting successful moves. In Modo.MSFS2024 matching names gain the
 * suffix; otherwise names carrying the suffix lose it. Matching is case-insensitive against
 * _targetsRaw, and AjustarRelPath applies the same per-segment rule to a path string without any
 * file access.
 */
using TORNENOR.Shared.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TORNENOR.Shared.Install
{
    public static class MarksProcessor
    {
        /// <summary>
        /// Appended before the extension of files and at the end of folder names; compared in upper
        /// case, so _fs20 also matches.
        /// </summary>
        private const string Suffix = "_FS20";

        /// <summary>
        /// Returns how many tasks completed without exception; 0 when the root is missing or
        /// nothing matches.
        /// </summary>
        public static int ProcessarPastasMarks(string pastaRaiz, Modo modo)
        {
            SystemLog.Log($"[MARKS] Iniciando varredura em: {pastaRaiz}");

            if (!Directory.Exists(pastaRaiz))
            {
                SystemLog.Log("[MARKS] Erro: Pasta raiz não existe.");
                return 0;
            }

            // Upper-cased with an ordinal comparer so that, for example, sbrfilsfix and SBRFILSFix
            // both match.
            var targetsUpper = new HashSet<string>(StringComparer.Ordinal);
            foreach (var t in _targetsRaw) targetsUpper.Add(t.ToUpperInvariant());

            var tarefas = new List<(string origem, string destino, string tipo)>();

            try
            {
                // All paths are collected before any rename, so enumeration never walks a tree
                // that is changing under it.
                foreach (var dir in Directory.EnumerateDirectories(pastaRaiz, "*", SearchOption.AllDirectories))
                {
                    ColetarTarefasPasta(dir, targetsUpper, modo, tarefas, isRaiz: false);
                }

                // The root itself is never renamed, because ColetarTarefasPasta returns at once
                // when isRaiz is true.
                ColetarTarefasPasta(pastaRaiz, targetsUpper, modo, tarefas, isRaiz: true); 

                foreach (var file in Directory.EnumerateFiles(pastaRaiz, "*.*", SearchOption.AllDirectories))
                {
                    ColetarTarefasArquivo(file, targetsUpper, modo, tarefas);
                }
            }
            catch (Exception ex)
            {
                // A scan error is logged and the tasks gathered so far are still executed.
                SystemLog.Log($"[MARKS] Erro na varredura: {ex.GetType().Name}: {ex.Message}");
            }

            if (tarefas.Count == 0) return 0;

            // File renames run before folder renames, and deeper folders before the folders that
            // hold them. Renaming a folder first would change the paths of what was collected
            // inside it, and their moves would fail.
            var tarefasOrdenadas = tarefas
                .OrderBy(t => t.tipo.Contains("Arquivo") ? 0 : 1)
                .ThenByDescending(t => t.origem.Length)
                .ToList();

            int processados = 0;
            foreach (var (origem, destino, tipo) in tarefasOrdenadas)
            {
                try
                {
                    // An existing target, file or whole folder tree, is removed first so the move
                    // cannot collide; restoring PP08_FS20 deletes any PP08 already beside it.
                    if (File.Exists(destino)) File.Delete(destino);
                    else if (Directory.Exists(destino)) Directory.Delete(destino, true);

                    if (File.Exists(origem)) File.Move(origem, destino);
                    else if (Directory.Exists(origem)) Directory.Move(origem, destino);

                    SystemLog.Log($"   [OK] {tipo}: {Path.GetFileName(origem)} -> {Path.GetFileName(destino)}");
                    processados++;
                }
                catch (Exception ex)
                {
                    // A failed rename is logged and not counted; the remaining tasks still run.
                    SystemLog.Log($"   [ERRO] Falha ao processar {Path.GetFileName(origem)}: {ex.Message}");
                }
            }

            return processados;
        }

        /// <summary>
        /// Folders match on their whole name; with MSFS2024, Scenery\PP08 gives the task
        /// Scenery\PP08 -&gt; Scenery\PP08_FS20.
        /// </summary>
        private static void ColetarTarefasPasta(string caminhoPasta, HashSet<string> targetsUpper, Modo modo, List<(string origem, string destino, string tipo)> tarefas, bool isRaiz = false)
        {
            if (isRaiz) return;

            var nome = Path.GetFileName(caminhoPasta);
            var nomeUpper = nome.ToUpperInvariant();
            var pai = Path.GetDirectoryName(caminhoPasta) ?? "";

            if (modo == Modo.MSFS2024)
            {
                if (targetsUpper.Contains(nomeUpper))
                {
                    var destino = Path.Combine(pai, nome + Suffix);
                    tarefas.Add((caminhoPasta, destino, "Ocultar Pasta"));
                }
            }
            else
            {
                if (nomeUpper.EndsWith(Suffix, StringComparison.Ordinal))
                {
                    // The suffix is cut from both the upper-case copy used for matching and the
                    // original name, so restoring pp08_fs20 gives pp08 with its case kept.
                    var baseNomeUpper = nomeUpper[..^Suffix.Length];
                    if (targetsUpper.Contains(baseNomeUpper))
                    {
                        var baseNome = nome[..^Suffix.Length];
                        var destino = Path.Combine(pai, baseNome);
                        tarefas.Add((caminhoPasta, destino, "Restaurar Pasta"));
                    }
                }
            }
        }

        /// <summary>
        /// Files match on the name without extension, and the suffix goes before the extension:
        /// FPCG.bgl becomes FPCG_FS20.bgl, and FPCG_FS20.bgl returns to FPCG.bgl.
        /// </summary>
        private static void ColetarTarefasArquivo(string caminhoArquivo, HashSet<string> targetsUpper, Modo modo, List<(string origem, string destino, string tipo)> tarefas)
        {
            var baseNome = Path.GetFileNameWithoutExtension(caminhoArquivo);
            var ext = Path.GetExtension(caminhoArquivo);
            var baseNomeUpper = baseNome.ToUpperInvariant();
            var pai = Path.GetDirectoryName(caminhoArquivo) ?? "";

            if (modo == Modo.MSFS2024)
            {
                if (targetsUpper.Contains(baseNomeUpper))
                {
                    var novoNome = baseNome + Suffix + ext;
                    var destino = Path.Combine(pai, novoNome);
                    tarefas.Add((caminhoArquivo, destino, "Ocultar Arquivo"));
                }
            }
            else
            {
                if (baseNomeUpper.EndsWith(Suffix, StringComparison.Ordinal))
                {
                    var baseSemSufixoUpper = baseNomeUpper[..^Suffix.Length];
                    if (targetsUpper.Contains(baseSemSufixoUpper))
                    {
                        var baseRestaurado = baseNome[..^Suffix.Length];
                        var destino = Path.Combine(pai, baseRestaurado + ext);
                        tarefas.Add((caminhoArquivo, destino, "Restaurar Arquivo"));
                    }
                }
            }
        }
        
        /// <summary>
        /// Rewrites each segment of a relative path as the rename would: with MSFS2024,
        /// Scenery/PP08/FPCG.bgl becomes Scenery\PP08_FS20\FPCG_FS20.bgl. Both separators are
        /// accepted, but the result always uses backslashes; null or empty input is returned
        /// unchanged.
        /// </summary>
        public static string AjustarRelPath(string relPath, Modo modo)
        {
            if (string.IsNullOrEmpty(relPath)) return relPath;

            var targetsUpper = new HashSet<string>(StringComparer.Ordinal);
            foreach (var t in _targetsRaw) targetsUpper.Add(t.ToUpperInvariant());

            var partes = relPath.Split(['\\', '/']);
            for (int i = 0; i < partes.Length; i++)
            {
                // Only the last segment is treated as a file, so its extension is kept apart;
                // earlier segments are matched whole.
                bool ehArquivo = (i == partes.Length - 1);
                partes[i] = AjustarSegmento(partes[i], ehArquivo, modo, targetsUpper);
            }
            return string.Join('\\', partes);
        }

        private static string AjustarSegmento(string seg, bool ehArquivo, Modo modo, HashSet<string> targetsUpper)
        {
            var ext = ehArquivo ? Path.GetExtension(seg) : "";
            var baseNome = ehArquivo ? Path.GetFileNameWithoutExtension(seg) : seg;
            var baseNomeUpper = baseNome.ToUpperInvariant();

            if (modo == Modo.MSFS2024)
            {
                if (targetsUpper.Contains(baseNomeUpper) && !baseNomeUpper.EndsWith(Suffix, StringComparison.Ordinal))
                    return baseNome + Suffix + ext;
            }
            else
            {
                if (baseNomeUpper.EndsWith(Suffix, StringComparison.Ordinal))
                {
                    var semSufixoUpper = baseNomeUpper[..^Suffix.Length];
                    if (targetsUpper.Contains(semSufixoUpper))
                        return baseNome[..^Suffix.Length] + ext;
                }
            }
            // Segments that match no target, in either mode, come back unchanged.
            return seg; 
        }
        
        /// <summary>
        /// Names to hide or restore, compared after upper-casing; an entry matches a folder name or
        /// a file name without its extension.
        /// </summary>
        private static readonly string[] _targetsRaw = [
            "BLGMARKS","TORNENOR_MARKS","SBRFILSFix",
            "FPCG","FPFL","FPFR","FPPB","FPSE","OSX3",
            "PCP2","PP08","PP40","PP51","PP55","PP57","PPPA","PPRA"
        ];

        /// <summary>
        /// MSFS2024 adds the suffix; any other value removes it, since the code only tests for
        /// MSFS2024.
        /// </summary>
        public enum Modo { MSFS2020, MSFS2024 }
    }
}
