using System.Globalization;
using System.Text;

namespace POS.Data.Services;

/// <summary>Comma-separated text with quoted fields, as spreadsheet programs read and write it.</summary>
internal static class Csv
{
    public static List<string[]> Parse(string text)
    {
        var rows = new List<string[]>();
        foreach (var raw in text.TrimStart('\uFEFF').Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            if (line.Trim().Length == 0) continue;
            var fields = new List<string>();
            var sb = new StringBuilder();
            var quoted = false;
            for (var i = 0; i < line.Length; i++)
            {
                var c = line[i];
                if (quoted && c == '"' && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                else if (c == '"') quoted = !quoted;
                else if (c == ',' && !quoted) { fields.Add(sb.ToString().Trim()); sb.Clear(); }
                else sb.Append(c);
            }
            fields.Add(sb.ToString().Trim());
            rows.Add(fields.ToArray());
        }
        return rows;
    }

    public static string Line(params object?[] fields) => string.Join(',', fields.Select(f =>
    {
        var s = f switch
        {
            null => "",
            decimal d => d.ToString("0.##", CultureInfo.InvariantCulture),
            DateTime dt => dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            _ => f.ToString() ?? ""
        };
        return s.IndexOfAny(new[] { ',', '"', '\n' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
    })) + "\r\n";

    public static string At(string[] row, int i) => i < row.Length ? row[i] : "";

    public static bool Number(string text, out decimal value)
        => decimal.TryParse(text.Length == 0 ? "0" : text, NumberStyles.Any, CultureInfo.InvariantCulture, out value);

    public static DateTime? Date(string text)
        => DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d.Date : null;
}
