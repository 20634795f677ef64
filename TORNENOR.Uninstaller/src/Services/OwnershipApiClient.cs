using System.Net.Http;
using System.Net.Http.Json;
using TORNENOR.Shared.Logging;

namespace TORNENOR.GerenciadorUniversal.Services;

/// <summary>
/// Cliente do servidor de posse (ownership). Endereço base: variável de ambiente TORNENOR_API_URL.
/// Cada chamada devolve true só numa resposta 2xx; sem endereço, sem resposta ou com erro: false.
/// </summary>
public sealed class OwnershipApiClient
{
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>Libera no servidor todas as adesões da conta.</summary>
    public Task<bool> ResetTodosPorEmailAsync(string email) =>
        PostAsync("reset_email", new { email });

    /// <summary>Libera no servidor o cenário pid vinculado a esta máquina.</summary>
    public Task<bool> ResetarAsync(string pid, string? email, string machineGuid) =>
        PostAsync("reset", new { pid, email, machine = machineGuid });

    private static async Task<bool> PostAsync(string rota, object corpo)
    {
        var baseUrl = Environment.GetEnvironmentVariable("TORNENOR_API_URL");
        if (string.IsNullOrEmpty(baseUrl)) return false;
        try
        {
            using var resp = await _http.PostAsJsonAsync(baseUrl.TrimEnd('/') + "/" + rota, corpo);
            return resp.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            SystemLog.Log($"[API] Falha em /{rota}: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }
}
