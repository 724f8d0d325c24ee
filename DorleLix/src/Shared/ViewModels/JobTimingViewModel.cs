using System;
using System.Diagnostics;
using System.Reactive.Linq;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace DorleLix.Modules.Shared.ViewModels
{
    /// <summary>
    /// Times a job on the machine: the elapsed time against the artwork's estimate, paused while
    /// the machine holds. Progress (0–100) is estimated from the two and reported through
    /// <see cref="ProgressChanged"/> once a second while the job runs.
    /// </summary>
    public class JobTimingViewModel : ViewModelBase
    {
        private readonly Stopwatch _stopwatch = new();
        private IDisposable? _ticker;
        // Set by ArmMachineTrackedJob: timing starts when the machine reports it is running.
        private bool _armed;
        private bool _tracking;
        private bool _machineRunning;

        public event Action<int>? ProgressChanged;

        [Reactive] public TimeSpan? EstimatedDuration { get; private set; }
        [Reactive] public TimeSpan Elapsed { get; private set; }
        [Reactive] public bool IsRunning { get; private set; }
        [Reactive] public bool IsCompleted { get; private set; }

        public void SetEstimatedDuration(TimeSpan? estimate) => EstimatedDuration = estimate;

        /// <summary>The artwork changed: a previous job's time is cleared.</summary>
        public void ResetForArtwork()
        {
            if (IsRunning || _armed)
                return;
            _stopwatch.Reset();
            Elapsed = TimeSpan.Zero;
            IsCompleted = false;
        }

        public void StartNewJob()
        {
            _armed = false;
            _tracking = false;
            _stopwatch.Reset();
            Elapsed = TimeSpan.Zero;
            IsCompleted = false;
            StartOrResume();
        }

        /// <summary>A streamed send: the machine runs the lines as they arrive, so timing starts now.</summary>
        public void StartStreamingJob() => StartNewJob();

        /// <summary>The file is on the machine: timing starts when the machine reports Run.</summary>
        public void ArmMachineTrackedJob()
        {
            _stopwatch.Reset();
            Elapsed = TimeSpan.Zero;
            IsCompleted = false;
            _armed = true;
            _tracking = false;
        }

        /// <summary>Follows the machine's state for a job started with <see cref="ArmMachineTrackedJob"/>.
        /// A preview run (frame) is not timed.</summary>
        public void UpdateFromMachineState(bool isRunning, bool isHeld, bool isReady, bool isFaulted, bool isPreviewJob)
        {
            if (isPreviewJob && !_tracking)
                return;

            if (isRunning)
            {
                if (_armed)
                {
                    StartNewJob();
                    _tracking = true;
                }
                else if (_tracking && !IsRunning)
                {
                    StartOrResume();
                }
                _machineRunning = true;
            }
            else if (isHeld)
            {
                if (_tracking)
                    Pause();
            }
            else if (isFaulted)
            {
                if (_tracking || _armed)
                    Cancel();
            }
            else if (isReady && _tracking && _machineRunning)
            {
                Complete();
            }
        }

        public void Pause()
        {
            if (!IsRunning)
                return;
            _stopwatch.Stop();
            _ticker?.Dispose();
            _ticker = null;
            Elapsed = _stopwatch.Elapsed;
            IsRunning = false;
        }

        public void StartOrResume()
        {
            if (IsRunning)
                return;
            _stopwatch.Start();
            IsRunning = true;
            _ticker = Observable.Interval(TimeSpan.FromSeconds(1))
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ => Tick());
        }

        public void Cancel()
        {
            Stop();
            IsCompleted = false;
        }

        public void Complete()
        {
            Stop();
            IsCompleted = true;
            ProgressChanged?.Invoke(100);
        }

        private void Stop()
        {
            _armed = false;
            _tracking = false;
            _machineRunning = false;
            _stopwatch.Stop();
            _ticker?.Dispose();
            _ticker = null;
            Elapsed = _stopwatch.Elapsed;
            IsRunning = false;
        }

        private void Tick()
        {
            if (!IsRunning)
                return;
            Elapsed = _stopwatch.Elapsed;
            if (EstimatedDuration is { } estimate && estimate > TimeSpan.Zero)
            {
                // Capped below 100 while running: only the end of the job reports 100.
                var percent = (int)Math.Min(99, Elapsed.TotalMilliseconds * 100 / estimate.TotalMilliseconds);
                ProgressChanged?.Invoke(percent);
            }
        }
    }
}
