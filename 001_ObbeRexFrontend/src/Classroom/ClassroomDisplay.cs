/*
 * Formats a class's start and end timestamps as one local-time range for the chosen language.
 */
using System;
using System.Globalization;

namespace ObbeRex.Frontend.Classroom;

/// <summary>Pure presentation helpers for class fields. They do not change server data.</summary>
internal static class ClassroomDisplay
{
    public static string schedule_text_get(string start, string end, string language_code)
    {
        var culture = CultureInfo.GetCultureInfo(language_code == "en" ? "en-US" : "ko-KR");
        var format = language_code == "en" ? "MMM d, yyyy HH:mm" : "yyyy.MM.dd HH:mm";
        // Unparsable text is kept as given. Only two empty inputs give ""; a single empty side
        // still yields the dash, as in " — " followed by the end time.
        var first = DateTimeOffset.TryParse(start, out var start_value) ? start_value.ToLocalTime().ToString(format, culture) : start;
        var second = DateTimeOffset.TryParse(end, out var end_value) ? end_value.ToLocalTime().ToString(format, culture) : end;
        return first.Length == 0 && second.Length == 0 ? "" : first + " — " + second;
    }
}
