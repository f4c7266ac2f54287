/*
 * Key-ordered set of routing tag key/value pairs, with a content hash and two text renderings. As
 * a SortedDictionary, it enumerates by key order, not insertion order, and so do the hash and both
 * strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Valtenia.Utility.Composition.Contracts.Communication.Messaging;

public class RoutingTags : SortedDictionary<string, string>
{
    /// <summary>
    /// Single shared mutable instance holding one "location" key with an empty value; every user
    /// sees any change made to it.
    /// </summary>
    public static RoutingTags LocationAwareDefault { get; } = new RoutingTags { { MessageBusExtensions.Location, string.Empty } };

    /// <summary>
    /// Starts from a fixed seed and, for each "key_value" string, reads an int from the first four
    /// bytes of its MD5 digest in platform byte order, then folds it into the running value. Equal
    /// tag contents give equal hashes.
    /// </summary>
    public int GetValueHash()
    {
        var hash = 1009;
        foreach (var rt in this)
        {
            var rthash = BitConverter.ToInt32(MD5.HashData(Encoding.UTF8.GetBytes(rt.Key + "_" + rt.Value)), 0);
            hash = (hash * 9176) + rthash;
        }
        return hash;
    }

    public override string ToString()
    {
        // For example, {site: a, zone: b} renders as: site: "a" and zone: "b".
        return string.Join(" and ", this.Select(rt => rt.Key + ": \"" + rt.Value + "\""));
    }

    public string ToVidiCoreResourceTag()
    {
        // For example, {site: a, zone: b} gives "site:a AND zone:b"; an empty instance gives an
        // empty string.
        return string.Join(" AND ", this.Select(rt => rt.Key + ":" + rt.Value));
    }
}
