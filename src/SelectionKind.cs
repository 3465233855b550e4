/*
 * Outcomes of reading a selection: usable text, a protected field, or nothing.
 */
namespace QuranHover;

internal enum SelectionKind { Text, Protected, Unavailable }
