/*
 * Identifies a subscription in one of two forms: a set of exchange names bound to a queue, or a
 * single destination name. Each constructor validates its input and fills only the fields of its
 * form, leaving the others empty, and IsDestination tells the forms apart. Equality and hashing
 * treat exchange names as a set, so identities listing the same names in another order compare
 * equal and hash alike.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valtenia.Utility.Composition.Contracts.Communication.Messaging
{
    public sealed class SubscriptionIdentity
    {
        [Obsolete("Use ExchangeNames property instead since a subscription identity can contain multiple exchanges.")]
        public string ExchangeName => ExchangeNames.Any() ? ExchangeNames.First() : string.Empty;

        /// <summary>
        /// Only the destination constructor sets DestinationName, so this is true exactly for
        /// identities built from a destination name.
        /// </summary>
        public bool IsDestination => !string.IsNullOrEmpty(DestinationName);

        public ICollection<string> ExchangeNames { get; } = new List<string>();

        public string QueueName { get; } = string.Empty;

        public string DestinationName { get; } = string.Empty;

        /// <summary>
        /// The null check runs first and throws ArgumentNullException; an empty collection or any
        /// null or empty name then throws ArgumentException; only after both does the queue name
        /// get checked.
        /// </summary>
        public SubscriptionIdentity(ICollection<string> exchangeNames, string queueName)
        {
            if (exchangeNames == null)
            {
                throw new ArgumentNullException(nameof(exchangeNames),
                    "Collection of exchanges is either null, empty or contains a null or empty name.");
            }

            if (exchangeNames.Count == 0 || exchangeNames.Any(string.IsNullOrEmpty))
            {
                throw new ArgumentException(
                    "Collection of exchange names is empty or contains a null or empty name.",
                    nameof(exchangeNames));
            }

            if (string.IsNullOrEmpty(queueName))
            {
                throw new ArgumentNullException(nameof(queueName));
            }

            // The caller's collection reference is stored as given, replacing the default empty
            // list.
            ExchangeNames = exchangeNames;
            QueueName = queueName;
        }

        /// <summary>
        /// A null or empty single name is wrapped into a one-item list, so it fails the name check
        /// with ArgumentException, not ArgumentNullException.
        /// </summary>
        public SubscriptionIdentity(string exchangeName, string queueName)
            : this(new List<string> { exchangeName }, queueName)
        {
        }

        /// <summary>
        /// Leaves ExchangeNames as an empty list and QueueName empty, so queue-form and
        /// destination-form identities never compare equal.
        /// </summary>
        public SubscriptionIdentity(string destinationName)
        {
            if (string.IsNullOrEmpty(destinationName))
            {
                throw new ArgumentNullException(nameof(destinationName));
            }

            DestinationName = destinationName;
        }

        public override string ToString()
            => IsDestination ? DestinationName : $"Exchanges: {string.Join(", ", ExchangeNames)}, Queue: {QueueName}";
       
        /// <summary>
        /// Sorting both name collections into sets ignores order and duplicates: exchanges ["b",
        /// "a", "a"] equal ["a", "b"] when the queue and destination names also match.
        /// </summary>
        private bool Equals(SubscriptionIdentity other) 
            => new SortedSet<string>(ExchangeNames).SequenceEqual(new SortedSet<string>(other.ExchangeNames))
                      && string.Equals(QueueName, other.QueueName)
                      && string.Equals(DestinationName, other.DestinationName);
       
        public override bool Equals(object obj)
        {
            return obj is SubscriptionIdentity identity && Equals(identity);
        }

        /// <summary>
        /// Hashes the same sorted set Equals compares, so equal identities get equal hashes
        /// regardless of name order or duplicates.
        /// </summary>
        public override int GetHashCode()
        {
            var hash = new HashCode();
            foreach (var exchangeName in new SortedSet<string>(ExchangeNames))
            {
                hash.Add(exchangeName);
            }

            hash.Add(QueueName);
            hash.Add(DestinationName);
            return hash.ToHashCode();
        }
    }
}
