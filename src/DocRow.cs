using System.Globalization;

namespace AIWritingPal;

/// <summary>One document row as the index shows it.</summary>
public sealed partial class DocRow
{
    public string Uid { get; init; } = "";
    public string Title { get; set; } = "";
    public string Excerpt { get; set; } = "";
    public int Words { get; set; }
    public string? Lang { get; set; }
    public bool Pinned { get; set; }
    public double CreatedAt { get; set; }
    public double UpdatedAt { get; set; }
    public double? DeletedAt { get; set; }
    /// <summary>Where the row sits among the other pinned docs (bigger = earlier); see
    /// <see cref="PinOrder"/>.</summary>
    public long PinKey { get; set; }
    public bool Archived { get; set; }
    /// <summary>The folder this doc sits in.</summary>
    public string? Folder { get; set; }
    /// <summary>The doc's slot among its folder's own docs.</summary>
    public long FolderKey { get; set; }

    /// <summary>The real title if there is one, else the first sentence of the excerpt, else
    /// the new-draft label.</summary>
    public string DisplayTitle => Title.Length > 0 ? Title
        : FirstSentence.Length > 0 ? FirstSentence : L10n.T("editor.new");

    /// <summary>The excerpt's first sentence, cut to 40 text elements with an ellipsis when
    /// it runs longer.</summary>
    public string FirstSentence
    {
        get
        {
            // Surrounding whitespace is trimmed, so an excerpt that is only whitespace gives "".
            var t = Excerpt.Trim();
            if (t.Length == 0) return "";
            int end = t.Length;
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                // Full-width marks and ASCII ! and ? always end the sentence. A '.' ends it only
                // before whitespace or at the end, so "3.5" keeps going. The mark itself is kept.
                if ("。！？!?".Contains(c) || (c == '.' && (i + 1 == t.Length || char.IsWhiteSpace(t[i + 1]))))
                { end = i + 1; break; }
            }
            var s = t[..end];
            var info = new StringInfo(s);
            // Lengths are counted in text elements so emoji and combining marks are never split.
            // For example, a 50-element sentence becomes its first 40 elements, trimmed, plus "…".
            return info.LengthInTextElements <= 40 ? s : info.SubstringByTextElements(0, 40).Trim() + "…";
        }
    }
}
