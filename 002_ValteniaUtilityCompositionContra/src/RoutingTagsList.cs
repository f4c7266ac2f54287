/*
 * List of RoutingTags treated as alternatives, with an order-independent combined hash and text
 * renderings that join the entries with "or".
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valtenia.Utility.Composition.Contracts.Communication.Messaging;

public class RoutingTagsList : List<RoutingTags>
{
    public static RoutingTagsList LocationAwareDefault { get; } = [RoutingTags.LocationAwareDefault];

    public int GetValueHash()
    {
        // The entry hashes are XORed together from 0. Order doesn't matter, an empty list gives 0,
        // and two entries with equal contents cancel each other out.
        var hash = 0;

        foreach (var rt in this)
        {
            hash ^= rt.GetValueHash();
        }

        return hash;
    }

    public override string ToString()
    {
        return string.Join(" or" + Environment.NewLine, this.Select(rt => rt.ToString()));
    }

    /// <summary>
    /// Empty entries are skipped. Several remaining entries are joined with " OR ", with multi-tag
    /// ones in parentheses; for example, [{a:1, b:2}, {c:3}] gives "(a:1 AND b:2) OR c:3". If none
    /// remain, the result is an empty string.
    /// </summary>
    public string ToVidiCoreResourceTag()
    {
        var nonEmpty = this.Where(rt => rt.Count > 0);

        if (nonEmpty.Count() == 1)
        {
            return nonEmpty.First().ToVidiCoreResourceTag();
        }
        else
        {
            return string.Join(" OR ", nonEmpty.Select(rt =>
                                                           rt.Count > 1 ? "(" + rt.ToVidiCoreResourceTag() + ")" : rt.ToVidiCoreResourceTag()));
        }
    }
}
