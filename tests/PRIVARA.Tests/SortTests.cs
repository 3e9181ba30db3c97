using PRIVARA.Core;

namespace PRIVARA.Tests;

// SpanSort orders the audit grid, the report rows and the trade legs; on net48 it runs over Polyfill's span of a List.
public class SortTests
{
	[Fact]
	public void SortOrdersListsOfEveryLength()
	{
		// A fixed seed makes every run sort the same lists.
		var random = new Random(7);
		foreach (int length in new[] { 3, 5, 8, 40, 1000 })
		{
			var list = Enumerable.Range(0, length).Select(_ => random.Next(100)).ToList();
			SpanSort.Sort(list);
			Assert.Equal(list.OrderBy(x => x), list);
		}
	}

	[Fact]
	public void StableSortKeepsTheOrderOfEqualKeys()
	{
		// Only 7 keys among 200 items, so the original index must survive among the many equals.
		var list = Enumerable.Range(0, 200).Select(i => (Key: i % 7, Index: i)).ToList();
		list.StableSort((a, b) => a.Key.CompareTo(b.Key));
		Assert.Equal(list.OrderBy(x => x.Key).ThenBy(x => x.Index), list);
	}
}
