/*
 * Hosts an embedded Python runtime through Python.NET and exposes a Python camera object to .NET
 * as one lazily created, process-wide instance. The constructor runs Initialize, which finds the
 * runtime under Resources/Python, points Python.NET at it, starts the engine, releases the GIL,
 * and then imports pycameraapi.direct_interface to create a DirectInterface object. Camera,
 * calibration, filter and detection methods reach that object through the CallWithGIL overloads.
 * These overloads check initialization, take the GIL, and either pass plain arguments or send a
 * JSON-serialized payload; JSON strings that come back are deserialized into model types.
 * Streaming runs one background polling task per StreamType, tracked in a concurrent dictionary,
 * and Shutdown stops those tasks before releasing the camera.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Python.Runtime;
using CameraDLL.Models;

namespace CameraDLL
{
    public class PythonCamera : IDisposable
    {
        /// <summary>
        /// Lazy's default thread-safe mode runs the constructor at most once, even with concurrent
        /// first access. If Initialize throws, Lazy caches that exception, and every later read of
        /// Instance rethrows it.
        /// </summary>
        private static readonly Lazy<PythonCamera> _instance =
            new Lazy<PythonCamera>(() => new PythonCamera());
        /// <summary>
        /// Pairs a stream's cancellation source with its polling task, so stopping can cancel, wait
        /// for the task to end, and only then dispose the source.
        /// </summary>
        private sealed class StreamHandle
        {
            public CancellationTokenSource Cts { get; set; }
            public Task Task { get; set; }
        }
        public static PythonCamera Instance => _instance.Value;
        /// <summary>
        /// Holds the imported Python module; it is only touched while the GIL is held.
        /// </summary>
        private dynamic _cameraInterface;
        /// <summary>
        /// The DirectInterface object behind every camera call. Its members are resolved
        /// dynamically at call time, so a missing Python method only fails when that call runs.
        /// </summary>
        private dynamic _cameraInstance;
        /// <summary>
        /// Set only after the whole startup succeeds, and set back to false by Shutdown. Once
        /// false, every CallWithGIL overload throws InvalidOperationException. Initialize is only
        /// called from the constructor, so nothing here sets it true again.
        /// </summary>
        private bool _isInitialized = false;
        private bool _disposed = false;
        /// <summary>
        /// Adds the embedded runtime folder to the Win32 DLL search path, so native libraries next
        /// to python313.dll can be loaded from there.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(
            "kernel32.dll",
            SetLastError = true,
            CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern bool
            SetDllDirectory(string lpPathName);
        public event Action<string> OnLog;
        public event Action<string> OnError;
        /// <summary>
        /// Raised from the Detection stream's background task, once per frame that succeeds, on a
        /// thread-pool thread rather than the caller's thread.
        /// </summary>
        public event Action<DetectedObject[]> OnObjectsDetected;
        /// <summary>
        /// At most one running stream per StreamType; StartStreaming replaces an existing entry,
        /// and both stop methods remove entries before waiting on them.
        /// </summary>
        private readonly
            ConcurrentDictionary<StreamType, StreamHandle> _streams =
                new ConcurrentDictionary<StreamType, StreamHandle>();

        /// <summary>
        /// Only reachable through Instance; any exception from Initialize escapes the constructor,
        /// so no instance is ever published.
        /// </summary>
        private PythonCamera()
        {
            Initialize();
        }
        /// <summary>
        /// Tries each candidate in order. A folder qualifies only if it exists and contains
        /// python313.dll. The first match is returned as a full path, and null means none
        /// qualified.
        /// </summary>
        private string FindPythonHome()
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // ---Location ---
            var candidates = new[]
            {
                // 1) Subfolder Resources/Python
                Path.Combine(baseDir, "Resources", "Python"),
            };
            foreach (var c in candidates)
            {
                var full = Path.GetFullPath(c);
                if (Directory.Exists(full) &&
                    File.Exists(Path.Combine(full, "python313.dll")))
                {
                    return full;
                }
            }
            return null;
        }

        /// <summary>
        /// Resolved against the application base directory, not the current working directory.
        /// </summary>
        private string PyCameraPath => Path.GetFullPath(Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory, "Resources", "pycameraapi"));
        private void Initialize()
        {
            try
            {
                // Guards against running startup twice on the same object.
                if (_isInitialized)
                    return;

                string pythonHome = FindPythonHome();
                if (pythonHome == null)
                    throw new DirectoryNotFoundException(
                        "Python embedded not found. Run setup-python");

                // A failure here is only logged with the Win32 error code, and startup continues.
                if (!SetDllDirectory(pythonHome))
                    OnLog?.Invoke(
                        $"SetDllDirectory falhou (erro {Marshal.GetLastWin32Error()}), seguindo mesmo assim");
                // ---Embedded python ---
                // Pin Python.NET to the embedded runtime instead of a system Python
                Environment.SetEnvironmentVariable(
                    "PYTHONNET_PYDLL",Path.Combine(pythonHome, "python313.dll"));
                // Tells Python.NET which home directory belongs to the embedded runtime loaded
                // through PYTHONNET_PYDLL.
                Environment.SetEnvironmentVariable(
                    "PYTHONNET_PYTHONHOME",pythonHome);
                PythonEngine.PythonHome = pythonHome;
                // Builds the module search path from the embedded standard library, native
                // extension modules and site-packages, joined with ';' as Windows expects.
                PythonEngine.PythonPath =
                    string.Join(";",
                    Path.Combine(pythonHome, "Lib"),
                    Path.Combine(pythonHome, "DLLs"),
                    Path.Combine(pythonHome, "Lib", "site-packages"));

                // Must come after PythonHome and PythonPath are set, because the engine reads them
                // while starting.
                PythonEngine.Initialize();
                // Releases the GIL that Initialize leaves held on this thread. Without this step,
                // any other thread that enters Py.GIL() would block forever. Every later Python
                // access must therefore take the GIL explicitly.
                PythonEngine.BeginAllowThreads();

                // Importing modules and creating Python objects require the GIL, which was
                // released just above.
                using (Py.GIL())
                {
                    dynamic sys = Py.Import("sys");
                    // ---pycameraapi ---
                    string pyCameraPath = PyCameraPath;
                    if (!string.IsNullOrEmpty(pyCameraPath))
                    {
                        // Appended last, so modules of the same name in the embedded library paths
                        // are found first.
                        sys.path.append(pyCameraPath);
                        OnLog?.Invoke($"Added Python path: {pyCameraPath}");
                    }
                    else
                        OnError?.Invoke("PyCameraAPI not found");

                    // Resolves the package through sys.path as set above; an import failure lands
                    // in the catch below.
                    _cameraInterface = Py.Import("pycameraapi.direct_interface");

                    _cameraInstance = _cameraInterface.DirectInterface();
                }

                // Reached only if every step above succeeded; an exception leaves the flag false.
                _isInitialized = true;
                OnLog?.Invoke("Python camera interface initialized");
            }
            catch (Exception ex)
            {
                OnError?.Invoke($"Error initializing Python: {ex.Message}");
                // Rethrows after reporting, so the failure reaches the caller through the
                // constructor and Lazy.
                throw;
            }
        }

        /// <summary>
        /// Stops all streams and releases the camera. Call once on application exit.
        /// </summary>
        public void Shutdown()
        {
            // Streams are stopped first so no background task calls into Python after the camera
            // is released. Errors are only reported through OnError; for example, a second
            // Shutdown fails in EnsureInitialized and ends up here.
            try
            {
                StopAllStreams();

                CallWithGIL(() =>
                {
                    _cameraInstance.release();
                });

                // After this point every CallWithGIL-based method throws
                // InvalidOperationException.
                _isInitialized = false;
                OnLog?.Invoke("Python camera interface shutdown completed");
            }
            catch (Exception ex)
            {
                OnError?.Invoke($"Error during Python shutdown: {ex.Message}");
            }
        }

        public void Dispose()
        {
            // The flag lets Shutdown run once through Dispose. Shutdown can still be called
            // directly, before or after Dispose.
            if (!_disposed)
            {
                Shutdown();
                _disposed = true;
            }
        }

        /// <summary>
        /// Stops any existing stream of the same type first, blocking until its task has ended.
        /// </summary>
        public void StartStreaming(StreamType streamType, System.Action<byte[]> processFrame, int fps = 30)
        {
            StopStreaming(streamType);

            var cts = new CancellationTokenSource();
            // Integer division: 30 fps gives 33 ms, so about 30.3 frames per second. A value of 0
            // throws DivideByZeroException here, before any task starts. Values above 1000 give 0
            // ms, so frames are polled with no delay.
            int frameDelayMs = 1000 / fps;

            var task = Task.Run(() =>
            {
                // Runs outside the try below. An unsupported StreamType therefore faults the task
                // with NotSupportedException, and that exception later comes out of StopStreaming.
                dynamic getFrame = GetFunctionToGetFrame(streamType);
                try
                {
                    // Measures the time spent fetching and processing each frame, so the wait
                    // below tops it up to the frame interval.
                    var sw = new Stopwatch();
                    while (!cts.Token.IsCancellationRequested)
                    {
                        sw.Restart();
                        try
                        {
                            // The GIL is held only while the frame is fetched; processFrame runs
                            // without it, so slow processing does not block other Python calls.
                            byte[] frameData = CallWithGIL<byte[]>(() => (byte[])getFrame());
                            processFrame(frameData);

                            if (streamType == StreamType.Detection)
                            {
                                // Takes the GIL a second time to read the detections for the frame
                                // just processed.
                                DetectedObject[] detections = GetDetectionList();
                                OnObjectsDetected?.Invoke(detections);
                            }
                        }
                        catch (Exception ex) when (!cts.Token.IsCancellationRequested && !(ex is OperationCanceledException))
                        {
                        }
                        // At 30 fps, 20 ms of work gives a 13 ms wait; 40 ms of work gives a
                        // negative value, so the next frame is fetched at once.
                        int wait = frameDelayMs - (int)sw.ElapsedMilliseconds;
                        // Waiting on the token's handle returns early on cancellation, so a stop
                        // request does not sit out the full frame delay.
                        if (wait > 0) cts.Token.WaitHandle.WaitOne(wait);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Stop do stream — sai silencioso
                }
                catch (Exception ex)
                {
                    // Reports errors that escape the per-frame filter, such as one thrown during
                    // cancellation; the task then ends without faulting.
                    OnError?.Invoke($"Stream {streamType.ToString()} error: {ex.Message}");
                }
            }, cts.Token);

            // The indexer overwrites any entry that another caller added after the StopStreaming
            // above.
            _streams[streamType] = new StreamHandle
            {
                Cts = cts,
                Task = task
            };

            OnLog?.Invoke($"Stream {streamType.ToString()} started");
        }

        public void StopStreaming(StreamType streamType)
        {
            // TryRemove makes sure only one caller stops a given handle; an unknown type is a
            // no-op.
            if (_streams.TryRemove(streamType, out var handle))
            {
                handle.Cts.Cancel();
                try
                {
                    // Blocks the caller until the loop notices cancellation, which can take as
                    // long as one fetch plus processFrame. Calling this from processFrame or an
                    // OnObjectsDetected handler of the same stream would make the task wait on
                    // itself.
                    handle.Task.Wait();
                }
                catch (AggregateException ex)
                {
                    // Handle rethrows if any inner exception is not an OperationCanceledException,
                    // for example NotSupportedException from an unsupported stream type. The
                    // finally block still disposes the source, but the log line is skipped.
                    ex.Handle(e => e is OperationCanceledException);
                }
                finally
                {
                    // Disposed only after the task has ended, so the loop never reads a disposed
                    // token.
                    handle.Cts.Dispose();
                }
                OnLog?.Invoke($"Stream {streamType.ToString()} stopped");
            }
        }
        public void StopAllStreams()
        {
            // Takes a snapshot and clears the dictionary first, so the handles being waited on are
            // no longer visible to other callers.
            var handles = _streams.Values.ToList();
            _streams.Clear();

            // All streams are cancelled before any wait, so they wind down in parallel rather than
            // one after another.
            foreach (var handle in handles)
                handle.Cts.Cancel();

            try
            {
                // A task cancelled before it started ends as Canceled; its TaskCanceledException
                // is an OperationCanceledException, so Handle accepts it.
                Task.WaitAll(handles.Select(h => h.Task).ToArray());
            }
            catch (AggregateException ex)
            {
                ex.Handle(e => e is OperationCanceledException);
            }

            // Disposed after every task has finished; this is skipped if Handle rethrew above.
            foreach (var handle in handles)
                handle.Cts.Dispose();
        }

        // -------------------------------------------------------------------
        // Camera Control Methods
        // -------------------------------------------------------------------

        public void SetCamera(int cameraId)
        {
            // Plain arguments are passed straight to Python, and Python.NET converts them at the
            // call.
            CallWithGIL(() =>
            {
               _cameraInstance.set_camera(cameraId);
            });
            OnLog?.Invoke($"Camera started with ID: {cameraId}");
        }

        public void ReleaseCamera()
        {
            CallWithGIL(() =>
            {
                _cameraInstance.release();
            });

            OnLog?.Invoke("Camera released");
        }

        public void SetAutoFocus(bool enabled)
        {
            CallWithGIL(() =>
                _cameraInstance.set_auto_focus(enabled)
            );
        }

        public void SaveRawFrame(string filePath)
        {
            CallWithGIL(() =>
                _cameraInstance.save_raw_frame(filePath)
            );
        }

        public void SetStaticImage(string filePath)
        {
            CallWithGIL(() =>
                _cameraInstance.set_static_image(filePath)
            );
        }

        public void ClearStaticImage()
        {
            CallWithGIL(() =>
                _cameraInstance.clear_static_image()
            );
        }

        // -------------------------------------------------------------------
        // Camera Info Methods
        // -------------------------------------------------------------------

        public int[] ListCameras()
        {
            // The Python result is converted to int[] at runtime when the dynamic value is
            // returned; a result that cannot convert throws there.
            return CallWithGIL(() =>
                _cameraInstance.list_cameras()
            );
        }

        // -------------------------------------------------------------------
        // Calibration Methods
        // -------------------------------------------------------------------

        /// <summary>
        /// Captura múltiplos pontos de calibração
        /// </summary>
        public void AddCalibrationCoordinate(
            CalibrationPayload payload)
        {
            // Serialized before the GIL is taken, so the JSON work does not hold up other Python
            // callers.
            string json =
                JsonConvert.SerializeObject(payload);
            CallWithGIL(() =>
            {
                // Both calls run inside one GIL acquisition, so each added payload is confirmed
                // immediately; ConfirmCalibration offers the confirmation step on its own.
                _cameraInstance.add_coordinates(json);
                _cameraInstance.confirm_calibration();
            });
        }

        public void ConfirmCalibration()
        {
            CallWithGIL(() =>
                _cameraInstance.confirm_calibration()
            );
        }

        public void ResetCalibration()
        {
            CallWithGIL(() =>
            {
                _cameraInstance.reset_calibration();
            });
        }

        public void SaveCalibration(string filePath)
        {
            CallWithGIL(() =>
                _cameraInstance.save_calibration(filePath)
            );
        }

        public bool LoadCalibration(string filePath)
        {
            // The Python return value is cast to bool, so a result that cannot convert throws
            // instead of returning false.
            return CallWithGIL(() =>
                (bool)_cameraInstance.load_calibration(filePath)
            );
        }

        // -------------------------------------------------------------------
        // Lens Calibration Methods
        // -------------------------------------------------------------------

        public LensCaptureResult CaptureLensView()
        {
            return CallWithGIL(() =>
            {
                // Two Python calls build one result: the JSON metadata first, then the image bytes
                // attached to Image. If the JSON is "null", Json.NET returns null and setting
                // Image throws NullReferenceException.
                string json = (string)_cameraInstance.capture_lens_view();
                LensCaptureResult result =
                    JsonConvert.DeserializeObject<LensCaptureResult>(json);
                result.Image =
                    (byte[])_cameraInstance.get_lens_capture_image();
                return result;
            });
        }

        public void DiscardLensViews()
        {
            CallWithGIL(() =>
                _cameraInstance.discard_lens_views()
            );
        }

        public LensComputeResult ComputeLensCalibration()
        {
            return CallWithGIL(() =>
            {
                // The Python side returns a JSON string, which is mapped onto LensComputeResult by
                // Json.NET's property matching.
                string json =
                    (string)_cameraInstance.compute_lens_calibration();
                return JsonConvert
                    .DeserializeObject<LensComputeResult>(json);
            });
        }

        public void ClearLensCalibration()
        {
            CallWithGIL(() =>
                _cameraInstance.clear_lens_calibration()
            );
        }

        public LensCalibrationStatus GetLensCalibrationStatus()
        {
            return CallWithGIL(() =>
            {
                string json =
                    (string)_cameraInstance.get_lens_calibration_status();
                return JsonConvert
                    .DeserializeObject<LensCalibrationStatus>(json);
            });
        }

        public void SaveLensCalibration(string filePath)
        {
            CallWithGIL(() =>
                _cameraInstance.save_lens_calibration(filePath)
            );
        }

        public void LoadLensCalibration(string filePath)
        {
            CallWithGIL(() =>
                _cameraInstance.load_lens_calibration(filePath)
            );
        }

        // -------------------------------------------------------------------
        // Computer Vision Methods
        // -------------------------------------------------------------------

        public void SetDetectionSettings(DetectionSettings settings)
        {
            // The settings object is serialized to JSON inside CallWithGIL and passed as a single
            // string.
            CallWithGIL((json) => _cameraInstance.set_detection_settings(json), settings);
        }

        public DetectionSettings GetDetectionSettings()
        {
            return CallWithGIL(() =>
            {
                dynamic dict = _cameraInstance.get_detection_settings();
                // Unlike the string-returning getters, the Python result is serialized by Json.NET
                // and then read back into DetectionSettings.
                return JsonConvert.DeserializeObject<DetectionSettings>(JsonConvert.SerializeObject(dict));
            });
        }

        // -------------------------------------------------------------------
        // Image Processing Methods
        // -------------------------------------------------------------------

        public CameraSettings GetSettings()
        {
            return CallWithGIL(() =>
            {
                dynamic dict = _cameraInstance.get_settings();
                return JsonConvert.DeserializeObject<CameraSettings>(JsonConvert.SerializeObject(dict));
            });
        }

        public void UpdateStreamSettings(UpdateStreamSettingsPayload payload)
        {
            // The payload reaches Python as one JSON string built by Json.NET from the model's
            // properties.
            CallWithGIL((json) => _cameraInstance.update_stream_settings(json), payload);
        }

        public void SetFilters(FiltersSettings filters)
        {
            CallWithGIL((json) => _cameraInstance.set_filters(json), filters);
        }

        public FiltersSettings GetFilters()
        {
            return CallWithGIL(() =>
            {
                // The Python side returns a JSON string, so it is deserialized directly without a
                // second serialization.
                string dict = (string)_cameraInstance.get_filters();
                return JsonConvert
                    .DeserializeObject<FiltersSettings>(dict);
            });
        }

        public void ResetFilters()
        {
            CallWithGIL(() =>
                _cameraInstance.reset_filters()
            );
        }

        // -------------------------------------------------------------------
        // Detection Methods
        // -------------------------------------------------------------------

        public void PauseDetection()
        {
            CallWithGIL(() =>
                _cameraInstance.pause_detection()
            );
        }

        public void ResumeDetection()
        {
            CallWithGIL(() =>
                _cameraInstance.resume_detection()
            );
        }

        public void SetDetectionLayersEnabled(bool enabled)
        {
            CallWithGIL(() =>
                _cameraInstance.set_detection_layers_enabled(enabled)
            );
        }

        public byte[] GetDetectionLayers()
        {
            // The frame bytes come back already encoded by the Python side; this method does no
            // decoding.
            return CallWithGIL<byte[]>(() =>
                (byte[])_cameraInstance.get_detection_layers()
            );
        }

        // -------------------------------------------------------------------
        // Shape Capture Methods
        // -------------------------------------------------------------------

        public ShapeSize GetFrameShape()
        {
            return CallWithGIL(() =>
            {
                string json = (string)_cameraInstance.get_frame_shape();
                // A "null" JSON reply yields a null ShapeSize rather than an exception.
                return JsonConvert.DeserializeObject<ShapeSize>(json);

            });
        }
        public PointCoordinates GetRealCoordinate(
            PointCoordinates imageCoordinate)
        {
            return
                CallWithGIL((json) =>
                {
                    // The image point is sent as JSON, and the reply is read as untyped JSON.
                    string response = (string)_cameraInstance.get_real_coordinate(json);
                    try
                    {
                        dynamic dict = JsonConvert.DeserializeObject(response);

                        // The x and y members are read dynamically. If either is missing, the cast
                        // of a null value throws, and the exception reaches the caller.
                        double x = (double)(dict.x);
                        double y = (double)(dict.y);

                        // The overload returns dynamic, so the conversion to PointCoordinates
                        // happens at runtime.
                        return new PointCoordinates { X = x, Y = y };
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }, imageCoordinate);
        }

        public ShapeHitTestResult HitTestDetectionPoints(
            ShapeHitTestPayload payload)
        {
            return CallWithGIL((json) =>
            {
                // The payload is sent as JSON, and the JSON reply is mapped onto
                // ShapeHitTestResult.
                string result = (string)_cameraInstance
                    .hit_test_detection_points(json);
                return JsonConvert
                    .DeserializeObject<ShapeHitTestResult>(result);
            }, payload);
        }
        public void SetCaptureSelection(int[] indices)
        {
            // A null array is sent as empty, so Python always receives an indices list: null gives
            // {"indices":[]}.
            CallWithGIL((json) =>
            {
                _cameraInstance.set_capture_selection(json);
            }, new { indices = indices ?? new int[0] });
        }

        public void SetGroupOverlay(int[] memberIds, double rotationDeg)
        {
            // The anonymous type keeps its snake_case names in the JSON. For example, ids 1 and 2
            // with 45 degrees give {"member_ids":[1,2],"rotation_deg":45.0}.
            CallWithGIL((json) =>
            {
                _cameraInstance.set_group_overlay(json);
            }, new { member_ids = memberIds ?? new int[0], rotation_deg = rotationDeg });
        }
        public ShapeCaptureResult CaptureShapeTemplate(
            ShapeCapturePayload payload)
        {
            return CallWithGIL((json) =>
            {
                // The template payload goes over as JSON, and the JSON reply is deserialized into
                // ShapeCaptureResult.
                string result = (string)_cameraInstance
                    .capture_shape_template(json);
                return JsonConvert
                    .DeserializeObject<ShapeCaptureResult>(result);

            }, payload);
        }

        public PointCoordinates GetImageCoordinate(
            PointCoordinates realCoordinate)
        {
            return
                CallWithGIL((json) =>
                {
                    // Mirror of GetRealCoordinate: a real-world point goes in as JSON, and x and y
                    // are read back from the untyped reply.
                    string response = (string)_cameraInstance.get_image_coordinate(json);
                    try
                    {
                        dynamic dict = JsonConvert.DeserializeObject(response);

                        double x = (double)(dict.x);
                        double y = (double)(dict.y);

                        return new PointCoordinates { X = x, Y = y };
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }, realCoordinate);
        }

        /// <summary>
        /// Object Detection Methods
        /// </summary>
        public DetectedObject[] GetDetectionList()
        {
            return CallWithGIL(() =>
            {
                // A JSON "null" reply gives a null array, which the Detection stream then passes
                // on to OnObjectsDetected as is.
                string json = (string)_cameraInstance
                    .get_detection_list();
                return JsonConvert.DeserializeObject
                    <DetectedObject[]>(json);

            });
        }

        public DetectedObject GetDetectedObject(int index)
        {
            // The index is passed as a plain int, and the returned Python object is turned into
            // JSON by Json.NET before being mapped.
            return CallWithGIL(() =>
                JsonConvert.DeserializeObject<DetectedObject>(
                    JsonConvert.SerializeObject(
                        _cameraInstance.get_detected_object(index)))
            );
        }

        /// <summary>
        /// The returned delegate does not take the GIL itself, so it must be invoked inside
        /// CallWithGIL, as the stream loop does.
        /// </summary>
        private dynamic GetFunctionToGetFrame(StreamType StreamType)
        {
            if (StreamType == StreamType.Raw)
            {
                return new Func<dynamic>(() => _cameraInstance.get_raw_frame());
            }
            else if (StreamType == StreamType.Filtered)
            {
                return new Func<dynamic>(() => _cameraInstance.get_filtered_frame());
            }
            else if (StreamType == StreamType.Calibrated)
            {
                return new Func<dynamic>(() => _cameraInstance.get_calibrated_frame());
            }
            else if (StreamType == StreamType.Detection)
            {
                return new Func<dynamic>(() => _cameraInstance.get_detection_frame());
            }
            else
            {
                // Thrown on the stream's background thread, and it surfaces when that stream is
                // stopped.
                throw new NotSupportedException(
                    $"Stream type {StreamType} is not supported.");
            }
        }

        private void EnsureInitialized()
        {
            // Checked before the GIL is taken, so calls after Shutdown fail fast without touching
            // Python.
            if (!_isInitialized)
                throw new InvalidOperationException("Camera not initialized");
        }

        private void CallWithGIL(
            Action<string> action,
            object data)
        {
            EnsureInitialized();
            using (Py.GIL())
            {
                // Serialization happens while the GIL is held, so a slow serializer also delays
                // other Python callers.
                string jsonString =
                    JsonConvert.SerializeObject(data);

                action(jsonString);
            }
        }
        private dynamic CallWithGIL(
            Func<string, dynamic> action,
            object data)
        {
            EnsureInitialized();
            using (Py.GIL())
            {
                string jsonString =
                    JsonConvert.SerializeObject(data);

                // Returns dynamic, so callers' conversions to their declared types happen at
                // runtime.
                return action(jsonString);
            }
        }

        private void CallWithGIL(
            Action action)
        {
            // Checked on every call, not cached, so calls made after Shutdown are rejected.
            EnsureInitialized();
            using (Py.GIL())
            {
                action();
            }
        }

        private T CallWithGIL<T>(
            Func<T> action)
        {
            EnsureInitialized();
            using (Py.GIL())
            {
                // The GIL is released when the using block ends, including when action throws.
                return action();
            }
        }
        /// <summary>
        /// The result is cast to bool, so a Python value that cannot convert throws rather than
        /// reading as false.
        /// </summary>
        public bool IsCalibrated() => CallWithGIL(() =>
            (bool)_cameraInstance.is_calibrated()
        );

        public CalibrationInfo GetCalibrationInfo()
        {
            return CallWithGIL(() =>
            {
                // The Python side returns a JSON string, which is mapped onto CalibrationInfo.
                var json =
                (string)_cameraInstance.get_calibration_info();
                return JsonConvert
                    .DeserializeObject<CalibrationInfo>(json);
            });
        }
        
        private async Task CallWithGIL(
            Func<Task> action)
        {
            EnsureInitialized();
            using (Py.GIL())
            {
                await action().ConfigureAwait(false);
            }
        }
    }
}
