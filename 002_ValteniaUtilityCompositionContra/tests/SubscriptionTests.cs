/*
 * Checks SubscriptionIdentity equality and argument checks. It then calls the AddSubscription and
 * Publish extension methods on DispatchProxy recorders that take the place of a caller's bus and
 * bus manager. The recorders log every call with its arguments into one shared list, which the
 * tests read back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Valtenia.Utility.Composition.Contracts.Communication.Messaging;
using Xunit;

namespace Valtenia.Utility.Composition.Contracts.Tests;

public class SubscriptionTests
{
    [Fact]
    public void IdentityEqualityIgnoresExchangeOrderAndDuplicates()
    {
        // Exchange names compare as a set: order and repeats don't matter, and equal identities
        // give equal hash codes, but the queue name must match.
        var ab = new SubscriptionIdentity(["a", "b"], "q");
        Assert.Equal(ab, new SubscriptionIdentity(["b", "a", "a"], "q"));
        Assert.Equal(ab.GetHashCode(), new SubscriptionIdentity(["b", "a", "a"], "q").GetHashCode());
        Assert.NotEqual(ab, new SubscriptionIdentity(["a", "b"], "r"));
        // One exchange name differs from a list of two, but equals a one-element list of itself.
        Assert.NotEqual(new SubscriptionIdentity("a", "q"), ab);
        Assert.Equal(new SubscriptionIdentity(["a"], "q"), new SubscriptionIdentity("a", "q"));
    }

    [Fact]
    public void IdentityRefusesMissingNames()
    {
        // Assert.Throws requires the exact type, so these lines pin which cases throw
        // ArgumentException and which its ArgumentNullException subclass: empty queue names get
        // the latter, an empty exchange list or name the former.
        Assert.Throws<ArgumentNullException>(() => new SubscriptionIdentity((ICollection<string>)null!, "q"));
        Assert.Throws<ArgumentException>(() => new SubscriptionIdentity(new List<string>(), "q"));
        Assert.Throws<ArgumentException>(() => new SubscriptionIdentity("", "q"));
        Assert.Throws<ArgumentNullException>(() => new SubscriptionIdentity("a", ""));
        Assert.Throws<ArgumentNullException>(() => new SubscriptionIdentity(""));
    }

    [Fact]
    public void AddSubscriptionHandsIdentityAndSettingsToTheBusManager()
    {
        var (bus, calls) = Recorder.Bus();
        var tags = new RoutingTagsList { new RoutingTags { { "location", "site1" } } };
        var requestConverter = DispatchProxy.Create<IMessageConverter<Request>, Recorder>();
        var replyConverter = DispatchProxy.Create<IMessageConverter<EmptyReplyMessage>, Recorder>();
        var topic = new TopicDescription<Request, EmptyReplyMessage>("ex", requestConverter, replyConverter);
        var filter = new FilterOperation();

        // The extension reads the bus's BusManager and makes a single AddSubscription call on it,
        // whose identity's queue name carries the tags' hash.
        bus.AddSubscription(topic, "q", tags, _ => { }, filter, TimeSpan.FromSeconds(3), true, 5);

        var (method, args) = Assert.Single(calls);
        Assert.Equal(nameof(IMessageBusManager.AddSubscription), method);
        Assert.Equal(new SubscriptionIdentity("ex", "q".GetRoutingTagsAwareQueueName(tags)), args[0]);
        var settings = Assert.IsType<SubscriptionSettings<Request, EmptyReplyMessage>>(args[1]);
        // Each positional argument reaches its settings property unchanged: filter, requeue delay,
        // temporary flag, maximum message count and tag list.
        Assert.Equal((filter, TimeSpan.FromSeconds(3), true, 5, tags),
            (settings.Filter, settings.RequeueDelay, settings.IsTemporary, settings.MaxMessageCount, settings.RoutingTagsList));
        Assert.Same(requestConverter, settings.RequestMessageConverter);
        Assert.Same(replyConverter, settings.ReplyMessageConverter);
    }

    [Fact]
    public void PublishHandsTheTopicToTheBus()
    {
        var (bus, calls) = Recorder.Bus();
        var message = new Request();

        bus.Publish("ex", message);

        var (method, args) = Assert.Single(calls);
        Assert.Equal(nameof(IMessageBus.Publish), method);
        // Publish wraps the exchange name in a TopicDescription of the message type before calling
        // the bus.
        Assert.Equal("ex", Assert.IsType<TopicDescription<Request>>(args[0]).ExchangeName);
        Assert.Same(message, args[1]);
    }

    public class Request : MessageBase
    {
    }

    /// <summary>
    /// A bus and bus manager, as a caller of the library supplies them, that record every call.
    /// </summary>
    public class Recorder : DispatchProxy
    {
        /// <summary>
        /// Both proxies append to the same list, so bus and manager calls share one order; only the
        /// bus proxy gets _manager.
        /// </summary>
        private List<(string, object?[])> _calls = null!;
        private IMessageBusManager _manager = null!;

        public static (IMessageBus, List<(string Method, object?[] Args)>) Bus()
        {
            var calls = new List<(string, object?[])>();
            var manager = Create<IMessageBusManager, Recorder>();
            ((Recorder)(object)manager)._calls = calls;
            var bus = Create<IMessageBus, Recorder>();
            ((Recorder)(object)bus)._calls = calls;
            ((Recorder)(object)bus)._manager = manager;
            return (bus, calls);
        }

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            // The BusManager getter returns the manager proxy unrecorded, so only the manager's
            // call shows up; every other call is logged and returns null.
            if (targetMethod!.Name == "get_" + nameof(IMessageBus.BusManager)) return _manager;
            _calls.Add((targetMethod.Name, args!));
            return null;
        }
    }
}
