/*
 * Sets up a headers exchange with four bound queues on the local broker and fills them with
 * messages. One of those queues dead-letters through a fanout exchange into a fifth queue. Both
 * tests then run Program.Main and check the outcome through the management API. Every name carries
 * the per-instance _id, so DisposeAsync can find and delete this test's objects, including the
 * ones the migrator creates. The first test checks renaming, binding keys and message headers; the
 * second checks that an attached consumer stops the run with nothing changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EasyNetQ.Management.Client;
using EasyNetQ.Management.Client.Model;
using RabbitMQ.Client;
using Valtenia.Utility.Composition.Contracts.Communication.Messaging;
using Xunit;

namespace ResourceTagMigration.Tests;

/// <summary>
/// Runs the migrator as the program does, against the local broker that start-broker.sh starts.
/// The migrator takes every Agent. queue on the broker, so these tests run one after another.
/// </summary>
public class MigrationTests : IAsyncLifetime
{
    private const string Vhost = "/";
    private readonly ManagementClient _client = new(new Uri("http://localhost:15672"), "guest", "guest");
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own eight-character suffix
    /// and its own set of names.
    /// </summary>
    private readonly string _id = Guid.NewGuid().ToString("N")[..8];

    private string Exchange => $"Test{_id}.Headers";
    /// <summary>
    /// Local's suffix matches its binding's location, Mismatched's suffix differs from its binding,
    /// Global has no suffix and Other lacks the Agent. prefix; the first test shows only Local is
    /// renamed.
    /// </summary>
    private string Local => $"Agent.Local{_id}:site1";
    private string LocalDeadLetters => $"Agent.Local{_id}:site1_dead";
    private string DeadLetters => $"Dead{_id}";
    private string Global => $"Agent.Global{_id}";
    private string Mismatched => $"Agent.Mismatched{_id}:site2";
    private string Other => $"Other{_id}:site1";

    public async Task InitializeAsync()
    {
        await _client.CreateExchangeAsync(Vhost, Exchange, new ExchangeInfo("headers", false, true, false));
        await _client.CreateExchangeAsync(Vhost, LocalDeadLetters, new ExchangeInfo("fanout", false, true, false));
        await _client.CreateQueueAsync(Vhost, DeadLetters, new QueueInfo(false, true));
        await _client.CreateQueueBindingAsync(Vhost, LocalDeadLetters, DeadLetters, new BindingInfo(""));
        // Local is declared here with its dead-letter argument, and the loop below skips declaring
        // it again.
        await _client.CreateQueueAsync(Vhost, Local, new QueueInfo(false, true, new Dictionary<string, object> { ["x-dead-letter-exchange"] = LocalDeadLetters }));
        foreach (var (queue, location) in new[] { (Local, "site1"), (Global, "site9"), (Mismatched, "site1"), (Other, "site1") })
        {
            if (queue != Local) await _client.CreateQueueAsync(Vhost, queue, new QueueInfo(false, true));
            await _client.CreateQueueBindingAsync(Vhost, Exchange, queue, new BindingInfo("", new Dictionary<string, object> { ["location"] = location }));
        }
        // The default exchange routes by queue name, so each message lands only in the named queue
        // whatever the headers bindings say. That puts two messages each in Local and Global and
        // one each in Mismatched and Other.
        foreach (var (queue, payload, encoding) in new[] { (Local, "text", PayloadEncoding.String), (Local, "/wABAg==", PayloadEncoding.Base64), (Global, "text", PayloadEncoding.String), (Global, "/wABAg==", PayloadEncoding.Base64), (Mismatched, "text", PayloadEncoding.String), (Other, "text", PayloadEncoding.String) })
        {
            // Every message says location=site1, even those in Global, whose binding says site9;
            // only the header's name is expected to change.
            var properties = new Dictionary<string, object> { ["headers"] = new Dictionary<string, object> { ["location"] = "site1", ["kind"] = "job" } };
            await _client.PublishAsync(Vhost, "amq.default", new PublishInfo(queue, payload, encoding, properties));
        }
    }

    public async Task DisposeAsync()
    {
        foreach (var queue in (await _client.GetQueuesAsync()).Where(q => q.Name.Contains(_id)))
            await _client.DeleteQueueAsync(queue);
        foreach (var exchange in (await _client.GetExchangesAsync()).Where(e => e.Name.Contains(_id)))
            await _client.DeleteExchangeAsync(exchange);
        _client.Dispose();
    }

    [Fact]
    public async Task AgentQueuesMoveFromLocationToRoutingTags()
    {
        await Program.Main([]);

        // The expected name is built from the queue name without its :site1 suffix, through the
        // library's routing-tags naming.
        var migrated = $"Agent.Local{_id}".GetRoutingTagsAwareQueueName(new RoutingTagsList { new RoutingTags { { "location", "site1" } } });
        var queues = (await _client.GetQueuesAsync()).Where(q => q.Name.Contains(_id)).ToDictionary(q => q.Name);
        Assert.Equal(new[] { migrated, DeadLetters, Global, Mismatched, Other }.Order(), queues.Keys.Order());
        // The new dead-letter exchange is named after the migrated queue with _dead, replaces
        // LocalDeadLetters and still feeds DeadLetters.
        Assert.Equal(migrated + "_dead", queues[migrated].Arguments["x-dead-letter-exchange"]?.ToString());
        var exchanges = (await _client.GetExchangesAsync()).Select(e => e.Name).Where(n => n.Contains(_id));
        Assert.Equal(new[] { Exchange, migrated + "_dead" }.Order(), exchanges.Order());
        Assert.Single(await _client.GetBindingsWithSourceAsync(Vhost, migrated + "_dead"), b => b.Destination == DeadLetters);

        // Local's and Global's binding and message keys become rt_location, while Mismatched and
        // Other keep location; the counts show no message was lost or duplicated.
        foreach (var (queue, key, count) in new[] { (migrated, "rt_location", 2), (Global, "rt_location", 2), (Mismatched, "location", 1), (Other, "location", 1) })
        {
            var binding = Assert.Single(await _client.GetBindingsForQueueAsync(queues[queue]), b => b.Source == Exchange);
            Assert.Equal([key], binding.Arguments!.Keys);
            var messages = await Peek(queue);
            Assert.Equal(count, messages.Count);
            // Headers are joined in descending key order, so the location key precedes kind, e.g.
            // rt_location=site1 kind=job.
            Assert.All(messages, headers => Assert.Equal($"{key}=site1 kind=job", string.Join(" ", headers.OrderByDescending(h => h.Key).Select(h => $"{h.Key}={h.Value}"))));
        }
        foreach (var queue in new[] { migrated, Global })
        {
            // Reading as base64 with AckRequeueTrue compares the exact bytes of both payloads and
            // returns the messages to the queue.
            var payloads = await _client.GetMessagesFromQueueAsync(Vhost, queue, new GetMessagesFromQueueInfo(10, AckMode.AckRequeueTrue, "base64"));
            Assert.Equal(new[] { "/wABAg==", "dGV4dA==" }, payloads.Select(m => m.Payload).Order());
        }
    }

    [Fact]
    public async Task AConsumerOnAnAgentQueueAbortsTheRunUntouched()
    {
        await using var connection = await new ConnectionFactory { HostName = "localhost" }.CreateConnectionAsync();
        await using var channel = await connection.CreateChannelAsync();
        // The loop polls the management API, up to 100 times at 100 ms apart, until it lists the
        // consumer.
        await channel.BasicConsumeAsync(Mismatched, false, new RabbitMQ.Client.Events.AsyncEventingBasicConsumer(channel));
        for (var waited = 0; !(await _client.GetConsumersAsync()).Any(c => c.Queue.Name == Mismatched) && waited < 100; waited++)
            await Task.Delay(100);
        var before = await Topology();

        // The consumer sits on Mismatched, which the first test shows is left unchanged, yet the
        // run throws and the topology and Local's two messages stay as they were.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Program.Main([]));

        Assert.Equal(before, await Topology());
        Assert.Equal(2, (await Peek(Local)).Count);
    }

    /// <summary>
    /// Requeues what it reads, so repeated calls see the same messages; it reads at most 10 and
    /// returns each message's headers.
    /// </summary>
    private async Task<List<IDictionary<string, object>>> Peek(string queue) =>
        (await _client.GetMessagesFromQueueAsync(Vhost, queue, new GetMessagesFromQueueInfo(10, AckMode.AckRequeueTrue, "auto")))
        .Select(m => (IDictionary<string, object>)m.Properties["headers"]!).ToList();

    /// <summary>
    /// Flattens queue names, exchange names and bindings (written source&gt;destination:argument
    /// keys) into one sorted string, so a single equality compares the whole topology.
    /// </summary>
    private async Task<string> Topology()
    {
        var queues = (await _client.GetQueuesAsync()).Select(q => q.Name);
        var exchanges = (await _client.GetExchangesAsync()).Select(e => e.Name);
        var bindings = (await _client.GetBindingsAsync()).Select(b => $"{b.Source}>{b.Destination}:{string.Join(",", b.Arguments?.Keys ?? [])}");
        return string.Join("\n", queues.Concat(exchanges).Concat(bindings).Where(n => n.Contains(_id)).Order());
    }
}
