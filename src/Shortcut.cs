/*
 * Key combinations the app can register as its global lookup shortcut.
 */
namespace QuranHover;

internal enum Shortcut { AltShiftQ, ControlShiftQ }
