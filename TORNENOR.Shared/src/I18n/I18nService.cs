/*
 * Loads UI text strings from a JSON file named after the Windows user interface language and
 * serves them by key. Load picks the language, reads locales/<lang>.json beside the application,
 * falls back to locales/en_US.json, and finally to a small built-in table, storing the result in
 * one shared static dictionary. Texts and Get call Load on first use, so callers need no explicit
 * initialisation; calling Load again rereads the files and replaces the table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace TORNENOR.Shared.I18n
{
    public static class I18nService
    {
        /// <summary>
        /// Null until the first Load; every path through Load assigns it, so it is never null
        /// afterwards.
        /// </summary>
        private static Dictionary<string, string> _texts;

        public static IReadOnlyDictionary<string, string> Texts
        {
            get
            {
                if (_texts == null) Load();
                return _texts;
            }
        }

        /// <summary>
        /// Returns the same dictionary it stores, so changes made through the returned reference
        /// are seen by Get and Texts.
        /// </summary>
        public static Dictionary<string, string> Load()
        {
            // 🕵️‍♂️ 1. DEDO-DURO: Descobre o idioma
            var lang = DetectarIdioma();
            
            Console.WriteLine("DEBUG: O IDIOMA SELECIONADO EH: " + lang);

            // Locale files are looked up relative to the application's base directory, not the
            // current working directory.
            var baseDir = AppContext.BaseDirectory;
            
            // Monta os caminhos
            var jsonPath = Path.Combine(baseDir, "locales", $"{lang}.json");
            var enUsPath = Path.Combine(baseDir, "locales", "en_US.json");

            // 🕵️‍♂️ 2. DEDO-DURO: Verifica se o arquivo físico existe
            if (File.Exists(jsonPath))
            {
                // A file that exists but cannot be read or parsed, or whose root is not an object,
                // yields null and drops through to the English fallback.
                var dict = TentarLerJsonComoTextos(jsonPath);
                // An empty JSON object gives an empty dictionary, which is accepted here; Get then
                // returns the fallback or the key for every lookup.
                if (dict != null)
                {
                    Console.WriteLine($"SUCESSO: {lang}.json carregado!");
                    _texts = dict;
                    return _texts;
                }
            }
            else
            {
                Console.WriteLine($"ERRO: Arquivo nao encontrado em: {jsonPath}");
            }

            // Tenta Inglês (Backup)
            if (File.Exists(enUsPath))
            {
                var dictEn = TentarLerJsonComoTextos(enUsPath);
                if (dictEn != null)
                {
                    _texts = dictEn;
                    return _texts;
                }
            }

            // 🕵️‍♂️ 3. DEDO-DURO: Se chegou aqui, usou o Hardcoded
            Console.WriteLine("AVISO: Usando dicionario de emergencia.");

            // Last resort so _texts is never left null; only these five keys resolve, and all
            // others fall back in Get.
            _texts = new Dictionary<string, string>
            {
                ["window_title"] = "TORNENOR Manager v2.0.0.3",
                ["btn_install"]  = "INSTALL",
                ["btn_entrar"]   = "LOGIN",
                ["lbl_instrucao"]= "JSON LOAD FAILED - Check terminal",
                ["msg_verificando"] = "Verifying..."
            };
            return _texts;
        }

        public static string Get(string key, string fallback = null) 
        {
            if (_texts == null) Load();
            // Missing keys return the caller's fallback, or the key itself when none is given:
            // Get("btn_sair") with no entry returns "btn_sair", and Get("btn_sair", "Exit")
            // returns "Exit".
            return _texts.GetValueOrDefault(key, fallback ?? key);
        }

        // ---------------------------------------------------------
        // Leitura Robusta (Com Dicionário)
        // ---------------------------------------------------------
        private static Dictionary<string, string> TentarLerJsonComoTextos(string path)
        {
            try
            {
                var content = File.ReadAllText(path);
                using var doc = JsonDocument.Parse(content);

                // Arrays or scalar roots are rejected with null, which the caller treats like a
                // read failure.
                if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;

                var dict = new Dictionary<string, string>();
                foreach (var prop in doc.RootElement.EnumerateObject())
                {
                    if (prop.Value.ValueKind == JsonValueKind.String)
                    {
                        // Only string values are kept; for {"a":"x","b":1,"c":{"d":"y"}} the
                        // result holds just a = x. A repeated key keeps its last value because the
                        // indexer overwrites.
                        dict[prop.Name] = prop.Value.GetString() ?? string.Empty;
                    }
                    // Ignora objetos aninhados e números por segurança
                }

                return dict;
            }
            catch (Exception ex)
            {
                // Any I/O or JSON error is logged and turned into null rather than thrown, so Load
                // can try the next source.
                Console.WriteLine($"ERRO LENDO JSON {path}: {ex.GetType().Name}: {ex.Message}");
                return null;
            }
        }

        // ---------------------------------------------------------
        // Detecção de Idioma
        // ---------------------------------------------------------
        [DllImport("kernel32.dll")]
        private static extern ushort GetUserDefaultUILanguage();

        /// <summary>
        /// Maps the Windows UI language id to a locale file name; several Spanish ids share es_ES.
        /// Ids not listed, and any exception from the native call such as the library being
        /// unavailable, give en_US.
        /// </summary>
        private static string DetectarIdioma()
        {
            try
            {
                var langId = GetUserDefaultUILanguage();
                return langId switch
                {
                    0x0416 => "pt_BR", // 1046
                    0x0816 => "pt_PT", // 2070
                    0x040A => "es_ES", // 1034
                    0x080A => "es_ES", // 2058
                    0x0C0A => "es_ES", // 3082
                    0x100A => "es_ES", // 4106
                    0x140A => "es_ES", // 5130
                    0x2C0A => "es_ES", // 11274
                    _ => "en_US"
                };
            }
            catch
            {
                return "en_US";
            }
        }
    }
}
