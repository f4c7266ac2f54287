/*
 * Checks, on tag lists built by Tags, the routing-tags queue name, the filters made per tag set,
 * the obsolete location helpers and the ToVidiCoreResourceTag text.
 */
using System;
using System.Linq;
using Valtenia.Utility.Composition.Contracts.Communication.Messaging;
using Xunit;

namespace Valtenia.Utility.Composition.Contracts.Tests;

public class RoutingTagsTests
{
    /// <summary>
    /// Each inner array becomes one RoutingTags with keys added in array order; an empty array
    /// gives an empty set, and no arguments give an empty list.
    /// </summary>
    private static RoutingTagsList Tags(params (string Key, string Value)[][] sets)
    {
        var list = new RoutingTagsList();
        list.AddRange(sets.Select(set =>
        {
            var tags = new RoutingTags();
            foreach (var (key, value) in set) tags.Add(key, value);
            return tags;
        }));
        return list;
    }

    [Fact]
    public void QueueNameGetsTheListHashOnlyWhenAnyTagIsSet()
    {
        var site = Tags([("location", "site1")]);
        // A list holding any tag appends a colon and the list's value hash; a different value
        // gives a different name.
        Assert.Equal($"q:{site.GetValueHash()}", "q".GetRoutingTagsAwareQueueName(site));
        Assert.NotEqual("q".GetRoutingTagsAwareQueueName(site), "q".GetRoutingTagsAwareQueueName(Tags([("location", "site2")])));

        // A null list, an empty list, a list of empty sets and LocationAwareDefault all leave the
        // name unchanged.
        Assert.Equal("q", "q".GetRoutingTagsAwareQueueName(null));
        Assert.Equal("q", "q".GetRoutingTagsAwareQueueName(Tags()));
        Assert.Equal("q", "q".GetRoutingTagsAwareQueueName(Tags([], [])));
        Assert.Equal("q", "q".GetRoutingTagsAwareQueueName(RoutingTagsList.LocationAwareDefault));
    }

    [Fact]
    public void FiltersAreOneAndListPerTagSetWithTheCallersFilter()
    {
        var callers = new FilterOperation { HeaderName = "kind", Type = FilterOperationType.Equals, ParameterValue = "x" };

        var filters = MessageBusExtensions.GetRoutingTagsAwareFilters(Tags([("location", "a"), ("line", "1")], [("location", "b")]), callers);

        Assert.Equal(2, filters.Count);
        var first = Assert.IsType<FilterList>(filters[0]);
        Assert.Equal(FilterAggregationType.And, first.AggregationType);
        var operations = first.Take(2).Cast<FilterOperation>().ToList();
        // Location was added first, yet the headers come out in key order, each prefixed with rt_.
        Assert.Equal(["rt_line", "rt_location"], operations.Select(o => o.HeaderName));
        Assert.Equal(["1", "a"], operations.Select(o => o.ParameterValue));
        Assert.All(operations, o => Assert.Equal(FilterOperationType.Equals, o.Type));
        // Each set becomes its own And list, with the caller's filter appended last.
        Assert.Same(callers, first.Last());
        var second = ((FilterList)filters[1]!).ToList();
        Assert.Equal(2, second.Count);
        Assert.Equal("b", ((FilterOperation)second[0]).ParameterValue);
        Assert.Same(callers, second[1]);
    }

    [Fact]
    public void FiltersWithoutTagSetsAreTheCallersAndBlankKeysAreRefused()
    {
        var callers = new FilterOperation();
        // Without tag sets the caller's filter is returned itself, not wrapped in a list.
        Assert.Same(callers, Assert.Single(MessageBusExtensions.GetRoutingTagsAwareFilters(null, callers)));
        Assert.Same(callers, Assert.Single(MessageBusExtensions.GetRoutingTagsAwareFilters(Tags([]), callers)));

        // One blank key throws even when the set before it is valid.
        Assert.Throws<NotSupportedException>(() => MessageBusExtensions.GetRoutingTagsAwareFilters(Tags([("location", "a")], [(" ", "b")]), callers));
    }

#pragma warning disable CS0618 // the location helpers are obsolete but still served
    [Fact]
    public void LocationFilterAndQueueName()
    {
        // The obsolete helper appends the raw location rather than a hash, and a blank location
        // leaves the name alone.
        Assert.Equal("q:site1", MessageBusExtensions.GetLocationAwareQueueName("q", "site1"));
        Assert.Equal("q", MessageBusExtensions.GetLocationAwareQueueName("q", "  "));

        // With no caller filter, the location test is returned alone, its blank value turned into
        // an empty string.
        var alone = Assert.IsType<FilterOperation>(MessageBusExtensions.GetLocationAwareFilter(" ", null));
        Assert.Equal(("location", ""), (alone.HeaderName, alone.ParameterValue));

        var callers = new FilterOperation();
        var joined = Assert.IsType<FilterList>(MessageBusExtensions.GetLocationAwareFilter("site1", callers));
        Assert.Equal(FilterAggregationType.And, joined.AggregationType);
        // Here the caller's filter comes first and the location test last, the reverse of the
        // routing-tags filters.
        Assert.Same(callers, joined.First());
        Assert.Equal("site1", ((FilterOperation)joined.Last()).ParameterValue);
    }
#pragma warning restore CS0618

    [Fact]
    public void VidiCoreResourceTagJoinsSetsWithOrAndTagsWithAnd()
    {
        // Tags in a set join with AND in key order, and sets join with OR. A set of two or more
        // tags is parenthesised, and empty sets are skipped, down to an empty string.
        Assert.Equal("line:1 AND location:a", Tags([("location", "a"), ("line", "1")]).ToVidiCoreResourceTag());
        Assert.Equal("(line:1 AND location:a) OR location:b",
            Tags([("location", "a"), ("line", "1")], [], [("location", "b")]).ToVidiCoreResourceTag());
        Assert.Equal("", Tags([], []).ToVidiCoreResourceTag());
    }
}
