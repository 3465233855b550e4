/*
 * Finds Quran verse and hadith references in free text with one regular expression, checks each
 * verse against its surah's verse count and each hadith number against 1, and returns the valid
 * ones in text order without duplicates. When none is valid, it returns the first fault found
 * instead. Parse drives the scan, and Verse and Hadith turn one match into a titled link or an
 * error message.
 */
using System.Text.RegularExpressions;

namespace QuranHover.Core;

internal static class LookupInput
{
    /// <summary>
    /// One verse count per surah, 114 in all, read at index surah minus one: surah 2 reads
    /// VerseCounts[1], which is 286.
    /// </summary>
    private static readonly int[] VerseCounts =
    [
        7, 286, 200, 176, 120, 165, 206, 75, 129, 109, 123, 111, 43, 52, 99, 128, 111, 110, 98, 135, 112, 78, 118, 64, 77, 227, 93, 88, 69, 60,
        34, 30, 73, 54, 45, 83, 182, 88, 75, 85, 54, 53, 89, 59, 37, 35, 38, 29, 18, 45, 60, 49, 62, 55, 78, 96, 29, 22, 24, 13,
        14, 11, 11, 18, 12, 12, 30, 52, 52, 44, 28, 28, 20, 56, 40, 31, 50, 40, 46, 42, 29, 19, 36, 25, 22, 17, 19, 26, 30, 20,
        15, 21, 11, 8, 8, 19, 5, 8, 8, 11, 11, 8, 3, 9, 5, 4, 7, 3, 6, 3, 5, 4, 5, 6,
    ];

    /// <summary>
    /// Each pattern becomes the named group book0, book1 and so on in Pattern, in this order, so
    /// Hadith maps the group that matched back to its entry by index; reordering entries keeps that
    /// mapping correct, since both come from this array.
    /// </summary>
    private static readonly (string Pattern, string Title, string Slug)[] Books =
    [
        ("bukhari", "Bukhari", "bukhari"),
        ("muslim", "Muslim", "muslim"),
        (@"abu\s*da(?:wu|woo|u)d", "Abu Dawud", "abudawud"),
        ("tirmidhi|tirmizi", "Tirmidhi", "tirmidhi"),
        ("nasa['’]?i", "Nasai", "nasai"),
        (@"ibn\s*maa?jah?", "Ibn Majah", "ibnmajah"),
    ];

    // A verse with an optional keyword and range end, or a book's name and a hadith number.
    private static readonly Regex Pattern = new(
        @"(?:\b(?<keyword>qur['’]?an|koran|surah?)\s*)?(?<![\d:])(?<surah>\d{1,6})\s*:\s*(?<verse>\d{1,6})(?:\s*[-–]\s*(?<end>\d{1,6}))?(?![\d:])|\b(?:"
        + string.Join("|", Books.Select((book, index) => $"(?<book{index}>{book.Pattern})")) + @")\s*(?:#|no\.?)?\s*(?<number>\d{1,6})(?!\d)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static LookupResult Parse(string text, LookupSource source)
    {
        var references = new List<Reference>();
        string? error = null;
        // Other scripts' digits, such as Arabic-Indic ones, read as their ASCII values.
        var digits = new string(text.Select(c => char.IsDigit(c) ? (char)('0' + (int)char.GetNumericValue(c)) : c).ToArray());
        // The regex runs on the converted copy, so every digit it matches is ASCII and int.Parse
        // in Number accepts it; with at most six digits per group, the value always fits in an
        // int.
        foreach (Match match in Pattern.Matches(digits))
        {
            // On screen a bare 2:255 is more likely a clock or a score than a verse.
            if (match.Groups["surah"].Success && !match.Groups["keyword"].Success && source == LookupSource.Screen) continue;
            var (reference, fault) = match.Groups["surah"].Success ? Verse(match) : Hadith(match);
            // A faulty match never stops the scan; only the first fault is kept, and it is shown
            // only if nothing valid turned up, so Quran 115:1 then Bukhari 0 reports the surah.
            if (reference == null) error ??= fault;
            else if (!references.Contains(reference)) references.Add(reference);
        }
        // References keep first-seen order, and a repeated one is dropped by the records' value
        // equality on title and address.
        return new LookupResult(references, references.Count > 0 ? null : error ?? "No reference found. Enter one such as Quran 2:255 or Bukhari 1.");
    }

    private static (Reference?, string?) Verse(Match match)
    {
        int surah = Number(match, "surah"), verse = Number(match, "verse");
        // Checked before VerseCounts is indexed, since any surah outside 1 to 114 would fall
        // outside the table.
        if (surah is < 1 or > 114) return (null, $"There is no surah {surah}: surahs run from 1 to 114.");
        var count = VerseCounts[surah - 1];
        var end = match.Groups["end"].Success ? Number(match, "end") : verse;
        // Verse 0 and a verse or range end past the count share one message: 2:300 has no end, so
        // end is 300, which is above 286.
        if (verse < 1 || end > count) return (null, $"Surah {surah} has {count} verses.");
        if (end < verse) return (null, $"The range {surah}:{verse}-{end} ends before it starts.");
        // A range end that was written stays in the title and address even when it equals the
        // start, so 2:255-255 keeps the form 255-255.
        var verses = match.Groups["end"].Success ? $"{verse}-{end}" : $"{verse}";
        return (new Reference($"Quran {surah}:{verses}", $"https://quran.com/{surah}/{verses}"), null);
    }

    private static (Reference?, string?) Hadith(Match match)
    {
        // Exactly one book group succeeds whenever the surah group failed, because only the hadith
        // side of the pattern can have matched, so First always finds it.
        var book = Books[Enumerable.Range(0, Books.Length).First(index => match.Groups[$"book{index}"].Success)];
        var number = Number(match, "number");
        return number < 1
            ? (null, $"{book.Title} numbers start at 1.")
            : (new Reference($"{book.Title} {number}", $"https://sunnah.com/{book.Slug}:{number}"), null);
    }

    private static int Number(Match match, string group) => int.Parse(match.Groups[group].Value);
}
