using System;
using System.Linq;
using Xunit;

public class CollectionTests
{
    [Fact]
    public void DictionaryAddOverwritesAndDefaults()
    {
        var dict = new SConcurrentDictionary<string, int>();
        dict.Add("a", 1);
        dict.Add("a", 2);
        Assert.Equal(2, dict["a"]);
        Assert.Equal(9, dict.GetValueOrDefault("b", 9));
    }

    [Fact]
    public void BagAddsUniqueAndRemovesEveryCopy()
    {
        var bag = new SConcurrentBag<int>(new[] { 1, 2, 2, 3 });
        bag.AddUnique(3);
        bag.AddUnique(4);
        bag.Remove(2);
        Assert.Equal(new[] { 1, 3, 4 }, bag.OrderBy(x => x).ToArray());
        bag.Clear();
        Assert.True(bag.IsEmpty);
    }

    [Fact]
    public void QueueGetsAndRemovesByPosition()
    {
        var queue = new SConcurrentQueue<string>(new[] { "a", "b", "c" });
        Assert.Equal("b", queue.Get(1));
        queue.Remove(1);
        Assert.Equal(new[] { "a", "c" }, queue.ToArray());
        Assert.Throws<IndexOutOfRangeException>(() => queue.Get(5));
    }

    [Fact]
    public void RectOverlapAndCopy()
    {
        var rect = new Rect(2, 2, 3, 3);
        Assert.True(rect.Overlaps(new Rect(4, 4, 1, 1)));
        Assert.False(rect.Overlaps(new Rect(5, 2, 1, 1)));
        Assert.Equal(new Rect(2, 9, 3, 3), rect.Copy(y: 9));
    }
}
