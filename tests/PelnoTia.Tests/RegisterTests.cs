/*
 * Walks registration starting from the login window. The "Зарегистрируйтесь" link opens a
 * RegisterWindow, and the checks for empty fields and email format answer synchronously. After
 * that, the stub registers the account and a LoginWindow opens again. A second registration with
 * "alex" is then refused by the server, because the stub compares nicknames ignoring case. Each
 * new window is taken as the last entry of TestApp.Opened.
 */
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Xunit;
using static PelnoTia.Tests.TestApp;

namespace PelnoTia.Tests;

public class RegisterTests
{
    [AvaloniaFact]
    public async Task Register_ChecksFieldsThenRegistersAndRefusesTakenNickname()
    {
        var (server, _) = await StartServer();
        await using var _server = server;
        FreshSettings();
        var login = new LoginWindow();
        login.Show();
        Click(ButtonWithText(login, "Зарегистрируйтесь"));
        var register = (RegisterWindow)Opened.Last();
        var notification = Find<TextBlock>(register, "NotificationText");
        var createButton = ButtonWithText(register, "СОЗДАТЬ АККАУНТ");

        Find<TextBox>(register, "NicknameBox").Text = "Alex";
        Find<TextBox>(register, "PasswordBox").Text = "secret";
        Click(createButton);
        // The email is empty, so the local check fires before any request.
        Assert.Equal("Заполните все поля!", notification.Text);

        Find<TextBox>(register, "EmailBox").Text = "alex.example.com";
        Click(createButton);
        // An address without "@" is rejected locally.
        Assert.Equal("Некорректный email!", notification.Text);

        Find<TextBox>(register, "EmailBox").Text = "alex@example.com";
        Click(createButton);
        await WaitUntil(() => notification.Text == "✅ Аккаунт Alex зарегистрирован");
        // After a successful registration a new LoginWindow opens, and it becomes the last opened
        // window.
        await WaitUntil(() => Opened.Last() is LoginWindow);

        Click(ButtonWithText((Window)Opened.Last(), "Зарегистрируйтесь"));
        register = (RegisterWindow)Opened.Last();
        notification = Find<TextBlock>(register, "NotificationText");
        Find<TextBox>(register, "NicknameBox").Text = "alex";
        Find<TextBox>(register, "PasswordBox").Text = "other";
        Find<TextBox>(register, "EmailBox").Text = "alex2@example.com";
        Click(ButtonWithText(register, "СОЗДАТЬ АККАУНТ"));
        await WaitUntil(() => notification.Text == "❌ Ник alex уже занят");

        Click(ButtonWithText(register, "Войти в аккаунт"));
        Assert.IsType<LoginWindow>(Opened.Last());
    }
}
