// Stand-in for the API gateway and the services behind it, on loopback only. GET of a path answers the
// document kept at that path in the data folder (data/PATH.json), read on each request; an unknown path
// answers 404 with an empty body. POST and PUT keep {"value": BODY} as what a later GET of that path
// answers, DELETE drops it; all three answer {"value": BODY}. Each request is printed.
// Usage: dotnet run --project stubs/Gateway [-- --data FOLDER --urls URL]
using System.Collections.Concurrent;

public static class Gateway
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        string data = builder.Configuration["data"] ?? Path.Combine(builder.Environment.ContentRootPath, "data");
        var cambios = new ConcurrentDictionary<string, string?>();
        var app = builder.Build();
        app.Run(async context =>
        {
            string metodo = context.Request.Method;
            string path = context.Request.Path.Value!.Trim('/');
            string body = await new StreamReader(context.Request.Body).ReadToEndAsync();
            Console.WriteLine($"{metodo} {path} {body}");
            string? documento;
            if (HttpMethods.IsGet(metodo))
            {
                string archivo = Path.Combine(data, path + ".json");
                if (!cambios.TryGetValue(path, out documento))
                    documento = File.Exists(archivo) ? File.ReadAllText(archivo) : null;
            }
            else
            {
                documento = $"{{\"value\":{(body.Length > 0 ? body : "null")}}}";
                cambios[path] = HttpMethods.IsDelete(metodo) ? null : documento;
            }
            if (documento == null)
            {
                context.Response.StatusCode = 404;
                return;
            }
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(documento);
        });
        return app;
    }
}
