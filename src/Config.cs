namespace PelnoTia
{
    public static class Config
    {
        // Адрес бэкенда лаунчера; по умолчанию заглушка сервера из stubs/ на этой машине
        public static string ApiUrl { get; set; } = "http://127.0.0.1:5080";

        public static string CurrentVersion { get; } = "1.0.0";

        // true — проверка файлов клиента пропускается
        public static bool Debug { get; set; } = false;
    }
}
