/*
 * Extension methods that turn exchange and queue names, optional converters and routing
 * information into the descriptions and settings the bus consumes. Publish overloads wrap the
 * exchange name and converters in a TopicDescription and hand it to IMessageBus.Publish.
 * AddSubscription overloads build a SubscriptionIdentity from the exchange and queue names, build
 * SubscriptionSettings, and register both with the callback through messageBus.BusManager. The
 * location form appends the location to the queue name and ANDs a "location" header equality into
 * the filter. Routing tags append a hash of the tags to the queue name, and
 * GetRoutingTagsAwareFilters turns them into per-tag header filters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using JetBrains.Annotations;

namespace Valtenia.Utility.Composition.Contracts.Communication.Messaging;

public static class MessageBusExtensions
{
    /// <summary>
    /// Header name the location filter compares against; also the only key in
    /// RoutingTags.LocationAwareDefault.
    /// </summary>
    public const string Location = "location";
    /// <summary>
    /// Prepended to each routing tag key to form the header name a tag filter compares. For
    /// example, tag key "site" becomes header "rt_site".
    /// </summary>
    public const string RoutingTagPrefix = "rt_";

    /// <summary>
    /// Fire-and-forget publish that passes null as the converter of the TopicDescription.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public static void Publish<TRequestMessage>(this IMessageBus messageBus, string exchangeName, TRequestMessage message)
        where TRequestMessage : MessageBase, new()
    {
        messageBus.Publish(new TopicDescription<TRequestMessage>(exchangeName, null), message);
    }

    /// <summary>
    /// Fire-and-forget publish that carries the given converter in the TopicDescription.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public static void Publish<TRequestMessage>(this IMessageBus messageBus, string exchangeName, TRequestMessage message, IMessageConverter<TRequestMessage> converter)
        where TRequestMessage : MessageBase, new()
    {
        messageBus.Publish(new TopicDescription<TRequestMessage>(exchangeName, converter), message);
    }

    /// <summary>
    /// Request/reply publish with both converters null; returns the IReply the bus gives back for
    /// the reply type.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public static IReply<TReplyMessage> Publish<TRequestMessage, TReplyMessage>(this IMessageBus messageBus, string exchangeName, TRequestMessage message)
        where TRequestMessage : MessageBase, new()
        where TReplyMessage : MessageBase, new()
    {
        return messageBus.Publish<TRequestMessage, TReplyMessage>(new TopicDescription<TRequestMessage, TReplyMessage>(exchangeName, null, null), message);
    }

    /// <summary>
    /// Request/reply publish that carries separate request and reply converters in the
    /// TopicDescription.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public static IReply<TReplyMessage> Publish<TRequestMessage, TReplyMessage>(this IMessageBus messageBus, string exchangeName, TRequestMessage message,
                                                                                IMessageConverter<TRequestMessage> requestConverter,
                                                                                IMessageConverter<TReplyMessage> replyConverter)
        where TRequestMessage : MessageBase, new()
        where TReplyMessage : MessageBase, new()
    {
        return messageBus.Publish<TRequestMessage, TReplyMessage>(new TopicDescription<TRequestMessage, TReplyMessage>(exchangeName, requestConverter, replyConverter), message);
    }

    /// <summary>
    /// Subscribes by exchange and queue name. The queue name is used as given, with no routing
    /// suffix, and a null requeueDelay becomes TimeSpan.Zero.
    /// </summary>
    [PublicAPI]
    public static ITopicSubscription AddSubscription<TRequestMessage>(this IMessageBus messageBus,
                                                                      string exchangeName,
                                                                      string queueName,
                                                                      Action<IEvent<TRequestMessage>> callback,
                                                                      Filter? filter = null,
                                                                      TimeSpan? requeueDelay = null,
                                                                      bool isTemporary = false,
                                                                      int? maxMessageCount = null)
        where TRequestMessage : MessageBase, new()
    {
        var identifier = new SubscriptionIdentity(exchangeName, queueName);
        // The optional arguments are copied into a new settings object. No converter is set here,
        // so the converter properties keep their defaults.
        var settings = new SubscriptionSettings<TRequestMessage>
                       {
                           Filter = filter,
                           RequeueDelay = requeueDelay ?? TimeSpan.Zero,
                           IsTemporary = isTemporary,
                           MaxMessageCount = maxMessageCount
                       };
        // The bus manager performs the registration and supplies the ITopicSubscription that is
        // returned.
        return messageBus.BusManager.AddSubscription(identifier, settings, callback);
    }

    /// <summary>
    /// Obsolete with error set to true, so any call fails to compile. The body appends ":location"
    /// to the queue name and ANDs a location header equality into the filter.
    /// </summary>
    [PublicAPI]
    [Obsolete("The routingLocation feature is obsolete. Please use the generalized subscription using routingTags.", true)]
    public static ITopicSubscription AddSubscription<TRequestMessage>(this IMessageBus messageBus,
                                                                      string exchangeName,
                                                                      string queueName,
                                                                      string routingLocation,
                                                                      Action<IEvent<TRequestMessage>> callback,
                                                                      Filter? filter = null,
                                                                      TimeSpan? requeueDelay = null,
                                                                      bool isTemporary = false,
                                                                      int? maxMessageCount = null)
        where TRequestMessage : MessageBase, new()
    {
        // An empty or whitespace location leaves the queue name unchanged; for example, "orders"
        // with " " stays "orders".
        var identifier = new SubscriptionIdentity(exchangeName, GetLocationAwareQueueName(queueName, routingLocation));
        
        // GetLocationAwareFilter returns a non-null filter here even when filter is null, because
        // the location equality is always built.
        var settings = new SubscriptionSettings<TRequestMessage>
                       {
                           Filter = GetLocationAwareFilter(routingLocation, filter),
                           RequeueDelay = requeueDelay ?? TimeSpan.Zero,
                           IsTemporary = isTemporary,
                           MaxMessageCount = maxMessageCount
                       };

        return messageBus.BusManager.AddSubscription(identifier, settings, callback);
    }

    /// <summary>
    /// Works like the exchange-name overload, but takes the exchange name and request converter
    /// from the TopicDescription.
    /// </summary>
    public static ITopicSubscription AddSubscription<TRequestMessage>(this IMessageBus messageBus,
                                                                      TopicDescription<TRequestMessage> topicDescription,
                                                                      string queueName,
                                                                      Action<IEvent<TRequestMessage>> callback,
                                                                      Filter? filter = null,
                                                                      TimeSpan? requeueDelay = null,
                                                                      bool isTemporary = false,
                                                                      int? maxMessageCount = null)
        where TRequestMessage : MessageBase, new()
    {
        var identifier = new SubscriptionIdentity(topicDescription.ExchangeName, queueName);
        // The topic's request converter is copied into the settings, so the subscription carries
        // it.
        var settings = new SubscriptionSettings<TRequestMessage>
                       {
                           RequestMessageConverter = topicDescription.RequestConverter,
                           Filter = filter,
                           RequeueDelay = requeueDelay ?? TimeSpan.Zero,
                           IsTemporary = isTemporary,
                           MaxMessageCount = maxMessageCount
                       };
        return messageBus.BusManager.AddSubscription(identifier, settings, callback);
    }

    /// <summary>
    /// Compile-time-error overload that combines the TopicDescription form with the location queue
    /// suffix and location filter.
    /// </summary>
    [Obsolete("The routingLocation feature is obsolete. Please use the generalized subscription using routingTags.", true)]
    public static ITopicSubscription AddSubscription<TRequestMessage>(this IMessageBus messageBus,
                                                                      TopicDescription<TRequestMessage> topicDescription,
                                                                      string queueName,
                                                                      string routingLocation,
                                                                      Action<IEvent<TRequestMessage>> callback,
                                                                      Filter? filter = null,
                                                                      TimeSpan? requeueDelay = null,
                                                                      bool isTemporary = false,
                                                                      int? maxMessageCount = null)
        where TRequestMessage : MessageBase, new()
    {
        var identifier = new SubscriptionIdentity(topicDescription.ExchangeName, GetLocationAwareQueueName(queueName, routingLocation));
        var settings = new SubscriptionSettings<TRequestMessage>
                       {
                           RequestMessageConverter = topicDescription.RequestConverter,
                           Filter = GetLocationAwareFilter(routingLocation, filter),
                           RequeueDelay = requeueDelay ?? TimeSpan.Zero,
                           IsTemporary = isTemporary,
                           MaxMessageCount = maxMessageCount
                       };

        return messageBus.BusManager.AddSubscription(identifier, settings, callback);
    }

    /// <summary>
    /// Takes a prepared settings object. Only the queue name is derived here, with a hash suffix
    /// from settings.RoutingTagsList; the settings, including Filter, are registered without
    /// modification.
    /// </summary>
    [PublicAPI]
    public static ITopicSubscription AddSubscription<TRequestMessage>(this IMessageBus messageBus,
                                                                      TopicDescription<TRequestMessage> topicDescription,
                                                                      string queueName,
                                                                      SubscriptionSettings<TRequestMessage> settings,
                                                                      Action<IEvent<TRequestMessage>> callback)
        where TRequestMessage : MessageBase, new()
    {
        // Two calls with the same base queue name and equal tag contents produce the same queue
        // name, because the suffix depends only on tag keys and values.
        var identifier = new SubscriptionIdentity(topicDescription.ExchangeName, GetRoutingTagsAwareQueueName(queueName, settings.RoutingTagsList));

        return messageBus.BusManager.AddSubscription(identifier, settings, callback);
    }

    /// <summary>
    /// Compile-time-error overload. Unlike the other location overloads, it writes the combined
    /// location filter back into the passed settings before registering them.
    /// </summary>
    [PublicAPI]
    [Obsolete("The routingLocation feature is obsolete. Please use the generalized subscription using routingTags.", true)]
    public static ITopicSubscription AddSubscription<TRequestMessage>(this IMessageBus messageBus,
                                                                      TopicDescription<TRequestMessage> topicDescription,
                                                                      string queueName,
                                                                      string routingLocation,
                                                                      SubscriptionSettings<TRequestMessage> settings,
                                                                      Action<IEvent<TRequestMessage>> callback)
        where TRequestMessage : MessageBase, new()
    {
        var identifier = new SubscriptionIdentity(topicDescription.ExchangeName, GetLocationAwareQueueName(queueName, routingLocation));
        // Any existing settings.Filter becomes the first member of the And list, so it is kept
        // rather than replaced.
        settings.Filter = GetLocationAwareFilter(routingLocation, settings.Filter);

        return messageBus.BusManager.AddSubscription(identifier, settings, callback);
    }

    /// <summary>
    /// Request/reply subscription by exchange and queue name. The callback receives an IEvent typed
    /// with both messages, and no converters are set.
    /// </summary>
    [PublicAPI]
    public static ITopicSubscription AddSubscription<TRequestMessage, TReplyMessage>(this IMessageBus messageBus,
                                                                                     string exchangeName,
                                                                                     string queueName,
                                                                                     Action<IEvent<TRequestMessage, TReplyMessage>> callback,
                                                                                     Filter? filter = null,
                                                                                     TimeSpan? requeueDelay = null,
                                                                                     bool isTemporary = false,
                                                                                     int? maxMessageCount = null)
        where TRequestMessage : MessageBase, new()
        where TReplyMessage : MessageBase, new()
    {
        var identifier = new SubscriptionIdentity(exchangeName, queueName);
        var settings = new SubscriptionSettings<TRequestMessage, TReplyMessage>
                       {
                           Filter = filter,
                           RequeueDelay = requeueDelay ?? TimeSpan.Zero,
                           IsTemporary = isTemporary,
                           MaxMessageCount = maxMessageCount
                       };
        return messageBus.BusManager.AddSubscription(identifier, settings, callback);
    }

    /// <summary>
    /// Compile-time-error request/reply overload that uses the location suffix and location filter.
    /// </summary>
    [PublicAPI]
    [Obsolete("The routingLocation feature is obsolete. Please use the generalized subscription using routingTags.", true)]
    public static ITopicSubscription AddSubscription<TRequestMessage, TReplyMessage>(this IMessageBus messageBus,
                                                                                     string exchangeName,
                                                                                     string queueName,
                                                                                     string routingLocation,
                                                                                     Action<IEvent<TRequestMessage, TReplyMessage>> callback,
                                                                                     Filter? filter = null,
                                                                                     TimeSpan? requeueDelay = null,
                                                                                     bool isTemporary = false,
                                                                                     int? maxMessageCount = null)
        where TRequestMessage : MessageBase, new()
        where TReplyMessage : MessageBase, new()
    {
        var identifier = new SubscriptionIdentity(exchangeName, GetLocationAwareQueueName(queueName, routingLocation));
        var settings = new SubscriptionSettings<TRequestMessage, TReplyMessage>
                       {
                           Filter = GetLocationAwareFilter(routingLocation, filter),
                           RequeueDelay = requeueDelay ?? TimeSpan.Zero,
                           IsTemporary = isTemporary,
                           MaxMessageCount = maxMessageCount
                       };
        return messageBus.BusManager.AddSubscription(identifier, settings, callback);
    }

    /// <summary>
    /// Request/reply subscription from a TopicDescription. Both its request and reply converters
    /// are copied into the settings.
    /// </summary>
    public static ITopicSubscription AddSubscription<TRequestMessage, TReplyMessage>(this IMessageBus messageBus,
                                                                                     TopicDescription<TRequestMessage, TReplyMessage> topicDescription,
                                                                                     string queueName,
                                                                                     Action<IEvent<TRequestMessage, TReplyMessage>> callback,
                                                                                     Filter? filter = null,
                                                                                     TimeSpan? requeueDelay = null,
                                                                                     bool isTemporary = false,
                                                                                     int? maxMessageCount = null)
        where TRequestMessage : MessageBase, new()
        where TReplyMessage : MessageBase, new()
    {
        var identifier = new SubscriptionIdentity(topicDescription.ExchangeName, queueName);
        var settings = new SubscriptionSettings<TRequestMessage, TReplyMessage>
                       {
                           RequestMessageConverter = topicDescription.RequestConverter,
                           ReplyMessageConverter = topicDescription.ReplyConverter,
                           Filter = filter,
                           RequeueDelay = requeueDelay ?? TimeSpan.Zero,
                           IsTemporary = isTemporary,
                           MaxMessageCount = maxMessageCount
                       };
        return messageBus.BusManager.AddSubscription(identifier, settings, callback);
    }

    /// <summary>
    /// Request/reply subscription scoped by routing tags. The queue name gets the tag hash suffix
    /// and the tag list is stored in the settings, while the filter is stored as given and is not
    /// combined with tag filters here.
    /// </summary>
    public static ITopicSubscription AddSubscription<TRequestMessage, TReplyMessage>(this IMessageBus messageBus,
                                                                                     TopicDescription<TRequestMessage, TReplyMessage> topicDescription,
                                                                                     string queueName,
                                                                                     RoutingTagsList routingTagList,
                                                                                    Action<IEvent<TRequestMessage, TReplyMessage>> callback,
                                                                                     Filter? filter = null,
                                                                                     TimeSpan? requeueDelay = null,
                                                                                     bool isTemporary = false,
                                                                                     int? maxMessageCount = null)
        where TRequestMessage : MessageBase, new()
        where TReplyMessage : MessageBase, new()
    {
        // An empty list, or LocationAwareDefault, keeps the plain queue name;
        // GetRoutingTagsAwareQueueName decides the exact cases.
        var identifier = new SubscriptionIdentity(topicDescription.ExchangeName, GetRoutingTagsAwareQueueName(queueName, routingTagList));
        // Compared with the plain TopicDescription overload, the only extra setting is
        // RoutingTagsList.
        var settings = new SubscriptionSettings<TRequestMessage, TReplyMessage>
                    {
                        RequestMessageConverter = topicDescription.RequestConverter,
                        ReplyMessageConverter = topicDescription.ReplyConverter,
                        Filter = filter,
                        RequeueDelay = requeueDelay ?? TimeSpan.Zero,
                        IsTemporary = isTemporary,
                        MaxMessageCount = maxMessageCount,
                        RoutingTagsList = routingTagList
                    };
        
        return messageBus.BusManager.AddSubscription(identifier, settings, callback);
    }

    /// <summary>
    /// Compile-time-error request/reply overload from a TopicDescription, using the location suffix
    /// and location filter.
    /// </summary>
    [PublicAPI]
    [Obsolete("The routingLocation feature is obsolete. Please use the generalized subscription using routingTags.", true)]
    public static ITopicSubscription AddSubscription<TRequestMessage, TReplyMessage>(this IMessageBus messageBus,
                                                                                     TopicDescription<TRequestMessage, TReplyMessage> topicDescription,
                                                                                     string queueName,
                                                                                     string routingLocation,
                                                                                     Action<IEvent<TRequestMessage, TReplyMessage>> callback,
                                                                                     Filter? filter = null,
                                                                                     TimeSpan? requeueDelay = null,
                                                                                     bool isTemporary = false,
                                                                                     int? maxMessageCount = null)
        where TRequestMessage : MessageBase, new()
        where TReplyMessage : MessageBase, new()
    {
        var identifier = new SubscriptionIdentity(topicDescription.ExchangeName, GetLocationAwareQueueName(queueName, routingLocation));
        var settings = new SubscriptionSettings<TRequestMessage, TReplyMessage>
                       {
                           RequestMessageConverter = topicDescription.RequestConverter,
                           ReplyMessageConverter = topicDescription.ReplyConverter,
                           Filter = GetLocationAwareFilter(routingLocation, filter),
                           RequeueDelay = requeueDelay ?? TimeSpan.Zero,
                           IsTemporary = isTemporary,
                           MaxMessageCount = maxMessageCount
                       };
        return messageBus.BusManager.AddSubscription(identifier, settings, callback);
    }

    /// <summary>
    /// Appends ":" and the location to the queue name. For example, "orders" with "eu" gives
    /// "orders:eu", while a null, empty or whitespace location leaves "orders".
    /// </summary>
    [Obsolete("The location awareness feature is obsolete. Use the generalized method GetRoutingTagsAwareQueueName instead.")]
    public static string GetLocationAwareQueueName(string baseQueueName, string? routingLocation)
    {
        if (!string.IsNullOrWhiteSpace(routingLocation))
        {
            // The location is appended untrimmed, so " eu" yields "orders: eu".
            return baseQueueName + ":" + routingLocation;
        }
        
        return baseQueueName;
    }

    /// <summary>
    /// Builds an Equals comparison on the "location" header. A null or whitespace location is
    /// compared against the empty string, so the result is never null even though the return type
    /// allows it.
    /// </summary>
    [Obsolete("The location awareness feature is obsolete. Use the generalized method GetRoutingTagsAwareFilter instead.")]
    public static Filter? GetLocationAwareFilter(string routingLocation,
                                                 Filter? filter)
    {
        var locationFilter = new FilterOperation
                             {
                                 HeaderName = Location,
                                 Type = FilterOperationType.Equals,
                                 ParameterValue = string.IsNullOrWhiteSpace(routingLocation) ? string.Empty : routingLocation
                             };
        
        // With a caller filter, both conditions must hold: they go into an And list with the
        // caller's filter first.
        if (filter != null)
        {
            var filterList = new FilterList(FilterAggregationType.And);

            filterList.Add(filter);
            filterList.Add(locationFilter);
            
            return filterList;
        }

        // Without a caller filter, the location equality alone is returned.
        return locationFilter;
    }

    /// <summary>
    /// Appends ":" and RoutingTagsList.GetValueHash to the queue name. For example, [{site: "a"}]
    /// on "orders" gives "orders:" followed by the hash, which can be negative and so carry a minus
    /// sign.
    /// </summary>
    public static string GetRoutingTagsAwareQueueName(this string baseQueueName, RoutingTagsList? routingTagsList)
    {
        // Add the routing tag hash to the queue name, except if there is only one routing tag and it is empty.
        if (routingTagsList is not null && routingTagsList.Count > 0 && !routingTagsList.TrueForAll(rtl => rtl.Count == 0) &&
            !(routingTagsList.Count == 1 && routingTagsList[0].Count == 1 && routingTagsList[0].Values.All(rt => string.IsNullOrEmpty(rt))))
        {
            // Reached, for example, by [{location: "eu"}] or by a single entry holding two tags.
            // [{location: ""}], which is LocationAwareDefault, does not reach here because only
            // the lone tag's value is tested for emptiness, not its key.
            return baseQueueName + $":{routingTagsList.GetValueHash()}";
        }
        
        // A null or empty list, all-empty entries, or a lone tag with an empty value keep the base
        // name, so such subscriptions share the queue name of an untagged one.
        return baseQueueName;
    }

    /// <summary>
    /// Turns each RoutingTags into one filter, in list order: an And list of "rt_"-prefixed header
    /// equalities with the caller's filter appended. For example, [{site: "a", zone: "b"}] with
    /// filter F gives [And(rt_site == "a", rt_zone == "b", F)]. Entries can be null when filter is
    /// null.
    /// </summary>
    public static IList<Filter?> GetRoutingTagsAwareFilters(RoutingTagsList? routingTagsList, Filter? filter)
    {
        if (routingTagsList is null || routingTagsList.Count == 0)
        {
            // A missing or empty tag list yields a one-element list holding the caller's filter,
            // which may itself be null.
            return [filter];
        }

        // Keys in all entries are checked before any filter is built, so one bad key anywhere
        // fails the whole call.
        if (routingTagsList.Exists(rtl => rtl.Any(rt => string.IsNullOrWhiteSpace(rt.Key))))
        {
            throw new NotSupportedException("Routing tag key must not be null or whitespace.");
        }

        var filters = new List<Filter?>();

        foreach (var routingTags in routingTagsList)
        {
            // Equalities are added in key order, because RoutingTags is a SortedDictionary.
            var filterList = new FilterList(FilterAggregationType.And);

            foreach (var rt in routingTags)
            {
                // The tag value is compared exactly as stored; an empty value becomes an equality
                // with the empty string.
                var filterHeader = new FilterOperation
                {
                    HeaderName = $"{RoutingTagPrefix}{rt.Key}",
                    Type = FilterOperationType.Equals,
                    ParameterValue = rt.Value
                };
            
                filterList.Add(filterHeader);
            }

            // matching all routing tags is not sufficient if a filter is also specified, in that case the filter also needs to be passed.
            if (!filterList.Any())
            {
                // An empty RoutingTags contributes just the caller's filter, possibly null, so
                // that entry places no tag condition.
                filters.Add(filter);
            }
            else
            {
                // The caller's filter is appended last in each entry's And list, so it is repeated
                // in every entry rather than applied once.
                if (filter is not null) filterList.Add(filter);
                filters.Add(filterList);
            }
        }

        // Returns one entry per RoutingTags; this method does not decide how the entries are
        // combined.
        return filters;
    }
}
