/*
 * Keeps filters in the order they were added, together with an AggregationType fixed at
 * construction. Add and IEnumerable let callers fill it with collection-initializer syntax and
 * read the members back by enumeration.
 */
using System.Collections;
using System.Collections.Generic;

namespace Valtenia.Utility.Composition.Contracts.Communication.Messaging;

/// <summary>
/// Joins several filters with And or Or.
/// </summary>
public class FilterList : Filter, IEnumerable<Filter>
{
    private readonly List<Filter> _filters = new();

    public FilterList(FilterAggregationType aggregationType)
    {
        AggregationType = aggregationType;
    }

    public FilterAggregationType AggregationType { get; }

    public void Add(Filter filter) => _filters.Add(filter);

    public IEnumerator<Filter> GetEnumerator() => _filters.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
