/*
 * Holds the server base, download tuning limits, intervals for checks and prompts, and the public
 * modulus used by Sign. Everything is a compile-time constant except Server, which the environment
 * variable TELDALIO_LAUNCHER_SERVER replaces when set, and TestMode.
 */
using System;

namespace ObtaFen
{
    static class Config
    {
        /// <summary>
        /// Base that Api prefixes to every request path.
        /// </summary>
        public static readonly string Server = Environment.GetEnvironmentVariable("TELDALIO_LAUNCHER_SERVER") ?? "https://play.launcher.example";
        public const string GameId = "gm";
        public const int Parallel = 4;          // одновременных Range-кусков на манифест
        public const int RangeMaxMb = 16;
        public const int StallSec = 45;         // сколько секунд без новых байт считается зависанием загрузки
        public const int RetryMaxSec = 30;      // потолок пауз между попытками
        public const int AliveSec = 5;
        public const int HeartbeatSec = 60;
        public const int BackgroundCheckMin = 10; // раз в сколько минут проверяется игра, пока лаунчер в трее
        public const int RateAfterMin = 5;      // «оцените игру» — не раньше N минут игры
        public const int RateEveryHours = 20;   // …и при этом не чаще раза в M часов
        public const int OfflinePlayHours = 48; // готовая игра без проверок — макс. N часов подряд
        public const long BugLogMaxBytes = 12582912L; // 12 МБ
        public const bool KnownExitCrash = true;
        // Открытый ключ подписи (RSA-модуль, base64).
        public const string SignModulus = "vgrXUx3bp+o329/Plv2DCxgLRcPDZ59ZcJmRadMkT0EZ9sUyi0lkKIXNA5Xxu30zjwqwGQKtkiWAVVD0yTC7L+7fo+UV0ttv7/UIQHbwKHeneUeUYBwp9hPQxIDdWEVV943HhdUNP/cvlxqTXPrOGCkcPz8K7q0IWPJqJAFJxlnk5OcqQhb4AsjNqccu1pQju7YT2pU0nCXnfj5T8C/Az+5Hzwv4RVVvTWeH6Ey1RM8GIVpcbVxRRuDhYe5U5F0te5OQbl2M8EoJTBOdCbGrNpNtGT+fGo9s5GXIU/UZL/G1Zm7LeXUXKChXSnWTXrKWDRyEQv7W7OwzJV+VVYYbKEReOpSKbA3hvNu43fnR3NeFBTnNYDTWA9VG87cMrIhRdUbOqajpVbc5SuJyR3keA6PW13ZgLj6psHnPAq7Wyb98UbAsV6PxgDBggeww7pbe7RdMIfiHGQ1+wv0FlOTsHPgp1ftu6K1kobZS43PhnU94DaVr/IKURmdjwjRWsVsl";

        /// <summary>
        /// Reads the same variable as Paths.Root, so test mode is on exactly when the data root is
        /// redirected.
        /// </summary>
        public static bool TestMode { get { return Environment.GetEnvironmentVariable("TELDALIO_LAUNCHER_ROOT") != null; } }
    }
}
