/*
 * Records TAS playback to a video file by reading back the rendered frame of each new game tick
 * from the GPU and piping raw RGBA bytes into an ffmpeg process that encodes H.264. A recording
 * starts from a console command or from script header keys. It stops on command, on a capture or
 * write error, or once the engine goes idle or finishes after having been active. Each tick yields
 * Samples samples, re-rendered along an interpolated camera path when possible, and these are
 * averaged inside a shutter window into output frames at a fixed rate, which gives motion blur.
 * When audio is wanted, Unity's offline audio renderer feeds a WAV file, and a second ffmpeg run
 * muxes and loudness-normalizes it into the final file after the video encode ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using BepInEx;
using UnityEngine;
using Unity.Collections;

namespace UltrakillTAS
{
    public sealed class VideoRecorder
    {
        /// <summary>
        /// Output frame rates on offer; Start snaps any requested rate to the nearest of these
        /// through SnapToChoice.
        /// </summary>
        public static readonly int[] FpsChoices = { 30, 60, 120 };
        /// <summary>
        /// Public list of sub-frame counts; Start itself clamps samples to 1..64 and does not snap
        /// them to this list.
        /// </summary>
        public static readonly int[] SampleChoices = { 1, 4, 8, 16, 32 };

        /// <summary>
        /// Number of the most recent ffmpeg stderr lines kept for error messages.
        /// </summary>
        private const int TailLines = 24;
        /// <summary>
        /// Two minutes in milliseconds, used for each wait on ffmpeg to exit, both for the encoder
        /// in Stop and for the mux run.
        /// </summary>
        private const int FfmpegExitTimeoutMs = 120000;

        private readonly Plugin _plugin;
        private Process _process;
        private Stream _stdin;
        /// <summary>
        /// Readback texture sized to the even-rounded capture area; every captured frame passes
        /// through it before reaching a byte buffer.
        /// </summary>
        private Texture2D _shot;
        /// <summary>
        /// Off-screen target that the redirected virtual camera, overlay cameras and converted
        /// canvases draw into while sub-frames are re-rendered.
        /// </summary>
        private RenderTexture _target;
        private GameObject _hookObject;
        private int _width;
        private int _height;
        private int _pixels;
        /// <summary>
        /// Set once the engine has been seen active during this recording, so the idle check in
        /// OnFrameEnd cannot end a recording before playback has begun.
        /// </summary>
        private bool _sawActive;
        /// <summary>
        /// Auto-start bookkeeping: whether the header of the script object in _headerScript has
        /// already had its one attempt at starting a recording.
        /// </summary>
        private bool _headerConsumed;
        private TasScript _headerScript;
        /// <summary>
        /// Engine video time when recording began; output frame n falls due at _startTime + n /
        /// Fps.
        /// </summary>
        private double _startTime;
        /// <summary>
        /// Index of the next output frame to be written to ffmpeg.
        /// </summary>
        private long _outIndex;
        /// <summary>
        /// Per-pixel running sums of red, green and blue over the samples blended into the pending
        /// output frame; alpha is not summed.
        /// </summary>
        private int[] _sumR;
        private int[] _sumG;
        private int[] _sumB;
        /// <summary>
        /// Number of samples currently summed into the three sum arrays.
        /// </summary>
        private int _count;
        /// <summary>
        /// Each of these buffers holds width*height*4 RGBA bytes; _current keeps this tick's screen
        /// capture.
        /// </summary>
        private byte[] _current;
        /// <summary>
        /// Used as scratch space for each re-rendered sub-frame, so _current stays intact for the
        /// tick's final sample.
        /// </summary>
        private byte[] _previous;
        private byte[] _out;
        private string _ffmpegExe;
        private string _finalPath;
        /// <summary>
        /// Intermediate video-only MP4 and WAV paths; both are null without audio, and a non-null
        /// _videoPath makes Stop run the mux step.
        /// </summary>
        private string _videoPath;
        private string _audioPath;
        private WavWriter _wav;
        /// <summary>
        /// Channel count of the WAV being written; replaced when the mixer rejects the count
        /// guessed from the speaker mode.
        /// </summary>
        private int _audioChannels;
        private bool _audioRunning;
        /// <summary>
        /// Diagnostic counters for the audio pulls, written to the log by StopAudio.
        /// </summary>
        private int _audioPulls;
        private int _audioEmpty;
        private int _audioRejected;
        private long _audioFramesKept;
        /// <summary>
        /// Camera pose and video time of the previous and current captured tick, used to
        /// interpolate sub-frame poses; _havePose is false when no usable previous pose exists.
        /// </summary>
        private bool _havePose;
        private Vector3 _prevPos;
        private Vector3 _curPos;
        private Quaternion _prevRot;
        private Quaternion _curRot;
        private double _prevTime;
        private double _curTime;
        /// <summary>
        /// Pairs SuppressTasVisuals with RestoreTasVisuals so the saved settings are taken and put
        /// back once.
        /// </summary>
        private bool _visualsSaved;
        private bool _savedShowHud;
        private bool _savedHideViewmodels;
        private bool _savedShowHitboxes;
        private bool _savedShowPlayerHitbox;
        private bool _savedShowTriggers;
        private int _savedTrajectoryVisibility;
        /// <summary>
        /// Orthographic camera created on demand that draws converted overlay canvases into
        /// _target.
        /// </summary>
        private Camera _overlayCaptureCamera;
        private readonly List<string> _ffmpegTail = new List<string>(TailLines);
        private readonly List<HudCanvas> _hudCanvases = new List<HudCanvas>();
        private string _audioNote = string.Empty;
        /// <summary>
        /// Value passed to ffmpeg's volume filter when muxing; "1.0" leaves the level unchanged
        /// after normalization.
        /// </summary>
        private string _volume = "1.0";
        /// <summary>
        /// Video frame index of the last tick processed; capture does nothing further on frames
        /// where it has not changed.
        /// </summary>
        private int _lastTick = -1;
        private readonly List<OverlayCanvas> _overlayCanvases = new List<OverlayCanvas>();
        private readonly List<Camera> _overlayCameras = new List<Camera>();
        public VideoRecorder(Plugin plugin)
        {
            _plugin = plugin;
        }

        public bool IsRecording { get; private set; }

        public bool Rendering { get; private set; }

        public string OutputPath { get; private set; }

        public int Fps { get; private set; }

        public int Samples { get; private set; }

        public float Shutter { get; private set; }

        public int FramesEncoded { get; private set; }

        public string LastError { get; private set; }

        public string Status { get; private set; }

        /// <summary>
        /// Search order is the configured path if that file exists, then ffmpeg.exe or ffmpeg in
        /// the game root, then each PATH entry in turn. PATH entries are trimmed of spaces and
        /// surrounding quotes, and empty entries are skipped. Returns null when no candidate
        /// exists.
        /// </summary>
        public static string LocateFfmpeg(string configured, string gameRoot)
        {
            if (!string.IsNullOrEmpty(configured) && File.Exists(configured))
            {
                return configured;
            }

            var names = new[] { "ffmpeg.exe", "ffmpeg" };
            if (!string.IsNullOrEmpty(gameRoot))
            {
                for (int i = 0; i < names.Length; i++)
                {
                    string candidate = Path.Combine(gameRoot, names[i]);
                    if (File.Exists(candidate))
                    {
                        return candidate;
                    }
                }
            }

            string[] path = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator);
            for (int i = 0; i < path.Length; i++)
            {
                string dir = path[i].Trim().Trim('"');
                if (dir.Length == 0)
                {
                    continue;
                }

                // Path.Combine throws for entries holding invalid path characters; such an entry
                // is skipped instead of ending the search.
                try
                {
                    for (int n = 0; n < names.Length; n++)
                    {
                        string candidate = Path.Combine(dir, names[n]);
                        if (File.Exists(candidate))
                        {
                            return candidate;
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the choice nearest to value, and a tie keeps the earlier choice because only a
        /// strictly smaller distance replaces best. With FpsChoices, 45 is 15 away from both 30 and
        /// 60, so 30 wins; 100 gives distances 70, 40 and 20, so 120 wins. Expects a non-empty
        /// array.
        /// </summary>
        public static int SnapToChoice(int value, int[] choices)
        {
            int best = choices[0];
            for (int i = 1; i < choices.Length; i++)
            {
                if (Math.Abs(choices[i] - value) < Math.Abs(best - value))
                {
                    best = choices[i];
                }
            }

            return best;
        }

        /// <summary>
        /// Checks preconditions, normalizes the settings, launches ffmpeg and allocates the capture
        /// buffers. Any failure returns false with LastError set. The public settings and
        /// IsRecording are assigned only after every setup step has succeeded.
        /// </summary>
        public bool Start(string outputPath, int fps, int samples, float shutter)
        {
            if (IsRecording)
            {
                LastError = "A recording is already running.";
                return false;
            }

            TasEngine engine = _plugin.Engine;
            if (engine == null || engine.Script == null)
            {
                LastError = "Load a script before recording.";
                return false;
            }

            string ffmpeg = LocateFfmpeg(_plugin.FfmpegPath.Value, GameRoot());
            if (ffmpeg == null)
            {
                LastError = "ffmpeg not found. Set its path in the Recording tab.";
                return false;
            }

            // Shutter is a fraction of the output frame interval, and it is clamped to 0.05..1.0.
            fps = SnapToChoice(fps, FpsChoices);
            samples = Mathf.Clamp(samples, 1, 64);
            shutter = Mathf.Clamp(shutter, 0.05f, 1.0f);

            try
            {
                string full = Path.GetFullPath(outputPath);
                string dir = Path.GetDirectoryName(full);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // Rounding down to even sizes keeps the frame valid for yuv420p, which halves
                // chroma resolution in both directions; for example, 1921x1081 becomes 1920x1080.
                _width = Screen.width & ~1;
                _height = Screen.height & ~1;
                if (_width < 16 || _height < 16)
                {
                    LastError = "The game window is too small to record.";
                    return false;
                }

                bool wantAudio = _plugin.RecordAudio.Value;
                _ffmpegExe = ffmpeg;
                _finalPath = full;
                // With audio, ffmpeg encodes to an intermediate file: clip.mp4 gives
                // clip.video.mp4 and clip.audio.wav, and MuxAudio later writes clip.mp4 from both.
                _videoPath = wantAudio ? Path.ChangeExtension(full, ".video.mp4") : null;
                _audioPath = wantAudio ? Path.ChangeExtension(full, ".audio.wav") : null;
                _audioNote = string.Empty;
                // The volume staged by a header or command parse is consumed here, so a later
                // recording does not inherit it.
                _volume = _pendingVolume ?? "1.0";
                _pendingVolume = null;

                // ffmpeg reads frames of exactly width*height*4 bytes from stdin at the chosen
                // rate. vflip turns the bottom-up texture readback upright, and libx264 at CRF 16
                // writes yuv420p.
                string arguments = string.Format(CultureInfo.InvariantCulture,
                    "-y -f rawvideo -pix_fmt rgba -s {0}x{1} -r {2} -i - " +
                    "-vf vflip -c:v libx264 -preset medium -crf 16 -pix_fmt yuv420p \"{3}\"",
                    _width, _height, fps, wantAudio ? _videoPath : full);

                var info = new ProcessStartInfo();
                info.FileName = ffmpeg;
                info.Arguments = arguments;
                info.UseShellExecute = false;
                info.RedirectStandardInput = true;
                info.RedirectStandardError = true;
                info.RedirectStandardOutput = false;
                info.CreateNoWindow = true;

                // Lines from an earlier run are cleared, so error messages quote only this
                // encoder.
                _ffmpegTail.Clear();
                _process = Process.Start(info);
                // stderr is drained asynchronously into the tail buffer; a redirected pipe that
                // nobody reads can fill and stall ffmpeg.
                _process.ErrorDataReceived += OnFfmpegOutput;
                _process.BeginErrorReadLine();

                // The raw base stream takes frame bytes unchanged, with no text encoding in
                // between.
                _stdin = _process.StandardInput.BaseStream;

                // The target is created at full screen size with a 24-bit depth buffer; readback
                // takes only the even-sized region from its corner.
                _target = new RenderTexture(Screen.width, Screen.height, 24, RenderTextureFormat.ARGB32);
                _target.Create();
                _shot = new Texture2D(_width, _height, TextureFormat.RGBA32, false);
                _pixels = _width * _height;
                _sumR = new int[_pixels];
                _sumG = new int[_pixels];
                _sumB = new int[_pixels];
                _current = new byte[_pixels * 4];
                _previous = new byte[_pixels * 4];
                _out = new byte[_pixels * 4];

                CreateHook();
                if (wantAudio)
                {
                    StartAudio();
                }
            }
            catch (Exception ex)
            {
                LastError = "Could not start ffmpeg: " + ex.Message;
                Teardown();
                return false;
            }

            OutputPath = outputPath;
            Fps = fps;
            Samples = samples;
            Shutter = shutter;
            FramesEncoded = 0;
            LastError = string.Empty;
            _sawActive = false;
            // The output timeline is anchored at the engine's video time at this moment.
            _startTime = engine.VideoTime;
            _outIndex = 0;
            _count = 0;
            // Marking the current tick as already seen means capture begins with the next tick.
            _lastTick = engine.VideoFrameIndex;
            _havePose = false;
            IsRecording = true;

            // Frames must be captured as the game renders them, so recording cancels fast forward.
            engine.CancelFastForwardForRecording();
            SuppressTasVisuals();

            // Effective sample rate is samples divided by the host frame time; 4 samples at 1/60 s
            // give 240. The shutter is reported in degrees, so 0.5 shows as 180.
            int virtualFps = Mathf.RoundToInt((float)(samples / engine.Script.Properties.HostFrametime));
            Status = "Recording " + Path.GetFileName(outputPath) + ": " + fps + " fps, " + samples +
                " sub-frames per tick (" + virtualFps + " fps virtual), shutter " +
                Mathf.RoundToInt(shutter * 360.0f) + " deg.";
            _plugin.Toast("Recording started: " + Path.GetFileName(outputPath) + ".");
            // The not-submittable warning is raised here and again when the recording is saved.
            if (!BakeManager.RunIsSubmittable)
            {
                string warning = "Video of a NOT SUBMITTABLE run (" + BakeManager.NotSubmittableReason +
                    "). WARNING: BAKED PLAYBACK IS NOT LEGITIMATE. It replays stored state instead of pure inputs. " +
                    "Runs using it are not valid TAS runs.";
                _plugin.LogWarning(warning);
                _plugin.Toast(warning, true);
            }
            return true;
        }

        public bool Stop(string reason)
        {
            if (!IsRecording)
            {
                return false;
            }

            // Cleared first, so Stop calls made while finishing, such as from a failed write,
            // return false at once.
            IsRecording = false;
            bool success = true;
            try
            {
                // Closing stdin ends ffmpeg's raw input, which lets it finish encoding and
                // finalize the file before the wait below.
                if (_stdin != null)
                {
                    _stdin.Flush();
                    _stdin.Close();
                }

                // On timeout the process is killed and the recording counts as failed; a nonzero
                // exit code quotes ffmpeg's last stderr line.
                if (_process != null && !_process.WaitForExit(FfmpegExitTimeoutMs))
                {
                    LastError = "ffmpeg did not finish within 2 minutes.";
                    success = false;
                    try
                    {
                        _process.Kill();
                    }
                    catch (Exception)
                    {
                    }
                }
                else if (_process != null && _process.ExitCode != 0)
                {
                    LastError = "ffmpeg exited with code " + _process.ExitCode + ": " + LastFfmpegLine();
                    success = false;
                }
            }
            catch (Exception ex)
            {
                LastError = "Finishing the encode failed: " + ex.Message;
                success = false;
            }
            finally
            {
                // Teardown runs before muxing because it stops audio and disposes the WAV writer,
                // finishing the file that MuxAudio reads.
                Teardown();
            }

            // Muxing runs only after a successful encode with audio requested; a failed encode
            // leaves the intermediate files where they are.
            if (success && _videoPath != null)
            {
                MuxAudio();
            }

            if (success)
            {
                Status = "Saved " + FramesEncoded + " frames to " + OutputPath + "." + _audioNote;
                _plugin.Toast("Recording saved (" + FramesEncoded + " frames" +
                    (reason != null ? ", " + reason : string.Empty) + ").");
                if (!BakeManager.RunIsSubmittable)
                {
                    Status += " NOT SUBMITTABLE: " + BakeManager.NotSubmittableReason + ".";
                    string warning = "Saved video shows a NOT SUBMITTABLE run (" +
                        BakeManager.NotSubmittableReason + "). Do not submit it as a TAS run. " +
                        "WARNING: BAKED PLAYBACK IS NOT LEGITIMATE. It replays stored state instead of pure inputs. " +
                        "Runs using it are not valid TAS runs.";
                    _plugin.LogWarning(warning);
                    _plugin.Toast(warning, true);
                }
            }
            else
            {
                Status = "Recording failed: " + LastError;
                _plugin.Toast(Status, true);
            }

            _plugin.LogInfo(Status);
            return success;
        }

        /// <summary>
        /// When nothing is recording, gives the script header its chance to start a recording.
        /// While recording, stops once playback was seen active and the engine then goes idle or
        /// finishes.
        /// </summary>
        public void OnFrameEnd()
        {
            TasEngine engine = _plugin.Engine;
            if (engine == null)
            {
                return;
            }

            if (!IsRecording)
            {
                TryStartFromHeader(engine);
                return;
            }

            if (engine.IsActive)
            {
                _sawActive = true;
            }

            // Without _sawActive, a recording started before playback would stop on the first
            // frame, because the engine is idle then.
            if (_sawActive && (engine.Mode == EngineMode.Idle || engine.Finished))
            {
                Stop("TAS stopped");
            }
        }

        /// <summary>
        /// Acts only while a script is playing. It reads record_video and the related header keys,
        /// resolves relative names into the recordings folder, and refuses any path that resolves
        /// outside it, for example through "..".
        /// </summary>
        private void TryStartFromHeader(TasEngine engine)
        {
            TasScript script = engine.Script;
            if (script == null || engine.Mode != EngineMode.Playing)
            {
                return;
            }

            // A different script object resets the one-shot flag, so each loaded script gets
            // exactly one attempt.
            if (!ReferenceEquals(script, _headerScript))
            {
                _headerScript = script;
                _headerConsumed = false;
            }

            if (_headerConsumed)
            {
                return;
            }

            // One chance per load: a failed attempt must not retry every tick forever.
            _headerConsumed = true;
            string file = HeaderValue(script, "record_video");
            if (file == null)
            {
                return;
            }

            string output = ResolveOutput(file);
            if (!IsInRecordingsDirectory(output))
            {
                _plugin.Toast("record_video must name a file inside the Recordings folder.", true);
                return;
            }

            // Missing or unparseable keys fall back to 60 fps, 1 sample (no blending) and a
            // shutter of 0.5.
            int fps = ParseInt(HeaderValue(script, "record_fps"), 60);
            int samples = ParseInt(HeaderValue(script, "blend_samples"), 1);
            float shutter = ParseFloat(HeaderValue(script, "shutter_angle"), 0.5f);
            string volume = HeaderValue(script, "record_volume");
            if (volume != null)
            {
                // An invalid volume stages null, which Start turns into 1.0, as the toast says.
                string normalised = ParseVolume(volume);
                if (normalised == null)
                {
                    _plugin.Toast("record_volume must be a number (1.0 = unchanged) or decibels such as -3dB; using 1.0.", true);
                }

                _pendingVolume = normalised;
            }

            // A toast appears only when Start left an error message.
            if (!Start(output, fps, samples, shutter) && LastError.Length > 0)
            {
                _plugin.Toast(LastError, true);
            }
        }

        /// <summary>
        /// "bxt_rec stop" stops; "bxt_rec start [file]" starts with header defaults. Any other
        /// command takes a file name followed by optional fps, samples and shutter, such as
        /// "clip.mp4 120 8 0.5". An unparseable number falls back to the header default.
        /// </summary>
        public bool HandleCommand(string command, string argument)
        {
            // Splitting on spaces means a file name containing spaces cannot be passed as one
            // argument.
            string[] args = argument.Split(new[] { ' ' },StringSplitOptions.RemoveEmptyEntries);

            if (command == "bxt_rec")
            {
                if (args.Length > 0 && args[0] == "stop")
                {
                    // Returns true even when nothing was recording, since the result of Stop is
                    // not checked.
                    Stop("bxt_rec stop");
                    return true;
                }

                if (args.Length > 0 && args[0] == "start")
                {
                    // With no name given, the file is recording.mp4 in the recordings folder.
                    string file = args.Length > 1 ? args[1] : "recording.mp4";
                    int defaultFps; int defaultSamples; float defaultShutter;
                    HeaderDefaults(out defaultFps, out defaultSamples, out defaultShutter);
                    return Start(ResolveOutput(file), defaultFps, defaultSamples, defaultShutter);
                }

                LastError = "bxt_rec takes start [filename] or stop.";
                return false;
            }

            if (args.Length == 0)
            {
                LastError = "start_recording needs a filename.";
                return false;
            }

            int fps; int samples; float shutter;
            HeaderDefaults(out fps, out samples, out shutter);
            int fpsArg = args.Length > 1 ? ParseInt(args[1], fps) : fps;
            int samplesArg = args.Length > 2 ? ParseInt(args[2], samples) : samples;
            float shutterArg = args.Length > 3 ? ParseFloat(args[3], shutter) : shutter;
            return Start(ResolveOutput(args[0]), fpsArg, samplesArg, shutterArg);
        }

        /// <summary>
        /// Fills in 60 fps, 1 sample and a shutter of 0.5 when there is no script or a key is
        /// missing or unparseable. It also stages record_volume for the next Start, as null when
        /// the value is invalid, which means 1.0.
        /// </summary>
        private void HeaderDefaults(out int fps, out int samples, out float shutter)
        {
            TasScript script = _plugin.Engine != null ? _plugin.Engine.Script : null;
            fps = 60;
            samples = 1;
            shutter = 0.5f;
            if (script == null)
            {
                return;
            }

            fps = ParseInt(HeaderValue(script, "record_fps"), 60);
            samples = ParseInt(HeaderValue(script, "blend_samples"), 1);
            shutter = ParseFloat(HeaderValue(script, "shutter_angle"), 0.5f);
            string volume = HeaderValue(script, "record_volume");
            if (volume != null)
            {
                _pendingVolume = ParseVolume(volume);
            }
        }

        /// <summary>
        /// The host object survives scene loads and is hidden from the hierarchy and from saving.
        /// The stored delegate wraps capture, so an exception clears Rendering, records the error
        /// and stops the recording instead of propagating. Teardown destroys the object, which
        /// removes the hook.
        /// </summary>
        private void CreateHook()
        {
            _hookObject = new GameObject("TAS video capture");
            UnityEngine.Object.DontDestroyOnLoad(_hookObject);
            _hookObject.hideFlags = HideFlags.HideAndDontSave;
            var hook = _hookObject.AddComponent<VideoCaptureHook>();
            hook.Callback = delegate()
            {
                try
                {
                    OnEndOfFrameCapture();
                }
                catch (Exception ex)
                {
                    Rendering = false;
                    LastError = "Capture failed: " + ex.Message;
                    if (IsRecording)
                    {
                        Stop("capture error");
                    }
                }
            };
        }

        /// <summary>
        /// Handles each new tick: it pulls audio, captures the screen, then adds Samples samples
        /// spread evenly from the previous tick's time to this one's. With a previous pose, a
        /// first-person view and no freecam, sub-frames 1..Samples-1 are re-rendered at
        /// interpolated poses. Otherwise the captured frame repeats at each sub-frame time. The
        /// captured frame is the last sample, at the tick's own time.
        /// </summary>
        private void OnEndOfFrameCapture()
        {
            if (!IsRecording)
            {
                return;
            }

            TasEngine engine = _plugin.Engine;
            if (engine == null)
            {
                return;
            }

            int tick = engine.VideoFrameIndex;
            // Audio is pulled every frame; only new ticks keep their samples.
            PullAudio(tick != _lastTick);
            if (tick == _lastTick)
            {
                return;
            }

            Transform camera = null;
            bool haveCamera = _plugin.Bridge != null && _plugin.Bridge.TryGetCameraTransform(out camera) && camera != null;
            // A tick index that went backwards discards the previous pose, so no sub-frames are
            // interpolated across the jump.
            if (tick < _lastTick)
            {
                _havePose = false;
            }

            _lastTick = tick;

            double time = engine.VideoTime;
            Vector3 position = haveCamera ? camera.position : Vector3.zero;
            Quaternion rotation = haveCamera ? camera.rotation : Quaternion.identity;

            // Without a previous pose, the previous pose and time equal the current ones, so every
            // sub-frame collapses onto this tick.
            _prevPos = _havePose ? _curPos : position;
            _prevRot = _havePose ? _curRot : rotation;
            _prevTime = _havePose ? _curTime : time;
            _curPos = position;
            _curRot = rotation;
            _curTime = time;
            bool hadPose = _havePose;
            // A tick without a camera leaves no pose for the next tick to interpolate from.
            _havePose = haveCamera;

            byte[] current = _current;
            // A null source reads the screen itself, which is the real game frame for this tick.
            CaptureInto(current, null);

            bool attachedCamera = haveCamera && hadPose;
            bool attachedRender = _plugin.Cameras == null || _plugin.Cameras.Mode == TasCameraMode.FirstPerson;
            // Re-rendering needs the camera poses of both this tick and the previous one.
            if (attachedCamera && Samples > 1 && !_plugin.FreecamActive && attachedRender)
            {
                CollectHudCanvases(camera);
                BeginOverlayCapture(camera);
                try
                {
                    for (int k = 1; k < Samples && IsRecording; k++)
                    {
                        // For Samples 4, t is 0.25, 0.5 and 0.75; with previous time 1.0 and
                        // current time 1.0167, the samples fall at about 1.0042, 1.0083 and
                        // 1.0125. Position is lerped and rotation slerped.
                        float t = (float)k / Samples;
                        if (!RenderStackAt(camera, Vector3.Lerp(_prevPos, _curPos, t), Quaternion.Slerp(_prevRot, _curRot, t)))
                        {
                            // When the stack cannot be re-rendered, the captured tick frame stands
                            // in at that sub-frame time.
                            AddSubframe(_prevTime + t * (_curTime - _prevTime), current);
                            continue;
                        }

                        byte[] frame = _previous;
                        CaptureInto(frame, _target);
                        AddSubframe(_prevTime + t * (_curTime - _prevTime), frame);
                    }
                }
                finally
                {
                    EndOverlayCapture();
                }

                // The canvas list is rebuilt by CollectHudCanvases on each tick that re-renders.
                _hudCanvases.Clear();
            }
            else if (Samples > 1)
            {
                // Repeating the captured frame keeps Samples samples per tick, so blending gives
                // every tick the same number of samples with or without re-rendering.
                for (int k = 1; k < Samples && IsRecording; k++)
                {
                    AddSubframe(_prevTime + (double)k / Samples * (_curTime - _prevTime), current);
                }
            }

            // IsRecording can turn false inside AddSubframe when a write to ffmpeg fails.
            if (IsRecording)
            {
                AddSubframe(_curTime, current);
            }
        }

        /// <summary>
        /// Returns false without rendering when the gameplay camera or "Virtual Camera" is missing,
        /// or when the gameplay camera is disabled. Otherwise it moves the camera to the pose,
        /// renders the game camera and any active weapon camera, then renders the virtual camera
        /// and overlays into _target. The finally blocks restore the pose, the canvases, the camera
        /// target and Rendering, even if a render throws.
        /// </summary>
        private bool RenderStackAt(Transform camera, Vector3 position, Quaternion rotation)
        {
            Camera gameCamera = camera.GetComponent<Camera>();
            Camera weaponCamera = FindChildCamera(camera, "HUD Camera");
            Camera hudCamera = FindChildCamera(camera, "Virtual Camera");
            if (gameCamera == null || hudCamera == null || !gameCamera.enabled)
            {
                return false;
            }

            Vector3 savedPosition = camera.position;
            Quaternion savedRotation = camera.rotation;
            RenderTexture savedTarget = hudCamera.targetTexture;
            Rendering = true;
            try
            {
                // The child cameras found under this transform move along with it.
                camera.SetPositionAndRotation(position, rotation);
                MoveHudCanvases(camera);
                // Canvas geometry is rebuilt for the moved canvases before the cameras draw them.
                Canvas.ForceUpdateCanvases();
                gameCamera.Render();
                if (weaponCamera != null && weaponCamera.enabled && weaponCamera.gameObject.activeInHierarchy)
                {
                    weaponCamera.Render();
                }

                // Only the virtual camera and the overlays write into _target; the game and weapon
                // cameras draw to whatever targets they already have.
                hudCamera.targetTexture = _target;
                try
                {
                    hudCamera.Render();
                    RenderOverlays();
                    return true;
                }
                finally
                {
                    hudCamera.targetTexture = savedTarget;
                }
            }
            finally
            {
                camera.SetPositionAndRotation(savedPosition, savedRotation);
                RestoreHudCanvases();
                Canvas.ForceUpdateCanvases();
                Rendering = false;
            }
        }

        // Screen space overlay canvases never reach a render texture, so while sub-frames are
        // rendered they are moved onto a private camera that draws them into the capture target.
        // Cameras drawing over the virtual camera are collected so they can be rendered there too.
        private void BeginOverlayCapture(Transform gameplayCamera)
        {
            _overlayCanvases.Clear();
            _overlayCameras.Clear();

            Camera virtualCamera = FindChildCamera(gameplayCamera, "Virtual Camera");
            // Without a virtual camera, the depth limit is float.MinValue, so the depth test below
            // rejects no camera.
            float virtualDepth = virtualCamera != null ? virtualCamera.depth : float.MinValue;
            Camera gameCamera = gameplayCamera.GetComponent<Camera>();
            Camera hudCamera = FindChildCamera(gameplayCamera, "HUD Camera");
            Camera[] allCameras = Camera.allCameras;
            for (int a = 0; a < allCameras.Length; a++)
            {
                Camera c = allCameras[a];
                if (c == null || c == gameCamera || c == hudCamera || c == virtualCamera || c == _overlayCaptureCamera)
                {
                    continue;
                }

                // Only cameras that draw to the screen at a depth above the virtual camera are
                // kept.
                if (c.targetTexture != null || c.depth <= virtualDepth)
                {
                    continue;
                }

                _overlayCameras.Add(c);
            }

            // Sorting by ascending depth reproduces the on-screen drawing order.
            _overlayCameras.Sort(delegate(Camera a, Camera b) { return a.depth.CompareTo(b.depth); });

            int layers = 0;
            Canvas[] canvases = UnityEngine.Object.FindObjectsOfType<Canvas>();
            for (int i = 0; i < canvases.Length; i++)
            {
                Canvas canvas = canvases[i];
                if (canvas == null || !canvas.isRootCanvas || !canvas.enabled
                    || canvas.renderMode != RenderMode.ScreenSpaceOverlay)
                {
                    continue;
                }

                // The culling mask is built from the canvases' layers, so the capture camera draws
                // only them; canvases on layers 5 and 12 give (1<<5)|(1<<12).
                layers |= 1 << canvas.gameObject.layer;
                // The original mode, camera and plane distance are saved so EndOverlayCapture can
                // restore them.
                _overlayCanvases.Add(new OverlayCanvas
                {
                    Canvas = canvas,
                    WorldCamera = canvas.worldCamera,
                    PlaneDistance = canvas.planeDistance,
                });
            }

            // With no overlay canvases, no capture camera is created, but the collected overlay
            // cameras still render.
            if (_overlayCanvases.Count == 0)
            {
                return;
            }

            Camera capture = EnsureOverlayCaptureCamera();
            capture.cullingMask = layers;
            for (int i = 0; i < _overlayCanvases.Count; i++)
            {
                Canvas canvas = _overlayCanvases[i].Canvas;
                canvas.renderMode = RenderMode.ScreenSpaceCamera;
                canvas.worldCamera = capture;
                // A plane distance of 1 puts the canvas inside the capture camera's 0.01 to 10
                // clip range.
                canvas.planeDistance = 1.0f;
            }

            Canvas.ForceUpdateCanvases();
        }

        private void EndOverlayCapture()
        {
            for (int i = 0; i < _overlayCanvases.Count; i++)
            {
                OverlayCanvas saved = _overlayCanvases[i];
                if (saved.Canvas == null)
                {
                    continue;
                }

                // Canvases destroyed in the meantime are skipped; the others get back their exact
                // saved settings.
                saved.Canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                saved.Canvas.worldCamera = saved.WorldCamera;
                saved.Canvas.planeDistance = saved.PlaneDistance;
            }

            if (_overlayCanvases.Count > 0)
            {
                Canvas.ForceUpdateCanvases();
            }

            _overlayCanvases.Clear();
            _overlayCameras.Clear();
        }

        private void RenderOverlays()
        {
            // Each overlay camera targets _target for one render, and its own target is restored
            // in finally.
            for (int i = 0; i < _overlayCameras.Count; i++)
            {
                Camera camera = _overlayCameras[i];
                if (camera == null || !camera.enabled || !camera.gameObject.activeInHierarchy)
                {
                    continue;
                }

                RenderTexture saved = camera.targetTexture;
                camera.targetTexture = _target;
                try
                {
                    camera.Render();
                }
                finally
                {
                    camera.targetTexture = saved;
                }
            }

            // The converted canvases draw last, on top of the camera overlays.
            if (_overlayCanvases.Count > 0 && _overlayCaptureCamera != null)
            {
                _overlayCaptureCamera.targetTexture = _target;
                _overlayCaptureCamera.Render();
                _overlayCaptureCamera.targetTexture = null;
            }
        }

        private Camera EnsureOverlayCaptureCamera()
        {
            if (_overlayCaptureCamera != null)
            {
                return _overlayCaptureCamera;
            }

            // Created once and reused until Teardown destroys it.
            var go = new GameObject("TAS overlay capture camera");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            go.transform.position = new Vector3(0.0f, -100000.0f, 0.0f);
            var camera = go.AddComponent<Camera>();
            // Disabled so that it draws only when Render is called; a clear flag of Nothing
            // composites onto whatever _target already holds.
            camera.enabled = false;
            camera.clearFlags = CameraClearFlags.Nothing;
            camera.orthographic = true;
            camera.nearClipPlane = 0.01f;
            camera.farClipPlane = 10.0f;
            camera.depth = 100.0f;
            camera.useOcclusionCulling = false;
            camera.allowHDR = false;
            camera.allowMSAA = false;
            _overlayCaptureCamera = camera;
            return camera;
        }

        private static Camera FindChildCamera(Transform parent, string name)
        {
            // Transform.Find with a plain name searches direct children only; returns null when
            // the child or its Camera is absent.
            Transform child = parent.Find(name);
            return child != null ? child.GetComponent<Camera>() : null;
        }

        private void CollectHudCanvases(Transform camera)
        {
            _hudCanvases.Clear();
            Canvas[] canvases = UnityEngine.Object.FindObjectsOfType<Canvas>();
            // Each canvas pose is stored relative to the camera (world-to-camera times
            // canvas-to-world), together with its world pose for restoring.
            Matrix4x4 worldToCamera = camera.worldToLocalMatrix;
            for (int i = 0; i < canvases.Length; i++)
            {
                Canvas canvas = canvases[i];
                // Only root canvases in screen space camera mode that have a camera assigned are
                // carried along.
                if (canvas == null || !canvas.isRootCanvas || canvas.renderMode != RenderMode.ScreenSpaceCamera || canvas.worldCamera == null)
                {
                    continue;
                }

                // Only canvases drawn by the gameplay camera or a camera beneath it.
                Transform hudCamera = canvas.worldCamera.transform;
                if (hudCamera != camera && !hudCamera.IsChildOf(camera))
                {
                    continue;
                }

                Transform transform = canvas.transform;
                _hudCanvases.Add(new HudCanvas
                {
                    Transform = transform,
                    Relative = worldToCamera * transform.localToWorldMatrix,
                    Position = transform.position,
                    Rotation = transform.rotation,
                });
            }
        }

        // The HUD canvases must be carried along to each sub-frame pose like the rest of the view.
        private void MoveHudCanvases(Transform camera)
        {
            Matrix4x4 cameraToWorld = camera.localToWorldMatrix;
            for (int i = 0; i < _hudCanvases.Count; i++)
            {
                HudCanvas c = _hudCanvases[i];
                if (c.Transform == null)
                {
                    continue;
                }

                // Rebuilding world = camera-to-world times the stored relative matrix puts the
                // canvas where it sat relative to the camera at collection time.
                Matrix4x4 world = cameraToWorld * c.Relative;
                // Column 3 gives the position, and columns 2 and 1 give the forward and up axes.
                // LookRotation normalizes them, so canvas scale does not skew the rotation, and
                // scale itself is left unchanged.
                Vector3 position = world.GetColumn(3);
                c.Transform.SetPositionAndRotation(position,
                    Quaternion.LookRotation(world.GetColumn(2), world.GetColumn(1)));
            }
        }

        private void RestoreHudCanvases()
        {
            for (int i = 0; i < _hudCanvases.Count; i++)
            {
                HudCanvas c = _hudCanvases[i];
                if (c.Transform != null)
                {
                    // Puts back the absolute world pose recorded in CollectHudCanvases.
                    c.Transform.SetPositionAndRotation(c.Position, c.Rotation);
                }
            }
        }

        private void CaptureInto(byte[] destination, RenderTexture source)
        {
            // The active render target is saved and restored around the read, so surrounding
            // rendering is undisturbed; a null source reads the screen.
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = source;
            _shot.ReadPixels(new Rect(0, 0, _width, _height), 0, 0, false);
            RenderTexture.active = previous;
            // The destination length, width*height*4, matches the RGBA32 texture data exactly.
            NativeArray<byte>.Copy(_shot.GetRawTextureData<byte>(), destination, destination.Length);
        }

        private void AddSubframe(double time, byte[] frame)
        {
            // Each call first writes every output frame whose instant lies before this sample's
            // time, then sums the sample into the pending frame if it falls inside the shutter
            // window.
            double frameDuration = 1.0 / Fps;

            // Guard against emitting an unbounded number of frames within one video tick.
            int emitted = 0;
            // Trace at Fps 60 with start 0: a sample at 0.01 passes instant 0, so frame 0 is
            // written and _outIndex becomes 1, whose instant is about 0.0167. A long gap writes at
            // most 64 frames per call; later calls catch up because _outIndex lags.
            while (IsRecording && emitted++ < 64)
            {
                double intervalEnd = _startTime + _outIndex * frameDuration;
                if (time <= intervalEnd)
                {
                    break;
                }

                if (!EmitFrame(frame))
                {
                    return;
                }

                _outIndex++;
            }

            // With Fps 60 and Shutter 0.5 the window is 1/120 s. For the frame due at 0.0333, only
            // samples from 0.025 onward are summed, so a sample at 0.02 is not summed.
            double center = _startTime + _outIndex * frameDuration;
            if (time >= center - (double)Shutter * frameDuration)
            {
                int p = 0;
                for (int i = 0; i < _pixels; i++)
                {
                    _sumR[i] += frame[p];
                    _sumG[i] += frame[p + 1];
                    _sumB[i] += frame[p + 2];
                    p += 4;
                }
                _count++;
            }
        }

        private bool EmitFrame(byte[] latest)
        {
            byte[] output;
            // Integer division truncates; samples of 255 and 254 average to 254.
            if (_count > 0)
            {
                int count = _count;
                int p = 0;
                for (int i = 0; i < _pixels; i++)
                {
                    _out[p] = (byte)(_sumR[i] / count);
                    _out[p + 1] = (byte)(_sumG[i] / count);
                    _out[p + 2] = (byte)(_sumB[i] / count);
                    // Alpha is forced opaque because it is not summed.
                    _out[p + 3] = 255;
                    p += 4;
                }

                // The sums are reset so the next output frame starts empty.
                Array.Clear(_sumR, 0, _pixels);
                Array.Clear(_sumG, 0, _pixels);
                Array.Clear(_sumB, 0, _pixels);
                _count = 0;
                output = _out;
            }
            else
            {
                // When no sample fell inside the window, the latest frame is written unchanged,
                // which repeats it.
                output = latest;
            }

            try
            {
                // On a write failure, Stop ends the recording and false tells AddSubframe to quit
                // its loop.
                _stdin.Write(output, 0, output.Length);
                FramesEncoded++;
                return true;
            }
            catch (Exception ex)
            {
                LastError = "Writing to ffmpeg failed: " + ex.Message + " " + LastFfmpegLine();
                Stop("encode error");
                return false;
            }
        }

        private void SuppressTasVisuals()
        {
            // Acts only when clean rendering is enabled, and only once until RestoreTasVisuals
            // runs; a second call would otherwise overwrite the originals with suppressed values.
            if (!_plugin.RecordCleanRender.Value || _visualsSaved)
            {
                return;
            }

            _visualsSaved = true;
            _savedShowHud = _plugin.ShowHud.Value;
            _savedHideViewmodels = _plugin.HideViewmodels.Value;
            _savedShowHitboxes = _plugin.ShowHitboxes.Value;
            _savedShowPlayerHitbox = _plugin.ShowPlayerHitbox.Value;
            _savedShowTriggers = _plugin.ShowTriggers.Value;
            _savedTrajectoryVisibility = _plugin.TrajectoryVisibilityMode.Value;
            _plugin.ShowHud.Value = false;
            _plugin.HideViewmodels.Value = false;
            _plugin.ShowHitboxes.Value = false;
            _plugin.ShowPlayerHitbox.Value = false;
            _plugin.ShowTriggers.Value = false;
            // Trajectory visibility is set to mode 2 for the duration of the recording.
            _plugin.TrajectoryVisibilityMode.Value = 2;
        }

        private void RestoreTasVisuals()
        {
            if (!_visualsSaved)
            {
                return;
            }

            _visualsSaved = false;
            _plugin.ShowHud.Value = _savedShowHud;
            _plugin.HideViewmodels.Value = _savedHideViewmodels;
            _plugin.ShowHitboxes.Value = _savedShowHitboxes;
            _plugin.ShowPlayerHitbox.Value = _savedShowPlayerHitbox;
            _plugin.ShowTriggers.Value = _savedShowTriggers;
            _plugin.TrajectoryVisibilityMode.Value = _savedTrajectoryVisibility;
        }

        /// <summary>
        /// Volume staged by a header or command parse for the next Start; null means 1.0.
        /// </summary>
        private string _pendingVolume;

        private void StartAudio()
        {
            try
            {
                _audioPulls = 0;
                _audioEmpty = 0;
                _audioRejected = 0;
                _audioFramesKept = 0;
                // The channel count is first guessed from the speaker mode; PullAudio can replace
                // it once the mixer answers.
                _audioChannels = ChannelCount(AudioSettings.speakerMode);
                _wav = new WavWriter(_audioPath, _audioChannels, AudioSettings.outputSampleRate);
                // When the offline renderer starts, audio is pulled from then on by each capture
                // call; otherwise the note below explains why the recording has no audio.
                if (AudioRenderer.Start())
                {
                    _audioRunning = true;
                    return;
                }

                _audioNote = " Audio: offline audio could not start, video only.";
            }
            catch (Exception ex)
            {
                _audioNote = " Audio failed to start (" + ex.Message + "), video only.";
            }

            // The clip was never built, so the partial WAV must not pretend it was.
            if (_wav != null)
            {
                _wav.Dispose();
                _wav = null;
            }

            _plugin.LogWarning(_audioNote.Trim());
        }

        // Rendering drains the mixer, so ticks whose samples are not kept are still rendered.
        private void PullAudio(bool keep)
        {
            if (!_audioRunning)
            {
                return;
            }

            _audioPulls++;
            // The number of sample frames due for this capture frame; negative values are treated
            // as zero.
            int frames = AudioRenderer.GetSampleCountForCaptureFrame();
            if (frames < 0)
            {
                frames = 0;
            }

            // An empty pull still renders a zero-length buffer to keep the mixer in step.
            if (frames == 0)
            {
                _audioEmpty++;
                TryRender(0, _audioChannels, false);
                return;
            }

            // When the guessed channel count is rejected, other counts are tried in a fixed order.
            // A count that works is used for later pulls, but this pull's samples are dropped
            // because that render runs with keep false.
            if (TryRender(frames, _audioChannels, keep))
            {
                return;
            }

            // The mixer only accepts its own channel count, which may differ from what the
            // speaker mode reports; search for the accepted count.
            int[] alternatives = { 2, 1, 6, 8, 4, 5 };
            for (int i = 0; i < alternatives.Length; i++)
            {
                int channels = alternatives[i];
                if (channels == _audioChannels)
                {
                    continue;
                }

                if (TryRender(frames, channels, false))
                {
                    _plugin.LogInfo("Audio: mixer uses " + channels + " channels (speaker mode said " + _audioChannels + ").");
                    _audioChannels = channels;
                    // The writer is reopened with the new count only while it holds no sample
                    // data, so its header matches the data written after it.
                    if (_wav != null && _wav.DataBytes == 0)
                    {
                        _wav.Dispose();
                        _wav = new WavWriter(_audioPath, _audioChannels, AudioSettings.outputSampleRate);
                    }

                    return;
                }
            }

            // No channel count was accepted, so this pull is counted as rejected.
            _audioRejected++;
        }

        private bool TryRender(int frames, int channels, bool keep)
        {
            // The buffer holds frames*channels floats, such as 1600 for 800 stereo frames; it is
            // zeroed, allocated temporarily and freed in finally.
            var buffer = new NativeArray<float>(frames * channels, Allocator.Temp, NativeArrayOptions.ClearMemory);
            try
            {
                // A refused render returns false, which PullAudio reads as a wrong channel count.
                if (!AudioRenderer.Render(buffer))
                {
                    return false;
                }

                // Samples are written to the WAV only when this tick keeps them and a writer
                // exists.
                if (keep && _wav != null)
                {
                    _wav.Write(buffer);
                    _audioFramesKept += frames;
                }

                return true;
            }
            finally
            {
                buffer.Dispose();
            }
        }

        private void StopAudio()
        {
            if (_audioRunning)
            {
                _plugin.LogInfo("Audio: " + _audioPulls + " pulls, " + _audioEmpty + " empty, " +
                    _audioRejected + " rejected, " + _audioFramesKept + " sample frames kept (" +
                    _audioChannels + " ch, " + AudioSettings.outputSampleRate + " Hz).");
                _audioRunning = false;
                try
                {
                    // Errors while stopping the renderer are ignored, so the writer below is still
                    // closed.
                    AudioRenderer.Stop();
                }
                catch (Exception)
                {
                }
            }

            if (_wav != null)
            {
                _wav.Dispose();
                _wav = null;
            }
        }

        private void MuxAudio()
        {
            try
            {
                // A WAV no larger than a bare 44-byte header counts as holding no audio.
                bool haveAudio = _audioPath != null && File.Exists(_audioPath) && new FileInfo(_audioPath).Length > 44;
                if (haveAudio)
                {
                    // The second ffmpeg run copies the video stream unchanged. Its audio is
                    // normalized to -14 LUFS integrated, -1.5 dB true peak and 11 LU range, then
                    // given the volume, resampled to 48 kHz and encoded as 320k AAC.
                    string arguments = string.Format(CultureInfo.InvariantCulture,
                        "-y -i \"{0}\" -i \"{1}\" -map 0:v -map 1:a -c:v copy " +
                        "-af \"loudnorm=I=-14:TP=-1.5:LRA=11,volume={3}\" -ar 48000 -c:a aac -b:a 320k \"{2}\"",
                        _videoPath, _audioPath, _finalPath, _volume);
                    var info = new ProcessStartInfo();
                    info.FileName = _ffmpegExe;
                    info.Arguments = arguments;
                    info.UseShellExecute = false;
                    info.RedirectStandardError = true;
                    info.CreateNoWindow = true;
                    using (Process process = Process.Start(info))
                    {
                        // stderr is read to the end before waiting, so ffmpeg cannot block on a
                        // full pipe; it also supplies the last line for a failure note.
                        string errors = process.StandardError.ReadToEnd();
                        process.WaitForExit(FfmpegExitTimeoutMs);
                        // A process still running after the timeout counts as a failed mux.
                        if (process.HasExited && process.ExitCode == 0)
                        {
                            File.Delete(_videoPath);
                            File.Delete(_audioPath);
                            _audioNote = " With audio (normalized to -14 LUFS, volume " + _volume + ").";
                            return;
                        }
                        else
                        {
                            // After a failed mux, execution falls through to moving the video-only
                            // file to the final path and keeping the WAV.
                            string[] lines = errors.Trim().Split('\n');
                            _audioNote = " Audio mux failed (" + lines[lines.Length - 1].Trim() + "); audio kept at " + _audioPath + ".";
                        }
                    }
                }
                else if (string.IsNullOrEmpty(_audioNote))
                {
                    _audioNote = " No audio was captured.";
                }

                // File.Move throws when the destination exists, so an older file at the final path
                // is removed first.
                if (File.Exists(_finalPath))
                {
                    File.Delete(_finalPath);
                }

                File.Move(_videoPath, _finalPath);
            }
            catch (Exception ex)
            {
                // Any exception in muxing or moving leaves the video under its intermediate name,
                // which the note reports.
                _audioNote = " Audio step failed: " + ex.Message + ". Video is at " + _videoPath + ".";
            }
        }

        /// <summary>
        /// Every speaker mode not listed, stereo included, maps to 2 channels.
        /// </summary>
        private static int ChannelCount(AudioSpeakerMode mode)
        {
            switch (mode)
            {
                case AudioSpeakerMode.Mono:
                    return 1;
                case AudioSpeakerMode.Quad:
                    return 4;
                case AudioSpeakerMode.Surround:
                    return 5;
                case AudioSpeakerMode.Mode5point1:
                    return 6;
                case AudioSpeakerMode.Mode7point1:
                    return 8;
                default:
                    return 2;
            }
        }

        /// <summary>
        /// Each step checks for null, so this also runs after Start has failed partway. It stops
        /// audio, restores visuals, destroys the hook so capture stops, disposes the process handle
        /// and frees the GPU objects and buffers.
        /// </summary>
        private void Teardown()
        {
            StopAudio();
            Rendering = false;
            RestoreTasVisuals();

            if (_hookObject != null)
            {
                UnityEngine.Object.Destroy(_hookObject);
                _hookObject = null;
            }

            if (_process != null)
            {
                try
                {
                    _process.Dispose();
                }
                catch (Exception)
                {
                }

                _process = null;
            }

            _stdin = null;

            if (_target != null)
            {
                // Release frees the GPU memory before the object itself is destroyed.
                _target.Release();
                UnityEngine.Object.Destroy(_target);
                _target = null;
            }

            if (_shot != null)
            {
                UnityEngine.Object.Destroy(_shot);
                _shot = null;
            }

            if (_overlayCaptureCamera != null)
            {
                UnityEngine.Object.Destroy(_overlayCaptureCamera.gameObject);
                _overlayCaptureCamera = null;
            }

            _sumR = _sumG = _sumB = null;
            _current = _previous = _out = null;
            _count = 0;
        }

        /// <summary>
        /// Stderr lines arrive on a background thread, hence the lock; only the 24 most recent
        /// non-empty lines are kept, oldest dropped first.
        /// </summary>
        private void OnFfmpegOutput(object sender, DataReceivedEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Data))
            {
                return;
            }

            lock (_ffmpegTail)
            {
                _ffmpegTail.Add(e.Data);
                if (_ffmpegTail.Count > TailLines)
                {
                    _ffmpegTail.RemoveAt(0);
                }
            }
        }

        private string LastFfmpegLine()
        {
            lock (_ffmpegTail)
            {
                return _ffmpegTail.Count > 0 ? _ffmpegTail[_ffmpegTail.Count - 1] : string.Empty;
            }
        }

        /// <summary>
        /// A rooted path is returned unchanged; a relative name such as "clip.mp4" becomes clip.mp4
        /// inside the recordings folder.
        /// </summary>
        private string ResolveOutput(string file)
        {
            if (Path.IsPathRooted(file))
            {
                return file;
            }

            // Relative names land in the configured Recordings folder.
            return Path.Combine(RecordingsDirectory(), file);
        }

        private string RecordingsDirectory()
        {
            // The configured folder is used when it is set; otherwise it is "Recordings" under the
            // script directory.
            string directory = _plugin.RecordingDirectory.Value;
            if (string.IsNullOrEmpty(directory))
            {
                directory = Path.Combine(_plugin.ScriptDirectory, "Recordings");
            }

            return directory;
        }

        private bool IsInRecordingsDirectory(string path)
        {
            try
            {
                string root = Path.GetFullPath(RecordingsDirectory());
                // The trailing separator stops a sibling such as "Recordings2" from passing as
                // inside "Recordings".
                if (!root.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                {
                    root += Path.DirectorySeparatorChar;
                }

                // Both paths are normalized, so ".." segments resolve before a case-insensitive
                // prefix test; malformed paths return false.
                string full = Path.GetFullPath(path);
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static string HeaderValue(TasScript script, string key)
        {
            List<KeyValuePair<string, string>> extras = script.Properties.Extras;
            for (int i = 0; i < extras.Count; i++)
            {
                // The first key matching case-insensitively wins; null means the key is absent.
                if (string.Equals(extras[i].Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    return extras[i].Value;
                }
            }

            return null;
        }

        private static int ParseInt(string text, int fallback)
        {
            int value;
            // Invariant culture; null or unparseable text such as "abc" yields the fallback.
            return text != null && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
                ? value
                : fallback;
        }

        // Accepts either a scalar from 0 to 16 (1 keeps the level) or decibels from -60dB to 30dB.
        // Returns the normalised text, or null when the value is not valid.
        private static string ParseVolume(string text)
        {
            string value = text.Trim();
            float db;
            if (value.EndsWith("dB", StringComparison.OrdinalIgnoreCase))
            {
                // Decibel form, for example " -3.50dB " becomes "-3.5dB"; a value outside -60..30,
                // such as -70dB, gives null.
                return float.TryParse(value.Substring(0, value.Length - 2).Trim(), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out db) && db >= -60f && db <= 30f
                    ? db.ToString("0.###", CultureInfo.InvariantCulture) + "dB"
                    : null;
            }

            // Scalar form rounded to three decimals, so "1.23456" becomes "1.235"; "20" exceeds 16
            // and gives null.
            return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out db) && db >= 0f && db <= 16f
                ? db.ToString("0.###", CultureInfo.InvariantCulture)
                : null;
        }

        private static float ParseFloat(string text, float fallback)
        {
            float value;
            // Invariant culture, so "0.5" parses the same under any locale; null or bad text
            // yields the fallback.
            return text != null && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                ? value
                : fallback;
        }

        private static string GameRoot()
        {
            // BepInEx's path of the game installation, searched for ffmpeg before PATH.
            return Paths.GameRootPath;
        }

        /// <summary>
        /// A HUD canvas carried along during sub-frame rendering: its transform, its pose relative
        /// to the camera, and the world pose to restore.
        /// </summary>
        private struct HudCanvas
        {
            public Transform Transform;
            public Matrix4x4 Relative;
            public Vector3 Position;
            public Quaternion Rotation;
        }

        /// <summary>
        /// Settings of an overlay canvas saved before it is switched to the capture camera.
        /// </summary>
        private struct OverlayCanvas
        {
            public Canvas Canvas;
            public Camera WorldCamera;
            public float PlaneDistance;
        }
    }
}
