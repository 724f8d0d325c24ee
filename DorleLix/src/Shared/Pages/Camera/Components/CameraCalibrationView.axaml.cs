/*
 * Shows raw and calibrated camera previews, where a left click on the raw image adds a point and a
 * right click removes one, and draws markers with cell numbers over the selected points. The
 * constructor takes its view model from the app's service container and subscribes to the point
 * collection and to property changes, both of which rebuild the overlay. Camera streams are
 * requested when the control joins the visual tree and disposed when it leaves, so they are held
 * only while it is shown. Changes to image dimensions reset the matching zoom border to fit.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.ReactiveUI;
using DorleLix.Modules.Shared.Pages.Camera.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace DorleLix.Modules.Shared.Pages.Camera.Components
{
    public partial class CameraCalibrationView : ReactiveUserControl<CameraCalibrationViewModel>
    {
        /// <summary>
        /// Stream handles are non-null only between attach and detach.
        /// </summary>
        private IDisposable? _rawStream;
        private IDisposable? _calibratedStream;

        public CameraCalibrationView()
        {
            InitializeComponent();

            // This replaces any inherited DataContext, and the handlers below are wired to this
            // view model instance only.
            DataContext = App.Services.GetRequiredService<CameraCalibrationViewModel>();

            RawSurface.PointerPressed += RawSurface_PointerPressed;

            if (DataContext is CameraCalibrationViewModel viewModel)
            {
                // Any add, remove or reset of points clears and redraws the whole overlay.
                viewModel.SelectedPoints.CollectionChanged += (_, _) => UpdateOverlay(viewModel);
                viewModel.PropertyChanged += ViewModel_PropertyChanged;
            }
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);

            if (DataContext is not CameraCalibrationViewModel viewModel)
            {
                return;
            }

            // The ??= keeps an existing handle, so a repeated attach without a detach does not
            // request a second stream.
            _rawStream ??= viewModel.CameraService.RequestStream(CameraDLL.Models.StreamType.Raw);
            _calibratedStream ??= viewModel.CameraService.RequestStream(CameraDLL.Models.StreamType.Calibrated);
            viewModel.RefreshCalibratedAreaLabel();
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnDetachedFromVisualTree(e);
            // Clearing the fields after disposal lets the next attach request fresh streams.
            _rawStream?.Dispose();
            _rawStream = null;
            _calibratedStream?.Dispose();
            _calibratedStream = null;
        }

        private void RawSurface_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Clicks do nothing until the raw image holds a Bitmap, because its pixel size is
            // passed to the view model.
            if (sender is not Control surface
                || DataContext is not CameraCalibrationViewModel viewModel
                || RawImage.Source is not Avalonia.Media.Imaging.Bitmap bitmap)
            {
                return;
            }

            var point = e.GetCurrentPoint(surface);
            var properties = point.Properties;

            // Only left (add) or right (remove) clicks matter; ignore other gestures.
            if (!properties.IsLeftButtonPressed && !properties.IsRightButtonPressed)
            {
                return;
            }

            var position = e.GetPosition(surface);
            // Both size arguments come from the bitmap's pixel size, so a 1920×1080 image yields
            // 1920×1080 for each.
            var surfaceSize = new Avalonia.Size(bitmap.PixelSize.Width, bitmap.PixelSize.Height);

            // If both buttons are down, right wins and the point is removed.
            if (properties.IsRightButtonPressed)
            {
                viewModel.RemoveSelectedPoint(position, surfaceSize, bitmap.PixelSize);
            }
            else
            {
                viewModel.AddSelectedPoint(position, surfaceSize, bitmap.PixelSize);
            }

            // Marking the event handled stops the press from bubbling to ancestor controls.
            e.Handled = true;
        }

        private void UpdateOverlay(CameraCalibrationViewModel viewModel)
        {
            OverlayCanvas.Children.Clear();
            var points = viewModel.SelectedPoints;
            // When AssignCells returns null, only markers are drawn. Otherwise cells[index] is the
            // cell of the point at the same index.
            var cells = CalibrationGrid.AssignCells(points);

            // Scale labels with the image so they stay readable.
            var labelFontSize = Math.Max(14, viewModel.RawImagePixelWidth / 60.0);

            for (var index = 0; index < points.Count; index++)
            {
                var point = points[index];

                // The 6×6 ellipse is offset by half its size (3) so it is centred on the point.
                var marker = new Avalonia.Controls.Shapes.Ellipse
                {
                    Width = 6,
                    Height = 6,
                    Fill = viewModel.IsDetectedPoint(point) ? DetectedPointBrush : Avalonia.Media.Brushes.Red
                };

                Canvas.SetLeft(marker, point.X - 3);
                Canvas.SetTop(marker, point.Y - 3);
                OverlayCanvas.Children.Add(marker);

                if (cells is null)
                {
                    continue;
                }

                var label = new Border
                {
                    Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromArgb(204, 0, 0, 0)),
                    CornerRadius = new Avalonia.CornerRadius(3),
                    Padding = new Avalonia.Thickness(4, 0),
                    Child = new TextBlock
                    {
                        Text = (cells[index] + 1).ToString(),
                        Foreground = Avalonia.Media.Brushes.White,
                        FontSize = labelFontSize,
                        FontWeight = Avalonia.Media.FontWeight.Bold
                    }
                };
                // The label sits 6 px right of the point and is raised by 1.6 times the font size.
                // For example, a 1920‑wide image gives a font size of 1920/60 = 32, so the label
                // is raised 51.2 px.
                Canvas.SetLeft(label, point.X + 6);
                Canvas.SetTop(label, point.Y - labelFontSize * 1.6);
                OverlayCanvas.Children.Add(label);
            }

        }

        private void ViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (sender is not CameraCalibrationViewModel viewModel)
            {
                return;
            }

            // A new raw image only redraws the overlay. A change in raw dimensions also refits the
            // raw preview.
            if (e.PropertyName is nameof(CameraCalibrationViewModel.RawImage)
                    or nameof(CameraCalibrationViewModel.RawImagePixelWidth)
                    or nameof(CameraCalibrationViewModel.RawImagePixelHeight))
            {
                UpdateOverlay(viewModel);
                if (e.PropertyName is nameof(CameraCalibrationViewModel.RawImagePixelWidth)
                    or nameof(CameraCalibrationViewModel.RawImagePixelHeight))
                {
                    FitToViewport(RawZoomBorder);
                }
            }

            // Calibrated dimension changes refit only the calibrated preview and leave the overlay
            // alone.
            if (e.PropertyName is nameof(CameraCalibrationViewModel.CalibratedImagePixelWidth)
                or nameof(CameraCalibrationViewModel.CalibratedImagePixelHeight))
            {
                FitToViewport(CalibratedZoomBorder);
            }
        }

        private void HelpButton_Click(object? sender, RoutedEventArgs e)
        {
            if (DataContext is CameraCalibrationViewModel viewModel)
            {
                viewModel.HelpDialog.Open();
            }
        }

        // Reset a preview to fill its viewport (used when the image dimensions change).
        private static void FitToViewport(Avalonia.Controls.PanAndZoom.ZoomBorder? zoomBorder)
        {
            // The null-conditional call skips the refit when no border is given.
            zoomBorder?.Uniform(false);
        }

        /// <summary>
        /// Detected points are drawn green. All other points are red.
        /// </summary>
        private static readonly Avalonia.Media.IBrush DetectedPointBrush =
            new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(34, 197, 94));
    }
}
