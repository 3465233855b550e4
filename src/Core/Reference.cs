/*
 * Values shared by parsing and display: where the text came from, one found reference, and a parse
 * outcome.
 */
namespace QuranHover.Core;

internal enum LookupSource { Typed, Selection, Screen }

internal sealed record Reference(string Title, string Address);

internal sealed record LookupResult(IReadOnlyList<Reference> References, string? Error)
{
    public bool IsValid => References.Count > 0;
}
