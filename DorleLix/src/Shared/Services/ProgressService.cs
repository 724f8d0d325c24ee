using System;
using System.Reactive.Subjects;

namespace DorleLix.Modules.Shared.Services
{
    /// <summary>
    /// Progresso do trabalho em andamento, compartilhado pelas janelas.
    /// </summary>
    public class ProgressService : IProgressService
    {
        /// <summary>
        /// Progress replays its last value to a new subscriber. Message replays nothing, so a view
        /// keeps its own default text until the first message arrives.
        /// </summary>
        private readonly BehaviorSubject<int> _progress = new(0);
        private readonly Subject<string> _message = new();

        public IObservable<int> Progress => _progress;
        public IObservable<string> Message => _message;

        public void UpdateProgress(int progress)
        {
            _progress.OnNext(progress);
        }

        public void UpdateProgress(int progress, string message)
        {
            // The message goes first, so the bar never shows with the previous job's text.
            _message.OnNext(message);
            _progress.OnNext(progress);
        }
    }
}
