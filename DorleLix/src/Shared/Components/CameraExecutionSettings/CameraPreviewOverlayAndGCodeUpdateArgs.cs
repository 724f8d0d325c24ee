/*
 * Shows a camera overlay behind a G-code preview. It picks a camera, turns detection frames into
 * bindable image properties, and sizes and centres the overlay in millimetres on a canvas whose
 * size is read through callbacks. The camera-active flag sets three things together: overlay
 * visibility, G-code opacity, and whether a detection-layers request is held. While that request
 * is held, only the combined layers stream writes the images; otherwise only the raw detection
 * stream does. When calibration is in use and reported, frames are cropped to a centred square and
 * sized as a fixed square area instead of by aspect ratio.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using DorleLix.Modules.Shared.Services.Camera;
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System;
using System.Linq;
using System.Reactive.Linq;

namespace DorleLix.Modules.Shared.Components.CameraExecutionSettings
{
    public class GCodeUpdateEventArgs : EventArgs
    {
        public bool ShouldRegeneratePreview { get; set; } // Preview-Regenerierung steuern
    }

    public sealed class CameraPreviewOverlayViewModel : ReactiveObject
    {
        /// <summary>
        /// Fallback edge length of the calibrated square, used when the service reports no positive
        /// calibration size.
        /// </summary>
        private const float DefaultCalibratedAreaSizeMm = 180f;
        /// <summary>
        /// Opacity for the G-code preview while the camera is visible, so the camera image shows
        /// through; it is 1.0 otherwise.
        /// </summary>
        private const double GcodeOpacityOverCamera = 0.55;
        private readonly CameraExecutionSettingsViewModel _settings;
        /// <summary>
        /// Read again on every frame, so a canvas size change applies from the next frame without
        /// resubscribing.
        /// </summary>
        private readonly Func<double> _canvasWidthMm;
        private readonly Func<double> _canvasHeightMm;
        /// <summary>
        /// A non-null value means the combined layers are wanted. Both stream filters read it to
        /// decide which subscription may write the images, and disposing it ends the request.
        /// </summary>
        private IDisposable _layersRequest;

        [Reactive] public Avalonia.Media.IImage DetectionBackground { get; private set; }
        [Reactive] public Avalonia.Media.IImage DetectionContours { get; private set; }
        [Reactive] public bool IsVisible { get; private set; }
        [Reactive] public double GcodePreviewOpacity { get; private set; } = 1.0;
        [Reactive] public float WidthMm { get; private set; }
        [Reactive] public float HeightMm { get; private set; }
        [Reactive] public float OffsetXmm { get; private set; }
        [Reactive] public float OffsetYmm { get; private set; }

        public CameraPreviewOverlayViewModel(
            CameraExecutionSettingsViewModel settings,
            Func<double> canvasWidthMm,
            Func<double> canvasHeightMm)
        {
            _settings = settings;
            _canvasWidthMm = canvasWidthMm;
            _canvasHeightMm = canvasHeightMm;

            // The service is started and a camera chosen before any stream is subscribed.
            EnsureCameraSelectedForDetection();

            // Roher Kamerastream – nur wenn keine Contours-Anzeige erwünscht (billige Preview).
            _settings.CameraService.DetectionImageStream
                .ObserveOn(RxApp.MainThreadScheduler)
                .Where(_ => _layersRequest == null)
                .Subscribe(bitmap =>
                {
                    DetectionBackground = BuildDetectionDisplayImage(bitmap);
                    // Contours are cleared so a stale overlay from an earlier layers request is
                    // not drawn over the raw frame.
                    DetectionContours = null;
                    UpdateCameraDimensions(bitmap);
                });

            // Kamera + Erkennung zusammen in einem Bild ausgerichtet.
            _settings.CameraService.DetectionLayersStream
                .ObserveOn(RxApp.MainThreadScheduler)
                .Where(layers => layers != null && _layersRequest != null)
                .Subscribe(layers =>
                {
                    DetectionBackground = BuildDetectionDisplayImage(layers.Camera);
                    DetectionContours = BuildDetectionDisplayImage(layers.Contours);
                    UpdateCameraDimensions(layers.Camera);
                });

            // WhenAnyValue emits the current value at once, so visibility, opacity and the layers
            // request are already set up during construction.
            _settings.WhenAnyValue(x => x.IsCameraActive)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(isCameraActive =>
                {
                    IsVisible = isCameraActive;
                    GcodePreviewOpacity = isCameraActive ? GcodeOpacityOverCamera : 1.0;
                    UpdateLayersRequest(isCameraActive);
                });
        }

        /// <summary>
        /// Requests only when none is held and releases only when one is held, so repeated calls
        /// with the same value do nothing.
        /// </summary>
        private void UpdateLayersRequest(bool wanted)
        {
            if (wanted && _layersRequest == null)
            {
                _layersRequest = _settings.CameraService.RequestDetectionLayers();
                return;
            }

            if (!wanted && _layersRequest != null)
            {
                _layersRequest.Dispose();
                _layersRequest = null;
                // Cleared at once because the layers subscription is now filtered out and would
                // not replace the old contours.
                DetectionContours = null;
            }
        }

        /// <summary>
        /// If a camera is already selected, it is kept. Otherwise the first known camera is chosen,
        /// or, with an empty list, the first camera that appears later. If a camera is selected
        /// elsewhere first, the handler returns without detaching.
        /// </summary>
        private void EnsureCameraSelectedForDetection()
        {
            var cameraService = _settings.CameraService;
            cameraService.Start();

            if (cameraService.SelectedCameraStream.Value is not null)
                return;

            if (cameraService.Cameras.Count > 0)
            {
                cameraService.SelectCamera(cameraService.Cameras[0]);
                return;
            }

            // The handler is declared as null first so the lambda can refer to itself and detach
            // after its first selection.
            System.Collections.Specialized.NotifyCollectionChangedEventHandler handler = null;
            handler = (_, _) =>
            {
                if (cameraService.SelectedCameraStream.Value is not null || cameraService.Cameras.Count == 0)
                    return;

                cameraService.SelectCamera(cameraService.Cameras[0]);
                cameraService.Cameras.CollectionChanged -= handler;
            };
            cameraService.Cameras.CollectionChanged += handler;
        }

        /// <summary>
        /// All four conditions must hold. Any exception from the service counts as uncalibrated,
        /// which falls back to aspect-based sizing.
        /// </summary>
        private bool ShouldUseCalibratedCameraArea()
        {
            try
            {
                return _settings.IsCameraActive &&
                       _settings.UseCalibration &&
                       _settings.CameraService is not null &&
                       _settings.CameraService.IsCalibrated();
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Calibrated example: a 1280x720 frame gives squareSize 720, cropX 280 and cropY 0, so the
        /// 720x720 region starting at x=280 is shown.
        /// </summary>
        private Avalonia.Media.IImage BuildDetectionDisplayImage(Avalonia.Media.Imaging.Bitmap bitmap)
        {
            if (bitmap == null)
                return null;

            if (!ShouldUseCalibratedCameraArea())
                return bitmap;

            var pixelSize = bitmap.PixelSize;
            var squareSize = Math.Min(pixelSize.Width, pixelSize.Height);
            if (squareSize <= 0)
                return bitmap;

            var cropX = (pixelSize.Width - squareSize) / 2;
            var cropY = (pixelSize.Height - squareSize) / 2;
            // Only truly square frames skip the crop. A one-pixel difference gives offset 0 yet
            // still crops one row or column.
            if (cropX <= 0 && cropY <= 0 && pixelSize.Width == pixelSize.Height)
                return bitmap;

            return new Avalonia.Media.Imaging.CroppedBitmap(bitmap, new Avalonia.PixelRect(cropX, cropY, squareSize, squareSize));
        }

        private float GetConfiguredCalibratedAreaSizeMm()
        {
            try
            {
                // The pattern rejects both a null value and a non-positive size.
                if (_settings.CameraService?.LastCalibrationSizeMm is int sizeMm && sizeMm > 0)
                    return sizeMm;
            }
            catch (Exception)
            {
                // Keep fallback for robust preview behavior.
            }

            return DefaultCalibratedAreaSizeMm;
        }

        /// <summary>
        /// A null frame collapses the overlay to zero size. Frames with non-positive pixel sizes
        /// leave the previous values in place.
        /// </summary>
        private void UpdateCameraDimensions(Avalonia.Media.Imaging.Bitmap bitmap)
        {
            if (bitmap == null)
            {
                WidthMm = 0;
                HeightMm = 0;
                OffsetXmm = 0;
                OffsetYmm = 0;
                return;
            }

            var pixelSize = bitmap.PixelSize;
            float pixelWidth = pixelSize.Width;
            float pixelHeight = pixelSize.Height;

            if (pixelWidth <= 0 || pixelHeight <= 0)
                return;

            var canvasWidthMm = (float)_canvasWidthMm();
            var canvasHeightMm = (float)_canvasHeightMm();

            if (ShouldUseCalibratedCameraArea())
            {
                // Example: an area of 180 on a 300x200 canvas gives offsets of 60 and 10.
                var areaSizeMm = GetConfiguredCalibratedAreaSizeMm();

                WidthMm = areaSizeMm;
                HeightMm = areaSizeMm;
                OffsetXmm = (canvasWidthMm - WidthMm) / 2;
                OffsetYmm = (canvasHeightMm - HeightMm) / 2;
                return;
            }

            // The longer side is set to 100 mm. For example, 1920x1080 gives an aspect of 1.778
            // and a size of 100 x 56.25, while 720x1280 gives 56.25 x 100.
            var inputAspect = pixelWidth / pixelHeight;
            float camWidthMm;
            float camHeightMm;
            if (inputAspect > 1)
            {
                camWidthMm = 100;
                camHeightMm = 100 / inputAspect;
            }
            else
            {
                camHeightMm = 100;
                camWidthMm = 100 * inputAspect;
            }

            if (canvasWidthMm > 0 && canvasHeightMm > 0)
            {
                // Scaling only shrinks. For example, 100x56.25 on an 80x200 canvas gives scale
                // min(0.8, 3.56) = 0.8, so the size becomes 80x45.
                if (camWidthMm > canvasWidthMm || camHeightMm > canvasHeightMm)
                {
                    var scaleToFit = Math.Min(canvasWidthMm / camWidthMm, canvasHeightMm / camHeightMm);
                    camWidthMm *= scaleToFit;
                    camHeightMm *= scaleToFit;
                }
            }

            WidthMm = camWidthMm;
            HeightMm = camHeightMm;
            // Centres the overlay. The offsets turn negative when the overlay is larger than the
            // canvas, as happens when a non-positive canvas size skips the fit step.
            OffsetXmm = (canvasWidthMm - WidthMm) / 2;
            OffsetYmm = (canvasHeightMm - HeightMm) / 2;
        }
    }
}
