/*
 * Data-contract base for bus messages. It holds identifiers, retry count, priority, routing
 * information and publish time, each serialized as a data member. ToString prints six of these
 * properties, one "Name: value" line each.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.Serialization;

namespace Valtenia.Utility.Composition.Contracts.Communication.Messaging;

[ExcludeFromCodeCoverage]
[DataContract(Namespace = "")]
public abstract class MessageBase
{
    [DataMember]
    public Guid MessageId { get; set; }

    [DataMember]
    public Guid MessageCorrelationId { get; set; }

    [DataMember]
    public int RetryCount { get; set; }
    
    [DataMember]
    public byte Priority { get; set; }

    [Obsolete("Use RoutingTags instead.")]
    [DataMember]
    public string RoutingLocation { get; set; }
    
    [DataMember]
    public RoutingTags? RoutingTags { get; set; }

    /// <summary>
    /// Because EmitDefaultValue is false, an unset (default) DateTime is left out of the serialized
    /// form.
    /// </summary>
    [DataMember(EmitDefaultValue = false)]
    public DateTime PublishTime { get; set; }

    public override string ToString()
    {
        var properties = new Dictionary<string, object>
        {
            { nameof(MessageId), MessageId },
            { nameof(MessageCorrelationId), MessageCorrelationId },
            { nameof(RetryCount), RetryCount },
            { nameof(Priority), Priority },
            #pragma warning disable CS0618 // Type or member is obsolete
            { nameof(RoutingLocation), RoutingLocation },
            #pragma warning restore CS0618 // Type or member is obsolete
            { nameof(PublishTime), PublishTime }
        };

        // Builds the text by repeated concatenation. For example, RetryCount 2 yields "RetryCount:
        // 2" followed by Environment.NewLine, so the result ends with a newline.
        return properties.Aggregate(string.Empty, (current, property) => current + $"{property.Key}: {property.Value}{Environment.NewLine}");
    }
}
