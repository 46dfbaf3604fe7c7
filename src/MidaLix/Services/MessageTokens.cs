using System;
using System.Collections.Generic;
using System.Linq;

namespace MidaLix.Services;

/// <summary>The message variables: each key is the literal braced placeholder, e.g. "{FullName}".</summary>
public static class MessageTokens
{
    /// <summary>The variables and their labels, in the order of the compose screen's menu.</summary>
    public static IEnumerable<(string Token, string Label)> All { get; } = new[]
    {
        ("{FullName}", "اسم الطالب الكامل"), ("{First}", "الاسم الأول"), ("{Class}", "الصف"), ("{Section}", "الفصل"),
        ("{SchoolName}", "اسم المدرسة"), ("{dayname}", "اليوم"), ("{date}", "التاريخ"), ("{Absence_Type}", "نوع الغياب"),
        ("{LateMinutes}", "دقائق التأخير"), ("{BehaviorDetails}", "المخالفة"), ("{SchoolRole}", "الإجراء المتخذ"),
        ("{Total_Alhasm}", "إجمالي الحسم"),
    };

    /// <summary>Preview values for every variable.</summary>
    public static IReadOnlyDictionary<string, string> Sample { get; } = new Dictionary<string, string>
    {
        ["{FullName}"] = "أحمد محمد العتيبي", ["{First}"] = "أحمد", ["{Class}"] = "الأول المتوسط", ["{Section}"] = "١",
        ["{SchoolName}"] = "المدرسة", ["{dayname}"] = "الأحد", ["{date}"] = "١٤٤٧/٠٣/١٥", ["{Absence_Type}"] = "غياب بدون عذر",
        ["{LateMinutes}"] = "١٠", ["{BehaviorDetails}"] = "عدم التقيد بالزي المدرسي", ["{SchoolRole}"] = "تنبيه شفهي",
        ["{Total_Alhasm}"] = "١",
    };

    /// <summary>Replaces every key of <paramref name="values"/> found in the text; unknown placeholders stay as typed.</summary>
    public static string Resolve(string? text, IReadOnlyDictionary<string, string> values)
    {
        var s = text ?? "";
        // Longer keys first, so a key that contains another is replaced whole.
        foreach (var kv in values.Where(kv => !string.IsNullOrEmpty(kv.Key)).OrderByDescending(kv => kv.Key.Length))
            s = s.Replace(kv.Key, kv.Value ?? "", StringComparison.Ordinal);
        return s;
    }
}
