using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Data;

namespace SolbeZa.Converters;

/// <summary>
/// Maps Android notification action names to English equivalents.
/// Handles Russian notification text that leaks from the phone.
/// </summary>
[ValueConversion(typeof(string), typeof(string))]
public sealed class ActionNameConverter : IValueConverter
{
    /// <summary>
    /// Keys are matched case-insensitively. Several labels, including "answer", map to the same
    /// English action.
    /// </summary>
    private static readonly Dictionary<string, string> _map = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ответить"] = "Reply", ["answer"] = "Reply", ["ответ"] = "Reply",
        ["пометить прочитанным"] = "Mark as read", ["отметить как прочитанное"] = "Mark as read",
        ["прочитано"] = "Mark as read",
        ["закрыть"] = "Dismiss",
        ["удалить"] = "Delete",
        ["архивировать"] = "Archive",
        ["заблокировать"] = "Block",
        ["отключить звук"] = "Mute", ["отключить уведомления"] = "Mute",
        ["поставить на паузу"] = "Pause",
        ["продолжить"] = "Resume",
        ["остановить"] = "Stop",
        ["открыть"] = "Open",
        ["посмотреть"] = "View",
        ["принять"] = "Accept",
        ["отклонить"] = "Decline"
    };

    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Null, non-string and empty values all render as "".
        if (value is not string action || string.IsNullOrEmpty(action)) return "";

        // The value is trimmed only for the lookup; an unmapped value is returned untrimmed.
        return _map.TryGetValue(action.Trim(), out string? mapped) ? mapped : action;
    }

    /// <summary>
    /// One-way converter; edits never flow back to the source.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => Binding.DoNothing;
}
