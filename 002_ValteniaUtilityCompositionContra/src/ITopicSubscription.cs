/*
 * Disposable handle for a running subscription: stop, suspend or resume processing, and observe
 * failures through ProcessingFailed.
 */
using System;

namespace Valtenia.Utility.Composition.Contracts.Communication.Messaging
{
    public interface ITopicSubscription : IDisposable
    {
        void StopProcessing();

        void SuspendProcessing();

        void ResumeProcessing();

        event EventHandler<ProcessingFailedEventArgs> ProcessingFailed;
    }
}
