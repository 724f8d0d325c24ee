/*
 * Declares the full camera contract. It extends the tracked-object stream with bitmap streams for
 * raw, calibrated, filtered and detection images, and covers camera listing and selection, flip
 * and filter settings, point-based calibration with save and load, and lens calibration. It also
 * covers shape detection, hit-testing and capture, a static image in place of the live feed,
 * conversion between image and real coordinates, and settings kept in app data. Stream,
 * detection-layer and detection-hold requests return IDisposable handles, which the caller keeps
 * and disposes when done.
 */
using Avalonia.Media.Imaging;
using CameraDLL.Models;
using DorleLix.Modules.Shared.Services.Camera;
using System;
using System.Collections.ObjectModel;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;

namespace DorleLix.Modules.Shared.Services.Camera
{
    public interface ICameraService : ICameraTrackingService
    {
        IObservable<Bitmap> RawImageStream { get; }
        IObservable<Bitmap> CalibratedImageStream { get; }
        IObservable<Bitmap> FilteredImageStream { get; }
        IObservable<Bitmap> DetectionImageStream { get; }

        ObservableCollection<CameraInfo> Cameras { get; }
        /// <summary>
        /// Being a BehaviorSubject, it replays the current selection to each new subscriber, and
        /// that value can be null.
        /// </summary>
        BehaviorSubject<CameraInfo?> SelectedCameraStream { get; }

        void Start();
        void Stop();

        /// <summary>
        /// The returned handle is per request, so each caller that asks for a stream holds its own
        /// handle.
        /// </summary>
        IDisposable RequestStream(StreamType stream);

        void LoadCameras();
        void SelectCamera(CameraInfo camera);

        Task<(bool flipX, bool flipY)> GetFlipSettingsAsync();
        void UpdateFlipSettings(bool flipX, bool flipY);

        void SetFilters(FiltersSettings filtersSettings);
        void ClearFilters();

        void AddCalibrationCoordinate(CalibrationPayload payload);
        void ConfirmCalibration();
        void ResetCalibration();

        void SaveCalibration(string filePath);
        Task SaveCalibrationAsync(string filePath);
        void LoadCalibration(string filePath);
        /// <summary>
        /// The async load returns a bool, while the synchronous LoadCalibration returns nothing.
        /// </summary>
        Task<bool> LoadCalibrationAsync(string filePath);
        bool IsCalibrated();

        /// <summary>
        /// Nullable, so callers must handle the case where no size is held.
        /// </summary>
        int? LastCalibrationSizeMm { get; }

        void SetCalibrationSizeMm(int sizeMm);

        CalibrationInfo GetCalibrationInfo();

        Task<LensCaptureResult> CaptureLensViewAsync();
        Task DiscardLensViewsAsync();
        Task<LensComputeResult> ComputeLensCalibrationAsync();
        Task ClearLensCalibrationAsync();
        LensCalibrationStatus GetLensCalibrationStatus();

        void SetDetectionSettings(DetectionSettings settings);
        DetectionSettings GetDetectionSettings();

        void PauseDetection();

        void ResumeDetection();

        IDisposable HoldDetectionRunning();

        IObservable<CameraDetectionLayers?> DetectionLayersStream { get; }

        IDisposable RequestDetectionLayers();

        CameraDetectionOptions? DetectionOptions { get; }

        IObservable<CameraDetectionOptions?> DetectionOptionsStream { get; }

        void SetDetectionOptions(CameraDetectionOptions? options);

        ShapeHitTestResult HitTestDetectionPoints(ShapeHitTestPayload payload);

        ShapeCaptureResult CaptureShapeTemplate(ShapeCapturePayload payload);

        /// <summary>
        /// Accepts a nullable index array, so null is a valid argument.
        /// </summary>
        void SetCaptureSelection(int[]? indices);

        void SetGroupOverlay(int[] memberIds, double rotationDeg);

        Task SaveRawFrameAsync(string filePath);

        Task SetStaticImageAsync(string filePath);

        Task ClearStaticImageAsync();

        PointCoordinates GetRealCoordinate(PointCoordinates imageCoordinate);
        /// <summary>
        /// GetImageCoordinate maps in the opposite direction to GetRealCoordinate.
        /// </summary>
        PointCoordinates GetImageCoordinate(PointCoordinates realCoordinate);

        // === CONFIGURAÇÕES DO APLICATIVO ===
        Task SaveAllSettingsToAppDataAsync();
        /// <summary>
        /// Returns a bool, while SaveAllSettingsToAppDataAsync returns a plain Task.
        /// </summary>
        Task<bool> SaveChangedSettingsToAppDataAsync();
        Task LoadSettingsFromAppDataAsync();
        FiltersSettings GetFilters();
    }
}
