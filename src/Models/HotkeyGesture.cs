/*
 * Models a shortcut as modifier flags plus one VirtualKey and converts it to and from text such as
 * "Ctrl+Shift+V". ToDisplayString writes the modifiers in the order Ctrl, Alt, Shift, Win and then
 * the key. TryParse accepts the parts in any order and case. Equality and hashing compare all five
 * fields, so gestures compare by value.
 */
using Windows.System;

namespace WelriDor.Models;

public sealed class HotkeyGesture : IEquatable<HotkeyGesture>
{
    public bool Ctrl { get; init; }

    public bool Alt { get; init; }

    public bool Shift { get; init; }

    public bool Win { get; init; }

    public VirtualKey Key { get; init; }

    public bool HasModifier => Ctrl || Alt || Shift || Win;

    /// <summary>
    /// True only for a bare Win+V with no other modifier.
    /// </summary>
    public bool IsWinV => Win && !Ctrl && !Alt && !Shift && Key == VirtualKey.V;

    public string ToDisplayString()
    {
        var parts = new List<string>(4);
        if (Ctrl)
            parts.Add("Ctrl");

        if (Alt)
            parts.Add("Alt");

        if (Shift)
            parts.Add("Shift");

        if (Win)
            parts.Add("Win");

        parts.Add(KeyToLabel(Key));
        return string.Join("+", parts);
    }

    public static bool TryParse(string? text, out HotkeyGesture? gesture)
    {
        gesture = null;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        // Trimming and dropping empty parts turns " ctrl + alt + k " into ctrl, alt, k. Fewer than
        // two tokens cannot hold both a modifier and a key.
        var tokens = text.Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length < 2)
            return false;

        bool ctrl = false, alt = false, shift = false, win = false;
        VirtualKey? key = null;

        foreach (var token in tokens)
        {
            // Repeated modifiers do no harm. Any other token is read as the key, and a later one
            // overwrites an earlier one, so "Ctrl+A+B" gives Ctrl+B.
            switch (token.ToLowerInvariant())
            {
                case "ctrl":
                case "control":
                    ctrl = true;
                    break;
                case "alt":
                    alt = true;
                    break;
                case "shift":
                    shift = true;
                    break;
                case "win":
                case "windows":
                case "cmd":
                    win = true;
                    break;
                default:
                    if (!TryParseKey(token, out var parsedKey))
                        return false;

                    key = parsedKey;
                    break;
            }
        }

        // "A+B" passes the token count but fails here, because no modifier was set.
        if (key is null || (!ctrl && !alt && !shift && !win))
            return false;

        gesture = new HotkeyGesture
        {
            Ctrl = ctrl,
            Alt = alt,
            Shift = shift,
            Win = win,
            Key = key.Value,
        };

        return true;
    }

    public bool Equals(HotkeyGesture? other)
    {
        if (other is null)
            return false;

        return Ctrl == other.Ctrl
            && Alt == other.Alt
            && Shift == other.Shift
            && Win == other.Win
            && Key == other.Key;
    }

    public override bool Equals(object? obj) => Equals(obj as HotkeyGesture);

    public override int GetHashCode() => HashCode.Combine(Ctrl, Alt, Shift, Win, Key);

    public override string ToString() => ToDisplayString();

    /// <summary>
    /// Digits show as "0"–"9" instead of their enum names, which TryParseKey reads back. Other keys
    /// use the VirtualKey name, such as "F5".
    /// </summary>
    private static string KeyToLabel(VirtualKey key) => key switch
    {
        VirtualKey.Number0 => "0",
        VirtualKey.Number1 => "1",
        VirtualKey.Number2 => "2",
        VirtualKey.Number3 => "3",
        VirtualKey.Number4 => "4",
        VirtualKey.Number5 => "5",
        VirtualKey.Number6 => "6",
        VirtualKey.Number7 => "7",
        VirtualKey.Number8 => "8",
        VirtualKey.Number9 => "9",
        _ => key.ToString(),
    };

    private static bool TryParseKey(string part, out VirtualKey key)
    {
        // Windows key codes for A–Z and 0–9 equal their uppercase ASCII codes, so "k" becomes 'K'
        // (75), which is VirtualKey.K.
        if (part.Length == 1)
        {
            var ch = char.ToUpperInvariant(part[0]);
            if (ch >= 'A' && ch <= 'Z')
            {
                key = (VirtualKey)ch;
                return true;
            }

            if (ch >= '0' && ch <= '9')
            {
                key = (VirtualKey)ch;
                return true;
            }
        }

        // Longer names such as "F5" fall back to a case-insensitive enum name match.
        return Enum.TryParse(part, true, out key);
    }
}
