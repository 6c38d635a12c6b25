using System.Globalization;
using System.Resources;
using MobileClientV2.Enums;

namespace MobileClientV2
{
    /// <summary>
    /// Доступ к локализованным строкам приложения и управление текущей культурой.
    /// </summary>
    public static class Localizer
    {
        private static readonly ResourceManager _resourceManager =
            new ResourceManager("MobileClientV2.Localization.AppResources", typeof(Localizer).Assembly);

        /// <summary>
        /// Russian is the starting culture until SetCulture is called.
        /// </summary>
        private static CultureInfo _currentCulture =
            new CultureInfo("ru");

        public static event EventHandler CultureChanged;

        public static CultureInfo GetCultureInfo()
        {
            return _currentCulture;
        }

        /// <summary>
        /// Получить строку по ключу
        /// </summary>
        public static string GetString(string key)
        {
            // A missing key returns the key itself, so untranslated strings show their key rather
            // than null.
            return _resourceManager.GetString(key, _currentCulture) ?? key;
        }

        /// <summary>
        /// Установить текущую культуру по коду языка
        /// </summary>
        public static void SetCulture(string culture)
        {
            // Null or unknown codes fall back to English here, while NormalizeLanguage falls back
            // to Russian.
            var language = culture?.ToLowerInvariant() switch
            {
                "ru" => LanguageTypeEnum.Russian,
                "en" => LanguageTypeEnum.English,
                "es" => LanguageTypeEnum.Spanish,
                "tr" => LanguageTypeEnum.Turkish,
                _ => LanguageTypeEnum.English
            };

            SetCulture(language);
        }

        /// <summary>
        /// Установить текущую культуру через язык
        /// </summary>
        public static void SetCulture(LanguageTypeEnum language)
        {
            language = NormalizeLanguage(language);
            _currentCulture = ToCulture(language);

            // Sets both thread cultures, so number and date formatting follow the interface
            // language too.
            CultureInfo.CurrentUICulture = _currentCulture;
            CultureInfo.CurrentCulture = _currentCulture;

            // Raised with a null sender because the class is static; subscribers refresh their
            // text.
            CultureChanged?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// Нормализовать выбранный язык
        /// Если передан System — определить язык системы
        /// </summary>
        public static LanguageTypeEnum NormalizeLanguage(LanguageTypeEnum language)
        {
            // None and any undefined enum value map to Russian; System resolves through the OS
            // language.
            return language switch
            {
                LanguageTypeEnum.Russian => LanguageTypeEnum.Russian,
                LanguageTypeEnum.English => LanguageTypeEnum.English,
                LanguageTypeEnum.Spanish => LanguageTypeEnum.Spanish,
                LanguageTypeEnum.Turkish => LanguageTypeEnum.Turkish,
                LanguageTypeEnum.System => GetSupportedSystemLanguage(),
                // Если "Не выбран" — показываем русский по умолчанию
                LanguageTypeEnum.None => LanguageTypeEnum.Russian,
                _ => LanguageTypeEnum.Russian
            };
        }

        /// <summary>
        /// Получить язык системы ОС среди поддерживаемых приложением языков.
        /// Если для языка ОС нет переводов, используется Русский.
        /// </summary>
        public static LanguageTypeEnum GetSupportedSystemLanguage()
        {
            // Reads the OS UI culture, which SetCulture does not change, so after SetCulture this
            // still returns the OS language rather than the app language.
            var currentLanguage = CultureInfo.InstalledUICulture.TwoLetterISOLanguageName;

            return currentLanguage switch
            {
                "ru" => LanguageTypeEnum.Russian,
                "en" => LanguageTypeEnum.English,
                "es" => LanguageTypeEnum.Spanish,
                "tr" => LanguageTypeEnum.Turkish,
                _ => LanguageTypeEnum.Russian
            };
        }

        /// <summary>
        /// Преобразование LanguageTypeEnum → CultureInfo
        /// </summary>
        public static CultureInfo ToCulture(LanguageTypeEnum language)
        {
            // After normalizing, only the four concrete languages remain, so the default arm is
            // reached only if a new enum value is added.
            language = NormalizeLanguage(language);

            return language switch
            {
                LanguageTypeEnum.Russian => new CultureInfo("ru"),
                LanguageTypeEnum.Spanish => new CultureInfo("es"),
                LanguageTypeEnum.Turkish => new CultureInfo("tr"),
                LanguageTypeEnum.English => new CultureInfo("en"),
                _ => new CultureInfo("en")
            };
        }
    }
}
