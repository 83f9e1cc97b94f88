/*
 * Registration window that checks the nickname, password and email fields, posts them as JSON to
 * the register endpoint under Config.ApiUrl, and reports the outcome in an animated notification
 * bar. On success it waits for the notification to finish, then opens the login window and closes
 * itself. Every validation failure, server error or exception ends in ShowNotification, so the
 * user always sees a message.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using Avalonia.Animation;
using Avalonia.Styling;
using Avalonia.Media;
using Avalonia.Threading;
using System.Threading.Tasks;

namespace PelnoTia
{
    public partial class RegisterWindow : Window
    {
        /// <summary>
        /// One client per window, reused by every registration attempt made from it.
        /// </summary>
        private readonly HttpClient _httpClient = new HttpClient();

        public RegisterWindow()
        {
            InitializeComponent();
        }

        private async void RegisterButton_Click(object sender, RoutedEventArgs e)
        {
            string nickname = NicknameBox.Text ?? "";
            string password = PasswordBox.Text ?? "";
            string email = EmailBox.Text ?? "";
            
            if (string.IsNullOrWhiteSpace(nickname) || 
                string.IsNullOrWhiteSpace(password) || 
                string.IsNullOrWhiteSpace(email))
            {
                await ShowNotification("Заполните все поля!", 2000);
                return;
            }

            if (!System.Text.RegularExpressions.Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
            {
                await ShowNotification("Некорректный email!", 2000);
                return;
            }

            try
            {
                var content = new StringContent(
                    JsonSerializer.Serialize(new { Nickname = nickname, Password = password, Email = email }),
                    Encoding.UTF8,
                    "application/json");

                var response = await _httpClient.PostAsync($"{Config.ApiUrl}/api/register", content);
                var responseString = await response.Content.ReadAsStringAsync();
                // A body that is not valid JSON, such as an empty string or an HTML error page,
                // makes this throw, so the catch below reports it as a connection error.
                var responseJson = JsonSerializer.Deserialize<JsonElement>(responseString);

                if (response.IsSuccessStatusCode)
                {
                    // Falls back to the default text when the message property is absent or is
                    // JSON null.
                    var successMessage = (responseJson.TryGetProperty("message", out var messageElement) ? messageElement.GetString() : null) ?? "Регистрация успешна";
                    await ShowNotification($"✅ {successMessage}", 2000);
                    
                    // Runs only after the success notification has finished, so the user sees it
                    // before this window closes.
                    OpenLoginWindow(null, null);
                }
                else
                {
                    var errorMessage = (responseJson.TryGetProperty("error", out var errorElement) ? errorElement.GetString() : null) ?? "Ошибка регистрации";
                    await ShowNotification($"❌ {errorMessage}", 2000);
                }
            }
            catch (Exception ex)
            {
                await ShowNotification($"⚠ Ошибка подключения: {ex.Message}", 2000);
            }
        }

        private void OpenLoginWindow(object? sender, RoutedEventArgs routedEventArgs)
        {
            var loginWindow = new LoginWindow();
            loginWindow.Show();
            // The login window is shown before this one closes, so the app always has a window
            // open.
            Close();
        }
        /// <summary>
        /// Slides the bar in over 300 ms, holds it for durationMs, then slides it out over 300 ms.
        /// With the default of 2000, the call completes after about 2.6 seconds.
        /// </summary>
        public async Task ShowNotification(string message, int durationMs = 2000)
        {
            NotificationText.Text = message;

            var showAnimation = new Animation
            {
                Duration = TimeSpan.FromMilliseconds(300),
                FillMode = FillMode.Forward
            };

            showAnimation.Children.Add(new KeyFrame
            {
                Cue = new Cue(0.0),
                Setters =
        {
            new Setter(OpacityProperty, 0.0),
            new Setter(TranslateTransform.YProperty, -50.0)
        }
            });
            showAnimation.Children.Add(new KeyFrame
            {
                Cue = new Cue(1.0),
                Setters =
        {
            new Setter(OpacityProperty, 1.0),
            new Setter(TranslateTransform.YProperty, 10.0)
        }
            });
            // FillMode.Forward keeps the shown opacity and offset after the animation ends, so the
            // bar stays visible during the delay.
            await showAnimation.RunAsync(NotificationBar);

            await Task.Delay(durationMs);
            var hideAnimation = new Animation
            {
                Duration = TimeSpan.FromMilliseconds(300),
                FillMode = FillMode.Forward
            };

            hideAnimation.Children.Add(new KeyFrame
            {
                Cue = new Cue(0),
                Setters =
        {
            new Setter(OpacityProperty, 1.0),
            new Setter(TranslateTransform.YProperty, 10.0)
        }
            });
            hideAnimation.Children.Add(new KeyFrame
            {
                Cue = new Cue(1.0),
                Setters =
        {
            new Setter(OpacityProperty, 0.0),
            new Setter(TranslateTransform.YProperty, -50.0)
        }
            });

            await hideAnimation.RunAsync(NotificationBar);
        }


        /// <summary>
        /// Returns the SHA-256 of the UTF-8 bytes as 64 lowercase hex characters.
        /// </summary>
        private static string HashPassword(string password)
        {
            using var sha256 = SHA256.Create();
            return Convert.ToHexString(
                sha256.ComputeHash(Encoding.UTF8.GetBytes(password))
            ).ToLower();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
