using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CameraDLL;
using CameraDLL.Models;
using CameraDLL.Models.Filters;
using static DorleLix.Modules.Shared.Utils.Camera;
using static DorleLix.Modules.Shared.Utils.Common;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;

namespace DorleLix.Modules.Shared.Services.Camera
{
    /// <summary>
    /// Owns the single native camera. It keeps open exactly the streams that screens request, plus
    /// the selected device for a short grace period after the last request ends.
    /// </summary>
    public class CameraService : ICameraService, ICameraTrackingService, IDisposable
    {
        /// <summary>
        /// The native instance is created on first use, which here is the subscription in the
        /// constructor.
        /// </summary>
        private readonly Lazy<PythonCamera> _service = new(() => PythonCamera.Instance);
        private PythonCamera Service => _service.Value;

        private readonly SemaphoreSlim _startLock = new(1, 1);
        private bool _isStreamingStarted;
        private bool _disposed;

        // Last known calibration size (largest mm side).
        private int? _lastCalibrationSizeMm;

        public int? LastCalibrationSizeMm => _lastCalibrationSizeMm;

        // Preferred camera Id coming from the AppData settings. Only applied when the camera
        // really shows up in the enumeration.
        private int? _savedCameraId;

        // Grace period before the open camera is released once no stream is requested anymore,
        // so a quick release/request cycle doesn't close and reopen the device.
        private const int DeviceReleaseDelayMs = 5000;

        // Frame rate of the preview streams (raw, calibrated, filtered).
        private const int PreviewStreamFps = 15;

        /// <summary>
        /// Written under _requestsLock on release, and read under it by ReconcileStreams.
        /// </summary>
        private long _streamsIdleSinceMs;

        // Rate the detection stream is currently running at (0 = not running), so a settings
        // change can retune it without waiting for an idle window.
        private int _runningDetectionFps;

        // Reference count of live layer requests.
        private int _detectionLayersRequests;

        // Last applied filters, kept so they can be persisted to AppData.
        private CameraDLL.Models.FiltersSettings _currentFilters;

        #region Properties

        /// <summary>
        /// Camera currently open by the native capture thread, or null when none. Only touched
        /// from inside ReconcileStreams (single-threaded via the lock).
        /// </summary>
        private int? _openCameraId;

        // Available cameras
        public ObservableCollection<CameraInfo> Cameras => _cameras;
        private ObservableCollection<CameraInfo> _cameras { get; } = new();

        // Currently selected camera
        public BehaviorSubject<CameraInfo?> SelectedCameraStream { get; } = new(null);

        // Detection options shared by every consumer; MaxDetectionFps sets the detection stream rate.
        private readonly BehaviorSubject<CameraDetectionOptions> _detectionOptions = new(new CameraDetectionOptions());

        public CameraDetectionOptions DetectionOptions => _detectionOptions.Value;

        public IObservable<CameraDetectionOptions> DetectionOptionsStream => _detectionOptions;

        public void SetDetectionOptions(CameraDetectionOptions options)
        {
            // Null becomes default options, and every published value is normalized.
            _detectionOptions.OnNext((options ?? new CameraDetectionOptions()).Normalized());
        }

        // Selection validity helpers
        public bool HasAvailableCamera => Cameras.Count > 0;
        public bool IsCameraSelected => SelectedCameraStream.Value is not null;

        // Image streams
        private readonly Subject<Bitmap> _rawImageSubject = new();
        private readonly Subject<Bitmap> _calibratedImageSubject = new();
        private readonly Subject<Bitmap> _filteredImageSubject = new();
        private readonly Subject<Bitmap> _detectionImageSubject = new();

        public IObservable<Bitmap> RawImageStream => _rawImageSubject.AsObservable();
        public IObservable<Bitmap> CalibratedImageStream => _calibratedImageSubject.AsObservable();
        public IObservable<Bitmap> FilteredImageStream => _filteredImageSubject.AsObservable();
        public IObservable<Bitmap> DetectionImageStream => _detectionImageSubject.AsObservable();

        // Detected objects tracking
        private readonly Subject<IReadOnlyList<TrackedObject>> _trackedObjectsStream = new();
        public IObservable<IReadOnlyList<TrackedObject>> TrackedObjectsStream => _trackedObjectsStream.AsObservable();

        // Initialization task — consumers should await this before calling methods that depend on initialization.
        public Task InitializationTask { get; private set; } = Task.CompletedTask;

        private readonly object _requestsLock = new();
        private readonly object _reconcileLock = new();
        /// <summary>
        /// Guarded by _requestsLock. Values count live handles returned by RequestStream.
        /// </summary>
        private readonly Dictionary<StreamType, int> _streamRequests = new();
        /// <summary>
        /// Guarded by _reconcileLock. It holds the streams the native side was told to start.
        /// </summary>
        private readonly HashSet<StreamType> _runningStreams = new();
        private static readonly StreamType[] AllStreams =
        {
            StreamType.Raw, StreamType.Calibrated, StreamType.Filtered, StreamType.Detection
        };

        // Explicit dependency channel for consumers of LayersImage (mask / difference).
        // Enabling turns on the native extraction (Service.SetDetectionLayersEnabled),
        // reference-counted across consumers of LayersImage.
        private readonly Subject<CameraDetectionLayers> _detectionLayersSubject = new();
        private readonly object _detectionLayersLock = new();

        public IObservable<CameraDetectionLayers> DetectionLayersStream => _detectionLayersSubject.AsObservable();

        /// <summary>
        /// Acquires the layer channel. While at least one request is held, the detection stream's
        /// LayersImage is extracted, converted and published on <see cref="DetectionLayersStream"/>.
        /// Dispose to release. Multiple callers share the channel; extraction stops when the last
        /// holder disposes.
        /// </summary>
        public IDisposable RequestDetectionLayers()
        {
            lock (_detectionLayersLock)
            {
                // Only the first holder enables extraction and only the last release disables it.
                // Both happen under the same lock, so enable and disable calls cannot interleave
                // out of order.
                if (++_detectionLayersRequests == 1)
                {
                    TrySetDetectionLayersEnabled(true);
                }
            }

            return new ReleaseOnce(() =>
            {
                lock (_detectionLayersLock)
                {
                    if (--_detectionLayersRequests == 0)
                    {
                        TrySetDetectionLayersEnabled(false);
                    }
                }
            });
        }

        private void TrySetDetectionLayersEnabled(bool enabled)
        {
            try
            {
                Service.SetDetectionLayersEnabled(enabled);
            }
            catch (Exception)
            {
            }
        }

        // Called from the detection frame handler right after the detection image is published.
        private void PublishDetectionLayers()
        {
            // Atomic read of the counter without taking the lock, because this runs on the native
            // frame thread for every detection frame.
            if (Interlocked.CompareExchange(ref _detectionLayersRequests, 0, 0) == 0)
            {
                return;
            }

            try
            {
                byte[] diffData, maskData;
                // Returns without publishing when the native side has no usable layer data.
                if (!CameraDetectionLayers.TrySplit(Service.GetDetectionLayers(), out diffData, out maskData))
                {
                    return;
                }

                var diffBitmap = diffData.ConvertBytesToBitmap();
                var maskBitmap = maskData.ConvertBytesToBitmap();
                // Publishes only when both layers convert, so consumers always get a complete
                // pair.
                if (diffBitmap is not null && maskBitmap is not null)
                {
                    _detectionLayersSubject.OnNext(new CameraDetectionLayers(diffBitmap, maskBitmap));
                }
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region Public Methods



        private readonly SemaphoreSlim _filterLock = new(1, 1);

        // Serializes UpdateStreamSettings calls against each other.
        private readonly SemaphoreSlim _streamSettingsLock = new(1, 1);

        public CameraService()
        {
            // Kick off initialization in the background so the service is usable immediately.
            InitializationTask = InitializeAsync();

            // Retune the detection stream when the rate changes while it is already running.
            _detectionOptions
                .Select(options => options.MaxDetectionFps)
                .DistinctUntilChanged()
                .Skip(1)
                .Subscribe(_ => ReconcileStreamsInBackground());
        }

        private async Task InitializeAsync()
        {
            try
            {
                // Tracked objects reported by the native detection.
                Service.OnObjectsDetected += HandleObjectsDetected;

                // Cameras are listed before settings are read. The saved camera id is applied
                // either here, if the camera is already listed, or later in LoadCamerasAsync.
                await StartAsync();
                await LoadSettingsFromAppDataAsync();
            }
            catch (Exception)
            {
                // Swallow; background init should not crash the UI. Failures will be visible when calls are made.
            }
        }

        public async Task StartAsync()
        {
            await _startLock.WaitAsync();
            try
            {
                // Repeated calls do nothing once started. _startLock serializes them with
                // StopStreamingAsync.
                if (_isStreamingStarted) return;
                await LoadCamerasAsync();
                // The flag must be set before reconciling, because ReconcileStreams treats every
                // stream as unrequested while it is false.
                _isStreamingStarted = true;
                // Streams start lazily, when a subscriber is interested in them.
                await Task.Run(ReconcileStreams);
            }
            finally
            {
                _startLock.Release();
            }
        }

        /// <summary>
        /// Requests the given stream to be captured. The native capture thread only runs a
        /// stream while at least one request is alive; streams without requests are stopped.
        /// Dispose to release. Multiple callers share a stream, and camera streaming only runs
        /// while the requested stream is open, so per-page requests avoid always-on CPU usage.
        /// </summary>
        public IDisposable RequestStream(StreamType stream)
        {
            lock (_requestsLock)
            {
                // Counts are per stream type. Requests made before StartAsync are kept and take
                // effect when streaming starts.
                _streamRequests[stream] = _streamRequests.GetValueOrDefault(stream) + 1;
            }
            ReconcileStreamsInBackground();

            return new ReleaseOnce(() =>
            {
                lock (_requestsLock)
                {
                    _streamRequests[stream] = _streamRequests.GetValueOrDefault(stream) - 1;
                    // TickCount64 is a monotonic millisecond clock. Every release moves the start
                    // of the grace period.
                    _streamsIdleSinceMs = Environment.TickCount64;
                }
                ReconcileStreamsInBackground();
            });
        }

        /// <summary>
        /// Makes capture match demand: running exactly the requested streams, and the open camera
        /// being the selected one. Runs on a worker thread because the native calls block
        /// (device open on RDP takes seconds).
        /// </summary>
        private void ReconcileStreamsInBackground()
        {
            // Fire-and-forget. Concurrent calls queue on _reconcileLock, and each one reconciles
            // against the latest demand, so errors are dropped rather than retried.
            _ = Task.Run(() =>
            {
                try { ReconcileStreams(); }
                catch (Exception) { }
            });
        }

        private void ReconcileStreams()
        {
            lock (_reconcileLock)
            {
                // Once disposed, no native call is made, even by reconciles already queued on the
                // lock.
                if (_disposed) return;

                HashSet<StreamType> requested;
                long idleSinceMs;
                lock (_requestsLock)
                {
                    // While not started, nothing counts as requested. Every running stream is
                    // stopped and no camera is targeted, but the request counts are kept for the
                    // next start.
                    requested = AllStreams
                        .Where(stream => _isStreamingStarted && _streamRequests.GetValueOrDefault(stream) > 0)
                        .ToHashSet();
                    idleSinceMs = _streamsIdleSinceMs;
                }

                // The rate is read once so the stop loop and the start loop compare against the
                // same value.
                var detectionFps = DetectionOptions.MaxDetectionFps;

                // Stop streams nobody asks for anymore; restart detection when its rate changed.
                foreach (var stream in AllStreams)
                {
                    var fpsChanged = stream == StreamType.Detection && _runningDetectionFps != detectionFps;
                    // The Remove call makes this stop only streams that are actually running. A
                    // rate change also removes Detection from the running set, so the start loop
                    // below restarts it at the new rate. Tracked objects are cleared only when
                    // detection is no longer requested, not on a retune.
                    if ((!requested.Contains(stream) || fpsChanged) && _runningStreams.Remove(stream))
                    {
                        Service.StopStreaming(stream);
                        if (stream == StreamType.Detection && !requested.Contains(stream))
                        {
                            // An empty list lets subscribers clear objects from a detection that
                            // has stopped.
                            _trackedObjectsStream.OnNext(Array.Empty<TrackedObject>());
                        }
                    }
                }

                // A camera is targeted only while some stream is requested. With no selection this
                // is null, so the device is released even if streams are requested.
                int? targetCameraId = requested.Count > 0 ? SelectedCameraStream.Value?.Id : null;

                // Keep the device open for a while after the last request went away.
                if (targetCameraId is null && _openCameraId is not null && _isStreamingStarted)
                {
                    var idleMs = Environment.TickCount64 - idleSinceMs;
                    if (idleMs < DeviceReleaseDelayMs)
                    {
                        targetCameraId = _openCameraId;
                        // The cast cannot overflow because idleMs is below DeviceReleaseDelayMs
                        // here. The delayed reconcile re-reads demand, so a request that arrives
                        // in between simply keeps the camera open.
                        Task.Delay(DeviceReleaseDelayMs - (int)idleMs)
                            .ContinueWith(_ => ReconcileStreamsInBackground());
                    }
                }

                // Order matters: unwanted streams are stopped first, then the device is switched,
                // then new streams start on the device that is now open.
                if (targetCameraId != _openCameraId)
                {
                    SetOpenCamera(targetCameraId);
                }

                foreach (var stream in requested)
                {
                    // Add returns false for a stream that is already running, so it is not started
                    // twice.
                    if (!_runningStreams.Add(stream)) continue;

                    var fps = stream == StreamType.Detection ? detectionFps : PreviewStreamFps;
                    if (stream == StreamType.Detection)
                    {
                        // The rate is recorded so the next reconcile can detect a change in
                        // MaxDetectionFps.
                        _runningDetectionFps = fps;
                    }
                    try
                    {
                        Service.StartStreaming(stream, FrameHandlerFor(stream), fps);
                    }
                    catch (Exception)
                    {
                        // Not marked as running, so the next reconcile tries to start it again.
                        _runningStreams.Remove(stream);
                    }
                }
            }
        }

        private void SetOpenCamera(int? cameraId)
        {
            try
            {
                if (cameraId is int id)
                    Service.SetCamera(id);
                else
                    Service.ReleaseCamera();
                _openCameraId = cameraId;
            }
            catch (Exception)
            {
                // After a failed open or close, the state is set to "no camera open" so the next
                // reconcile tries again with the same target.
                _openCameraId = null;
                try { Service.ReleaseCamera(); } catch (Exception) { }
            }
        }

        /// <summary>
        /// Every stream type other than Raw, Calibrated and Filtered is handled as Detection.
        /// Layers are published right after the detection image, so both come from the same frame.
        /// </summary>
        private Action<byte[]> FrameHandlerFor(StreamType stream)
        {
            switch (stream)
            {
                case StreamType.Raw:
                    return data => _rawImageSubject.OnNext(data.ConvertBytesToBitmap());
                case StreamType.Calibrated:
                    return data => _calibratedImageSubject.OnNext(data.ConvertBytesToBitmap());
                case StreamType.Filtered:
                    return data => _filteredImageSubject.OnNext(data.ConvertBytesToBitmap());
                default:
                    return data =>
                    {
                        _detectionImageSubject.OnNext(data.ConvertBytesToBitmap());
                        PublishDetectionLayers();
                    };
            }
        }

        public void Start()
        {
            _ = StartAsync();
        }

        public async Task LoadCamerasAsync()
        {
            try
            {
                // The native listing blocks, so it runs on a worker. The ObservableCollection is
                // then changed only on the UI thread.
                var ids = await Task.Run(() => Service.ListCameras());
                
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    _cameras.Clear();
                    foreach (var id in ids)
                    {
                        _cameras.Add(new CameraInfo
                        {
                            Id = id,
                            Name = $"Câmera {id + 1}"
                        });
                    }

                    // Re-apply the saved preference, but never auto-select otherwise: a camera
                    // must only run when a tracking/calibration screen actually asks for it.
                    if (_savedCameraId is int savedId)
                    {
                        var saved = _cameras.FirstOrDefault(c => c.Id == savedId);
                        // A saved id that is not among the listed cameras is ignored and the
                        // selection stays as it was.
                        if (saved is not null)
                            SelectCamera(saved);
                    }
                });
            }
            catch (Exception)
            {
                throw;
            }
        }

        public void LoadCameras()
        {
            _ = LoadCamerasAsync();
        }

        public void SelectCamera(CameraInfo camera)
        {
            SelectedCameraStream.OnNext(camera);
            ReconcileStreamsInBackground();
        }

        public async Task StopStreamingAsync()
        {
            await _startLock.WaitAsync();
            try
            {
                if (!_isStreamingStarted) return;
                // With the flag cleared, the reconcile stops all streams and releases the device
                // without the grace period.
                _isStreamingStarted = false;
                await Task.Run(ReconcileStreams);
            }
            finally
            {
                _startLock.Release();
            }
        }

        public void Stop()
        {
            _ = StopStreamingAsync();
        }

        public void Dispose()
        {
            if (_disposed) return;
            lock (_reconcileLock)
            {
                // From here ReconcileStreams() is a no-op, so disposing the service below
                // can't race a reconcile that is still flowing.
                _disposed = true;
            }

            try
            {
                // IsValueCreated avoids creating the native instance just to unsubscribe from it.
                if (_service.IsValueCreated)
                    _service.Value.OnObjectsDetected -= HandleObjectsDetected;
            }
            catch (Exception)
            {
            }

            // Stop native streaming loops first so callbacks stop firing into the
            // subjects before we tear them down.
            try
            {
                // Streams are stopped before the native instance is disposed, so no frame callback
                // fires into subjects that are being torn down.
                if (_service.IsValueCreated)
                    _service.Value.StopAllStreams();
            }
            catch (Exception)
            {
            }

            // Dispose the native camera only if it was ever created. PythonCamera.Instance is
            // lazy; touching _service.Value here for a never-initialized instance would
            // otherwise spin it up just to throw it away.
            try
            {
                if (_service.IsValueCreated)
                    _service.Value.Dispose();
            }
            catch (Exception)
            {
            }

            // Frame subjects may still have stray observers (e.g. background subscriptions
            // kept by views that didn't unsubscribe). OnCompleted before Dispose lets pending
            // OnNext/OnError continuations exit cleanly instead of racing a disposed subject.
            _rawImageSubject.OnCompleted();
            _calibratedImageSubject.OnCompleted();
            _filteredImageSubject.OnCompleted();
            _detectionImageSubject.OnCompleted();
            _detectionLayersSubject.OnCompleted();
            _trackedObjectsStream.OnCompleted();

            _rawImageSubject.Dispose();
            _calibratedImageSubject.Dispose();
            _filteredImageSubject.Dispose();
            _detectionImageSubject.Dispose();
            _detectionLayersSubject.Dispose();
            _trackedObjectsStream.Dispose();
            SelectedCameraStream.Dispose();

            _startLock.Dispose();
            _filterLock.Dispose();
            _streamSettingsLock.Dispose();
        }

        public async Task RestartStreamingAsync()
        {
            await StopStreamingAsync();
            await Task.Delay(500);
            await StartAsync();
        }

        // Estado atual do espelhamento dos streams.
        private bool _currentFlipX;
        private bool _currentFlipY;

        // Get current flip settings
        public Task<(bool flipX, bool flipY)> GetFlipSettingsAsync()
        {
            return Task.FromResult((_currentFlipX, _currentFlipY));
        }

        // Applies the flip to every stream via UpdateStreamSettings, keeping each stream's own
        // resolution/fps. _streamSettingsLock serializes the updates.
        public async Task UpdateFlipSettingsAsync(bool flipX, bool flipY)
        {
            await _streamSettingsLock.WaitAsync();
            try
            {
                await Task.Run(() =>
                {
            // When the native side returns no settings, each stream is sent null fps and
            // resolution.
            var current = Service.GetSettings() ?? new CameraDLL.Models.CameraSettings();

            Service.UpdateStreamSettings(new CameraDLL.Models.UpdateStreamSettingsPayload
            {
                StreamType = StreamType.Raw,
                Settings = MergeFlipSettings(current.Raw, flipX, flipY)
            });
            Service.UpdateStreamSettings(new CameraDLL.Models.UpdateStreamSettingsPayload
            {
                StreamType = StreamType.Calibrated,
                Settings = MergeFlipSettings(current.Calibrated, flipX, flipY)
            });
            Service.UpdateStreamSettings(new CameraDLL.Models.UpdateStreamSettingsPayload
            {
                StreamType = StreamType.Filtered,
                Settings = MergeFlipSettings(current.Filtered, flipX, flipY)
            });
            Service.UpdateStreamSettings(new CameraDLL.Models.UpdateStreamSettingsPayload
            {
                StreamType = StreamType.Detection,
                Settings = MergeFlipSettings(current.Detection, flipX, flipY)
            });

            // The cached flip is updated only after all four updates succeed. If one throws, the
            // cache keeps the old values and the exception reaches the caller.
            _currentFlipX = flipX;
            _currentFlipY = flipY;
                });
            }
            finally
            {
                _streamSettingsLock.Release();
            }
        }

        public void UpdateFlipSettings(bool flipX, bool flipY)
        {
            _ = UpdateFlipSettingsAsync(flipX, flipY);
        }
        private bool _currentAutoFocus = true;

        public bool AutoFocus => _currentAutoFocus;

        public Task SetAutoFocusAsync(bool enabled)
        {
            // The cached value is set before the native call and native failures are swallowed, so
            // AutoFocus and the saved file report the requested value either way.
            _currentAutoFocus = enabled;
            return Task.Run(() =>
            {
                try { Service.SetAutoFocus(enabled); } catch (Exception) { }
            });
        }

        // Preserva a resolução/fps do stream.
        private static CameraDLL.Models.StreamSettings MergeFlipSettings(
            CameraDLL.Models.StreamSettings? current, bool flipX, bool flipY)
        {
            // Only the flip changes. A null current setting yields null Fps and Resolution.
            return new CameraDLL.Models.StreamSettings
            {
                Fps = current?.Fps,
                Resolution = current?.Resolution,
                FlipX = flipX,
                FlipY = flipY
            };
        }

        // Filters operations
        public async Task SetFiltersAsync(FiltersSettings filtersSettings)
        {
            await _filterLock.WaitAsync();
            try
            {
                // Stored before the native call, so the value is persisted even if SetFilters
                // throws.
                _currentFilters = filtersSettings;
                await Task.Run(() => Service.SetFilters(filtersSettings));
            }
            finally
            {
                _filterLock.Release();
            }
        }

        public void SetFilters(FiltersSettings filtersSettings)
        {
            _ = SetFiltersAsync(filtersSettings);
        }

        public async Task ClearFiltersAsync()
        {
            // An empty FiltersSettings clears the filters. It is also what gets persisted, and
            // loading ignores a file with no filters.
            await SetFiltersAsync(new FiltersSettings());
        }

        public void ClearFilters()
        {
            _ = ClearFiltersAsync();
        }

        // Calibration operations
        public async Task AddCalibrationCoordinateAsync(CalibrationPayload payload)
        {
            await Task.Run(() => Service.AddCalibrationCoordinate(payload));
        }

        public void AddCalibrationCoordinate(CalibrationPayload payload)
        {
            _ = AddCalibrationCoordinateAsync(payload);
        }

        public async Task ConfirmCalibrationAsync()
        {
            await Task.Run(() => Service.ConfirmCalibration());
        }

        public void ConfirmCalibration()
        {
            _ = ConfirmCalibrationAsync();
        }

        public async Task ResetCalibrationAsync()
        {
            await Task.Run(() => Service.ResetCalibration());
        }

        public void SetCalibrationSizeMm(int sizeMm)
        {
            _lastCalibrationSizeMm = sizeMm;
        }

        public bool IsCalibrated()
        {
            try
            {
                return Service.IsCalibrated();
            }
            catch (Exception)
            {
                // Native failures count as not calibrated.
                return false;
            }
        }

        public CalibrationInfo GetCalibrationInfo()
        {
            try
            {
                return Service.GetCalibrationInfo();
            }
            catch (Exception)
            {
                // Any native failure reports the camera as not calibrated.
                return new CalibrationInfo { IsCalibrated = false };
            }
        }

        public PointCoordinates? GetRealCoordinate(PointCoordinates imageCoordinate)
        {
            return Service.GetRealCoordinate(imageCoordinate);
        }

        /// <summary>
        /// Converte coordenadas reais (mm) em pixels da imagem do preview.
        /// </summary>
        public PointCoordinates? GetImageCoordinate(PointCoordinates realCoordinate)
        {
            return Service.GetImageCoordinate(realCoordinate);
        }

        public void SetDetectionSettings(DetectionSettings settings)
        {
            Service.SetDetectionSettings(settings);
        }

        public DetectionSettings GetDetectionSettings()
        {
            return Service.GetDetectionSettings();
        }

        public void ResetCalibration()
        {
            _ = ResetCalibrationAsync();
        }

        public async Task SaveCalibrationAsync(string filePath)
        {
            await Task.Run(() => Service.SaveCalibration(filePath));
        }

        public void SaveCalibration(string filePath)
        {
            _ = SaveCalibrationAsync(filePath);
        }

        public async Task<bool> LoadCalibrationAsync(string filePath)
        {
            return await Task.Run(() =>
            {
                if (!Service.LoadCalibration(filePath)) return false;
                var size = CalibrationSizeMmFrom(GetCalibrationInfo());
                // A loaded calibration that yields no size keeps the previous size.
                _lastCalibrationSizeMm = size ?? _lastCalibrationSizeMm;
                return true;
            });
        }

        public Task<LensCaptureResult> CaptureLensViewAsync()
        {
            return Task.Run(() => Service.CaptureLensView());
        }

        public Task DiscardLensViewsAsync()
        {
            return Task.Run(() => Service.DiscardLensViews());
        }

        public Task<LensComputeResult> ComputeLensCalibrationAsync()
        {
            return Task.Run(() => Service.ComputeLensCalibration());
        }

        public Task ClearLensCalibrationAsync()
        {
            return Task.Run(() => Service.ClearLensCalibration());
        }

        public LensCalibrationStatus GetLensCalibrationStatus()
        {
            try
            {
                return Service.GetLensCalibrationStatus();
            }
            catch (Exception)
            {
                // Any native failure returns a default status.
                return new LensCalibrationStatus();
            }
        }

        // Bounding-box side (mm) of the camera's own calibrated scene, or null when the camera has
        // no calibration.
        public static int? CalibrationSizeMmFrom(CameraDLL.Models.CalibrationInfo? info)
        {
            // Null info or an uncalibrated camera gives null.
            if (info?.IsCalibrated != true) return null;
            var shape = info.Frame?.Mm;
            // Uses the larger side. Example: 120.4 × 80 mm gives 120, and 0 × 0 gives null.
            var sizeMm = MathF.Max(shape?.Width ?? 0f, shape?.Height ?? 0f);
            return sizeMm > 0f ? (int)Math.Round(sizeMm) : null;
        }

        public void LoadCalibration(string filePath)
        {
            _ = LoadCalibrationAsync(filePath);
        }

        public FiltersSettings GetFilters()
        {
            return Service.GetFilters();
        }

        // Save operations
        public async Task SaveAllSettingsToAppDataAsync()
        {
            await Task.Run(() =>
            {
                // Lens first; remove the saved file when the lens is not calibrated.
                try
                {
                    // The lens file is deleted when the lens is not calibrated, so a stale lens
                    // calibration is not restored on the next start.
                    if (Service.GetLensCalibrationStatus()?.IsCalibrated == true)
                        Service.SaveLensCalibration(CaminhosArquivos.CameraLensCalibration);
                    else if (File.Exists(CaminhosArquivos.CameraLensCalibration))
                        File.Delete(CaminhosArquivos.CameraLensCalibration);
                }
                catch (Exception) { }

                // Roda de cena apenas se existe (a calibração é opcional) — a chamada
                // incondicional gerava erro toda vez sem calibração, que é o estado normal.
                try
                {
                    // Without a scene calibration nothing is written, and any existing file is
                    // left in place.
                    if (Service.IsCalibrated())
                        Service.SaveCalibration(DorleLix.Modules.Shared.Utils.Common.CaminhosArquivos.CameraCalibration);
                }
                catch (Exception) { }

                // Persist camera settings (flip, etc)
                try
                {
                    File.WriteAllText(
                        DorleLix.Modules.Shared.Utils.Common.CaminhosArquivos.CameraSettings,
                        BuildCameraSettingsJson());
                }
                catch (Exception) { }

                // Persist filters so the app can recreate the filter set on next start
                try
                {
                    var filtersJson = BuildFiltersJson();
                    // Null when no filters were ever applied in this session. The existing filters
                    // file is then kept.
                    if (filtersJson != null)
                        File.WriteAllText(
                            DorleLix.Modules.Shared.Utils.Common.CaminhosArquivos.CameraFilters,
                            filtersJson);
                }
                catch (Exception) { }
            });
        }

        /// <summary>
        /// Persists only settings whose serialized form differs from what's on disk, so
        /// identical files aren't re-written. Returns true when anything was written.
        /// </summary>
        public async Task<bool> SaveChangedSettingsToAppDataAsync()
        {
            return await Task.Run(() =>
            {
                // The non-short-circuit |= makes the filters check run even when the settings file
                // changed.
                var changed = WriteIfChanged(
                    CaminhosArquivos.CameraSettings,
                    BuildCameraSettingsJson());

                var filtersJson = BuildFiltersJson();
                if (filtersJson != null)
                    changed |= WriteIfChanged(
                        CaminhosArquivos.CameraFilters, filtersJson);

                return changed;
            });
        }

        /// <summary>
        /// Writes content to path only when the existing content differs. Returns true
        /// when a write happened.
        /// </summary>
        private static bool WriteIfChanged(string path, string content)
        {
            try
            {
                // A read failure falls through to a write. A write failure propagates to the
                // caller.
                if (File.Exists(path) && File.ReadAllText(path) == content)
                    return false;
            }
            catch (Exception)
            {
            }

            File.WriteAllText(path, content);
            return true;
        }

        private string BuildCameraSettingsJson()
        {
            var camSettings = new
            {
                flipX = _currentFlipX,
                flipY = _currentFlipY,
                autoFocus = _currentAutoFocus,
                calibrationSizeMm = _lastCalibrationSizeMm,
                // Last selected camera, so the next start reconnects without a manual round trip.
                selectedCameraId = SelectedCameraStream.Value?.Id,
                detection = _detectionOptions.Value,
            };
            return JsonConvert.SerializeObject(camSettings, Formatting.Indented);
        }

        private string? BuildFiltersJson()
        {
            if (_currentFilters == null) return null;
            // Filters are written with camelCase names. Loading uses plain DeserializeObject,
            // which in Newtonsoft.Json matches names case-insensitively.
            var filterSettings = new JsonSerializerSettings
            {
                ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver(),
                Formatting = Formatting.Indented
            };
            return JsonConvert.SerializeObject(_currentFilters, filterSettings);
        }

        public async Task LoadSettingsFromAppDataAsync()
        {
            // These are filled on the worker and applied afterwards through the public setters, so
            // the native state and the cached fields agree.
            bool flipX = false, flipY = false, hasFlipSettings = false;
            bool autoFocus = true;
            CameraDetectionOptions? savedDetectionOptions = null;
            FiltersSettings? savedFilters = null;

            await Task.Run(() =>
            {
                // Lens first.
                try
                {
                    // Loaded in the same order as saved: lens calibration before scene
                    // calibration.
                    if (File.Exists(CaminhosArquivos.CameraLensCalibration))
                        Service.LoadLensCalibration(CaminhosArquivos.CameraLensCalibration);
                }
                catch (Exception) { }

                try
                {
                    if (File.Exists(CaminhosArquivos.CameraCalibration)
                        && Service.LoadCalibration(CaminhosArquivos.CameraCalibration))
                    {
                        // The calibration's own size takes precedence over the size stored in the
                        // settings file.
                        _lastCalibrationSizeMm = CalibrationSizeMmFrom(GetCalibrationInfo());
                    }
                }
                catch (Exception) { }

                // Camera settings
                try
                {
                    if (File.Exists(CaminhosArquivos.CameraSettings))
                    {
                        var json = File.ReadAllText(CaminhosArquivos.CameraSettings);
                        var saved = JsonConvert.DeserializeAnonymousType(
                            json,
                            new
                            {
                                flipX = false,
                                flipY = false,
                                autoFocus = (bool?)null,
                                calibrationSizeMm = (int?)null,
                                selectedCameraId = (int?)null,
                                detection = (CameraDetectionOptions?)null
                            });

                        if (saved != null)
                        {
                            if (saved.detection != null) savedDetectionOptions = saved.detection;
                            // The stored size is used only when the loaded calibration yields
                            // none.
                            if (_lastCalibrationSizeMm == null) _lastCalibrationSizeMm = saved.calibrationSizeMm;
                            _savedCameraId = saved.selectedCameraId;
                            flipX = saved.flipX;
                            flipY = saved.flipY;
                            hasFlipSettings = true;
                            // A missing autoFocus value means enabled.
                            autoFocus = saved.autoFocus ?? true;

                            // Select the preferred camera if it is already enumerated.
                            if (_savedCameraId is int savedId)
                            {
                                var savedCamera = _cameras.FirstOrDefault(c => c.Id == savedId);
                                if (savedCamera is not null)
                                    Dispatcher.UIThread.Post(() => SelectCamera(savedCamera));
                            }
                        }
                    }
                }
                catch (Exception) { }

                // Filters
                try
                {
                    if (File.Exists(CaminhosArquivos.CameraFilters))
                    {
                        var filtersJson = File.ReadAllText(CaminhosArquivos.CameraFilters);
                        var saved = JsonConvert.DeserializeObject<FiltersSettings>(filtersJson);
                        // A file with no filters is ignored, so an empty set is never re-applied
                        // on start.
                        if (saved?.Filters != null && saved.Filters.Any())
                            savedFilters = saved;
                    }
                }
                catch (Exception) { }
            });

            if (savedDetectionOptions != null) SetDetectionOptions(savedDetectionOptions);
            if (hasFlipSettings)
            {
                try { await UpdateFlipSettingsAsync(flipX, flipY); } catch (Exception) { }
            }

            // Reaplica a preferência salva de autofoco.
            if (!autoFocus)
            {
                await SetAutoFocusAsync(false);
            }

            if (savedFilters != null)
            {
                try { await SetFiltersAsync(savedFilters); } catch (Exception) { }
            }
        }

        #endregion

        #region Post-processing pause (EditorView)

        private DetectionPauseArbiter? _detectionPause;

        /// <summary>
        /// Created on first use, so no pause state is applied until a pause is requested.
        /// </summary>
        private DetectionPauseArbiter DetectionPause => _detectionPause ??= new DetectionPauseArbiter(ApplyDetectionPauseState);

        public void PauseDetection()
        {
            DetectionPause.Pause();
        }

        public void ResumeDetection()
        {
            DetectionPause.Resume();
        }

        public IDisposable HoldDetectionRunning()
        {
            return DetectionPause.HoldRunning();
        }

        private void ApplyDetectionPauseState(bool paused)
        {
            try
            {
                if (paused)
                {
                    Service.PauseDetection();
                }
                else
                {
                    Service.ResumeDetection();
                }
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region Shape tracking (linear movement)

        public ShapeHitTestResult HitTestDetectionPoints(ShapeHitTestPayload payload)
        {
            try { return Service.HitTestDetectionPoints(payload); }
            catch (Exception) { return new ShapeHitTestResult(); }
        }

        public void SetGroupOverlay(int[] memberIds, double rotationDeg)
        {
            try { Service.SetGroupOverlay(memberIds, rotationDeg); } catch (Exception) { }
        }

        public void SetCaptureSelection(int[] indices)
        {
            try { Service.SetCaptureSelection(indices); } catch (Exception) { }
        }

        public ShapeCaptureResult CaptureShapeTemplate(ShapeCapturePayload payload)
        {
            try { return Service.CaptureShapeTemplate(payload); }
            catch (Exception) { return new ShapeCaptureResult { Error = "error" }; }
        }

        #endregion

        #region Static-image operations

        /// <summary>
        /// Writes the raw frame of the currently open camera to a file on the native side.
        /// </summary>
        public Task SaveRawFrameAsync(string filePath)
        {
            return Task.Run(() => Service.SaveRawFrame(filePath));
        }

        public Task SetStaticImageAsync(string filePath)
        {
            return Task.Run(() => Service.SetStaticImage(filePath));
        }

        public Task ClearStaticImageAsync()
        {
            return Task.Run(() => Service.ClearStaticImage());
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Maps the tracked objects the native pipeline reports and publishes them.
        /// </summary>
        private void HandleObjectsDetected(DetectedObject[] detected)
        {
            // Objects without a centroid are dropped, so consumers never see one without a
            // position.
            var objs = detected.Select(TryMap).Where(x => x is not null).ToList()!;
            _trackedObjectsStream.OnNext(objs!);
        }

        private static TrackedObject? TryMap(CameraDLL.Models.DetectedObject obj)
        {
            // A null object or a missing centroid maps to null and is filtered out by the caller.
            if (obj?.Centroid is null) return null;

            // Null points are skipped. A missing box becomes an empty list.
            var bounds = obj.BoundingBox?
                .Where(p => p is not null)
                .Select(p => new Point2D(p.X, p.Y))
                .ToList() ?? new List<Point2D>();

            return new TrackedObject(
                obj.Id,
                obj.UniqueId,
                new Point2D(obj.Centroid.X, obj.Centroid.Y),
                obj.Angle.GetValueOrDefault(),
                obj.Area.GetValueOrDefault(),
                bounds,
                obj.TemplateMatch,
                obj.TemplateSimilarity,
                obj.IsMoving,
                obj.ShapeCircle,
                obj.ShapeRectangle,
                obj.ShapeTriangle,
                obj.ShapeTemplateScore,
                obj.ShapeTemplateSizeScore,
                obj.ShapeTemplateFormScore,
                obj.ShapeTemplateProportionScore,
                obj.ShapeTemplateIndex,
                obj.ShapeTemplateWorstAngleDeg,
                obj.ShapeTemplateWorst,
                obj.ShapeTemplateReject);
        }

        #endregion

        private sealed class ReleaseOnce : IDisposable
        {
            private Action? _release;

            public ReleaseOnce(Action release)
            {
                _release = release;
            }

            /// <summary>
            /// Interlocked.Exchange runs the release at most once, even when Dispose is called
            /// twice or concurrently, so a reference count is never decremented twice.
            /// </summary>
            public void Dispose()
            {
                Interlocked.Exchange(ref _release, null)?.Invoke();
            }
        }
    }
}
