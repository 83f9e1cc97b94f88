using System.Linq;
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
        FreshSettings();
        var login = new LoginWindow();
        var closed = false;
        login.Closed += (_, _) => closed = true;
        login.Show();
        var box = Find<TextBox>(login, "NicknameBox");
        var button = Find<Button>(login, "LoginWithoutPasswordButton");
        var notification = Find<TextBlock>(login, "NotificationText");

        Click(login, button);
        Assert.Equal("Введите никнейм!", notification.Text);

        foreach (var bad in new[] { "Игрок", "nick name", new string('a', 21) })
        {
            notification.Text = "";
            box.Text = bad;
            Click(login, button);
            Assert.StartsWith("Ник может содержать только латинские буквы", notification.Text);
        }
        Assert.DoesNotContain(Opened, w => w is MainWindow);
        Assert.Equal("", AppSettings.Load().Nickname);

        box.Text = "  Steve42 ";
        Click(login, button);
        await WaitUntil(() => Opened.Any(w => w is MainWindow));
        Assert.Equal("Steve42", AppSettings.Load().Nickname);
        Assert.True(closed);
    }
}
