using System;

namespace AIWritingPal;

/// <summary>One row of the palette or a menu: an id, its label and its shortcut.</summary>
public sealed class Cmd
{
    public string Id { get; init; } = "";
    public string Label { get; init; } = "";
    /// <summary>Other words the palette matches the command by.</summary>
    public string? Alt { get; init; }
    /// <summary>The shortcut as "mod+shift+s"; "mod" shows as Ctrl.</summary>
    public string? Keys { get; init; }
    /// <summary>When set, shown instead of decoding <see cref="Keys"/>.</summary>
    public string? KeysText { get; init; }
    public bool Hint { get; init; }
    public string[]? Locales { get; init; }

    /// <summary>The shortcut as shown: Ctrl, Alt, Shift first, the key itself last.</summary>
    public string KeysDisplay
    {
        get
        {
            // Wins even when empty.
            if (KeysText is { } text)
                return text;
            if (string.IsNullOrEmpty(Keys))
                return "";
            // "mod+shift+s" becomes "Ctrl+Shift+S". Modifiers always come out as Ctrl, Alt, Shift,
            // whatever their input order. "ctrl" counts the same as "mod", and unknown modifiers
            // are dropped.
            var parts = Keys.Split('+');
            var key = parts[^1];
            var mods = parts[..^1];
            var sb = new System.Text.StringBuilder();
            if (Array.Exists(mods, m => m is "mod" or "ctrl"))
                sb.Append("Ctrl+");
            if (Array.Exists(mods, m => m is "alt"))
                sb.Append("Alt+");
            if (Array.Exists(mods, m => m is "shift"))
                sb.Append("Shift+");
            return sb.ToString() + key switch
            {
                "enter" => "Enter",
                "esc" => "Esc",
                _ => key.Length == 1 ? key.ToUpperInvariant() : char.ToUpperInvariant(key[0]) + key[1..],
            };
        }
    }
}

/// <summary>The command ids each surface lists, one array per surface.</summary>
public sealed class Surfaces
{
    /// <summary>
    /// Empty by default, so a surface nobody fills lists nothing instead of being null.
    /// </summary>
    public string[] File = [];
    public string[] Format = [];
    public string[] Pencil = [];
    public string[] Write = [];
    public string[] View = [];
    public string[] Help = [];
    public string[] Title = [];
    public string[] Share = [];
    public string[] More = [];
    public string[] Palette = [];
    public string[] Keys = [];
    public string[] Context = [];
}
