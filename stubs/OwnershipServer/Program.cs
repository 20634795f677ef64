// STAND-IN: substitui o servidor de posse (ownership) do TORNENOR, que é um servidor de licença.
// Não é o servidor real e sempre recusa: imprime método, caminho e corpo de cada pedido e responde 403.
// Uso: dotnet run --project stubs/OwnershipServer -- http://127.0.0.1:5099/
using System.Net;

var prefixo = args.Length > 0 ? args[0] : "http://127.0.0.1:5099/";
using var listener = new HttpListener();
listener.Prefixes.Add(prefixo);
listener.Start();
Console.WriteLine($"OwnershipServer (stand-in, sempre 403) em {prefixo}");

while (true)
{
    var ctx = await listener.GetContextAsync();
    using (var leitor = new StreamReader(ctx.Request.InputStream, ctx.Request.ContentEncoding))
        Console.WriteLine($"{ctx.Request.HttpMethod} {ctx.Request.Url?.AbsolutePath} {await leitor.ReadToEndAsync()}");
    ctx.Response.StatusCode = 403;
    ctx.Response.Close();
}
