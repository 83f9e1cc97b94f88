// Заглушка бэкенда лаунчера ZalveNex: настоящий сервер сети здесь недоступен.
// Отвечает на все адреса, которые вызывает лаунчер, из своей папки данных (--data, по умолчанию data/ рядом со сборкой):
// версия и файлы обновления, список серверов, иконки, Java и клиенты (zip и SHA-256 считаются из файлов),
// регистрация и вход (пользователи хранятся в памяти).
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;

StubServer.Build(args).Run();

public static class StubServer
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var app = builder.Build();
        string data = builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data");
        var users = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        IResult FileOrNotFound(string path, string contentType = "application/octet-stream") =>
            File.Exists(path) ? Results.File(path, contentType) : Results.NotFound();

        IResult ZipOrNotFound(string dir)
        {
            if (!Directory.Exists(dir))
                return Results.NotFound();
            var zip = new MemoryStream();
            ZipFile.CreateFromDirectory(dir, zip);
            return Results.File(zip.ToArray(), "application/zip");
        }

        app.MapGet("/api/launcher/latest", () => FileOrNotFound(Path.Combine(data, "launcher", "latest.json"), "application/json"));
        app.MapGet("/api/launcher/RMLauncherUpdater.exe", () => FileOrNotFound(Path.Combine(data, "launcher", "RMLauncherUpdater.exe")));
        app.MapGet("/api/launcher/download", () => FileOrNotFound(Path.Combine(data, "launcher", "PelnoTia.exe")));
        app.MapGet("/api/servers", () => FileOrNotFound(Path.Combine(data, "servers.json"), "application/json"));
        app.MapGet("/icons/{name}", (string name) => FileOrNotFound(Path.Combine(data, "icons", name), "image/png"));
        app.MapGet("/api/java/{version}/java.zip", (string version) => ZipOrNotFound(Path.Combine(data, "java", version)));
        app.MapGet("/api/client/{modPack}/client.zip", (string modPack) => ZipOrNotFound(Path.Combine(data, "clients", modPack)));
        app.MapGet("/api/client/{modPack}/client_hash.json", (string modPack) =>
        {
            string dir = Path.Combine(data, "clients", modPack);
            if (!Directory.Exists(dir))
                return Results.NotFound();
            return Results.Json(Directory.GetFiles(dir, "*", SearchOption.AllDirectories).ToDictionary(
                file => Path.GetRelativePath(dir, file).Replace('\\', '/'),
                file => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file))).ToLowerInvariant()));
        });

        app.MapPost("/api/register", (Account account) =>
        {
            if (string.IsNullOrWhiteSpace(account.Nickname) || string.IsNullOrWhiteSpace(account.Password) ||
                string.IsNullOrWhiteSpace(account.Email))
                return Results.BadRequest(new { error = "Заполните все поля" });
            if (!users.TryAdd(account.Nickname, account.Password))
                return Results.Conflict(new { error = "Ник " + account.Nickname + " уже занят" });
            return Results.Ok(new { message = "Аккаунт " + account.Nickname + " зарегистрирован" });
        });
        app.MapPost("/api/login", (Account account) =>
            account.Nickname != null && users.TryGetValue(account.Nickname, out var password) && password == account.Password
                ? Results.Ok(new { message = "Добро пожаловать, " + account.Nickname })
                : Results.Json(new { error = "Неверный ник или пароль" }, statusCode: StatusCodes.Status401Unauthorized));

        return app;
    }
}

public record Account(string? Nickname, string? Password, string? Email);
