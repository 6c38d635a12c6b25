/*
 * Turns raw SQLite column values back into app types, yielding a usable value instead of failing
 * on bad data.
 */
using MobileClientV2.Enums;
using System;

namespace MobileClientV2.Extensions;
public static class SQLiteDataTypeConverterExtension
{
    public static bool FromDBBool(this int val)
    {
        // Only 1 reads as true. 0 and any other number, such as 2 or -1, read as false.
        if(val == 1)
            return true;
        else if(val == 0)
            return false;
        else
            return false;
    }
    public static Guid FromDBGuid(this string val)
    {
        // Blank or unparseable text gets a fresh random Guid, so two reads of the same bad row
        // yield different ids.
        if(String.IsNullOrWhiteSpace(val))
            return Guid.NewGuid();

        Guid result = Guid.Empty;
        Guid.TryParse(val, out result);
        if(result == Guid.Empty)
            result = Guid.NewGuid();
        return result;
    }
    public static LanguageTypeEnum FromDBLang(this string val)
    {
        if(String.IsNullOrWhiteSpace(val))
            return LanguageTypeEnum.System;

        var result = LanguageTypeEnum.System;
        // Matching ignores case: "RU" and "ru" give Russian, while any other code, such as "uk" or
        // "en", gives English.
        if(val.ToLower() == "ru")
            result = LanguageTypeEnum.Russian;
        else
            result = LanguageTypeEnum.English;
        return result;
    }
}
