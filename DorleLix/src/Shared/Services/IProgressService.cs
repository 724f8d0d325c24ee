/*
 * Publishes progress as an observable integer and a separate message stream, and an update can
 * carry an optional message.
 */
using System;

namespace DorleLix.Modules.Shared.Services
{
    public interface IProgressService
    {
        IObservable<int> Progress { get; }
        IObservable<string> Message { get; }

        void UpdateProgress(int progress);
        void UpdateProgress(int progress, string message);
    }
}
