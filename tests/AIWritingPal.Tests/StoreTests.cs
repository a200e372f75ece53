namespace AIWritingPal.Tests;

public class StoreTests
{
    [Fact]
    public void SavedDraftIsFoundBySearch()
    {
        using var store = Setup.NewStore();
        store.Save("a1", "Harbour notes", "{}", "The tide came in over the harbour wall.", 8, "en");
        var hit = Assert.Single(store.Search("tide came"));
        Assert.Equal("a1", hit.Row.Uid);
        Assert.Contains("\u0002tide came\u0003", hit.Snippet);
    }
}
