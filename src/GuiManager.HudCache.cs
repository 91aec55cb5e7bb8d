/*
 * Keeps the HUD's text ready ahead of drawing. UpdateSpeed, called from the render-frame update,
 * samples the player's rigidbody, the game-time rate and the held weapon key, and turns them into
 * cached strings. Each string has an integer key built from its rounded values, so it is
 * reformatted only when the shown digits change. BuildHudCache assembles every enabled HUD line
 * into _cachedHudLines from engine, bridge, RNG and plugin settings, and UpdateWeaponPreview calls
 * it again when the held slot changes and lines are already present. DrawSpeedometer only draws
 * the prepared speed strings, on Repaint events, preferring the game font and falling back to
 * outlined IMGUI labels.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace UltrakillTAS
{
    public sealed partial class GuiManager
    {
        /// <summary>
        /// Measures game speed against wall-clock time over windows of at least one real second.
        /// The first call only records the starting timestamp, tick and game time, and later calls
        /// return early until a full second has passed. Example: after 1.25 real seconds in which
        /// game time advanced 0.625 s and 75 ticks ran, the text reads 0.500 game s per real s and
        /// 60.0 ticks/s.
        /// </summary>
        private void UpdateRate()
        {
            long now = Stopwatch.GetTimestamp();

            // A zero stamp means no window has been started yet, so this call only seeds the
            // baseline.
            if (_rateStamp == 0L)
            {
                _rateStamp = now;
                _rateTick = _engine.CurrentTick;
                _rateGameTime = _engine.CurrentTime;
                return;
            }

            double realSpan = (double)(now - _rateStamp) / Stopwatch.Frequency;
            if (realSpan < 1.0)
            {
                return;
            }

            double gameSpan = _engine.CurrentTime - _rateGameTime;
            double ticks = _engine.CurrentTick - _rateTick;
            _rateText = (gameSpan / realSpan).ToString("0.000", CultureInfo.InvariantCulture) + " game s per real s,  "
                      + (ticks / realSpan).ToString("0.0", CultureInfo.InvariantCulture) + " ticks/s";
            // Start the next window from this sample, so each reading covers only the last second
            // or so and not the whole session.
            _rateStamp = now;
            _rateTick = _engine.CurrentTick;
            _rateGameTime = _engine.CurrentTime;
        }

        /// <summary>
        /// Writes one diagnostic line about the player search: whether the player was found, the
        /// bridge's reported type with its assembly, a separate FindObjectOfType search for that
        /// type, the scene name and the bridge's last error. The scene search scans loaded objects,
        /// so UpdateSpeed calls this only on its first run and whenever player presence flips.
        /// </summary>
        private void LogPlayerLookup()
        {
            Type type = _bridge.NewMovementType;
            UnityEngine.Object found = type != null
                ? UnityEngine.Object.FindObjectOfType(type)
                : null;
            _plugin.LogInfo(
                "Player lookup: " + (_hasPlayer ? "found" : "NOT found")
                + "  type: " + (type != null
                    ? type.FullName + " (" + type.Assembly.GetName().Name + ")"
                    : "null")
                + "  FindObjectOfType: " + (found != null ? found.name : "null")
                + "  scene: " + _bridge.SceneName
                + "  bridge error: " + (_bridge.LastError ?? "none"));
        }

        // Cheap (no reflection): tracks which number key the player is holding so the
        // preview can refresh within one render frame. Only counts while paused.
        private void UpdateWeaponPreview()
        {
            // Zero means no slot is held. It is also the value used outside pause or while escape
            // is owned, so leaving pause clears any preview.
            int held = 0;
            if (_input != null && _engine != null
                && _engine.Mode == EngineMode.Paused && !OwnsEscape)
            {
                held = _input.ReadHeldSlotRaw();
            }
            if (held == _weaponPreviewSlot)
            {
                return;
            }
            // Store the slot before rebuilding so BuildHudCache reads the new value. With an empty
            // cache, the rebuild is left to the normal refresh.
            _weaponPreviewSlot = held;

            // Only rebuild when something is actually on screen.
            if (_cachedHudLines.Count > 0)
            {
                BuildHudCache();
            }
        }

        /// <summary>Runs on the render clock in Plugin.Update. Keeps the string work
        /// off OnGUI, which fires twice or more per frame.</summary>
        public void UpdateSpeed()
        {
            // ReferenceEquals tests for a real null reference only, bypassing any overloaded
            // equality. Without a plugin or bridge there is nothing to sample.
            if (ReferenceEquals(_plugin, null) || _bridge == null)
            {
                return;
            }

            UpdateFps();
            UpdateRate();
            _hasPlayer = _bridge.NewMovement != null;
            if (!_playerLogged || _hasPlayer != _lastHasPlayer)
            {
                // Log once, and again if it flips.
                _playerLogged = true;
                _lastHasPlayer = _hasPlayer;
                LogPlayerLookup();
            }
            UpdateWeaponPreview();

            Rigidbody body = _bridge.PlayerRigidbody;
            // Without a rigidbody, clear the data flag and text. The key is set to int.MinValue so
            // the next valid reading always regenerates the speed string.
            if (body == null)
            {
                _playerNote = _hasPlayer ? "player found, Rigidbody missing" : "NewMovement not found";
                _hasPlayerData = false;
                _velocity = Vector3.zero;
                _speedText = string.Empty;
                _speedKey = int.MinValue;
                return;
            }

            _hasPlayerData = true;
            _velocity = body.velocity;
            _playerNote = "rigidbody ok";

            // Horizontal speed ignores y, so velocity (3, -10, 4) gives 5. It drives the peak and
            // the default speedometer mode.
            float horizontal = Mathf.Sqrt(_velocity.x * _velocity.x + _velocity.z * _velocity.z);
            // The last seen tick is updated every frame that has player data, so any backward
            // step, even by one tick, clears the peak before this frame's speed can set it again.
            if (_engine != null && _engine.CurrentTick < _lastTickSeen)
            {
                _peakSpeed = 0f; // record rewound: stale peak would be misleading
            }
            _lastTickSeen = _engine != null ? _engine.CurrentTick : 0;
            if (horizontal > _peakSpeed)
            {
                _peakSpeed = horizontal;
            }

            // A null or unrecognised mode falls back to horizontal, and case and surrounding
            // spaces are ignored. Vertical mode shows the signed y velocity, so the number can be
            // negative.
            string mode = (_plugin.SpeedoMode.Value ?? "horizontal").Trim().ToLowerInvariant();
            float speed;
            if (mode == "total")
            {
                speed = _velocity.magnitude;
            }
            else if (mode == "vertical")
            {
                speed = _velocity.y;
            }
            else
            {
                speed = horizontal;
            }
            _speedValue = speed;

            // Trend arrow: compare against the last ~100 ms window instead of the
            // previous render frame, so it does not flicker at high FPS.
            float real = TimeController.RealTime;
            // Once per 0.1 s of real time, compare with the speed at the start of the last window.
            // A change beyond 0.3 either way sets the trend to 1 or -1, otherwise 0. Example: with
            // base 20.0, speed 20.5 gives 1, while 20.2 gives 0, and 20.2 becomes the new base.
            if (real >= _speedNextSample)
            {
                float delta = speed - _speedSampleBase;
                _speedTrend = delta > 0.3f ? 1 : (delta < -0.3f ? -1 : 0);
                _speedSampleBase = speed;
                _speedNextSample = real + 0.1f;
            }

            // The key packs the rounded displayed value, the precision and the unit flag into one
            // int, so the string is rebuilt only when the visible text would change. Multiplying
            // by 4 leaves room for precision 0 to 3. Example: 12.347 at 2 decimals rounds to 1235,
            // and 1235 × 4 + 2 = 4942, plus 1 << 20 when units are on. The text is then 12.35, in
            // the DecimalFormats pattern for that precision.
            int decimals = Mathf.Clamp(_plugin.SpeedoDecimals.Value, 0, 3);
            float scale = decimals == 0 ? 1f : (decimals == 1 ? 10f : (decimals == 2 ? 100f : 1000f));
            int speedKey = Mathf.RoundToInt(speed * scale) * 4 + decimals + (_plugin.SpeedoUnit.Value ? 1 << 20 : 0);
            if (speedKey != _speedKey)
            {
                _speedKey = speedKey;
                _speedText = (Mathf.RoundToInt(speed * scale) / scale).ToString(
                        DecimalFormats[decimals], CultureInfo.InvariantCulture)
                    + (_plugin.SpeedoUnit.Value ? " u/s" : string.Empty);
            }

            // The vertical sub-readout is hidden in vertical mode because the main number already
            // shows it.
            bool showVertical = _plugin.SpeedoShowVertical.Value && mode != "vertical";
            bool showPeak = _plugin.SpeedoShowPeak.Value;
            // With neither extra enabled, the secondary line is emptied and its key reset, so
            // re-enabling either one forces a rebuild.
            if (!showVertical && !showPeak)
            {
                _speedSecondary = string.Empty;
                _secondaryKey = int.MinValue;
                return;
            }

            // The key is tenths of vertical speed times 7919, plus tenths of peak, plus flag bits
            // 1 and 2 for the parts shown. Example: vertical -3.46 rounds to -35, giving -277165;
            // peak 18.24 adds 182 and both flags add 3, for -276980.
            int secondaryKey = (showVertical ? Mathf.RoundToInt(_velocity.y * 10f) : 0) * 7919
                             + (showPeak ? Mathf.RoundToInt(_peakSpeed * 10f) : 0)
                             + (showVertical ? 1 : 0) + (showPeak ? 2 : 0);
            if (secondaryKey != _secondaryKey)
            {
                _secondaryKey = secondaryKey;
                string line = string.Empty;
                if (showVertical)
                {
                    // The three-section format prints a plus sign for positive values and an
                    // unsigned 0.0 for zero.
                    line = "vert " + _velocity.y.ToString("+0.0;-0.0;0.0", CultureInfo.InvariantCulture);
                }
                if (showPeak)
                {
                    line += (line.Length > 0 ? "   " : string.Empty)
                          + "peak " + _peakSpeed.ToString("0.0", CultureInfo.InvariantCulture);
                }
                _speedSecondary = line;
            }
        }

        /// <summary>Center-screen Source-style speed readout. Call from OnGUI.</summary>
        private void DrawSpeedometer()
        {
            // Nothing is drawn when the speedometer is disabled, during a clean recording, without
            // rigidbody data, or before any speed text exists.
            if (!_plugin.SpeedoEnabled.Value || _plugin.CleanRecordingActive
                || !_hasPlayerData || _speedText.Length == 0)
            {
                return;
            }
            // String work happened on the render clock; OnGUI only draws the result.
            if (Event.current.type != EventType.Repaint)
            {
                return;
            }

            EnsureHudStyles();

            // Size is clamped to 12–160 and opacity to 0.1–1. The opacity multiplies whatever
            // alpha the configured colour already has.
            float size = Mathf.Clamp(_plugin.SpeedoSize.Value, 12, 160);
            float alpha = Mathf.Clamp(_plugin.SpeedoOpacity.Value, 0.1f, 1f);
            Color color = CachedColor(ref _speedoColorSource, ref _speedoColor, _plugin.SpeedoColor.Value, Color.white);
            // With colour-by-change on, a rising trend turns the text green and a falling one red,
            // keeping the configured alpha. A flat trend keeps the configured colour.
            if (_plugin.SpeedoColorByChange.Value)
            {
                if (_speedTrend > 0)
                {
                    color = new Color(0.35f, 1f, 0.45f, color.a);
                }
                else if (_speedTrend < 0)
                {
                    color = new Color(1f, 0.38f, 0.32f, color.a);
                }
            }
            color.a *= alpha;

            // The anchor is the screen centre plus the configured pixel offsets.
            float cx = Screen.width * 0.5f + _plugin.SpeedoOffsetX.Value;
            float cy = Screen.height * 0.5f + _plugin.SpeedoOffsetY.Value;

            // Game font first; the IMGUI path below is only a fallback.
            if (!DrawGameFontText(cx, cy, _speedText, size, color, _plugin.SpeedoShadow.Value))
            {
                // Fallback: an 800-pixel-wide rect centred on cx, 1.4 times the font size tall and
                // vertically centred on cy.
                _speedoStyle.font = GameFont();
                _speedoStyle.fontSize = Mathf.RoundToInt(size);
                Rect rect = new Rect(cx - 400f, cy - size * 0.7f, 800f, size * 1.4f);
                DrawOutlined(rect, _speedText, _speedoStyle, color, alpha, size);
            }

            if (_speedSecondary.Length > 0)
            {
                // The secondary line is 42% of the main size, at least 10, and sits below it.
                // Example: size 48 gives a 20-point line (20.16 rounded), placed at cy + 26.4 + 15
                // on the game-font path.
                float subSize = Mathf.Max(10f, Mathf.RoundToInt(size * 0.42f));
                Color subColor = new Color(color.r, color.g, color.b, color.a * 0.85f);
                if (!DrawGameFontText(cx, cy + size * 0.55f + subSize * 0.75f, _speedSecondary, subSize, subColor,
                    _plugin.SpeedoShadow.Value))
                {
                    _speedoSubStyle.font = GameFont();
                    _speedoSubStyle.fontSize = Mathf.RoundToInt(subSize);
                    Rect subRect = new Rect(cx - 400f, cy + size * 0.55f, 800f, subSize * 1.5f);
                    DrawOutlined(subRect, _speedSecondary, _speedoSubStyle, subColor, alpha, subSize);
                }
            }
        }

        /// <summary>
        /// Draws text with an optional shadow made of four black copies offset diagonally by 1.5
        /// pixels or 5.5% of the font size, whichever is larger (2.64 at size 48), then the text
        /// itself on top. The style's text colour is set directly, so the passed style keeps the
        /// last colour. GUI.color is saved and restored around the drawing.
        /// </summary>
        private void DrawOutlined(Rect rect, string text, GUIStyle style, Color color, float alpha, float size)
        {
            Color previousColor = GUI.color;
            if (_plugin.SpeedoShadow.Value)
            {
                float offset = Mathf.Max(1.5f, size * 0.055f);
                style.normal.textColor = new Color(0f, 0f, 0f, 0.9f * alpha);
                GUI.Label(new Rect(rect.x + offset, rect.y + offset, rect.width, rect.height), text, style);
                GUI.Label(new Rect(rect.x - offset, rect.y + offset, rect.width, rect.height), text, style);
                GUI.Label(new Rect(rect.x + offset, rect.y - offset, rect.width, rect.height), text, style);
                GUI.Label(new Rect(rect.x - offset, rect.y - offset, rect.width, rect.height), text, style);
            }
            style.normal.textColor = color;
            GUI.Label(rect, text, style);
            GUI.color = previousColor;
        }

        private static string Num(float value)
        {
            // Invariant culture keeps a dot as the decimal separator whatever the system locale.
            return value.ToString("0.00", CultureInfo.InvariantCulture);
        }

        // Wraps a yaw angle into [0, 360).
        private static string NumYaw(float value)
        {
            // The % operator keeps the dividend's sign, so -30 stays -30 and is shifted to 330,
            // while 725 becomes 5.
            float wrapped = value % 360f;
            if (wrapped < 0f)
            {
                wrapped += 360f;
            }
            // A negative zero passes the < 0 test unchanged and compares equal to 0f. Assigning
            // the literal replaces it with positive zero.
            if (wrapped == 0f)
            {
                wrapped = 0f; // strips the -0.00 an angle like -0.001 would print as
            }
            return wrapped.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Formats every HUD line. The strings only depend on game state plus the
        /// interpolated pose, so they are rebuilt on game ticks (FixedUpdate) and on
        /// fresh render frames instead of being joined on every render frame.
        /// </summary>
        private void BuildHudCache()
        {
            // Each rebuild starts from an empty list and bumps _hudLinesVersion, so holders of the
            // previous lines can tell they changed. A null engine error becomes an empty string.
            _cachedHudLines.Clear();
            _hudLinesVersion++;
            _cachedHudError = _engine.LastError ?? string.Empty;

            // During no-refresh fast-forwarding, three status lines come first: progress toward
            // the target tick with measured throughput; the suspended cameras, start tick, room
            // and latest checkpoint; and a compact speed, velocity and health line.
            if (_engine.NoRefreshActive)
            {
                _cachedHudLines.Add(
                    "<b><color=#ffd24a>[NOREFRESH FAST-FORWARDING...]</color></b>  tick "
                    + _engine.CurrentTick.ToString() + " / " + _engine.NoRefreshTargetTick.ToString()
                    + "   " + _engine.NoRefreshTicks.ToString(CultureInfo.InvariantCulture) + " ticks in "
                    + _engine.NoRefreshSeconds.ToString("0.00", CultureInfo.InvariantCulture)
                    + "s  (" + _engine.NoRefreshTicksPerSecond.ToString("0", CultureInfo.InvariantCulture)
                    + " ticks/s)");
                // Checkpoints are walked in list order, stopping at the first one past the current
                // tick. With checkpoints at 100, 250 and 400 and the tick at 300, the one at 250
                // is shown. Unlabelled checkpoints print as norefresh, and start stays when none
                // has been reached.
                string checkpoint = "start";
                if (_engine.Script != null)
                {
                    IList<TasCheckpoint> cps = _engine.Script.Checkpoints;
                    for (int i = 0; i < cps.Count; i++)
                    {
                        if (cps[i].Tick > _engine.CurrentTick)
                        {
                            break;
                        }
                        checkpoint = (cps[i].Label.Length > 0 ? cps[i].Label : "norefresh")
                                   + " @" + cps[i].Tick.ToString();
                    }
                }
                _cachedHudLines.Add(
                    "no 3D rendering (" + _engine.SuspendedCameraCount.ToString() + " camera(s) off)  from tick "
                    + _engine.NoRefreshStartTick.ToString() + "  room " + (_bridge.SceneName ?? "?")
                    + "  checkpoint " + checkpoint + "  F5 / F11 aborts");

                Vector3 v = _velocity;
                float hp; float maxHp;
                _cachedHudLines.Add(
                    "speed " + Num(Mathf.Sqrt(v.x * v.x + v.z * v.z))
                    + "  vel " + Num(v.x) + "  " + Num(v.y) + "  " + Num(v.z)
                    + "  hp " + (_bridge.TryGetHealth(out hp, out maxHp) ? hp.ToString("0", CultureInfo.InvariantCulture) : "n/a"));
            }

            if (_plugin.HudShowProgress.Value)
            {
                // Playback speed is appended only below 0.999x, so 0.5 prints as 0.5x and full
                // speed prints nothing.
                _cachedHudLines.Add("<b>ULTRAKILL TAS</b>  " + _cachedModeTag
                    + (_engine.FastForward ? "  [FF]" : string.Empty)
                    + (_engine.PlaybackSpeed < 0.999 ? "  " + _engine.PlaybackSpeed.ToString("0.##", CultureInfo.InvariantCulture) + "x" : string.Empty));
                _cachedHudLines.Add("tick " + _engine.CurrentTick + "/" + _engine.TotalTicks
                    + "  time " + _engine.CurrentTime.ToString("0.000", CultureInfo.InvariantCulture) + "/"
                    + _engine.TotalTime.ToString("0.000", CultureInfo.InvariantCulture) + "s"
                    + "  timer " + LevelTimerText());
                // The engine's last frametime is used when positive, else the host's. Ticks per
                // second is its inverse, with the divisor floored at 1e-6, so 0.0166667 gives
                // about 60 tps and a zero frametime cannot divide by zero.
                double ft = _engine.LastFrametime > 0.0 ? _engine.LastFrametime : _time.HostFrametime;
                _cachedHudLines.Add("frametime " + ft.ToString("0.######", CultureInfo.InvariantCulture)
                    + " (" + (1.0 / Math.Max(1e-6, ft)).ToString("0.#", CultureInfo.InvariantCulture)
                    + " tps)  render " + _fpsSmoothed.ToString("0", CultureInfo.InvariantCulture) + " fps"
                    + "  enemies " + _cachedEnemyCount);
                _cachedHudLines.Add("timescale " + Time.timeScale.ToString("0.###", CultureInfo.InvariantCulture));
            }
            if (_rateText.Length > 0)
            {
                _cachedHudLines.Add("rate " + _rateText);
            }

            // These flags are snapshots of what UpdateSpeed set. hasPlayer alone gates lines read
            // straight from the bridge, while speed and velocity also need rigidbody data.
            bool hasPlayerData = _hasPlayerData;
            bool hasPlayer = _hasPlayer;

            if (!hasPlayer)
            {
                _cachedHudLines.Add("player n/a  (" + (_bridge.IsMainMenu ? "title screen" : "no player in this scene") + ")");
            }
            else if (!hasPlayerData)
            {
                _cachedHudLines.Add("player: " + _playerNote);
            }

            if (hasPlayerData && _plugin.HudShowSpeed.Value)
            {
                float speed = Mathf.Sqrt(_velocity.x * _velocity.x + _velocity.z * _velocity.z);
                _cachedHudLines.Add("speed " + Num(speed) + " u/s"
                    + "  (vert " + _velocity.y.ToString("+0.00;-0.00;0.00", CultureInfo.InvariantCulture)
                    + "  total " + Num(_velocity.magnitude) + ")");
            }
            if (hasPlayerData && _plugin.HudShowVelocity.Value)
            {
                _cachedHudLines.Add("vel " + Num(_velocity.x) + "  " + Num(_velocity.y) + "  " + Num(_velocity.z));
            }
            if (hasPlayer && _plugin.HudShowPosition.Value)
            {
                Vector3 pos;
                _cachedHudLines.Add(_bridge.TryGetPlayerPosition(out pos)
                    ? "pos " + Num(pos.x) + "  " + Num(pos.y) + "  " + Num(pos.z)
                    : "pos n/a");
            }
            if (hasPlayer && _plugin.HudShowAngles.Value)
            {
                float pitch, yaw;
                _cachedHudLines.Add(_bridge.TryGetCameraAngles(out pitch, out yaw)
                    ? "pitch " + Num(pitch) + "  yaw " + NumYaw(yaw)
                    : "angles n/a");

                // Facing readout from the live camera and player position.
                Vector3 targetPos;
                Camera mainCam = Camera.main;
                // The facing line needs the main camera plus both position and angles, so pitch
                // and yaw are read again here.
                if (mainCam != null && _bridge.TryGetPlayerPosition(out targetPos)
                    && _bridge.TryGetCameraAngles(out pitch, out yaw))
                {
                    _cachedHudLines.Add(TasOptimizer.FacingText(
                        mainCam.transform.forward, targetPos, yaw, pitch));
                }
            }
            if (hasPlayer && _plugin.HudShowVitals.Value)
            {
                float hp = 0f;
                float maxHp = 0f;
                float stamina = 0f;
                // Stamina is shown divided by 100 with the raw value beside it, so 250 prints as
                // 2.5 (250).
                bool hasHealth = _bridge.TryGetHealth(out hp, out maxHp);
                bool hasStamina = _bridge.TryGetStamina(out stamina);
                _cachedHudLines.Add("hp " + (hasHealth ? hp.ToString("0", CultureInfo.InvariantCulture) : "n/a")
                    + "  hard " + (hasHealth ? maxHp.ToString("0", CultureInfo.InvariantCulture) : "n/a")
                    + "  dash " + (hasStamina ? (stamina / 100f).ToString("0.0", CultureInfo.InvariantCulture)
                        + " (" + stamina.ToString("0", CultureInfo.InvariantCulture) + ")" : "n/a"));
            }
            if (hasPlayer && _plugin.HudShowState.Value)
            {
                bool grounded, sliding, dashing, jumping;
                bool slamming;
                // The slam read's own success result is not checked. Whether a state line or state
                // n/a appears depends only on TryGetMovementState.
                _bridge.TryGetSlamming(out slamming);
                _cachedHudLines.Add(_bridge.TryGetMovementState(out grounded, out sliding, out dashing, out jumping)
                    ? "state " + (grounded ? "GROUND" : "AIR")
                        + (sliding ? "  SLIDE" : string.Empty)
                        + (dashing ? "  DASH" : string.Empty)
                        + (jumping ? "  JUMP" : string.Empty)
                        + (slamming ? "  SLAM" : string.Empty)
                    : "state n/a");
            }
            if (hasPlayer && _plugin.HudShowWeapon.Value)
            {
                string weapon = string.Empty;
                int slot = -1;
                int variation = -1;
                // While paused with a number key held, that slot's preview replaces the equipped
                // weapon. If there is no preview or it fails, the current weapon is read instead.
                bool previewing = _weaponPreviewSlot > 0
                    && _engine.Mode == EngineMode.Paused
                    && _bridge.TryPreviewWeaponSlot(_weaponPreviewSlot, out weapon, out slot, out variation);
                _cachedHudLines.Add((previewing || _bridge.TryGetWeapon(out weapon, out slot, out variation))
                    ? "weapon " + (weapon.Length > 0 ? weapon : "none")
                        + "  (slot " + slot + ", variation " + variation + ")"
                    : "weapon n/a");
            }
            if (_plugin.HudShowInputs.Value)
            {
                // Without an input source, the live buttons are formatted from 0.
                _cachedHudLines.Add("input " + TasInputColumns.FormatCompact(
                    (TasButtons)(_input != null ? _input.LiveButtons : 0)));
            }
            // While paused or in free look, the staged input is shown twice. The first line lists
            // the buttons with pitch and yaw. The second is a pipe-separated bulk script line of
            // movement and action columns, host frametime, wrapped yaw, pitch and a trailing 1.
            if (_engine.FreeLookActive || _engine.Mode == EngineMode.Paused)
            {
                _cachedHudLines.Add("<color=#7fd3ff>STAGED</color> " + TasInputColumns.FormatCompact(_engine.StagedButtons)
                    + "  pitch/yaw " + Num(_engine.StagedPitch) + "/" + NumYaw(_engine.StagedYaw));

                // The staged frame written as a bulk script line.
                _cachedHudLines.Add("<color=#7fd3ff>BULK</color> ----------|"
                    + TasInputColumns.FormatMovement(_engine.StagedButtons) + "|"
                    + TasInputColumns.FormatActions(_engine.StagedButtons) + "|"
                    + _time.HostFrametime.ToString("0.0##########", CultureInfo.InvariantCulture) + "|"
                    + NumYaw(_engine.StagedYaw) + "|" + Num(_engine.StagedPitch) + "|1");
            }
            if (_plugin.HudShowRng.Value)
            {
                _cachedHudLines.Add("seed " + _rng.CurrentSeed + "  RNG "
                    + (_rng.SystemRandomPatched ? "deterministic" : "unity-only"));
            }
            if (_plugin.HudShowLevelStats.Value)
            {
                AppendLevelStats();
            }
            if (hasPlayer && _plugin.HudEntityInspector.Value)
            {
                AppendEntityInspector();
            }
            if (hasPlayer && _plugin.HudShowHit.Value)
            {
                Vector3 hit;
                _cachedHudLines.Add(TryCrosshairHit(out hit)
                    ? "hit " + Num(hit.x) + " " + Num(hit.y) + " " + Num(hit.z)
                    : "hit none");
            }
        }

        /// <summary>Rank letters coloured the way the game's LevelStats summary
        /// uses them, so the two readouts look like the same screen.</summary>
        private static string RankText(string letter)
        {
            string color;
            switch (letter)
            {
                case "D": color = "#0094FF"; break;
                case "C": color = "#4CFF00"; break;
                case "B": color = "#FFD800"; break;
                case "A": color = "#FF6A00"; break;
                case "S": color = "#FF0000"; break;
                case "P": color = "#FFFFFF"; break;
                default: return letter;
            }
            return "<b><color=" + color + ">" + letter + "</color></b>";
        }

        private static string StatsClock(float seconds)
        {
            // Formats seconds as m:ss.sss, so 125.5 gives 2:05.500. The int cast truncates the
            // minutes toward zero.
            int minutes = (int)(seconds / 60f);
            return minutes.ToString(CultureInfo.InvariantCulture) + ":"
                + (seconds - minutes * 60f).ToString("00.000", CultureInfo.InvariantCulture);
        }

        /// <summary>Each stat reads as value, the rank letter, and what is still
        /// needed for the S threshold.</summary>
        private static string NeedForP(string rank, string needed)
        {
            // Returns the suffix for a stat line: P ok when that stat's rank is S, the needed
            // amount when one is given, otherwise nothing.
            if (rank == "S") { return "  P ok"; }
            return needed.Length > 0 ? "  P: " + needed : string.Empty;
        }

        private void AppendLevelStats()
        {
            GameBridge.LevelStatsInfo info;
            // Without level stats, two placeholder lines with dashes stand in for the four stat
            // lines.
            if (!_bridge.TryGetLevelStats(out info))
            {
                _cachedHudLines.Add("kills --  score --  time --");
                _cachedHudLines.Add("rank --  challenge --");
                return;
            }

            // A negative threshold value means none is reported. It passes an empty string, which
            // drops the suffix.
            _cachedHudLines.Add("kills " + info.Kills.ToString(CultureInfo.InvariantCulture)
                + " " + RankText(info.KillsRank)
                + NeedForP(info.KillsRank,
                    info.KillsForS >= 0 ? info.KillsForS.ToString(CultureInfo.InvariantCulture) : string.Empty));
            _cachedHudLines.Add("score " + info.Score.ToString(CultureInfo.InvariantCulture)
                + " " + RankText(info.ScoreRank)
                + NeedForP(info.ScoreRank,
                    info.ScoreForS >= 0 ? info.ScoreForS.ToString(CultureInfo.InvariantCulture) : string.Empty));
            _cachedHudLines.Add("time " + StatsClock(info.Seconds) + " " + RankText(info.TimeRank)
                + NeedForP(info.TimeRank,
                    info.TimeForS >= 0 ? ("max " + StatsClock(info.TimeForS)) : string.Empty));

            // Once a restart is recorded P is unreachable no matter how clean the rest is.
            string challenge = info.Challenge < 0 ? "--"
                : info.Challenge == 1 ? "YES"
                : info.Challenge == 2 ? "FAILED" : "NO";
            // Any restart adds the (no P) marker, and (final) is added when the stats come from
            // the end screen.
            _cachedHudLines.Add("rank " + RankText(info.TotalRank) + (info.EndScreen ? " (final)" : string.Empty)
                + "  restarts " + info.Restarts.ToString(CultureInfo.InvariantCulture)
                + (info.Restarts > 0 ? " (no P)" : string.Empty)
                + "  challenge " + challenge);
        }

        /// <summary>Point on the surface under the crosshair, out of the real camera's
        /// forward ray. Player colliders are skipped so the result cannot be a point
        /// inside the player's own capsule.</summary>
        private bool TryCrosshairHit(out Vector3 point)
        {
            // The out point is zeroed first so it is defined on every false return.
            point = Vector3.zero;
            Transform cam;
            if (!_bridge.TryGetCameraTransform(out cam) || cam == null)
            {
                return false;
            }
            Transform playerRoot = _bridge.PlayerTransform;

            // Non-allocating raycast, and every hit rather than the first: this
            // sits on the GUI render clock, which usually fires more than once per
            // frame, and hits[0] is not guaranteed to be the nearest collider.
            try
            {
                // Collects every non-trigger hit on all layers along the camera ray up to
                // HitRange, writing them into the reused _crosshairHits buffer. Hits beyond the
                // buffer's size are not returned.
                int count = Physics.RaycastNonAlloc(cam.position, cam.forward, _crosshairHits,
                    HitRange, ~0, QueryTriggerInteraction.Ignore);
                float best = float.MaxValue;
                bool found = false;
                // Keeps the nearest hit whose collider is neither null nor under the player's
                // transform. The extra length bound keeps the index inside the buffer.
                for (int i = 0; i < count && i < _crosshairHits.Length; i++)
                {
                    Collider col = _crosshairHits[i].collider;
                    if (col == null)
                    {
                        continue;
                    }
                    if (playerRoot != null && col.transform.IsChildOf(playerRoot))
                    {
                        continue;
                    }
                    if (_crosshairHits[i].distance < best)
                    {
                        best = _crosshairHits[i].distance;
                        point = _crosshairHits[i].point;
                        found = true;
                    }
                }
                return found;
            }
            catch
            {
                // Any exception from the physics query or the hierarchy checks is reported as no
                // hit.
                return false;
            }
        }

        /// <summary>
        /// Copies the hit point to the system clipboard as three space-separated values with three
        /// decimals, for example 12.500 -3.250 40.000. The outcome is reported in the status text
        /// and a toast. With no hit nothing is copied, and both show an error.
        /// </summary>
        private void CopyHitCoordinate()
        {
            Vector3 point;
            if (!TryCrosshairHit(out point))
            {
                _statusText = "No surface under the crosshair: nothing copied.";
                _statusIsError = true;
                _plugin.Toast("Hit: no surface under the crosshair.", true);
                return;
            }
            string value = point.x.ToString("0.000", CultureInfo.InvariantCulture) + " "
                         + point.y.ToString("0.000", CultureInfo.InvariantCulture) + " "
                         + point.z.ToString("0.000", CultureInfo.InvariantCulture);
            GUIUtility.systemCopyBuffer = value;
            _statusText = "Copied hit coordinate: " + value;
            _statusIsError = false;
            _plugin.Toast("Copied hit coordinate: " + value, false);
        }

        /// <summary>
        /// Appends lines for the entity picked along the camera's forward ray within
        /// InspectorRange: identity with spawned and behind-geometry markers, position and
        /// distances, the registry's state text, and velocity. A missing or no longer alive entity
        /// yields a single none line with the registry's level ID count.
        /// </summary>
        private void AppendEntityInspector()
        {
            Transform cam;
            if (!_bridge.TryGetCameraTransform(out cam))
            {
                _cachedHudLines.Add("entity n/a (no camera)");
                return;
            }

            EntityRegistry registry = _bridge.Entities;
            float rayDist;
            bool occluded;
            EntityRegistry.Entity entity = registry.Pick(
                cam.position, cam.forward, InspectorRange, out rayDist, out occluded);
            if (entity == null || !GameBridge.IsAlive(entity.Component))
            {
                _cachedHudLines.Add("entity none in view  (" + registry.LevelCount.ToString() + " level IDs)");
                return;
            }

            Component comp = entity.Component;
            Vector3 pos = comp.transform.position;
            _cachedHudLines.Add("<b>entity " + entity.Id + "</b>  " + entity.Category + "  "
                + entity.TypeName + "  '" + comp.gameObject.name + "'"
                + (entity.Spawned ? "  (spawned)" : string.Empty)
                + (occluded ? "  [behind geometry]" : string.Empty));
            // dist is the straight line from the camera to the entity's transform. ray is the
            // distance Pick reported along the view ray, so the two can differ.
            _cachedHudLines.Add("  pos " + Num(pos.x) + "  " + Num(pos.y) + "  " + Num(pos.z)
                + "  dist " + Num(Vector3.Distance(cam.position, pos))
                + "  (ray " + Num(rayDist) + ")");
            string state = registry.DescribeState(entity);
            _cachedHudLines.Add("  " + (state.Length > 0 ? state : "state n/a"));
            Vector3 vel;
            _cachedHudLines.Add(registry.TryGetVelocity(entity, out vel)
                ? "  vel " + Num(vel.x) + "  " + Num(vel.y) + "  " + Num(vel.z)
                  + "  (" + Num(vel.magnitude) + ")"
                : "  vel n/a (no Rigidbody)");
        }
    }
}
