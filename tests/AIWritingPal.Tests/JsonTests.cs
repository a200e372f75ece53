/*
 * Checks that the Json readers give a default (0, false or null) for a value of the wrong kind
 * rather than converting it, and checks how a DocRow picks its displayed title.
 */
namespace AIWritingPal.Tests;

/// <summary>The JSON readers every message and reply go through, and a row's shown title.</summary>
public class JsonTests
{
    [Fact]
    public void ReadersTakeOnlyTheRightKinds()
    {
        var e = Setup.J("""{"n":3.9,"s":"3","t":true,"one":1,"f":"true","b":"aGk=","bad":"@@","nul":null,"arr":[1]}""");
        // 3.9 reads as 3; the string "3" and a missing key both read as 0.
        Assert.Equal((3, 0, 0), (Json.Int(e, "n"), Json.Int(e, "s"), Json.Int(e, "missing")));
        // Only a real JSON true counts; the number 1 and the string "true" are false.
        Assert.Equal((true, false, false), (Json.Flag(e, "t"), Json.Flag(e, "one"), Json.Flag(e, "f")));
        Assert.Equal("hi"u8.ToArray(), Json.Base64(e, "b"));
        Assert.Null(Json.Base64(e, "bad"));
        Assert.Null(Json.Obj(e, "nul"));
        // Obj also returns an array; only JSON null gives null.
        Assert.Equal(System.Text.Json.JsonValueKind.Array, Json.Obj(e, "arr")!.Value.ValueKind);
        // A root that is not an object yields null instead of throwing.
        Assert.Null(Json.Str(Setup.J("[1]"), "s"));
        Assert.Equal("[\"a\",\"b\"]", Json.Text(new[] { "a", "b" }));
        Assert.Equal("null", Json.Text(null));
    }

    [Fact]
    public void RowsAreNamedByTitleThenFirstSentenceThenNewDraft()
    {
        Assert.Equal("Plan", new DocRow { Title = "Plan", Excerpt = "x." }.DisplayTitle);
        // Leading spaces are trimmed, and the dot in "3.5" does not end the sentence because no
        // space follows it.
        Assert.Equal("Version 3.5 shipped.", new DocRow { Excerpt = "  Version 3.5 shipped. Next up" }.DisplayTitle);
        // The CJK full stop ends a sentence even with no space after it.
        Assert.Equal("今天很好。", new DocRow { Excerpt = "今天很好。明天见" }.DisplayTitle);
        Assert.Equal("New draft", new DocRow { Excerpt = "   " }.DisplayTitle);
        // 30 repeats make 90 characters with no sentence end. The result is cut to 40 characters
        // ("ab " 13 times, then "a") and given an ellipsis.
        var longOne = new DocRow { Excerpt = string.Concat(Enumerable.Repeat("ab ", 30)) }.FirstSentence;
        Assert.Equal(string.Concat(Enumerable.Repeat("ab ", 13)) + "a…", longOne);
    }
}
