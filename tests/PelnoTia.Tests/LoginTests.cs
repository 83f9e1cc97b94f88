/*
 * Drives the login window on the headless platform through its two sign-in paths: offline login
 * with a nickname only, and password login against the stub backend. Each test starts from
 * FreshSettings, finds controls by name and raises clicks. It then checks three things: the
 * notification text, the nickname that AppSettings.Load returns, and whether a MainWindow appeared
 * in TestApp.Opened. Messages from local validation are asserted right after the click. Results
 * that depend on the server or on opening a window are awaited with WaitUntil.
 */
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Xunit;
using static PelnoTia.Tests.TestApp;

namespace PelnoTia.Tests;

public class LoginTests
{
    [AvaloniaFact]
    public async Task OfflineLogin_ChecksNicknameThenSavesItAndOpensMainWindow()
    {
        // The default nickname is an empty string, so Load().Nickname stays "" until a login
        // succeeds.
        FreshSettings();
        var login = new LoginWindow();
        var closed = false;
        login.Closed += (_, _) => closed = true;
        login.Show();
        var box = Find<TextBox>(login, "NicknameBox");
        var button = Find<Button>(login, "LoginWithoutPasswordButton");
        var notification = Find<TextBlock>(login, "NotificationText");

        Click(button);
        Assert.Equal("Введите никнейм!", notification.Text);

        // Three rejected nicknames: Cyrillic letters, a space, and 21 Latin letters, which is
        // longer than the launcher accepts.
        foreach (var bad in new[] { "Игрок", "nick name", new string('a', 21) })
        {
            // The text is cleared first so that each pass has to produce its own message and
            // cannot pass on the one left by the previous pass.
            notification.Text = "";
            box.Text = bad;
            Click(button);
            Assert.StartsWith("Ник может содержать только латинские буквы", notification.Text);
        }
        Assert.DoesNotContain(Opened, w => w is MainWindow);
        Assert.Equal("", AppSettings.Load().Nickname);

        // The spaces around the name are trimmed before saving, so "  Steve42 " is stored as
        // "Steve42".
        box.Text = "  Steve42 ";
        Click(button);
        await WaitUntil(() => Opened.Any(w => w is MainWindow));
        Assert.Equal("Steve42", AppSettings.Load().Nickname);
        Assert.True(closed);
    }

    [AvaloniaFact]
    public async Task PasswordLogin_ShowsServerErrorThenSavesNicknameAndOpensMainWindow()
    {
        // The account is registered first through the stub's HTTP API, because the stub keeps
        // users in memory only for the life of this server instance.
        var (server, _) = await StartServer();
        await using var _server = server;
        using (var http = new HttpClient())
            (await http.PostAsJsonAsync(Config.ApiUrl + "/api/register",
                new { Nickname = "Alex", Password = "secret", Email = "alex@example.com" })).EnsureSuccessStatusCode();
        FreshSettings();
        var login = new LoginWindow();
        login.Show();
        // кнопка скрыта в XAML, но её обработчик подключён
        var button = Find<Button>(login, "LoginWithPasswordButton");
        var notification = Find<TextBlock>(login, "NotificationText");

        Find<TextBox>(login, "NicknameBox").Text = "Alex";
        Click(button);
        // An empty password is rejected before any request is sent, so the message can be asserted
        // without waiting.
        Assert.Equal("Введите ник и пароль!", notification.Text);

        Find<TextBox>(login, "PasswordBox").Text = "wrong";
        Click(button);
        // A wrong password comes back from the server asynchronously, hence the wait, and it
        // leaves no nickname saved.
        await WaitUntil(() => notification.Text == "❌ Неверный ник или пароль");
        Assert.Equal("", AppSettings.Load().Nickname);

        Find<TextBox>(login, "PasswordBox").Text = "secret";
        Click(button);
        await WaitUntil(() => Opened.Any(w => w is MainWindow));
        Assert.Equal("Alex", AppSettings.Load().Nickname);
    }
}
