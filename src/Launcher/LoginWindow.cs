/*
 * Signs a user in either by posting a nickname and password to the server's login endpoint or by
 * accepting a checked local nickname alone. Both paths store the nickname in AppSettings and
 * replace this window with MainWindow. CheckSavedLogin checks a saved bearer token against the
 * profile endpoint and blanks the token when the server rejects it. All feedback goes through
 * ShowNotification, which slides a bar in, holds it, then slides it out. Handlers await it, so any
 * work after a notification waits for the whole animation.
 */
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace PelnoTia
{
    public partial class LoginWindow : Window
    {
		/// <summary>
		/// One HttpClient is shared by every window instance and every request, because the field
		/// is static.
		/// </summary>
		private static readonly HttpClient http = new HttpClient();

        public LoginWindow()
        {
            InitializeComponent();
            var saved = AppSettings.Load();
            if (!string.IsNullOrEmpty(saved.Nickname))
            {
                // уже есть аккаунт
                return;
            }
            LoginWithPasswordButton.Click += LoginWithPassword_Click;
            LoginWithoutPasswordButton.Click += LoginWithoutPassword_Click;
        }
        private async void CheckSavedLogin()
        {
            var saved = AppSettings.Load();
            if (!string.IsNullOrEmpty(saved.Token))
            {
                try
                {
                    // пробуем проверить токен на сервере
                    var request = new HttpRequestMessage(HttpMethod.Get, Config.ApiUrl + "/api/profile");
                    // The saved token is sent as a Bearer authorization header, and any success
                    // status is treated as a valid token.
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", saved.Token);

                    var response = await http.SendAsync(request);
                    var result = await response.Content.ReadAsStringAsync();

                    // A non-success status, such as 401, blanks and saves the token. A network or
                    // JSON error goes to the catch instead and leaves the token untouched.
                    if (response.IsSuccessStatusCode)
                    {
                        var json = JsonDocument.Parse(result).RootElement;
                        string username = json.GetProperty("username").GetString();
						// токен действителен — входим сразу
						OpenMainWindow();
                        return;
                    }
                    else
                    {
                        // токен неактивен — отчищаем
                        saved.Token = "";
                        saved.Save();
                    }
                }
                catch (Exception ex)
                {
					// The handler is async void, so its errors are caught and shown here rather
					// than passed to a caller.
					await ShowNotification("⚠ Ошибка проверки токена: " + ex.Message, 2000
);
				}
            }
        }
        private async void LoginWithPassword_Click(object sender, RoutedEventArgs e)
        {
            // Both fields are trimmed, so input made only of whitespace counts as empty and is
            // rejected below.
            string nickname = NicknameBox.Text?.Trim();    // Используем nickname
            string password = PasswordBox.Text?.Trim();

            if (string.IsNullOrEmpty(nickname) || string.IsNullOrEmpty(password))
            {
                await ShowNotification("Введите ник и пароль!", 2000);
                return;
            }

            try
            {
                // This call is awaited, so the login request is sent only after the notification
                // ends, about 300 + 2000 + 300 ms later.
                await ShowNotification("попытка", 2000);
                var payload = new { nickname = nickname, password = password }; // тоже nickname
                var json = JsonSerializer.Serialize(payload);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                var response = await http.PostAsync(Config.ApiUrl + "/api/login", content);
                Console.WriteLine(await response.Content.ReadAsStringAsync());
                var result = await response.Content.ReadAsStringAsync();
                // The body is parsed before the status is checked, so a body that is not JSON
                // throws and is shown by the catch as a connection error.
                var jsonResult = JsonDocument.Parse(result).RootElement;

                if (response.IsSuccessStatusCode)
                {
                    // The server's "message" text is used if it exists and is not null, otherwise
                    // the default text. Only the nickname is stored; no token is saved.
                    string message = (jsonResult.TryGetProperty("message", out var messageElement) ? messageElement.GetString() : null) ?? "Успешный вход";
                    var settings = AppSettings.Load();
                    settings.Nickname = nickname;
                    settings.Save();
					// The success notification is awaited first, so the main window opens only
					// after its full cycle.
					await ShowNotification("✅ " + message, 2000);

                    OpenMainWindow();
                }
                else
                {
                    // The server's "error" text is used in the same way, falling back to the
                    // default when it is absent or null.
                    string error = (jsonResult.TryGetProperty("error", out var errorElement) ? errorElement.GetString() : null) ?? "Ошибка входа";
                    await ShowNotification("❌ " + error, 2000);
                }
            }
            catch (Exception ex)
            {
                await ShowNotification("⚠ Ошибка подключения: " + ex.Message, 2000);            
			}
        }
        private async void LoginWithoutPassword_Click(object sender, RoutedEventArgs e)
        {
            string nickname = NicknameBox.Text?.Trim();

            if (string.IsNullOrEmpty(nickname))
            {
                await ShowNotification("Введите никнейм!", 2000);
                return;
            }

            // ✅ Проверка ника
            if (nickname.Length > 20 || !Regex.IsMatch(nickname, @"^[a-zA-Z0-9]+$"))
            {
                await ShowNotification("Ник может содержать только латинские буквы и цифры, максимум 20 символов.", 2000);
                return;
            }

			// Сохраняем и заходим
			var settings = AppSettings.Load();
			// No server call is made on this path. The nickname is only validated and saved
			// locally.
			settings.Nickname = nickname;
			settings.Save();

			OpenMainWindow();
        }

        private void OpenMainWindow()
        {
            // The main window is shown before this one closes, so a window stays open throughout
            // the switch.
            var mainWindow = new MainWindow();
            mainWindow.Show();
            this.Close();
        }

        private void OpenRegisterWindow(object sender, RoutedEventArgs routedEventArgs)
        {
            var registerWindow = new RegisterWindow();
            registerWindow.Show();
            this.Close();
        }

        /// <summary>
        /// Sets the text, runs the appear animation, waits durationMs, then runs the reverse. With
        /// the default, the bar is on screen for about 2600 ms.
        /// </summary>
        public async Task ShowNotification(string message, int durationMs = 2000)
        {
            NotificationText.Text = message; // текст для отображения

            var appearAnimation = new Animation
            {
                Duration = TimeSpan.FromMilliseconds(300),
                FillMode = FillMode.Forward,
                Children =
                {
                    new KeyFrame
                    {
                         // At cue 0 the bar is transparent and 50 px above its rest position. At
                         // cue 1 it is opaque and 10 px below. FillMode.Forward keeps the final
                         // values, so the bar stays visible during the delay.
                         Cue = new Cue(0),
                        Setters =
                        {
                            new Setter(Border.OpacityProperty, 0.0),
                            new Setter(TranslateTransform.YProperty, -50.0)
                        }
                    },
                    new KeyFrame
                    {
                        Cue = new Cue(1),
                        Setters =
                        {
                            new Setter(Border.OpacityProperty, 1.0),
                            new Setter(TranslateTransform.YProperty, 10.0) // сместить немного вниз
                        }
                    }
                }
            };

            await appearAnimation.RunAsync(NotificationBar);

            // ждём указанное время
            await Task.Delay(durationMs);

            // анимация исчезновения
            var disappearAnimation = new Animation
            {
                Duration = TimeSpan.FromMilliseconds(300),
                FillMode = FillMode.Forward,
                Children =
                {
                    new KeyFrame
                    {
                        // This frame starts from the values where the appear animation ended, so
                        // the bar does not jump before it fades back to -50 px.
                        Cue = new Cue(0),
                        Setters =
                        {
                            new Setter(Border.OpacityProperty, 1.0),
                            new Setter(TranslateTransform.YProperty, 10.0)
                        }
                    },
                    new KeyFrame
                    {
                        Cue = new Cue(1),
                        Setters =
                        {
                            new Setter(Border.OpacityProperty, 0.0),
                            new Setter(TranslateTransform.YProperty, -50.0)
                        }
                    }
                }
            };

            await disappearAnimation.RunAsync(NotificationBar);
        }
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // This closes only the login window.
            this.Close();
        }
    }
}
