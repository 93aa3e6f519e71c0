using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace QuameRa.Core.Tools;

/// <summary>
/// One fact of the saved System Report: the section it belongs to, its name and value, and optionally
/// the item inside the section it describes.
/// </summary>
public sealed record SystemFact(string Group, string Name, string Value, string Item = "");

/// <summary>
/// Colours and face for the Web Page report. Each colour has to be #RRGGBB, and the font is cut down to
/// letters, digits, spaces, commas and hyphens, because both go into the style block as they are.
/// </summary>
public sealed record ReportStyle(string Background, string Surface, string Text, string Muted, string Line,
    string Accent, string AccentText, string Font);

/// <summary>
/// Turns saved facts into files. Three ways out: a spreadsheet CSV, a web page and a plain text file. None
/// of it is tied to a Windows API and none of it writes anything, since that is the caller's job. Every row
/// is its own fact, which keeps the spreadsheet at one cell per value.
/// </summary>
public static class SystemReport
{
    public static readonly IReadOnlyList<(ReportFormat Format, string Name)> Formats =
        new (ReportFormat Format, string Name)[]
        {
            (ReportFormat.Csv, "CSV Spreadsheet (.csv)"),
            (ReportFormat.Html, "HTML Web Page (.html)"),
            (ReportFormat.Text, "Text Document (.txt)"),
        };

    public static string Extension(ReportFormat format) => format switch
    {
        ReportFormat.Csv => ".csv",
        ReportFormat.Html => ".html",
        _ => ".txt",
    };

    /// <summary>The same name for every format; only the extension differs.</summary>
    public static string FileName(DateTime when, ReportFormat format) =>
        $"System Report {when:yyyy-MM-dd HHmmss}{Extension(format)}";

    /// <summary>
    /// The whole report in the chosen format. Anything other than CSV or HTML comes out as plain text.
    /// </summary>
    public static string Create(ReportFormat format, IEnumerable<SystemFact> facts, string title,
                                DateTime created, ReportStyle style) => format switch
    {
        ReportFormat.Csv => ToCsv(facts),
        ReportFormat.Html => ToHtml(facts, title, created, style),
        _ => ToText(facts, title, created),
    };

    /// <summary>The plain text document: title, created date, then each section with its items indented.</summary>
    public static string ToText(IEnumerable<SystemFact> facts, string title, DateTime? created = null)
    {
        var lines = new List<string> { title };
        // With no date the Created line is left out. Create always passes one.
        if (created is { } saved)
        {
            lines.Add($"Created {saved:yyyy-MM-dd HH:mm}");
        }
        // GroupBy keeps the order in which each key first appears, so the order of the facts
        // decides the order of sections and items. Facts for the same section that are spread
        // apart are still merged into one section.
        foreach (var section in facts.GroupBy(f => f.Group))
        {
            lines.Add("");
            lines.Add(section.Key);
            foreach (var item in section.GroupBy(f => f.Item))
            {
                var indent = "  ";
                // Facts with an empty Item sit directly under the section at two spaces. A named
                // item gets its own heading, and its facts go at four spaces.
                if (item.Key.Length > 0)
                {
                    lines.Add("  " + item.Key);
                    indent = "    ";
                }
                lines.AddRange(item.Select(f => indent + f.Name + ": " + f.Value));
            }
        }
        // Lines end with the platform's newline here. The CSV uses CRLF whatever the platform.
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// A spreadsheet, one fact to a row under a Section, Item, Name, Value header.
    /// </summary>
    public static string ToCsv(IEnumerable<SystemFact> facts)
    {
        var csv = new StringBuilder("Section,Item,Name,Value\r\n");
        foreach (var fact in facts)
        {
            // An empty Item still writes an empty cell, so every row keeps four columns under the
            // header.
            csv.Append(Cell(fact.Group)).Append(',').Append(Cell(fact.Item)).Append(',')
               .Append(Cell(fact.Name)).Append(',').Append(Cell(fact.Value)).Append("\r\n");
        }
        return csv.ToString();
    }

    /// <summary>
    /// One field for the spreadsheet, escaped. Excel reads a cell that starts with =, +, -, @, a tab or a
    /// carriage return as a formula when the file is opened, so such a value gets a leading apostrophe.
    /// </summary>
    internal static string Cell(string value)
    {
        // The apostrophe goes on before the quoting check, so "=a,b" comes out as "'=a,b" in
        // quotes. A leading '-' is caught too, which turns "-5" into the text "'-5".
        if (value.Length > 0 && "=+-@\t\r".Contains(value[0]))
        {
            value = "'" + value;
        }
        // A field is quoted if it holds a comma, quote, CR or LF, or has leading or trailing
        // whitespace, and quotes inside it are doubled. Example: He said "hi" becomes "He said
        // ""hi""".
        return value.IndexOfAny([',', '"', '\r', '\n']) >= 0 || value != value.Trim()
            ? "\"" + value.Replace("\"", "\"\"") + "\""
            : value;
    }

    /// <summary>
    /// The page, with the theme's colours and face written into its style block and each area's facts set
    /// out as a table under the area's own heading. One nav link per heading; the page runs no script and
    /// loads nothing from anywhere.
    /// </summary>
    public static string ToHtml(IEnumerable<SystemFact> facts, string title, DateTime created,
                                ReportStyle style)
    {
        static string E(string? s) => WebUtility.HtmlEncode(s);

        // A colour goes in as #RRGGBB; anything else becomes inherit, so nothing else reaches the style block.
        static string Color(string m) => Regex.IsMatch(m, "^#[0-9A-Fa-f]{6}$") ? m : "inherit";
        // Ids come from the section's index rather than its name, so they are unique and need no
        // encoding. The nav links and section ids use the same index, so every link finds its
        // section.
        static string Anchor(int n) => $"s{n}";

        // A family name only ever goes in as letters, digits, spaces, commas and hyphens. Same job as
        // Color, pulling out anything else rather than encoding it.
        var font = new string([.. style.Font.Where(ch =>
            char.IsLetterOrDigit(ch) || ch is ' ' or ',' or '-')]);

        // The list is made once so the nav loop and the section loop walk the same groups in the
        // same order, and the facts are enumerated only once.
        var sections = facts.GroupBy(f => f.Group).ToList();
        var html = new StringBuilder();
        // The Content-Security-Policy allows nothing but inline styles, so the page runs no script
        // and fetches no resource even if markup slips into a value.
        html.Append("<!DOCTYPE html>\n<html lang=\"en\">\n<head>\n<meta charset=\"utf-8\">\n")
            .Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n")
            .Append("<meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; style-src 'unsafe-inline'\">\n")
            .Append("<title>").Append(E(title)).Append("</title>\n")
            .Append("<style>\n")
            .Append(":root{--bg:").Append(Color(style.Background)).Append(";--surface:").Append(Color(style.Surface))
            .Append(";--text:").Append(Color(style.Text)).Append(";--muted:").Append(Color(style.Muted))
            .Append(";--line:").Append(Color(style.Line)).Append(";--accent:").Append(Color(style.Accent))
            .Append(";--accent-text:").Append(Color(style.AccentText)).Append("}\n")
            .Append("*{box-sizing:border-box}\n")
            .Append("body{margin:0;background:var(--bg);color:var(--text);font:15px/1.5 ").Append(font)
            .Append(",'Segoe UI',system-ui,sans-serif}\n")
            .Append("main{max-width:960px;margin:0 auto;padding:32px 20px 48px}\n")
            .Append("header{border-bottom:3px solid var(--accent);padding-bottom:16px;margin-bottom:20px}\n")
            .Append("h1{font-size:28px;margin:0 0 4px}\n")
            .Append(".meta{color:var(--muted);margin:0}\n")
            .Append("nav{display:flex;flex-wrap:wrap;gap:8px;margin:0 0 24px}\n")
            .Append("nav a{color:var(--accent-text);text-decoration:none;border:1px solid var(--line);background:var(--surface);border-radius:999px;padding:4px 12px;font-size:13px}\n")
            .Append("section{background:var(--surface);border:1px solid var(--line);border-radius:10px;padding:18px 20px;margin:0 0 18px;break-inside:avoid}\n")
            .Append("h2{font-size:19px;margin:0 0 10px;color:var(--accent-text)}\n")
            .Append("h3{font-size:15px;margin:14px 0 4px}\n")
            .Append("table{width:100%;border-collapse:collapse}\n")
            .Append("th,td{text-align:left;vertical-align:top;padding:6px 0;border-top:1px solid var(--line)}\n")
            .Append("tr:first-child th,tr:first-child td{border-top:0}\n")
            .Append("th{font-weight:normal;color:var(--muted);width:34%;padding-right:16px}\n")
            .Append("td{word-break:break-word}\n")
            .Append("footer{color:var(--muted);font-size:13px;margin-top:28px}\n")
            .Append("@media print{nav{display:none}}\n")
            .Append("</style>\n</head>\n<body>\n<main>\n")
            .Append("<header>\n<h1>").Append(E(title)).Append("</h1>\n")
            .Append("<p class=\"meta\">Created ").Append(E(created.ToString("dddd, d MMMM yyyy, HH:mm"))).Append("</p>\n</header>\n");

        html.Append("<nav>");
        for (var i = 0; i < sections.Count; i++)
        {
            html.Append("<a href=\"#").Append(Anchor(i)).Append("\">").Append(E(sections[i].Key)).Append("</a>");
        }
        html.Append("</nav>\n");

        for (var i = 0; i < sections.Count; i++)
        {
            html.Append("<section id=\"").Append(Anchor(i)).Append("\">\n<h2>").Append(E(sections[i].Key)).Append("</h2>\n");
            foreach (var item in sections[i].GroupBy(f => f.Item))
            {
                if (item.Key.Length > 0)
                {
                    html.Append("<h3>").Append(E(item.Key)).Append("</h3>\n");
                }
                // Every item gets its own table, so the tr:first-child rule removes the top border
                // at the start of each one.
                html.Append("<table>\n");
                foreach (var fact in item)
                {
                    html.Append("<tr><th scope=\"row\">").Append(E(fact.Name)).Append("</th><td>")
                        .Append(E(fact.Value)).Append("</td></tr>\n");
                }
                html.Append("</table>\n");
            }
            html.Append("</section>\n");
        }

        html.Append("<footer>Made on this PC by QuameRa. It includes serial numbers and network ")
            .Append("addresses, so share it only with people you trust.</footer>\n")
            .Append("</main>\n</body>\n</html>\n");
        return html.ToString();
    }

    /// <summary>Time on in plain words: "3 days, 4 hours".</summary>
    public static string Uptime(TimeSpan span)
    {
        // The unit drops its "s" only at exactly 1, as in "1 hour" and "0 hours".
        static string Part(int n, string unit) => $"{n} {unit}{(n == 1 ? "" : "s")}";
        // Days are TotalDays cut to a whole number, and Hours is what is left within the last day.
        // Example: 76.5 hours gives "3 days, 4 hours", and minutes are dropped.
        if (span.TotalDays >= 1)
        {
            return Part((int)span.TotalDays, "day") + ", " + Part(span.Hours, "hour");
        }
        // Under an hour only minutes are shown and seconds are dropped, so 45 seconds gives "0
        // minutes". A negative span also gives "0 minutes" through Math.Max.
        return span.TotalHours >= 1
            ? Part(span.Hours, "hour") + ", " + Part(span.Minutes, "minute")
            : Part(Math.Max(0, span.Minutes), "minute");
    }
}
