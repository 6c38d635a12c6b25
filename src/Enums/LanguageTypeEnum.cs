/*
 * Interface languages, plus None and System beside the four named languages.
 */
namespace MobileClientV2.Enums
{
    public enum LanguageTypeEnum
    {
        None,
        System,
        Russian,
        English,
        Spanish,
        Turkish
    }
}
