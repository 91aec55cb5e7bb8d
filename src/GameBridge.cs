/*
 * Reads and writes the game's runtime state entirely through reflection, so each game type,
 * singleton, field, property and method is looked up by name when first needed. FindType locates
 * types by simple name, ResolveSingleton turns a type into a live instance, and FindMember picks
 * the first existing member from a list of candidate names. Each layer is cached, with time- or
 * frame-based retry windows for misses, so per-tick callers do not rescan assemblies or the scene.
 * The higher-level readers and writers are built on GetMember, SetMember and FindMethod: level
 * stats, camera angles, loadouts, arms, projectiles and scene loading. Failures surface as false,
 * -1, null or a fallback value, with the reason left in LastError. SceneName and the per-scene
 * singleton caches stay as they are until InvalidateScene runs after a scene change.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace UltrakillTAS
{
    /// <summary>
    /// Resolves ULTRAKILL runtime objects and members by reflection, with candidate-name
    /// fallbacks. Unresolved members are reported rather than throwing.
    /// </summary>
    public sealed class GameBridge
    {
        /// <summary>
        /// Owning plugin, used for logging and for reading the configurable kill-plane height.
        /// </summary>
        private readonly Plugin _plugin;

        /// <summary>
        /// Resolved game types. Each is filled on first use by a type accessor, a singleton getter
        /// or ResolveTypes, and nothing ever resets it once found.
        /// </summary>
        private Type _newMovementType;
        private Type _cameraControllerType;
        private Type _gunControlType;
        private Type _inputManagerType;
        private Type _optionsManagerType;
        private Type _monoSingletonType;
        private Type _baseInputType;
        private Type _fistControlType;
        private Type _sceneHelperType;
        /// <summary>
        /// Set on the first SceneHelperType read so the search runs at most once, even when it
        /// finds nothing; that getter never asks FindType again afterwards.
        /// </summary>
        private bool _sceneHelperSearched;
        /// <summary>
        /// Cached singleton instances. InvalidateScene clears most of them, and ResolveSingleton
        /// drops any that Unity has destroyed before handing one out again.
        /// </summary>
        private object _newMovement;
        private object _cameraController;
        private object _gunControl;
        private object _inputManager;
        private object _optionsManager;
        private object _fistControl;
        private Type _statsManagerType;
        private object _statsManager;
        private Type _challengeManagerType;
        private object _challengeManager;
        /// <summary>
        /// Built on first access of Entities and then kept for the lifetime of the bridge.
        /// </summary>
        private EntityRegistry _entities;
        private Type _prefsManagerType;
        private object _prefsManager;
        /// <summary>
        /// Instance property found on PrefsManager's MonoSingleton base; the flag below makes that
        /// base-chain search run only once, even when no such base exists.
        /// </summary>
        private PropertyInfo _prefsInstanceProperty;
        private bool _prefsInstancePropertyLooked;
        private Type _gunSetterType;
        private object _gunSetter;

        /// <summary>
        /// Indexed by RankIndex results, 0 for D through 4 for S; RankLetter turns any index
        /// outside this range into "--".
        /// </summary>
        private static readonly string[] RankLetters = { "D", "C", "B", "A", "S" };
        /// <summary>
        /// Member names inside one loadout group, in the same order as the characters of a
        /// three-character variant code; WriteVariantCode only accepts codes of exactly this
        /// length.
        /// </summary>
        private static readonly string[] VariantMembers = { "blueVariant", "redVariant", "greenVariant" };
        /// <summary>
        /// Searched by TryFindNearestAimLockProjectile in this order; when two types have a
        /// projectile at exactly the same distance, the earlier entry wins.
        /// </summary>
        public static readonly string[] AimLockProjectileTypes = { "Grenade", "Rocket", "Coin", "Cannonball" };

        private const string MainMenuScene = "Main Menu";

        /// <summary>
        /// Becomes true only once NewMovement, CameraController, GunControl and InputManager types
        /// are all found; OptionsManager, MonoSingleton`1 and BaseInput do not affect it.
        /// </summary>
        public bool TypesResolved { get; private set; }
        /// <summary>
        /// Message of the most recent recorded failure. Successful calls do not clear it, so it may
        /// describe an earlier call.
        /// </summary>
        public string LastError { get; private set; }

        // Cache per declared type: name -> field or property (null stored for misses).
        private readonly Dictionary<Type, Dictionary<string, MemberInfo>> _memberCache =
            new Dictionary<Type, Dictionary<string, MemberInfo>>();

        /// <summary>
        /// Positive cache of FindType by simple name. It never holds null; misses are recorded in
        /// _typeMissTime so they can be retried later.
        /// </summary>
        private readonly Dictionary<string, Type> _typeCache = new Dictionary<string, Type>();
        /// <summary>
        /// Unscaled time of the latest miss per name; FindType refuses to rescan that name for five
        /// seconds after it.
        /// </summary>
        private readonly Dictionary<string, float> _typeMissTime = new Dictionary<string, float>();
        /// <summary>
        /// Frame of the last ResolveTypes scan; starting far in the past lets the very first call
        /// scan at once.
        /// </summary>
        private int _lastResolveFrame = -1000;
        /// <summary>
        /// Cached active scene name; an empty value makes SceneName read the active scene again on
        /// its next access.
        /// </summary>
        private string _sceneName = string.Empty;
        // Frame of the last failed singleton lookup per type, so find-based fallbacks
        // do not re-run every tick while a singleton is legitimately absent.
        private readonly Dictionary<Type, int> _singletonMissFrame = new Dictionary<Type, int>();

        /// <summary>
        /// Nothing is resolved here; every type, singleton and member is looked up when first used.
        /// </summary>
        public GameBridge(Plugin plugin)
        {
            _plugin = plugin;
        }

        // Type accessors resolve the game types on demand.
        public Type NewMovementType
        {
            // These accessors go through ResolveTypes, which rescans at most once every 30 frames
            // while a required type is missing, so a null result can persist for that interval.
            get { ResolveTypes(); return _newMovementType; }
        }

        public Type CameraControllerType
        {
            get { ResolveTypes(); return _cameraControllerType; }
        }

        public Type GunControlType
        {
            get { ResolveTypes(); return _gunControlType; }
        }

        public Type InputManagerType
        {
            get { ResolveTypes(); return _inputManagerType; }
        }

        public Type OptionsManagerType
        {
            get { ResolveTypes(); return _optionsManagerType; }
        }

        public Type BaseInputType
        {
            get { ResolveTypes(); return _baseInputType; }
        }

        public object NewMovement
        {
            get
            {
                // Singleton getters resolve their type with FindType directly instead of through
                // ResolveTypes, so the 30-frame throttle does not apply. The ?? assignment stores
                // the type in the same field the type accessors return.
                return ResolveSingleton(ref _newMovement, _newMovementType ?? (_newMovementType = FindType("NewMovement")));
            }
        }

        public object CameraController
        {
            get
            {
                return ResolveSingleton(ref _cameraController, _cameraControllerType
                                                              ?? (_cameraControllerType = FindType("CameraController")));
            }
        }

        public object GunControl
        {
            get
            {
                return ResolveSingleton(ref _gunControl, _gunControlType ?? (_gunControlType = FindType("GunControl")));
            }
        }

        public object InputManager
        {
            get
            {
                return ResolveSingleton(ref _inputManager, _inputManagerType ?? (_inputManagerType = FindType("InputManager")));
            }
        }

        public object OptionsManager
        {
            get
            {
                return ResolveSingleton(ref _optionsManager, _optionsManagerType ?? (_optionsManagerType = FindType("OptionsManager")));
            }
        }

        public object FistControl
        {
            get
            {
                return ResolveSingleton(ref _fistControl, _fistControlType ?? (_fistControlType = FindType("FistControl")));
            }
        }

        public object StatsManager
        {
            get
            {
                return ResolveSingleton(ref _statsManager, _statsManagerType ?? (_statsManagerType = FindType("StatsManager")));
            }
        }

        // The in-level clock, as the game's own stats screen reads it.
        public bool TryGetLevelTime(out float seconds)
        {
            // Reports false when StatsManager or its seconds member is missing; a value that fails
            // conversion still returns true, with 0 seconds.
            seconds = 0f;
            object stats = StatsManager;
            if (stats == null)
            {
                return false;
            }

            object raw = GetMember(stats, new[] { "seconds" });
            if (raw == null)
            {
                return false;
            }

            seconds = ToFloat(raw, 0f);
            return true;
        }

        public object ChallengeManager
        {
            get
            {
                return ResolveSingleton(ref _challengeManager,
                                        _challengeManagerType ?? (_challengeManagerType = FindType("ChallengeManager")));
            }
        }

        // Rank index (0..4) of the given value against the D..S thresholds, or -1
        // when the thresholds are unavailable. A value equal to a threshold counts as that
        // rank.
        private static int RankIndex(int[] thresholds, float value, bool reverse)
        {
            if (thresholds == null || thresholds.Length == 0)
            {
                return -1;
            }

            // Counts how many thresholds the value meets, stopping at the first one it misses.
            // With thresholds {10, 20, 30, 40} and value 25, the loop passes 10 and 20 and stops
            // at 30, giving 2 (B). In reverse mode the test is value <= threshold, so a time of
            // 200 against {300, 240, 180, 120} also gives 2.
            int index = 0;
            while (index < thresholds.Length && (reverse ? value <= thresholds[index] : value >= thresholds[index]))
            {
                index++;
            }

            // Arrays with more than four entries could push the count past S, so it is capped to
            // stay inside RankLetters.
            return Math.Min(index, 4);
        }

        private static string RankLetter(int index)
        {
            // Any index outside the letters, including RankIndex's -1, reads as "--", the same
            // marker LevelStatsInfo uses for unknown.
            return index < 0 || index >= RankLetters.Length ? "--" : RankLetters[index];
        }

        // Result-screen rank readers leave the rich text markup in place
        // ("<color=#49FF00>A</color>"). Strip the tags so only readable text reaches the UI.
        private string ReadScreenText(object owner, string field)
        {
            // The named member must hold a live object; a missing or destroyed one gives an empty
            // string, which callers treat as nothing shown.
            object raw = GetMember(owner, new[] { field });
            if (!IsAlive(raw))
            {
                return string.Empty;
            }

            // The text is read by reflection from a member called text, so any object exposing a
            // string there works; a non-string value also gives empty.
            string text = GetMember(raw, new[] { "text" }) as string;
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            // Every angle-bracketed run is removed, then the surrounding whitespace is trimmed.
            return System.Text.RegularExpressions.Regex.Replace(text, "<[^>]*>", string.Empty).Trim();
        }

        // The level-stats screen readout: what the built-in screen shows (Timer /
        // Kill Count / Style Points and their ranks), computed from StatsManager's
        // own thresholds. Never written - this is a read path only.
        public bool TryGetLevelStats(out LevelStatsInfo info)
        {
            // info stays null on every false return, so callers must check the result before
            // touching it.
            info = null;

            object stats = StatsManager;
            if (stats == null)
            {
                return false;
            }

            object secondsRaw = GetMember(stats, new[] { "seconds" });
            object killsRaw = GetMember(stats, new[] { "kills" });
            object pointsRaw = GetMember(stats, new[] { "stylePoints" });
            // These three counters are required. Restarts, thresholds, cheats and challenge state
            // are all optional and fall back to defaults.
            if (secondsRaw == null || killsRaw == null || pointsRaw == null)
            {
                return false;
            }

            LevelStatsInfo result = new LevelStatsInfo();
            result.Seconds = ToFloat(secondsRaw, 0f);
            result.Kills = ToInt(killsRaw, 0);
            result.Score = ToInt(pointsRaw, 0);
            // A missing restarts member reads as 0, so no restart penalty is applied to the total.
            result.Restarts = ToInt(GetMember(stats, new[] { "restarts" }), 0);

            // Each threshold array is optional; a missing one leaves that rank at "--" and its
            // ForS value at -1.
            int[] killRanks = GetMember(stats, new[] { "killRanks" }) as int[];
            int[] scoreRanks = GetMember(stats, new[] { "styleRanks" }) as int[];
            int[] timeRanks = GetMember(stats, new[] { "timeRanks" }) as int[];

            // Kills and style rise with larger values, while time is reversed so that a smaller
            // time reaches a higher rank.
            int killsRank = RankIndex(killRanks, result.Kills, false);
            int styleRank = RankIndex(scoreRanks, result.Score, false);
            int timerRank = RankIndex(timeRanks, result.Seconds, true);

            result.KillsRank = RankLetter(killsRank);
            result.ScoreRank = RankLetter(styleRank);
            result.TimeRank = RankLetter(timerRank);

            // Highest threshold the count must beat to take its rank (time: to get under it).
            if (killRanks != null && killRanks.Length > 0)
            {
                result.KillsForS = killRanks[killRanks.Length - 1];
            }
            if (scoreRanks != null && scoreRanks.Length > 0)
            {
                result.ScoreForS = scoreRanks[scoreRanks.Length - 1];
            }
            if (timeRanks != null && timeRanks.Length > 0)
            {
                result.TimeForS = timeRanks[timeRanks.Length - 1];
            }

            // When asscon is alive and its cheatsEnabled reads true, the computed total rank is
            // replaced by "_".
            bool cheats = false;
            object asscon = GetMember(stats, new[] { "asscon" });
            if (IsAlive(asscon))
            {
                cheats = ToBool(GetMember(asscon, new[] { "cheatsEnabled" }), false);
            }

            if (cheats)
            {
                result.TotalRank = "_";
            }
            else if (killsRank >= 0 && styleRank >= 0 && timerRank >= 0)
            {
                // Sums the three rank indices, subtracts one per restart and floors the result at
                // zero. Only 4+4+4 with no restarts reaches 12 and gives P. Otherwise the average
                // is rounded, so 4+4+3 = 11 gives round(3.67) = 4 (S), and the same with one
                // restart gives 10, round(3.33) = 3 (A). If any single rank is -1, TotalRank keeps
                // "--".
                int total = Math.Max(0, killsRank + styleRank + timerRank - result.Restarts);
                result.TotalRank = total == 12 ? "P" : RankLetter(Math.Min(4, Mathf.RoundToInt(total / 3f)));
            }

            // Once the results are actually shown (infoSent by then), prefer what the
            // screen itself displays.
            if (ToBool(GetMember(stats, new[] { "infoSent" }), false))
            {
                // Once infoSent reads true, the fr member's four rank texts override the computed
                // letters wherever they are non-empty. EndScreen is set as soon as fr is alive,
                // even if every text turned out blank.
                object results = GetMember(stats, new[] { "fr" });
                if (IsAlive(results))
                {
                    string shownTime = ReadScreenText(results, "timeRank");
                    string shownKills = ReadScreenText(results, "killsRank");
                    string shownScore = ReadScreenText(results, "styleRank");
                    string shownTotal = ReadScreenText(results, "totalRank");
                    if (shownTime.Length > 0)
                    {
                        result.TimeRank = shownTime;
                    }
                    if (shownKills.Length > 0)
                    {
                        result.KillsRank = shownKills;
                    }
                    if (shownScore.Length > 0)
                    {
                        result.ScoreRank = shownScore;
                    }
                    if (shownTotal.Length > 0)
                    {
                        result.TotalRank = shownTotal;
                    }
                    result.EndScreen = true;
                }
            }

            // Challenge stays -1 without a ChallengeManager. A failed challenge reads 2 even when
            // challengeDone is also set, because failure is tested first.
            object challenge = ChallengeManager;
            if (challenge != null)
            {
                bool closed = ToBool(GetMember(challenge, new[] { "challengeDone" }), false);
                bool failed = ToBool(GetMember(challenge, new[] { "challengeFailed" }), false);
                result.Challenge = failed ? 2 : (closed ? 1 : 0);
            }

            info = result;
            return true;
        }

        public EntityRegistry Entities
        {
            // Built once on first access and handed both the plugin and this bridge.
            get { return _entities ?? (_entities = new EntityRegistry(_plugin, this)); }
        }

        public Component PlayerComponent
        {
            // The cast gives null both when no player is resolved and when the resolved object is
            // not a Component.
            get { return NewMovement as Component; }
        }

        public Transform PlayerTransform
        {
            get
            {
                Component player = PlayerComponent;
                // The Component null test uses Unity's overloaded comparison, so a destroyed
                // player also yields null here instead of throwing on transform.
                return player == null ? null : player.transform;
            }
        }

        // NewMovement.activated is cleared by the game while the player is paused
        // (menu, between levels, intermission). Missing member counts as active so
        // the physics tick keeps running if the flag is ever renamed.
        public bool PlayerControlActivated
        {
            get
            {
                object movement = NewMovement;
                if (movement == null)
                {
                    return false;
                }

                // Candidates are tried in order and the first existing member wins, even if a
                // later name also exists. A value that cannot convert to bool also counts as
                // active.
                object activated = GetMember(movement,
                                             new[] { "activated", "active", "canMove", "movementEnabled" });
                return activated == null || ToBool(activated, true);
            }
        }

        public bool TryGetPlayerPosition(out Vector3 position)
        {
            Transform t = PlayerTransform;
            if (t == null)
            {
                position = Vector3.zero;
                return false;
            }

            position = t.position;
            return true;
        }

        public float PlayerY
        {
            get
            {
                Vector3 position;
                // Returns 0 without a player, which cannot be told apart from a player standing at
                // height 0; TryGetPlayerPosition reports the difference.
                return TryGetPlayerPosition(out position) ? position.y : 0f;
            }
        }

        public bool PlayerBelowKillPlane
        {
            get
            {
                Vector3 position;
                // Compares against the plugin's KillPlaneY setting. With no player this is false.
                return TryGetPlayerPosition(out position) && position.y < _plugin.KillPlaneY.Value;
            }
        }

        public string SceneName
        {
            get
            {
                // The name is read once and then kept until InvalidateScene stores a new one; a
                // scene change alone does not refresh it.
                if (string.IsNullOrEmpty(_sceneName))
                {
                    _sceneName = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
                }

                return _sceneName;
            }
        }

        public Type SceneHelperType
        {
            get
            {
                if (!_sceneHelperSearched)
                {
                    _sceneHelperSearched = true;
                    _sceneHelperType = FindType("SceneHelper");
                }

                return _sceneHelperType;
            }
        }

        // Active scene names for levels are just "1-4"; SceneHelper.CurrentScene keeps the
        // full game scene name ("Level 1-4"). Prefer the active scene when it is a level,
        // otherwise fall back to the helper.
        public string CurrentLevelScene
        {
            get
            {
                // An active scene such as "1-4" passes the level-id test and is returned
                // unchanged. For a non-level scene the static SceneHelper.CurrentScene is used
                // instead, and if that is null or empty the active name is returned anyway.
                string active = SceneName;
                if (LevelIdFromScene(active).Length > 0)
                {
                    return active;
                }

                string helper = ReadStaticSceneHelperString("CurrentScene");
                return string.IsNullOrEmpty(helper) ? active : helper;
            }
        }

        public string CurrentLevelId
        {
            // Empty when neither the active scene nor SceneHelper names a level.
            get { return LevelIdFromScene(CurrentLevelScene); }
        }

        public static string LevelIdFromScene(string scene)
        {
            if (string.IsNullOrEmpty(scene))
            {
                return string.Empty;
            }

            // Accepts a bare id, a "Level " prefix and a ".unity" suffix in any letter case,
            // trimming after each step: "level 4-4.unity" becomes "4-4".
            string s = scene.Trim();
            if (s.EndsWith(".unity", StringComparison.OrdinalIgnoreCase))
            {
                s = s.Substring(0, s.Length - ".unity".Length).Trim();
            }

            if (s.StartsWith("Level ", StringComparison.OrdinalIgnoreCase))
            {
                s = s.Substring("Level ".Length).Trim();
            }

            // What remains must be at least three characters long, start with a digit and contain
            // a hyphen. "Main Menu" fails the digit test and gives empty, which callers read as
            // not a level.
            return s.Length >= 3 && char.IsDigit(s[0]) && s.IndexOf('-') >= 0 ? s : string.Empty;
        }

        private string ReadStaticSceneHelperString(string propertyName)
        {
            try
            {
                Type helper = SceneHelperType;
                if (helper == null)
                {
                    return null;
                }

                // FlattenHierarchy lets a public static property declared on a base class be found
                // as well.
                PropertyInfo property = helper.GetProperty(propertyName,
                                                           BindingFlags.Public | BindingFlags.Static
                                                           | BindingFlags.FlattenHierarchy);
                // A non-string value, a missing property or any reflection failure all yield null.
                return property == null ? null : property.GetValue(null, null) as string;
            }
            catch
            {
                return null;
            }
        }

        public void InvalidateScene()
        {
            // The new active scene name is stored at once, so SceneName is current immediately
            // after this call.
            _sceneName = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
            // Drops the per-scene singletons so the next access resolves the new scene's objects.
            // StatsManager, ChallengeManager, PrefsManager and HookArm caches are kept, but they
            // are still re-resolved once Unity destroys them because every read checks IsAlive.
            _newMovement = null;
            _cameraController = null;
            _gunControl = null;
            _inputManager = null;
            _optionsManager = null;
            _fistControl = null;
            _gunSetter = null;
            // Clearing the miss frames lets lookups that failed in the old scene retry on the very
            // next tick.
            _singletonMissFrame.Clear();
        }

        private void ResolveTypes()
        {
            if (TypesResolved)
            {
                return;
            }

            // After a scan that left a required type missing, the next scan waits at least 30
            // frames. Types already found are kept, and a rescan only searches for the ones still
            // null.
            if (Time.frameCount - _lastResolveFrame < 30)
            {
                return;
            }

            _lastResolveFrame = Time.frameCount;

            _newMovementType = _newMovementType ?? FindType("NewMovement");
            _cameraControllerType = _cameraControllerType ?? FindType("CameraController");
            _gunControlType = _gunControlType ?? FindType("GunControl");
            _inputManagerType = _inputManagerType ?? FindType("InputManager");
            _optionsManagerType = _optionsManagerType ?? FindType("OptionsManager");
            _monoSingletonType = _monoSingletonType ?? FindType("MonoSingleton`1");
            _baseInputType = _baseInputType ?? FindType("BaseInput");

            TypesResolved = _newMovementType != null
                            && _cameraControllerType != null
                            && _gunControlType != null
                            && _inputManagerType != null;
        }

        /// <summary>
        /// Returns a live instance of the type and caches it in the slot passed by reference, so
        /// each getter keeps its own cache. The order is: the cached object if still alive; nothing
        /// while a miss is under 20 frames old; MonoSingleton&lt;T&gt;.Instance when that generic
        /// type is known; and finally a scene-wide FindObjectOfType. A null type returns null at
        /// once.
        /// </summary>
        private object ResolveSingleton(ref object cache, Type type)
        {
            if (type == null)
            {
                return null;
            }

            if (IsAlive(cache))
            {
                return cache;
            }

            // A destroyed Unity object is cleared here so it cannot be returned again.
            cache = null;

            // Skip the expensive fallback while a failed lookup is still fresh; tick
            // paths poll these every physics update and must not rescan the heap.
            int missFrame;
            if (_singletonMissFrame.TryGetValue(type, out missFrame)
                && Time.frameCount - missFrame < 20)
            {
                return null;
            }

            try
            {
                // CameraController/NewMovement derive (indirectly) from
                // MonoSingleton<T>; use its static Instance when available.
                if (_monoSingletonType == null)
                {
                    // While the generic type is still null, the lookup is retried on each
                    // singleton miss, subject to FindType's own five-second miss window.
                    _monoSingletonType = FindType("MonoSingleton`1");
                }

                if (_monoSingletonType != null)
                {
                    // Closes MonoSingleton over the requested type. MakeGenericType throws when
                    // the type does not meet the generic constraint, and the catch below then
                    // records the message in LastError.
                    Type closed = _monoSingletonType.MakeGenericType(type);
                    PropertyInfo instanceProperty = closed.GetProperty(
                        "Instance",
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy);
                    if (instanceProperty != null)
                    {
                        object value = instanceProperty.GetValue(null, null);
                        if (IsAlive(value))
                        {
                            cache = value;
                            return cache;
                        }
                    }
                }

                // FindObjectOfType returns only active objects, so an inactive singleton counts as
                // a miss and starts the 20-frame wait.
                UnityEngine.Object instance = UnityEngine.Object.FindObjectOfType(type);
                if (instance != null)
                {
                    cache = instance;
                }
            }
            catch (Exception ex)
            {
                LastError = "Singleton resolve failed for " + type.Name + ": " + ex.Message;
            }

            // A success removes the miss entry; a failure stamps the current frame, which is what
            // the 20-frame skip above reads.
            if (cache == null)
            {
                _singletonMissFrame[type] = Time.frameCount;
            }
            else
            {
                _singletonMissFrame.Remove(type);
            }

            return cache;
        }

        /// <summary>
        /// Any non-null plain object counts as alive. For Unity objects the test goes through
        /// UnityEngine.Object's overloaded != operator, which also reports destroyed objects as
        /// null, so a cached reference to a destroyed component is treated as gone.
        /// </summary>
        public static bool IsAlive(object value)
        {
            if (value == null)
            {
                return false;
            }

            UnityEngine.Object unityObject = value as UnityEngine.Object;
            return !(value is UnityEngine.Object) || unityObject != null;
        }

        /// <summary>
        /// Looks a type up by its simple name (Type.Name, no namespace) across every loaded
        /// assembly. It returns the first match that is neither abstract nor an open generic type,
        /// or null.
        /// </summary>
        public Type FindType(string simpleName)
        {
            if (string.IsNullOrEmpty(simpleName))
            {
                return null;
            }

            Type cached;
            // A cached hit returns at once; misses are kept in _typeMissTime instead of this
            // cache.
            if (_typeCache.TryGetValue(simpleName, out cached) && cached != null)
            {
                return cached;
            }

            // Negative cache (retries every 5s) so callers probing optional types like
            // GameProgressSaver do not rescan the whole assembly set thousands of times.
            float missedAt;
            if (_typeMissTime.TryGetValue(simpleName, out missedAt) && Time.unscaledTime - missedAt < 5f)
            {
                return null;
            }

            // Assembly scanning can throw for types that fail to load; skip those
            // assemblies rather than aborting the whole scan.
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();

            // Prefer the game's own assembly so an unrelated type with the same simple name
            // elsewhere (Unity, mods, reflection facades) cannot shadow it.
            Array.Sort(assemblies, delegate(Assembly x, Assembly y)
            {
                // The comparer ranks assemblies whose name starts with Assembly-CSharp before all
                // others; order inside each group is left to the sort.
                bool xGame = x.GetName().Name.StartsWith("Assembly-CSharp", StringComparison.Ordinal);
                bool yGame = y.GetName().Name.StartsWith("Assembly-CSharp", StringComparison.Ordinal);
                return (xGame ? 0 : 1).CompareTo(yGame ? 0 : 1);
            });

            for (int a = 0; a < assemblies.Length; a++)
            {
                Type[] types;
                try
                {
                    // ReflectionTypeLoadException still carries the types that did load, with null
                    // entries for the rest, so the scan continues with those. Any other failure
                    // skips the assembly.
                    types = assemblies[a].GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    types = ex.Types;
                }
                catch
                {
                    continue;
                }

                if (types == null)
                {
                    continue;
                }

                for (int i = 0; i < types.Length; i++)
                {
                    Type candidate = types[i];
                    // The name comparison is exact and case-sensitive.
                    if (candidate != null && candidate.Name == simpleName
                        && !candidate.IsAbstract && !candidate.ContainsGenericParameters)
                    {
                        _typeCache[simpleName] = candidate;
                        return candidate;
                    }
                }
            }

            // Recording the miss time starts the five-second window checked above.
            _typeMissTime[simpleName] = Time.unscaledTime;
            return null;
        }

        /// <summary>
        /// Finds an instance field or property by exact name on the type or its base classes,
        /// stopping before MonoBehaviour and object so Unity's own members are never matched.
        /// DeclaredOnly at each level is what makes private members of base classes visible. A
        /// field wins over a property of the same name on the same class, and a nearer class wins
        /// over a base.
        /// </summary>
        public MemberInfo FindMember(Type type, string name)
        {
            if (type == null || string.IsNullOrEmpty(name))
            {
                return null;
            }

            Dictionary<string, MemberInfo> cache;
            // Each type gets its own name map, created on the first lookup for that type.
            if (!_memberCache.TryGetValue(type, out cache))
            {
                cache = new Dictionary<string, MemberInfo>(StringComparer.Ordinal);
                _memberCache[type] = cache;
            }

            MemberInfo cached;
            if (cache.TryGetValue(name, out cached))
            {
                return cached;
            }

            for (Type search = type; search != null && search != typeof(MonoBehaviour) && search != typeof(object); search = search.BaseType)
            {
                FieldInfo field = search.GetField(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (field != null)
                {
                    cache[name] = field;
                    return field;
                }

                PropertyInfo property = search.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (property != null)
                {
                    cache[name] = property;
                    return property;
                }
            }

            // Misses are stored as null and never retried, so each type and name pair is reflected
            // at most once.
            cache[name] = null;
            return null;
        }

        /// <summary>
        /// Looks the candidates up on the object's runtime type in the given order and returns the
        /// first that exists; a null target or list gives null.
        /// </summary>
        public MemberInfo FindMember(object target, string[] candidates)
        {
            if (target == null || candidates == null)
            {
                return null;
            }

            Type type = target.GetType();
            for (int i = 0; i < candidates.Length; i++)
            {
                MemberInfo found = FindMember(type, candidates[i]);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>
        /// Reads a field or a readable property. Write-only properties and failures both give null,
        /// and failures are also recorded in LastError.
        /// </summary>
        public object GetMemberValue(object target, MemberInfo member)
        {
            if (target == null || member == null)
            {
                return null;
            }

            try
            {
                FieldInfo field = member as FieldInfo;
                if (field != null)
                {
                    return field.GetValue(target);
                }

                PropertyInfo property = member as PropertyInfo;
                if (property != null && property.CanRead)
                {
                    return property.GetValue(target, null);
                }
            }
            catch (Exception ex)
            {
                LastError = "Get " + member.Name + " failed: " + ex.Message;
            }

            return null;
        }

        /// <summary>
        /// Shorthand for FindMember followed by GetMemberValue. A null result means either that no
        /// candidate exists or that its value is null; the two cannot be told apart here.
        /// </summary>
        public object GetMember(object target, params string[] candidates)
        {
            MemberInfo member = FindMember(target, candidates);
            return member == null ? null : GetMemberValue(target, member);
        }

        /// <summary>
        /// Writes through Coerce, so a boxed int can land in a float, enum or double member. A
        /// read-only property returns false without touching LastError, while a reflection failure
        /// returns false and records the message.
        /// </summary>
        public bool SetMemberValue(object target, MemberInfo member, object value)
        {
            if (target == null || member == null)
            {
                return false;
            }

            try
            {
                FieldInfo field = member as FieldInfo;
                if (field != null)
                {
                    field.SetValue(target, Coerce(value, field.FieldType));
                    return true;
                }

                PropertyInfo property = member as PropertyInfo;
                if (property != null && property.CanWrite)
                {
                    property.SetValue(target, Coerce(value, property.PropertyType), null);
                    return true;
                }
            }
            catch (Exception ex)
            {
                LastError = "Set " + member.Name + " failed: " + ex.Message;
            }

            return false;
        }

        /// <summary>
        /// True only when a candidate exists and the write itself succeeded.
        /// </summary>
        public bool SetMember(object target, string[] candidates, object value)
        {
            MemberInfo member = FindMember(target, candidates);
            return member != null && SetMemberValue(target, member, value);
        }

        /// <summary>
        /// Converts a value to a member's type where the conversion is known. Values already of the
        /// target type pass through unchanged. Enums go through a long, so 2 becomes the enum value
        /// 2. Float, int, bool and double use Convert, where a float 2.5 written to an int rounds
        /// to the even neighbour, 2. Anything else is returned as is, and SetValue decides whether
        /// it fits.
        /// </summary>
        private static object Coerce(object value, Type targetType)
        {
            if (value == null)
            {
                return null;
            }

            if (targetType.IsInstanceOfType(value))
            {
                return value;
            }

            if (targetType.IsEnum)
            {
                return Enum.ToObject(targetType, Convert.ToInt64(value));
            }

            if (targetType == typeof(float))
            {
                return Convert.ToSingle(value);
            }

            if (targetType == typeof(int))
            {
                return Convert.ToInt32(value);
            }

            if (targetType == typeof(bool))
            {
                return Convert.ToBoolean(value);
            }

            if (targetType == typeof(double))
            {
                return Convert.ToDouble(value);
            }

            return value;
        }

        /// <summary>
        /// Forgiving conversion used for every reflected read: a null or unconvertible value gives
        /// the fallback instead of an exception. Convert.ToSingle accepts the numeric types, bool
        /// and numeric strings.
        /// </summary>
        public static float ToFloat(object value, float fallback)
        {
            if (value == null)
            {
                return fallback;
            }

            try
            {
                return Convert.ToSingle(value);
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Same contract as ToFloat. Convert rounds floats to the nearest integer, with halves
        /// going to the even neighbour, so 3.5 gives 4 and 2.5 gives 2.
        /// </summary>
        public static int ToInt(object value, int fallback)
        {
            if (value == null)
            {
                return fallback;
            }

            try
            {
                return Convert.ToInt32(value);
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Same contract as ToFloat. Numbers convert as non-zero meaning true, so a stored 1 reads
        /// true and 0 reads false.
        /// </summary>
        public static bool ToBool(object value, bool fallback)
        {
            if (value == null)
            {
                return fallback;
            }

            try
            {
                return Convert.ToBoolean(value);
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Tries the listed member names on NewMovement first, then falls back to a Rigidbody
        /// component on the same GameObject.
        /// </summary>
        public Rigidbody PlayerRigidbody
        {
            get
            {
                object movement = NewMovement;
                if (movement == null)
                {
                    return null;
                }

                // The as cast also turns a non-Rigidbody value stored under one of these names
                // into a miss.
                Rigidbody rb = GetMember(movement, new[] { "rb", "body", "rigidbody", "rigidBody" }) as Rigidbody;
                if (rb != null)
                {
                    return rb;
                }

                Component moveComponent = movement as Component;
                return moveComponent == null ? null : moveComponent.GetComponent<Rigidbody>();
            }
        }

        public bool TryGetPlayerVelocity(out Vector3 velocity)
        {
            Rigidbody rb = PlayerRigidbody;
            if (rb != null)
            {
                velocity = rb.velocity;
                return true;
            }

            velocity = Vector3.zero;
            return false;
        }

        /// <summary>
        /// Kinematic bodies are refused because the physics step does not integrate their velocity;
        /// false tells the caller that nothing was written.
        /// </summary>
        public bool SetPlayerVelocity(Vector3 velocity)
        {
            Rigidbody rb = PlayerRigidbody;
            if (rb == null || rb.isKinematic)
            {
                return false;
            }

            rb.velocity = velocity;
            return true;
        }

        /// <summary>
        /// Uses three sources in turn. First the controller's pitch and yaw members, then the
        /// camera transform's pitch combined with the player's yaw, then the player's yaw alone
        /// with pitch 0. Returns false only when none is available; in every case pitch is positive
        /// looking down.
        /// </summary>
        public bool TryGetCameraAngles(out float pitch, out float yaw)
        {
            pitch = 0f;
            yaw = 0f;

            object camera = CameraController;
            if (camera != null)
            {
                object rawPitch = GetMember(camera, new[] { "rotationX", "pitch", "xRot", "rotX" });
                object rawYaw = GetMember(camera, new[] { "rotationY", "yaw", "yRot", "rotY" });
                // Both members must exist; a controller exposing only one of them falls through to
                // the transform tier.
                if (rawPitch != null && rawYaw != null)
                {
                    // CameraController.rotationX increases while looking upward.
                    // Store the opposite so pitch is positive looking down, as in
                    // Transform.eulerAngles.x.
                    pitch = -ToFloat(rawPitch, 0f);
                    yaw = ToFloat(rawYaw, 0f);
                    return true;
                }

                object camRaw = GetMember(camera, new[] { "cam", "camera", "camTransform" });
                Camera camObject = camRaw as Camera;
                Transform camTransform = camRaw as Transform;
                if (camObject != null)
                {
                    camTransform = camObject.transform;
                }

                Transform playerFallback = PlayerTransform;
                if (camTransform != null && playerFallback != null)
                {
                    pitch = NormalizePitch(camTransform.eulerAngles.x);
                    // In this tier yaw comes from the player body, not from the camera.
                    yaw = playerFallback.eulerAngles.y;
                    return true;
                }
            }

            Transform fallback = PlayerTransform;
            if (fallback != null)
            {
                // With no usable camera data, pitch is reported as level.
                pitch = 0f;
                yaw = fallback.eulerAngles.y;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Clamps pitch to just under ±90 degrees and writes it, with the controller's opposite
        /// sign, to its fields. When both field writes do not succeed, it writes the transforms
        /// directly instead. Returns true if any write landed.
        /// </summary>
        public bool SetCameraAngles(float pitch, float yaw)
        {
            pitch = Mathf.Clamp(pitch, -89.9f, 89.9f);

            bool applied = false;
            object camera = CameraController;
            if (camera != null)
            {
                MemberInfo pitchMember = FindMember(camera, new[] { "rotationX", "pitch", "xRot", "rotX" });
                MemberInfo yawMember = FindMember(camera, new[] { "rotationY", "yaw", "yRot", "rotY" });
                if (pitchMember != null && yawMember != null)
                {
                    // See TryGetCameraAngles: CameraController stores pitch with the
                    // opposite upward sign from Transform.eulerAngles.x.
                    applied = SetMemberValue(camera, pitchMember, -pitch);
                    // The yaw write sits on the left of &&, so it runs even when the pitch write
                    // failed; applied is true only when both succeed.
                    applied = SetMemberValue(camera, yawMember, yaw) && applied;
                }
            }

            // Also reached when only one of the two field writes succeeded.
            if (!applied)
            {
                // Fall back to driving the camera component's own transform and the
                // player's facing directly.
                Transform cam;
                if (TryGetCameraTransform(out cam))
                {
                    // The camera gets pitch only, with roll and local yaw zeroed; the yaw is
                    // carried by the player's rotation below.
                    cam.localEulerAngles = new Vector3(pitch, 0f, 0f);
                    applied = true;
                }

                Transform player = PlayerTransform;
                if (player != null)
                {
                    player.rotation = Quaternion.Euler(0f, yaw, 0f);
                    applied = true;
                }
            }

            return applied;
        }

        // Direct write for playback: drives the camera component's own transform and
        // the player's facing without going through the controller's fields.
        public bool ApplyCameraTransform(float pitch, float yaw)
        {
            bool applied = false;

            Transform cam;
            if (TryGetCameraTransform(out cam))
            {
                // Pitch is clamped here because this path bypasses SetCameraAngles. Yaw is used
                // exactly as given.
                cam.localEulerAngles = new Vector3(Mathf.Clamp(pitch, -89.9f, 89.9f), 0f, 0f);
                applied = true;
            }

            Transform player = PlayerTransform;
            if (player != null)
            {
                player.rotation = Quaternion.Euler(0f, yaw, 0f);
                applied = true;
            }

            return applied;
        }

        /// <summary>
        /// Accepts either a Camera or a Transform stored under the candidate names; a Camera is
        /// replaced by its transform.
        /// </summary>
        public bool TryGetCameraTransform(out Transform transform)
        {
            transform = null;
            object camera = CameraController;
            if (camera == null)
            {
                return false;
            }

            object raw = GetMember(camera, new[] { "cam", "camera", "camTransform" });
            Camera camObject = raw as Camera;
            if (camObject != null)
            {
                transform = camObject.transform;
                return true;
            }

            transform = raw as Transform;
            return transform != null;
        }

        /// <summary>
        /// Maps Unity's 0..360 euler x to signed degrees, then clamps it: 350 becomes -10, 30 stays
        /// 30, and 275 becomes -85.
        /// </summary>
        private static float NormalizePitch(float eulerX)
        {
            float pitch = eulerX;
            if (pitch > 180f)
            {
                pitch -= 360f;
            }

            return Mathf.Clamp(pitch, -89.9f, 89.9f);
        }

        public int GunSlot
        {
            get
            {
                object gun = GunControl;
                // -1 when there is no GunControl or no readable value. The setter tries a shorter
                // candidate list and ignores whether the write succeeded.
                return gun == null ? -1 : ToInt(GetMember(gun, new[] { "currentSlotIndex", "currentSlot", "slot", "weaponIndex" }), -1);
            }

            set
            {
                object gun = GunControl;
                if (gun != null)
                {
                    SetMember(gun, new[] { "currentSlotIndex", "currentSlot", "slot" }, value);
                }
            }
        }

        public int GunVariation
        {
            get
            {
                object gun = GunControl;
                // -1 when unavailable. The setter writes the raw value it is given, while
                // SetGunVariation converts from a one-based number.
                return gun == null ? -1 : ToInt(GetMember(gun, new[] { "currentVariationIndex", "currentVariation", "variation", "currentVariant", "variant" }), -1);
            }

            set
            {
                object gun = GunControl;
                if (gun != null)
                {
                    SetMember(gun, new[] { "currentVariationIndex", "currentVariation", "currentVariant" }, value);
                }
            }
        }

        /// <summary>
        /// Tries each known one-parameter switch method on GunControl in the listed order. An int
        /// parameter receives the zero-based slot, so slot 1 becomes 0; any other parameter type
        /// receives the one-based number. An invocation that throws, for example because the
        /// argument type does not fit, moves on to the next name.
        /// </summary>
        public bool SwitchWeaponSlot(int oneBasedSlot)
        {
            object gun = GunControl;
            if (gun == null)
            {
                return false;
            }

            string[] methodNames = { "SwitchWeapon", "ChangeWeapon", "SetWeapon", "SwitchGun", "ChangeGun" };
            for (int i = 0; i < methodNames.Length; i++)
            {
                // FindMethod returns only the first one-parameter overload of each name, so other
                // one-parameter overloads of that name are not tried.
                MethodInfo method = FindMethod(gun.GetType(), methodNames[i], 1);
                if (method == null)
                {
                    continue;
                }

                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length != 1)
                {
                    continue;
                }

                try
                {
                    object argument = parameters[0].ParameterType == typeof(int)
                                          ? (object)(oneBasedSlot - 1)
                                          : oneBasedSlot;
                    method.Invoke(gun, new[] { argument });
                    return true;
                }
                catch
                {
                    // Try the next candidate signature.
                }
            }

            // With no usable method, the slot field is written directly as a zero-based index.
            GunSlot = oneBasedSlot - 1;
            return true;
        }

        public bool SetGunVariation(int oneBasedVariation)
        {
            object gun = GunControl;
            if (gun == null)
            {
                return false;
            }

            // Converts to zero-based and floors at 0: 3 writes 2, and 0 or a negative value writes
            // 0. Unlike the GunVariation setter, this tries all five candidate names.
            return SetMember(gun, new[] { "currentVariationIndex", "currentVariation", "variation", "currentVariant", "variant" }, Math.Max(0, oneBasedVariation - 1));
        }

        // Equips the given arm variant via the game's own FistControl.ForceArm.
        // ForceArm returns false when the arm is not available in the current loadout.
        public bool EquipFist(int variant)
        {
            object fists = FistControl;
            if (fists == null)
            {
                LastError = "FistControl not found (no player loaded?).";
                return false;
            }

            // FindMethod takes the first two-parameter ForceArm, and its signature is then checked
            // to be (int, bool); the second argument is always passed as false.
            MethodInfo method = FindMethod(fists.GetType(), "ForceArm", 2);
            ParameterInfo[] parameters = method == null ? null : method.GetParameters();
            if (parameters == null || parameters[0].ParameterType != typeof(int) || parameters[1].ParameterType != typeof(bool))
            {
                LastError = "FistControl.ForceArm(int, bool) not found in this game version.";
                return false;
            }

            try
            {
                object result = method.Invoke(fists, new object[] { variant, false });
                // Only an explicit false return is treated as a refusal; a void or non-bool result
                // counts as success.
                if (result is bool && !(bool)result)
                {
                    LastError = "that arm is not in the current loadout (not owned, or disabled in the arm settings).";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                LastError = "FistControl.ForceArm failed: " + UnwrapMessage(ex);
                return false;
            }
        }

        // Set when the PrefsManager lookup failed only because no instance exists yet.
        public bool PrefsManagerRetryable { get; private set; }

        /// <summary>
        /// Returns the live PrefsManager and caches it. The order is: the cached instance if still
        /// alive, the type via FindType, the static Instance of its MonoSingleton base, and then a
        /// search of all loaded objects restricted to scene instances. On failure, error explains
        /// why, and PrefsManagerRetryable is set whenever the type exists but no instance came
        /// back, thrown exceptions included.
        /// </summary>
        private object GetPrefsManager(out string error)
        {
            error = null;
            // Cleared on every call, so the flag always describes the latest lookup.
            PrefsManagerRetryable = false;
            if (IsAlive(_prefsManager))
            {
                return _prefsManager;
            }

            _prefsManager = null;

            if (_prefsManagerType == null)
            {
                _prefsManagerType = FindType("PrefsManager");
            }
            if (_prefsManagerType == null)
            {
                error = "PrefsManager type not found";
                return null;
            }

            string methodError = null;
            try
            {
                // Look up the MonoSingleton Instance property once.
                if (!_prefsInstancePropertyLooked)
                {
                    _prefsInstancePropertyLooked = true;
                    // Walks the base-class chain by name instead of calling FindType, so the
                    // closed MonoSingleton base of PrefsManager is found directly along with its
                    // Instance property; public and non-public properties are both accepted.
                    for (Type baseSearch = _prefsManagerType.BaseType; baseSearch != null; baseSearch = baseSearch.BaseType)
                    {
                        if (baseSearch.IsGenericType && baseSearch.Name == "MonoSingleton`1")
                        {
                            _prefsInstanceProperty = baseSearch.GetProperty(
                                "Instance",
                                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                            break;
                        }
                    }
                }

                if (_prefsInstanceProperty != null)
                {
                    object instance = _prefsInstanceProperty.GetValue(null, null);
                    if (IsAlive(instance))
                    {
                        _prefsManager = instance;
                    }
                }

                if (_prefsManager == null)
                {
                    // Resources.FindObjectsOfTypeAll also returns prefab assets; only a
                    // live scene object counts.
                    UnityEngine.Object[] all = Resources.FindObjectsOfTypeAll(_prefsManagerType);
                    // The first returned object that belongs to a loaded scene is taken.
                    for (int i = 0; all != null && i < all.Length; i++)
                    {
                        Component candidate = all[i] as Component;
                        if (candidate != null && candidate.gameObject.scene.IsValid())
                        {
                            _prefsManager = candidate;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                methodError = UnwrapMessage(ex);
                _prefsManager = null;
            }

            if (_prefsManager == null)
            {
                string scene;
                try
                {
                    // The scene name is used only in the error text; if it cannot be read, "?" is
                    // shown.
                    scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
                }
                catch
                {
                    scene = "?";
                }

                error = "PrefsManager instance not available yet (scene: "
                        + (string.IsNullOrEmpty(scene) ? "?" : scene) + ")"
                        + (methodError != null ? ": " + methodError : string.Empty);
                PrefsManagerRetryable = true;
            }

            return _prefsManager;
        }

        /// <summary>
        /// Returns PrefsManager's int "difficulty", with 0 as the default for an unset key. It
        /// returns -1 when the manager, a GetInt(string, int) or an int result is missing, or the
        /// call throws; LastError is set in every one of these cases except a non-int result.
        /// </summary>
        public int GetDifficulty()
        {
            try
            {
                string error;
                object prefs = GetPrefsManager(out error);
                if (prefs == null)
                {
                    LastError = error;
                    return -1;
                }

                MethodInfo method = FindMethod(prefs.GetType(), "GetInt", 2);
                ParameterInfo[] parameters = method == null ? null : method.GetParameters();
                if (parameters == null || parameters[0].ParameterType != typeof(string) || parameters[1].ParameterType != typeof(int))
                {
                    LastError = "PrefsManager.GetInt not found";
                    return -1;
                }

                object value = method.Invoke(prefs, new object[] { "difficulty", 0 });
                return value is int ? (int)value : -1;
            }
            catch (Exception ex)
            {
                LastError = "PrefsManager.GetInt failed: " + UnwrapMessage(ex);
                return -1;
            }
        }

        /// <summary>
        /// Writes "difficulty" through PrefsManager.SetInt(string, int); the value is passed on
        /// without a range check.
        /// </summary>
        public bool SetDifficulty(int difficulty)
        {
            try
            {
                string error;
                object prefs = GetPrefsManager(out error);
                if (prefs == null)
                {
                    LastError = error;
                    return false;
                }

                MethodInfo method = FindMethod(prefs.GetType(), "SetInt", 2);
                ParameterInfo[] parameters = method == null ? null : method.GetParameters();
                if (parameters == null || parameters[0].ParameterType != typeof(string) || parameters[1].ParameterType != typeof(int))
                {
                    LastError = "PrefsManager.SetInt not found";
                    return false;
                }

                method.Invoke(prefs, new object[] { "difficulty", difficulty });
                return true;
            }
            catch (Exception ex)
            {
                LastError = "PrefsManager.SetInt failed: " + UnwrapMessage(ex);
                return false;
            }
        }

        /// <summary>
        /// Returns the first public or non-public instance method with the given name and parameter
        /// count, in the order reflection lists them. Checking parameter types is left to callers.
        /// </summary>
        private static MethodInfo FindMethod(Type type, string name, int parameterCount)
        {
            MethodInfo[] methods = type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            for (int i = 0; i < methods.Length; i++)
            {
                if (methods[i].Name != name)
                {
                    continue;
                }

                if (methods[i].GetParameters().Length == parameterCount)
                {
                    return methods[i];
                }
            }

            return null;
        }

        public object GunSetter
        {
            get
            {
                // Resolved through the same ResolveSingleton caching; InvalidateScene clears this
                // slot.
                return ResolveSingleton(ref _gunSetter, _gunSetterType ?? (_gunSetterType = FindType("GunSetter")));
            }
        }

        // GameProgressSaver.CheckGear reports unlocks by name ("gun1alt", "arm0"...).
        // -1 means this game version does not expose it.
        private MethodInfo _checkGearMethod;
        /// <summary>
        /// PrefsManager.GetInt(string, int), looked up once on the first manager's type and then
        /// shared by loadout capture, arm checks and slot preview.
        /// </summary>
        private MethodInfo _prefsGetIntMethod;
        // LayerMaskDefaults.Get(LMD.Environment), for the slam ground test.
        private MethodInfo _layerMaskGet;
        /// <summary>
        /// Boxed LMD value parsed from the name "Environment", passed to LayerMaskDefaults.Get.
        /// </summary>
        private object _lmdEnvironment;
        /// <summary>
        /// Set on the first slam check so the mask lookup runs once; a failed lookup is not
        /// retried.
        /// </summary>
        private bool _layerMaskResolved;
        private Type _hookArmType;
        private object _hookArm;
        private Type _hookPointType;
        private Type _coinType;
        /// <summary>
        /// Makes the missing-gunReady warning log only once for the bridge's lifetime.
        /// </summary>
        private bool _shotgunReadyWarned;

        /// <summary>
        /// Calls the static GameProgressSaver.CheckGear(string), found through
        /// WeaponUnlock.FindGameType. The method is cached once found and searched for again on
        /// each call while missing. Exceptions thrown by CheckGear itself propagate to the caller.
        /// </summary>
        private int ReadGear(string key)
        {
            if (_checkGearMethod == null)
            {
                Type saver = WeaponUnlock.FindGameType("GameProgressSaver");
                if (saver != null)
                {
                    _checkGearMethod = saver.GetMethod(
                        "CheckGear", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic,
                        null, new[] { typeof(string) }, null);
                }
            }

            // -1 when the method is missing or its result does not convert to int.
            return _checkGearMethod == null ? -1 : ToInt(_checkGearMethod.Invoke(null, new object[] { key }), -1);
        }

        // PlayerLoadout holds the active loadout in its `loadout` field.
        private object FindPlayerLoadout()
        {
            try
            {
                Type loadoutType = FindType("PlayerLoadout");
                if (loadoutType == null)
                {
                    return null;
                }

                // FindObjectOfType only returns active objects, and the Unity null check then
                // turns a missing object into a plain null.
                UnityEngine.Object loadout = UnityEngine.Object.FindObjectOfType(loadoutType);
                return loadout == null ? null : (object)loadout;
            }
            catch
            {
                return null;
            }
        }

        // The in-game custom loadout: the owned weapons enabled in the PrefsManager
        // "weapon.*" choices (alt variants always count when owned), and the variant
        // codes of each loadout field, taken from the gun setter's forced loadout or,
        // without a gun setter, from PlayerLoadout. Captured as strings so seed files
        // stay editable.
        public bool TryCaptureLoadout(out List<string> weapons, out Dictionary<string, string> loadout)
        {
            weapons = null;
            loadout = null;

            try
            {
                // Fails early without a player.
                if (NewMovement == null)
                {
                    LastError = "No player loaded.";
                    return false;
                }

                string error;
                object prefs = GetPrefsManager(out error);
                if (prefs == null)
                {
                    LastError = error;
                    return false;
                }

                // GetInt is looked up once and reused; if it is absent, the capture fails instead
                // of treating every weapon as enabled.
                if (_prefsGetIntMethod == null)
                {
                    _prefsGetIntMethod = FindMethod(prefs.GetType(), "GetInt", 2);
                }
                if (_prefsGetIntMethod == null)
                {
                    LastError = "PrefsManager.GetInt not found";
                    return false;
                }

                List<string> enabled = new List<string>();
                // Walks each key in WeaponUnlock.GearKeys. A CheckGear result of 0 means not owned
                // and is skipped, while a result below 0 aborts the whole capture.
                for (int i = 0; i < WeaponUnlock.GearKeys.Length; i++)
                {
                    string short_ = WeaponUnlock.GearKeys[i];
                    int gear = ReadGear(short_);
                    if (gear < 0)
                    {
                        // Pretending no guns are owned would silently write garbage,
                        // so fail the capture outright.
                        LastError = "GameProgressSaver.CheckGear(string) not found in this game version.";
                        return false;
                    }

                    if (gear == 0)
                    {
                        continue;
                    }

                    // Keys ending in "alt" are kept whenever they are owned. Other keys are kept
                    // unless PrefsManager's "weapon.<key>" reads 0; an unset key defaults to 1,
                    // meaning enabled.
                    if (short_.EndsWith("alt", StringComparison.Ordinal)
                        || ToInt(_prefsGetIntMethod.Invoke(prefs, new object[] { "weapon." + short_, 1 }), 1) != 0)
                    {
                        enabled.Add(short_);
                    }
                }

                // Variant codes come from the gun setter's forcedLoadout when a setter exists, and
                // otherwise from PlayerLoadout.loadout; with neither, every group reads as option
                // 0.
                object setter = GunSetter;
                object forced;
                if (setter != null)
                {
                    forced = GetMember(setter, new[] { "forcedLoadout" });
                }
                else
                {
                    object playerLoadout = FindPlayerLoadout();
                    forced = playerLoadout == null ? null : GetMember(playerLoadout, new[] { "loadout" });
                }

                Dictionary<string, string> codes = new Dictionary<string, string>(StringComparer.Ordinal);
                for (int i = 0; i < WeaponUnlock.LoadoutFields.Length; i++)
                {
                    string field = WeaponUnlock.LoadoutFields[i];
                    object group = forced == null ? null : GetMember(forced, new[] { field });

                    // Builds one character per VariantMembers entry, in blue, red, green order,
                    // each converted by WeaponUnlock.OptionToChar; a missing group or member
                    // converts option 0.
                    char[] code = new char[3];
                    for (int c = 0; c < code.Length; c++)
                    {
                        object option = group == null ? null : GetMember(group, new[] { VariantMembers[c] });
                        code[c] = WeaponUnlock.OptionToChar(ToInt(option, 0));
                    }

                    codes[field] = new string(code);
                }

                // The outputs are assigned only at the end, so every failure path leaves both
                // null.
                weapons = enabled;
                loadout = codes;
                return true;
            }
            catch (Exception ex)
            {
                LastError = "Loadout capture failed: " + UnwrapMessage(ex);
                weapons = null;
                loadout = null;
                return false;
            }
        }

        // Writes a captured loadout into every known holder of the forced loadout:
        // the gun setter's (created when missing), FistControl's and PlayerLoadout's.
        public bool ApplyLoadout(Dictionary<string, string> loadout)
        {
            // A null or empty loadout is treated as nothing to apply and reports success without
            // needing a player.
            if (loadout == null || loadout.Count == 0)
            {
                return true;
            }

            object setter = GunSetter;
            if (setter == null)
            {
                LastError = "No player loaded.";
                return false;
            }

            try
            {
                List<object> holders = new List<object>();

                // When the setter has no forcedLoadout, one is built with its groups and assigned
                // first. The holders list collects each distinct loadout object that will be
                // written into.
                object forced = GetMember(setter, new[] { "forcedLoadout" });
                if (forced == null)
                {
                    forced = CreateForcedLoadout();
                    if (forced == null)
                    {
                        LastError = "ForcedLoadout could not be created in this game version.";
                        return false;
                    }

                    SetMember(setter, new[] { "forcedLoadout" }, forced);
                }

                holders.Add(forced);

                object fists = FistControl;
                if (fists != null)
                {
                    // A FistControl without a forcedLoadout is given the setter's object, so both
                    // share one instance; a different existing object is written separately.
                    object fistsLoadout = GetMember(fists, new[] { "forcedLoadout" });
                    if (fistsLoadout == null)
                    {
                        SetMember(fists, new[] { "forcedLoadout" }, forced);
                    }
                    else if (!ContainsReference(holders, fistsLoadout))
                    {
                        holders.Add(fistsLoadout);
                    }
                }

                object playerLoadout = FindPlayerLoadout();
                object arm = playerLoadout == null ? null : GetMember(playerLoadout, new[] { "loadout" });
                // ContainsReference compares by reference, so an object that several holders point
                // at is written only once.
                if (arm != null && !ContainsReference(holders, arm))
                {
                    holders.Add(arm);
                }

                // Every entry goes to every holder. Entries whose field or code is unusable are
                // skipped inside WriteVariantCode without failing the call.
                for (int h = 0; h < holders.Count; h++)
                {
                    foreach (KeyValuePair<string, string> entry in loadout)
                    {
                        WriteVariantCode(holders[h], entry.Key, entry.Value);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                LastError = "Applying the loadout failed: " + UnwrapMessage(ex);
                return false;
            }
        }

        /// <summary>
        /// Reference equality through object ==, so any Equals override on the loadout type is
        /// ignored.
        /// </summary>
        private static bool ContainsReference(List<object> list, object value)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] == value)
                {
                    return true;
                }
            }

            return false;
        }

        // The nested loadout groups have to exist before variant choices can be
        // written into them.
        private object CreateForcedLoadout()
        {
            Type type = FindType("ForcedLoadout");
            if (type == null)
            {
                return null;
            }

            // Requires a parameterless constructor; otherwise Activator throws and ApplyLoadout's
            // catch reports the message.
            object forced = Activator.CreateInstance(type);
            FieldInfo[] fields = type.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            for (int i = 0; i < fields.Length; i++)
            {
                Type fieldType = fields[i].FieldType;
                // Only class-typed fields with a public parameterless constructor are filled, so
                // strings, arrays and value-type fields keep their defaults.
                if (fieldType.IsClass && fieldType.GetConstructor(Type.EmptyTypes) != null)
                {
                    fields[i].SetValue(forced, Activator.CreateInstance(fieldType));
                }
            }

            return forced;
        }

        /// <summary>
        /// Writes one three-character code into forced.&lt;field&gt;. A code of any other length,
        /// an unknown field, or a null group whose field type cannot be constructed leaves the
        /// object untouched; a null group behind a property is never created.
        /// </summary>
        private void WriteVariantCode(object forced, string field, string code)
        {
            if (forced == null || string.IsNullOrEmpty(code) || code.Length != VariantMembers.Length)
            {
                return;
            }

            MemberInfo fieldMember = FindMember(forced.GetType(), field);
            if (fieldMember == null)
            {
                return;
            }

            object group = GetMemberValue(forced, fieldMember);
            if (group == null)
            {
                FieldInfo groupField = fieldMember as FieldInfo;
                if (groupField == null || groupField.FieldType.GetConstructor(Type.EmptyTypes) == null)
                {
                    return;
                }

                // The new group is stored back before its members are written, so the writes below
                // land in the object the loadout holds.
                group = Activator.CreateInstance(groupField.FieldType);
                SetMemberValue(forced, fieldMember, group);
            }

            for (int c = 0; c < VariantMembers.Length; c++)
            {
                int option;
                // A character that does not parse leaves that one member unchanged, while the
                // other characters are still written.
                if (WeaponUnlock.TryOptionFromChar(code[c], out option))
                {
                    SetMember(group, new[] { VariantMembers[c] }, option);
                }
            }
        }

        // Makes the gun setter rebuild the weapon slots through GunSetter.ResetWeapons,
        // then refreshes the arms.
        public bool ResetWeaponSlots()
        {
            object setter = GunSetter;
            if (setter == null)
            {
                LastError = "No player loaded.";
                return false;
            }

            try
            {
                MethodInfo method = FindMethod(setter.GetType(), "ResetWeapons", 1);
                ParameterInfo[] parameters = method == null ? null : method.GetParameters();
                if (parameters == null || parameters[0].ParameterType != typeof(bool))
                {
                    LastError = "GunSetter.ResetWeapons(bool) not found in this game version.";
                    return false;
                }

                // ResetWeapons is called with true as its single bool argument.
                method.Invoke(setter, new object[] { true });
            }
            catch (Exception ex)
            {
                LastError = "GunSetter.ResetWeapons failed: " + UnwrapMessage(ex);
                return false;
            }

            // Runs only after a successful ResetWeapons. Its own failures are logged and do not
            // change this method's result.
            RefreshArms();
            return true;
        }

        // Respawns the arms through FistControl.ResetFists when the spawned set differs
        // from the one the current loadout calls for.
        private void RefreshArms()
        {
            object fists = FistControl;
            if (fists == null)
            {
                return;
            }

            MethodInfo method = FindMethod(fists.GetType(), "ResetFists", 0);
            if (method == null)
            {
                return;
            }

            try
            {
                // Both lists must be readable; if either is null the arms are left as they are.
                List<int> spawned = ReadSpawnedArmNumbers(fists);
                List<int> wanted = WantedArmNumbers(fists);
                if (spawned == null || wanted == null)
                {
                    return;
                }

                // Both sets are logged on every refresh, even when no respawn follows.
                _plugin.LogInfo("Arms: spawned [" + string.Join(",", spawned.ToArray()) + "], wanted [" + string.Join(",", wanted.ToArray()) + "].");

                // The comparison is positional, so the same arms listed in a different order count
                // as different and lead to a respawn.
                if (SameArmNumbers(spawned, wanted))
                {
                    return;
                }

                // ResetFists destroys the current arm before loading the replacement.
                // If the prefab resource is missing, every arm disappears instead of
                // merely failing to switch; in that case the previous arms are safer.
                if (!ArmPrefabsLoaded(fists, wanted))
                {
                    _plugin.LogWarning("Arms left as they are: an arm prefab the game would spawn could not be loaded, and ResetFists would destroy the current arms first.");
                    return;
                }

                method.Invoke(fists, null);
            }
            catch (Exception ex)
            {
                _plugin.LogWarning("FistControl.ResetFists failed: " + UnwrapMessage(ex));
            }
        }

        // Spawned arm numbers (spawnedArmNums: 0 blue, 1 red, 3 gold).
        private List<int> ReadSpawnedArmNumbers(object fists)
        {
            try
            {
                // spawnedArmNums is read as any enumerable; an entry that is not numeric becomes
                // -1.
                System.Collections.IEnumerable list = GetMember(fists, new[] { "spawnedArmNums" })
                    as System.Collections.IEnumerable;
                if (list == null)
                {
                    return null;
                }

                List<int> numbers = new List<int>(4);
                foreach (object entry in list)
                {
                    numbers.Add(ToInt(entry, -1));
                }

                return numbers;
            }
            catch (Exception ex)
            {
                LastError = "Spawned arms could not be read: " + UnwrapMessage(ex);
                return null;
            }
        }

        // The arm set for the current loadout, preferences and ownership: blue (0)
        // per weapon.arm0 or the loadout's blue variant, red (1) per the loadout or
        // when weapon.arm1 is enabled and owned, gold (3) when weapon.arm3 is enabled
        // and owned.
        private List<int> WantedArmNumbers(object fists)
        {
            try
            {
                // The arm group of FistControl's forcedLoadout drives the choice; with no loadout
                // both variants read 0. Example: blueVariant 0, redVariant 2, weapon.arm0 1,
                // weapon.arm3 1 and arm3 owned gives [0, 3]. Blue comes from the preference, red
                // is suppressed by variant 2, and gold comes from preference plus ownership.
                object loadout = GetMember(fists, new[] { "forcedLoadout" });
                int rightVariant = loadout == null ? 0 : ReadArmVariant(loadout, "blueVariant");
                int leftVariant = loadout == null ? 0 : ReadArmVariant(loadout, "redVariant");

                List<int> numbers = new List<int>(3);
                if ((ReadWeaponPref("arm0") == 1 && (loadout == null || rightVariant == 0)) || rightVariant == 1)
                {
                    numbers.Add(0);
                }
                if (loadout != null && leftVariant == 1)
                {
                    numbers.Add(1);
                }
                else if ((loadout == null || leftVariant != 2)
                         && ReadWeaponPref("arm1") == 1 && ReadGear("arm1") == 1)
                {
                    numbers.Add(1);
                }
                // ReadWeaponPref and ReadGear return -1 on failure, which never equals 1, so an
                // unreadable preference or ownership leaves that arm out.
                if (ReadWeaponPref("arm3") == 1 && ReadGear("arm3") == 1)
                {
                    numbers.Add(3);
                }

                return numbers;
            }
            catch (Exception ex)
            {
                LastError = "Arm set could not be read: " + UnwrapMessage(ex);
                return null;
            }
        }

        /// <summary>
        /// Reads forced.arm.&lt;variantName&gt;; any missing link in that chain gives 0.
        /// </summary>
        private int ReadArmVariant(object forced, string variantName)
        {
            object arm = GetMember(forced, new[] { "arm" });
            return ToInt(arm == null ? null : GetMember(arm, new[] { variantName }), 0);
        }

        /// <summary>
        /// Reads weapon.&lt;key&gt; from PrefsManager with a default of 1. Returns -1 when the
        /// manager or GetInt is unavailable, or when the call throws.
        /// </summary>
        private int ReadWeaponPref(string key)
        {
            try
            {
                string error;
                object prefs = GetPrefsManager(out error);
                if (prefs == null)
                {
                    return -1;
                }

                if (_prefsGetIntMethod == null)
                {
                    _prefsGetIntMethod = FindMethod(prefs.GetType(), "GetInt", 2);
                }
                if (_prefsGetIntMethod == null)
                {
                    return -1;
                }

                return ToInt(_prefsGetIntMethod.Invoke(prefs, new object[] { "weapon." + key, 1 }), -1);
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Element-by-element equality; a null list never compares equal, not even to another null.
        /// </summary>
        private static bool SameArmNumbers(List<int> left, List<int> right)
        {
            if (left == null || right == null || left.Count != right.Count)
            {
                return false;
            }

            for (int i = 0; i < left.Count; i++)
            {
                if (left[i] != right[i])
                {
                    return false;
                }
            }

            return true;
        }

        // True when every arm prefab of the wanted set can be loaded through
        // AssetHelper.LoadPrefab.
        private bool ArmPrefabsLoaded(object fists, List<int> wanted)
        {
            if (wanted == null)
            {
                return false;
            }
            for (int i = 0; i < wanted.Count; i++)
            {
                // Maps 0 to blueArm, 1 to redArm and every other number to goldArm. An empty
                // wanted list skips the loop and passes, so ResetFists still runs for it.
                string field = wanted[i] == 0 ? "blueArm" : (wanted[i] == 1 ? "redArm" : "goldArm");
                object reference = GetMember(fists, new[] { field });
                if (reference == null)
                {
                    return false;
                }

                if (LoadArmPrefab(reference) == null)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Calls the first static AssetHelper.LoadPrefab overload whose single parameter accepts
        /// the reference's runtime type. The result counts only if it is a live Unity object.
        /// Returns null when the helper or a matching overload is missing, or when the load throws.
        /// </summary>
        private object LoadArmPrefab(object reference)
        {
            try
            {
                Type helper = WeaponUnlock.FindGameType("AssetHelper");
                if (helper == null)
                {
                    return null;
                }

                MethodInfo[] methods = helper.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                for (int m = 0; m < methods.Length; m++)
                {
                    if (methods[m].Name != "LoadPrefab")
                    {
                        continue;
                    }

                    ParameterInfo[] parameters = methods[m].GetParameters();
                    if (parameters.Length != 1 || !parameters[0].ParameterType.IsInstanceOfType(reference))
                    {
                        continue;
                    }

                    object prefab = methods[m].Invoke(null, new[] { reference });
                    return prefab as UnityEngine.Object != null ? prefab : null;
                }
            }
            catch (Exception ex)
            {
                LastError = "Arm prefab load failed: " + UnwrapMessage(ex);
            }

            return null;
        }

        public object InputSource
        {
            get
            {
                object im = InputManager;
                if (im == null)
                {
                    return null;
                }

                // First existing candidate on InputManager; null when either the manager or every
                // member is missing.
                return GetMember(im, new[] { "InputSource", "inputSource", "inputs", "Inputs" });
            }
        }

        public Dictionary<string, KeyCode> InputBindings
        {
            get
            {
                object im = InputManager;
                if (im == null)
                {
                    return null;
                }

                // The as cast gives null for any value that is not exactly a string-to-KeyCode
                // Dictionary.
                return GetMember(im, new[] { "inputsDictionary", "inputDictionary", "bindings", "InputsDictionary" }) as Dictionary<string, KeyCode>;
            }
        }

        public object GetActionState(string actionName)
        {
            if (string.IsNullOrEmpty(actionName))
            {
                return null;
            }

            object input = InputSource;
            if (input == null)
            {
                return null;
            }

            // The action name is used directly as a member name on the input source, for example
            // "Jump"; like every other lookup, it is cached per input type.
            MemberInfo member = FindMember(input.GetType(), actionName);
            return member == null ? null : GetMemberValue(input, member);
        }

        public bool IsGamePaused()
        {
            object options = OptionsManager;
            if (options == null)
            {
                return false;
            }

            // When OptionsManager or its flag cannot be found, the game is reported as not paused.
            return ToBool(GetMember(options, new[] { "paused", "isPaused", "Paused" }), false);
        }

        public bool TryGetHealth(out float health, out float hardDamage)
        {
            health = 0f;
            hardDamage = 0f;

            object movement = NewMovement;
            if (movement == null)
            {
                return false;
            }

            // Health is required; hard damage is optional and reads 0 when absent.
            object rawHealth = GetMember(movement, new[] { "hp", "health", "currentHealth", "hitPoints" });
            object rawAntiHp = GetMember(movement, new[] { "antiHp", "antiHP", "hardDamage", "antiHealth" });
            if (rawHealth == null)
            {
                return false;
            }

            health = ToFloat(rawHealth, 0f);
            hardDamage = ToFloat(rawAntiHp, 0f);
            return true;
        }

        public bool TryGetStamina(out float stamina)
        {
            stamina = 0f;

            object movement = NewMovement;
            if (movement == null)
            {
                return false;
            }

            // boostCharge is tried first, so whenever it exists, that is the value reported as
            // stamina.
            object raw = GetMember(movement, new[] { "boostCharge", "stamina", "staminaMeter", "staminaPoints", "stam" });
            if (raw == null)
            {
                return false;
            }

            stamina = ToFloat(raw, 0f);
            return true;
        }

        // Player hitbox relative to the player's position. Prefers the game's
        // playerCollider; falls back to the union of the enabled colliders on the
        // player and its children, using triggers only when no solid collider is found.
        public bool TryGetPlayerHitboxBounds(out Vector3 center, out Vector3 size)
        {
            center = Vector3.zero;
            size = Vector3.zero;

            Component movement = NewMovement as Component;
            if (movement == null)
            {
                return false;
            }

            Vector3 pivot = movement.transform.position;

            Collider playerCollider = GetMember(movement, new[] { "playerCollider" }) as Collider;
            // The game's collider is used only while it is enabled and active; its world-space
            // bounds become an offset from the player's pivot. A zero-sized box here returns false
            // without trying the fallback.
            if (playerCollider != null && playerCollider.enabled
                && playerCollider.gameObject.activeInHierarchy)
            {
                Bounds bounds = playerCollider.bounds;
                center = bounds.center - pivot;
                size = bounds.size;
                return size.x > 0f && size.y > 0f && size.z > 0f;
            }

            Collider[] colliders;
            try
            {
                // Inactive children are included here, and the enabled and activeInHierarchy
                // checks below then filter them out.
                colliders = movement.GetComponentsInChildren<Collider>(true);
            }
            catch
            {
                return false;
            }

            bool encapsulated = false;
            Bounds union = new Bounds(Vector3.zero, Vector3.zero);
            // The loop stops after the first pass that collects anything, so trigger bounds are
            // never mixed into a union of solid colliders.
            for (int pass = 0; pass < 2 && !encapsulated; pass++)
            {
                bool allowTriggers = pass == 1;
                for (int i = 0; i < colliders.Length; i++)
                {
                    Collider collider = colliders[i];
                    if (collider == null || !collider.enabled
                        || !collider.gameObject.activeInHierarchy)
                    {
                        continue;
                    }

                    if (!allowTriggers && collider.isTrigger)
                    {
                        continue;
                    }

                    if (!encapsulated)
                    {
                        // The first collider seeds the union, because starting from the default
                        // Bounds at the origin would stretch the box out to (0, 0, 0).
                        union = collider.bounds;
                        encapsulated = true;
                    }
                    else
                    {
                        union.Encapsulate(collider.bounds);
                    }
                }
            }

            if (!encapsulated)
            {
                return false;
            }

            // Example: a 1×2×1 union centred at (10, 1, 5) for a player at (10, 0, 5) gives center
            // (0, 1, 0) and size (1, 2, 1). Both are measured along world axes and do not rotate
            // with the player.
            center = union.center - pivot;
            size = union.size;
            return size.x > 0f && size.y > 0f && size.z > 0f;
        }

        public bool TryGetMovementState(out bool onGround, out bool sliding, out bool dashing, out bool jumping)
        {
            // Returns true whenever NewMovement exists, even if some flags could not be read;
            // those flags report false. dashing is read from the boost member.
            onGround = sliding = dashing = jumping = false;

            object movement = NewMovement;
            if (movement == null)
            {
                return false;
            }

            object gc = GetMember(movement, new[] { "gc" });
            if (gc != null)
            {
                onGround = ToBool(GetMember(gc, new[] { "onGround" }), false);
            }

            sliding = ToBool(GetMember(movement, new[] { "sliding" }), false);
            dashing = ToBool(GetMember(movement, new[] { "boost" }), false);
            jumping = ToBool(GetMember(movement, new[] { "jumping" }), false);
            return true;
        }

        // NewMovement's jumpCooldown and boostCharge (dash stamina).
        public bool TryGetAutofuncState(out bool jumpCooldown, out float boostCharge)
        {
            // With the members missing, this reports no jump cooldown and no charge, but still
            // returns true while a player exists.
            jumpCooldown = false;
            boostCharge = 0f;

            object movement = NewMovement;
            if (movement == null)
            {
                return false;
            }

            jumpCooldown = ToBool(GetMember(movement, new[] { "jumpCooldown" }), false);
            boostCharge = ToFloat(GetMember(movement, new[] { "boostCharge" }), 0f);
            return true;
        }

        /// <summary>
        /// A false return means readiness could not be determined; true with ready false means a
        /// slam is known to be unavailable.
        /// </summary>
        public bool TryGetSlamReady(out bool ready)
        {
            ready = false;

            Component movement = NewMovement as Component;
            if (movement == null)
            {
                return false;
            }

            Component gc = GetMember(movement, new[] { "gc" }) as Component;
            if (gc == null)
            {
                return false;
            }

            // On the ground or already falling heavily: no slam.
            if (ToBool(GetMember(gc, new[] { "onGround" }), true)
                || ToBool(GetMember(gc, new[] { "heavyFall" }), true))
            {
                // Missing onGround or heavyFall members default to true here, which counts as not
                // ready.
                return true;
            }

            // Missing members again fall on the not-ready side: fallTime reads 0 and slamCooldown
            // reads 1. Only more than half a second of falling with a cooldown of exactly 0
            // continues to the ground test.
            if (ToFloat(GetMember(movement, new[] { "fallTime" }), 0f) <= 0.5f
                || ToFloat(GetMember(movement, new[] { "slamCooldown" }), 1f) != 0f)
            {
                return true;
            }

            // Environment within 3 units below the player blocks the slam.
            int mask;
            // LayerMaskDefaults.Get(LMD) and the parsed Environment value are resolved once and
            // then reused on every call.
            if (!_layerMaskResolved)
            {
                _layerMaskResolved = true;
                Type lmdGet = FindType("LayerMaskDefaults");
                Type lmdEnum = FindType("LMD");
                if (lmdGet != null && lmdEnum != null)
                {
                    _layerMaskGet = lmdGet.GetMethod(
                        "Get", BindingFlags.Public | BindingFlags.Static, null,
                        new[] { lmdEnum }, null);
                    try
                    {
                        _lmdEnvironment = Enum.Parse(lmdEnum, "Environment");
                    }
                    catch
                    {
                        _lmdEnvironment = null;
                    }
                }
            }

            // A mask of 0 means the environment layers are unknown, and the method gives up
            // instead of casting against no layers.
            mask = 0;
            if (_layerMaskGet != null && _lmdEnvironment != null)
            {
                try
                {
                    object value = _layerMaskGet.Invoke(null, new[] { _lmdEnvironment });
                    if (value is LayerMask)
                    {
                        mask = ((LayerMask)value).value;
                    }
                }
                catch
                {
                    mask = 0;
                }
            }

            if (mask == 0)
            {
                return false;
            }

            Vector3 up = movement.transform.up;
            // The ray starts one unit above the gc component's position along the player's up and
            // runs three units back along -up, ending two units below that position. Triggers are
            // ignored, and any environment hit makes ready false.
            ready = !Physics.Raycast(
                gc.transform.position + up, -up, 3f, mask, QueryTriggerInteraction.Ignore);
            return true;
        }

        public bool TryGetSlamming(out bool slamming)
        {
            slamming = false;

            object movement = NewMovement;
            if (movement == null)
            {
                return false;
            }

            // heavyFall is read from gc first and from NewMovement when gc lacks it; false is
            // returned when neither has it.
            object gc = GetMember(movement, new[] { "gc" });
            if (gc == null)
            {
                return false;
            }

            object heavyFall = GetMember(gc, new[] { "heavyFall" })
                               ?? GetMember(movement, new[] { "heavyFall" });
            if (heavyFall == null)
            {
                return false;
            }

            slamming = ToBool(heavyFall, false);
            return true;
        }

        // Union of NewMovement.wcGroup.instances touching flags, for the walljump nudge.
        public bool TryGetTouchingWall(out bool onWall)
        {
            onWall = false;

            object movement = NewMovement;
            if (movement == null)
            {
                return false;
            }

            object group = GetMember(movement, new[] { "wcGroup" });
            if (group == null)
            {
                return false;
            }

            System.Collections.IEnumerable instances = GetMember(
                group, new[] { "instances", "checks", "walls" }) as System.Collections.IEnumerable;
            if (instances == null)
            {
                return false;
            }

            // any records whether at least one component entry was seen, so a group holding none
            // returns false. The first check whose onWall reads true ends the loop.
            bool any = false;
            foreach (object entry in instances)
            {
                Component check = entry as Component;
                if (check == null)
                {
                    continue;
                }

                any = true;
                if (ToBool(GetMember(check, new[] { "onWall" }), false))
                {
                    onWall = true;
                    break;
                }
            }

            return any;
        }

        // Hook availability for the hook-shot nudge, read from HookArm's own state.
        public bool TryGetHookReady(out bool ready)
        {
            ready = false;

            // HookArm has its own ResolveSingleton slot, which InvalidateScene leaves alone;
            // IsAlive still drops it once it is destroyed.
            object hook = ResolveSingleton(ref _hookArm,
                                           _hookArmType ?? (_hookArmType = FindType("HookArm")));
            if (hook == null)
            {
                return false;
            }

            // Missing members default to the blocking value: not equipped, state -1, returning,
            // cooldown 1. ready is therefore false unless every member is present and allows the
            // shot.
            bool equipped = ToBool(GetMember(hook, new[] { "equipped" }), false);
            int state = ToInt(GetMember(hook, new[] { "state" }), -1);
            bool returning = ToBool(GetMember(hook, new[] { "returning" }), true);
            float cooldown = ToFloat(GetMember(hook, new[] { "cooldown" }), 1f);

            ready = equipped && state == 0 && !returning && cooldown <= 0f;
            return true;
        }

        // The nearest active coin that has not been shot yet.
        public bool TryFindNearestCoin(Vector3 origin, out Vector3 point)
        {
            point = Vector3.zero;
            Type type = _coinType ?? (_coinType = FindType("Coin"));
            if (type == null)
            {
                return false;
            }

            UnityEngine.Object[] found;
            try
            {
                // Passing false excludes inactive objects. Distances are compared squared, which
                // keeps the same order without square roots.
                found = UnityEngine.Object.FindObjectsOfType(type, false);
            }
            catch
            {
                return false;
            }

            float best = float.MaxValue;
            bool any = false;
            for (int i = 0; i < found.Length; i++)
            {
                Component coin = found[i] as Component;
                // A coin without a shot member counts as not shot.
                if (coin == null || !coin.gameObject.activeInHierarchy
                    || ToBool(GetMember(coin, new[] { "shot" }), false))
                {
                    continue;
                }

                Vector3 pos = coin.transform.position;
                float dist = (pos - origin).sqrMagnitude;
                if (dist < best)
                {
                    best = dist;
                    point = pos;
                    any = true;
                }
            }

            return any;
        }

        // The projectile with the preferred instance id when it still exists, otherwise
        // the nearest active one of that type (shot coins are skipped).
        public bool TryFindProjectile(string typeName, int preferredId, Vector3 origin, out Vector3 point, out int instanceId)
        {
            point = Vector3.zero;
            instanceId = 0;
            Type type = FindType(typeName);
            if (type == null)
            {
                return false;
            }

            UnityEngine.Object[] found;
            try
            {
                found = UnityEngine.Object.FindObjectsOfType(type, false);
            }
            catch
            {
                return false;
            }

            float best = float.MaxValue;
            bool any = false;
            for (int i = 0; i < found.Length; i++)
            {
                Component projectile = found[i] as Component;
                if (projectile == null || !projectile.gameObject.activeInHierarchy)
                {
                    continue;
                }

                // Ids here are the component's instance ids, not its GameObject's, so preferredId
                // must come from this method or from TryFindNearestAimLockProjectile to match.
                int id = projectile.GetInstanceID();
                Vector3 pos = projectile.transform.position;
                // A preferredId of 0 disables the preference. A match returns at once, before the
                // shot-coin test, so a tracked coin stays selected even after it is shot.
                if (preferredId != 0 && id == preferredId)
                {
                    point = pos;
                    instanceId = id;
                    return true;
                }

                // Shot coins are skipped only when the request is for the "Coin" type; other
                // projectile types have no shot test.
                if (string.Equals(typeName, "Coin", StringComparison.Ordinal)
                    && ToBool(GetMember(projectile, new[] { "shot" }), false))
                {
                    continue;
                }

                float dist = (pos - origin).sqrMagnitude;
                if (dist < best)
                {
                    best = dist;
                    point = pos;
                    instanceId = id;
                    any = true;
                }
            }

            return any;
        }

        public bool TryFindNearestAimLockProjectile(Vector3 origin, out string typeName, out int instanceId, out Vector3 point)
        {
            typeName = string.Empty;
            instanceId = 0;
            point = Vector3.zero;

            float best = float.MaxValue;
            bool any = false;
            // Takes each type's nearest candidate and keeps the closest overall; because the
            // comparison is strict, a tie keeps the type listed first. When nothing is found,
            // typeName stays empty and the id stays 0.
            for (int i = 0; i < AimLockProjectileTypes.Length; i++)
            {
                Vector3 candidate;
                int candidateId;
                if (!TryFindProjectile(AimLockProjectileTypes[i], 0, origin, out candidate, out candidateId))
                {
                    continue;
                }

                float dist = (candidate - origin).sqrMagnitude;
                if (dist < best)
                {
                    best = dist;
                    typeName = AimLockProjectileTypes[i];
                    instanceId = candidateId;
                    point = candidate;
                    any = true;
                }
            }

            return any;
        }

        public int CollectCoins(List<CoinInfo> into)
        {
            if (into == null)
            {
                return 0;
            }

            // into is cleared first, so it holds only this call's coins, and the return value is
            // its new count. Shot coins are included.
            into.Clear();
            Type type = _coinType ?? (_coinType = FindType("Coin"));
            if (type == null)
            {
                return 0;
            }

            UnityEngine.Object[] found;
            try
            {
                found = UnityEngine.Object.FindObjectsOfType(type, false);
            }
            catch
            {
                return 0;
            }

            for (int i = 0; i < found.Length; i++)
            {
                Component coin = found[i] as Component;
                if (coin == null || !coin.gameObject.activeInHierarchy)
                {
                    continue;
                }

                CoinInfo info = new CoinInfo();
                info.Component = coin;
                // Id is the coin GameObject's instance id, unlike the component ids
                // TryFindProjectile returns.
                info.Id = coin.gameObject.GetInstanceID();
                info.Name = coin.gameObject.name;
                info.Position = coin.transform.position;
                info.Shot = ToBool(GetMember(coin, new[] { "shot", "wasShot", "hasBeenShot" }), false);
                info.ShotByEnemy = ToBool(GetMember(coin, new[] { "shotByEnemy", "wasShotByEnemy" }), false);
                // Missing members default to a power of 1 and 0 ricochets.
                info.Power = ToFloat(GetMember(coin, new[] { "power" }), 1f);
                info.Ricochets = ToInt(GetMember(coin, new[] { "ricochets", "ricochet", "bounceCount" }), 0);

                Vector3 target;
                if (TryGetCoinTarget(coin, out target))
                {
                    info.TargetPoint = target;
                    info.HasTargetPoint = true;
                }

                into.Add(info);
            }

            return into.Count;
        }

        /// <summary>
        /// Accepts a Transform, any Component, or an object with a Vector3 position member under
        /// the candidate names; anything else returns false.
        /// </summary>
        public bool TryGetCoinTarget(Component coin, out Vector3 point)
        {
            point = Vector3.zero;
            object raw = GetMember(coin, new[] { "target", "customTarget", "targetEnemy", "lockedTarget" });
            if (raw == null)
            {
                return false;
            }

            Transform target = raw as Transform;
            if (target == null)
            {
                Component targetComponent = raw as Component;
                if (targetComponent != null)
                {
                    target = targetComponent.transform;
                }
            }

            if (target != null)
            {
                point = target.position;
                return true;
            }

            // A value under these names that is not a Vector3 does not count.
            object position = GetMember(raw, new[] { "position", "targetPosition", "pos" });
            if (position is Vector3)
            {
                point = (Vector3)position;
                return true;
            }

            return false;
        }

        // Rigidbody drag of a live coin, or of the revolver's coin prefab when none exists.
        public bool TryGetCoinDrag(out float drag)
        {
            drag = 0f;
            Type coinType = _coinType ?? (_coinType = FindType("Coin"));
            if (coinType == null)
            {
                return false;
            }

            UnityEngine.Object[] coins;
            try
            {
                // Passing true includes inactive coins; the first coin with a Rigidbody supplies
                // the drag.
                coins = UnityEngine.Object.FindObjectsOfType(coinType, true);
            }
            catch
            {
                return false;
            }

            for (int i = 0; i < coins.Length; i++)
            {
                Component coin = coins[i] as Component;
                if (coin == null)
                {
                    continue;
                }

                Rigidbody rb = coin.GetComponent<Rigidbody>();
                if (rb == null)
                {
                    continue;
                }

                drag = rb.drag;
                return true;
            }

            // With no coin in the scene, each Revolver's coin prefab is tried, whether it is
            // stored as a GameObject or as a component on one.
            Type revolverType = FindType("Revolver");
            if (revolverType != null)
            {
                UnityEngine.Object[] revolvers;
                try
                {
                    revolvers = UnityEngine.Object.FindObjectsOfType(revolverType, true);
                }
                catch
                {
                    revolvers = null;
                }

                if (revolvers != null)
                {
                    for (int i = 0; i < revolvers.Length; i++)
                    {
                        object prefab = GetMember(revolvers[i], new[] { "coin", "coinPrefab" });
                        GameObject coinObject = prefab as GameObject;
                        if (coinObject == null)
                        {
                            Component prefabComponent = prefab as Component;
                            if (prefabComponent != null)
                            {
                                coinObject = prefabComponent.gameObject;
                            }
                        }

                        if (coinObject == null)
                        {
                            continue;
                        }

                        Rigidbody rb = coinObject.GetComponent<Rigidbody>();
                        if (rb != null)
                        {
                            drag = rb.drag;
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        // Velocity a thrown coin inherits: the ridden rocket's when riding one,
        // otherwise the player's.
        public bool TryGetCoinInheritedVelocity(out Vector3 velocity)
        {
            // velocity is always assigned: by the rocket branch, or by TryGetPlayerVelocity, which
            // sets zero when no player rigidbody exists.
            object movement = NewMovement;
            object rocket = movement == null ? null : GetMember(movement, new[] { "ridingRocket" });
            Component rocketComponent = rocket as Component;
            if (rocketComponent != null)
            {
                // The rocket's own rigidbody member is tried first, then a Rigidbody component on
                // the rocket's GameObject.
                Rigidbody rb = GetMember(rocket, new[] { "rb", "body", "rigidbody" }) as Rigidbody;
                if (rb == null)
                {
                    rb = rocketComponent.GetComponent<Rigidbody>();
                }

                if (rb != null)
                {
                    velocity = rb.velocity;
                    return true;
                }
            }

            return TryGetPlayerVelocity(out velocity);
        }

        // Height of the nearest surface below the origin, ignoring the player's own colliders.
        public bool TryGetGroundBelow(Vector3 origin, out float height)
        {
            height = 0f;
            // Starts 0.1 above the origin so a surface exactly at origin height is still hit, then
            // casts 1000 units down against every layer (-1) and ignores triggers. RaycastAll does
            // not order its hits, so the loop picks the smallest distance itself.
            RaycastHit[] hits = Physics.RaycastAll(origin + Vector3.up * 0.1f, Vector3.down, 1000f, -1,
                                                   QueryTriggerInteraction.Ignore);
            Transform player = PlayerTransform;
            float best = float.MaxValue;
            bool any = false;
            for (int i = 0; i < hits.Length; i++)
            {
                Transform hitTransform = hits[i].transform;
                if (hitTransform == null)
                {
                    continue;
                }

                // IsChildOf is true for the player transform itself as well as for its
                // descendants, so none of the player's own colliders can count as ground.
                if (player != null && hitTransform.IsChildOf(player))
                {
                    continue;
                }

                if (hits[i].distance < best)
                {
                    best = hits[i].distance;
                    height = hits[i].point.y;
                    any = true;
                }
            }

            return any;
        }

        // Hook-shot aim: the nearest active hook point within range, skipping points
        // the hook arm's environment mask blocks from the origin.
        public bool TryFindHookPoint(Vector3 origin, float range, out Vector3 point)
        {
            point = Vector3.zero;
            Type type = _hookPointType ?? (_hookPointType = FindType("HookPoint"));
            if (type == null)
            {
                return false;
            }

            UnityEngine.Object[] found;
            try
            {
                found = UnityEngine.Object.FindObjectsOfType(type, false);
            }
            catch
            {
                return false;
            }

            // enviroMask comes from HookArm; a value of 0, caused by no HookArm or no mask,
            // disables the line-of-sight test.
            int enviroMask = 0;
            object hookArm = ResolveSingleton(ref _hookArm,
                                              _hookArmType ?? (_hookArmType = FindType("HookArm")));
            object maskRaw = hookArm == null ? null : GetMember(hookArm, new[] { "enviroMask" });
            if (maskRaw is LayerMask)
            {
                enviroMask = ((LayerMask)maskRaw).value;
            }

            // best starts at range squared, so only points within range pass, and each accepted
            // point tightens the bound. With range 20 the limit is 400; a point 15 away (225) is
            // taken, and later points must then be no farther than 15.
            float best = range * range;
            bool found2 = false;
            for (int i = 0; i < found.Length; i++)
            {
                Component hp = found[i] as Component;
                // A hook point without an active member counts as active.
                if (hp == null || !hp.gameObject.activeInHierarchy
                    || !ToBool(GetMember(hp, new[] { "active" }), true))
                {
                    continue;
                }

                Vector3 pos = hp.transform.position;
                float dist = (pos - origin).sqrMagnitude;
                if (dist > best)
                {
                    continue;
                }

                RaycastHit hit;
                // A blocking hit that belongs to the hook point's own hierarchy is not treated as
                // an obstruction.
                if (enviroMask != 0 && Physics.Linecast(origin, pos, out hit, enviroMask,
                                                        QueryTriggerInteraction.Ignore)
                    && !hit.transform.IsChildOf(hp.transform))
                {
                    continue;
                }

                best = dist;
                point = pos;
                found2 = true;
            }

            return found2;
        }

        // HUD readout: the active gun and its variation. Guns are the
        // "(Clone)"-suffixed prefab instances GunControl references; strip the
        // suffix so the name reads like the game's own weapon names.
        public bool TryGetWeapon(out string name, out int slot, out int variation)
        {
            name = string.Empty;
            slot = -1;
            variation = -1;

            object gc = GunControl;
            if (gc == null)
            {
                return false;
            }

            GameObject gun = GetMember(gc, new[] { "currentWeapon" }) as GameObject;
            if (gun != null)
            {
                name = CleanWeaponName(gun.name);
            }

            // Slot and variation are the raw GunControl values, -1 when absent; the method
            // succeeds when either a name or a slot could be read.
            slot = ToInt(GetMember(gc, new[] { "currentSlotIndex" }), -1);
            variation = ToInt(GetMember(gc, new[] { "currentVariationIndex" }), -1);
            return name.Length > 0 || slot >= 0;
        }

        private static string CleanWeaponName(string raw)
        {
            // Cuts at the first "(Clone)" and trims, so "Name (Clone)" becomes "Name". A name that
            // begins with the suffix is left whole, because the cut requires a positive index.
            string name = raw ?? string.Empty;
            int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
            return clone > 0 ? name.Substring(0, clone).Trim() : name;
        }

        // The variation a switch to the given slot would select: when the slot is
        // already current, the PrefsManager WeaponRedrawBehaviour mode decides - 0 Cycle
        // (next variation), 1 Reset (0), 2 Retain (current); otherwise the retained
        // variation is used when variationMemory is on or the slot is 6 or higher.
        public bool TryPreviewWeaponSlot(int oneBasedSlot, out string name, out int slot, out int variation)
        {
            name = string.Empty;
            slot = -1;
            variation = -1;

            object gun = GunControl;
            if (gun == null)
            {
                return false;
            }

            // slots holds one list of variation objects per slot; an empty or missing list gives
            // false.
            System.Collections.IList slots = GetMember(gun, new[] { "slots" }) as System.Collections.IList;
            if (slots == null || slots.Count == 0)
            {
                return false;
            }

            // The requested slot is clamped into range, and index stays one-based: with 5 slots, 9
            // previews slot 5 and 0 previews slot 1.
            int index = Mathf.Clamp(oneBasedSlot, 1, slots.Count);
            System.Collections.IList variations = slots[index - 1] as System.Collections.IList;
            if (variations == null || variations.Count == 0)
            {
                return false;
            }

            // currentSlotIndex is compared with the clamped one-based index exactly as read.
            int current = ToInt(GetMember(gun, new[] { "currentSlotIndex" }), -1);
            int retained = ToInt(GetMember(gun, new[] { "currentVariationIndex" }), 0);
            int predicted = 0;

            if (current == index)
            {
                // An unreadable WeaponRedrawBehaviour falls back to mode 0, Cycle.
                int mode = 0;
                string prefsError;
                object prefs = GetPrefsManager(out prefsError);
                if (prefs != null)
                {
                    if (_prefsGetIntMethod == null)
                    {
                        _prefsGetIntMethod = FindMethod(prefs.GetType(), "GetInt", 2);
                    }
                    if (_prefsGetIntMethod != null)
                    {
                        try
                        {
                            mode = ToInt(_prefsGetIntMethod.Invoke(prefs, new object[] { "WeaponRedrawBehaviour", 0 }), 0);
                        }
                        catch
                        {
                            mode = 0;
                        }
                    }
                }

                if (mode == 0)
                {
                    // Cycle example: retained 1 with 3 variations predicts 2, and retained 2 wraps
                    // around to 0.
                    predicted = (retained + 1) % variations.Count;
                }
                else if (mode == 2)
                {
                    predicted = retained;
                }
                // Reset falls through to 0.
            }
            else
            {
                // The unclamped slot number decides the 6-or-higher rule, and retainedVariations
                // is keyed by the zero-based slot.
                System.Collections.IDictionary memory = oneBasedSlot >= 6
                    || ToBool(GetMember(gun, new[] { "variationMemory" }), false)
                    ? GetMember(gun, new[] { "retainedVariations" }) as System.Collections.IDictionary
                    : null;

                if (memory != null && memory.Contains(index - 1))
                {
                    int entry = ToInt(memory[index - 1], 0);
                    // A retained entry outside the slot's variation count is ignored, leaving the
                    // prediction at 0.
                    if (entry >= 0 && entry < variations.Count)
                    {
                        predicted = entry;
                    }
                }
            }

            // Any out-of-range prediction, such as a retained variation past the end in Retain
            // mode, falls back to variation 0.
            if (predicted < 0 || predicted >= variations.Count)
            {
                predicted = 0;
            }

            GameObject gunObject = variations[predicted] as GameObject;
            if (gunObject != null)
            {
                name = CleanWeaponName(gunObject.name);
            }

            slot = index;
            variation = predicted;
            // slot reports the clamped one-based index, while variation is zero-based.
            return name.Length > 0;
        }

        // Shotgun readiness for the G1 shotgun swap: the live shotgun (when the active
        // gun is one) and its gunReady flag.
        public bool TryGetShotgunReady(out object shotgun, out bool ready)
        {
            shotgun = null;
            ready = false;

            object gun = GunControl;
            if (gun == null)
            {
                return false;
            }

            GameObject currentWeapon = GetMember(gun, new[] { "currentWeapon" }) as GameObject;
            Type shotgunType = FindType("Shotgun");
            if (currentWeapon == null || shotgunType == null)
            {
                return false;
            }

            // The Shotgun component is looked up on the current weapon object first, then on its
            // children.
            Component instance = currentWeapon.GetComponent(shotgunType);
            if (instance == null)
            {
                instance = currentWeapon.GetComponentInChildren(shotgunType);
            }
            if (instance == null)
            {
                return false;
            }

            // A missing gunReady member logs one warning for the bridge's lifetime and returns
            // false each time.
            object raw = GetMember(instance, new[] { "gunReady" });
            if (raw == null)
            {
                if (!_shotgunReadyWarned)
                {
                    _shotgunReadyWarned = true;
                    _plugin.LogWarning("Shotgun.gunReady not found; the G1 shotgun swap cannot see shots.");
                }
                return false;
            }

            shotgun = instance;
            ready = ToBool(raw, false);
            return true;
        }

        public bool TryGetStyle(out float style)
        {
            style = 0f;
            // Tries each candidate type in order and takes the first active instance exposing one
            // of the member names; types that are missing or have no instance are skipped.
            string[] candidates = { "StyleHUD", "StyleCalculator", "StyleManager", "StyleBonus" };
            for (int i = 0; i < candidates.Length; i++)
            {
                Type type = FindType(candidates[i]);
                if (type == null)
                {
                    continue;
                }

                UnityEngine.Object instance = UnityEngine.Object.FindObjectOfType(type);
                if (instance == null)
                {
                    continue;
                }

                object raw = GetMember(instance, new[] { "style", "stylePoints", "styleMeter", "points", "score" });
                if (raw != null)
                {
                    style = ToFloat(raw, 0f);
                    return true;
                }
            }

            return false;
        }

        public int EnemyCount
        {
            get
            {
                Type type = FindType("EnemyIdentifier");
                if (type == null)
                {
                    return 0;
                }

                UnityEngine.Object[] found;
                try
                {
                    // Passing true includes inactive enemies, so every EnemyIdentifier object
                    // found is counted; 0 when the type is missing or the search throws.
                    found = UnityEngine.Object.FindObjectsOfType(type, true);
                }
                catch
                {
                    return 0;
                }

                int alive = 0;
                for (int i = 0; i < found.Length; i++)
                {
                    if (found[i] != null)
                    {
                        alive++;
                    }
                }

                return alive;
            }
        }

        public bool RestartMission()
        {
            try
            {
                Type helper = SceneHelperType;
                if (helper != null)
                {
                    // Only a public static RestartScene with no parameters is accepted.
                    MethodInfo restart = helper.GetMethod("RestartScene", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy, null, Type.EmptyTypes, null);
                    if (restart != null)
                    {
                        restart.Invoke(null, null);
                        _plugin.LogInfo("Restarting mission through SceneHelper.RestartScene().");
                        return true;
                    }
                }

                UnityEngine.SceneManagement.Scene active = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
                // Falls back to reloading the active scene, by build index when it has one and
                // otherwise by name; false only when neither is available or loading throws.
                if (active.buildIndex >= 0)
                {
                    UnityEngine.SceneManagement.SceneManager.LoadScene(active.buildIndex);
                }
                else if (!string.IsNullOrEmpty(active.name))
                {
                    UnityEngine.SceneManagement.SceneManager.LoadScene(active.name);
                }
                else
                {
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                LastError = "RestartMission failed: " + UnwrapMessage(ex);
                return false;
            }
        }

        // Loads a level by its section id ("4-4" or the scene name "Level 4-4"),
        // through SceneHelper.LoadScene the same way the game starts levels.
        public bool LoadLevel(string levelName)
        {
            if (string.IsNullOrEmpty(levelName))
            {
                LastError = "No level name given.";
                return false;
            }

            // Normalises the input first, so "4-4", "Level 4-4" and "level 4-4.unity" all load the
            // scene "Level 4-4".
            string id = LevelIdFromScene(levelName);
            if (id.Length == 0)
            {
                LastError = "'" + levelName.Trim() + "' is not a level id (expected e.g. 1-4 or Level 1-4).";
                return false;
            }

            string scene = "Level " + id;
            // SceneHelper's loader is tried first; a false result covers both a missing loader and
            // a loader that threw.
            if (LoadGameScene(scene))
            {
                _plugin.LogInfo("Loading level scene '" + scene + "'.");
                return true;
            }

            // No SceneHelper loader: fall back to a plain scene load.
            try
            {
                UnityEngine.SceneManagement.SceneManager.LoadScene(scene);
                return true;
            }
            catch (Exception ex)
            {
                LastError = "Could not load '" + scene + "': " + UnwrapMessage(ex);
                _plugin.LogWarning(LastError);
                return false;
            }
        }

        public bool LoadMainMenu()
        {
            // Same two-step order as LoadLevel, using the fixed main-menu scene name.
            if (LoadGameScene(MainMenuScene))
            {
                _plugin.LogInfo("Loading the main menu scene.");
                return true;
            }

            try
            {
                UnityEngine.SceneManagement.SceneManager.LoadScene(MainMenuScene);
                return true;
            }
            catch (Exception ex)
            {
                LastError = "Could not load '" + MainMenuScene + "': " + UnwrapMessage(ex);
                _plugin.LogWarning(LastError);
                return false;
            }
        }

        // ULTRAKILL's own main-menu-state flag (OptionsManager.mainMenu).
        public bool IsMainMenu
        {
            get
            {
                object options = OptionsManager;
                // False when OptionsManager or its mainMenu member is missing.
                return options != null && ToBool(GetMember(options, new[] { "mainMenu" }), false);
            }
        }

        // SceneHelper.LoadScene(String); the two-arg overload has a second bool flag.
        private bool LoadGameScene(string scene)
        {
            try
            {
                Type helper = SceneHelperType;
                if (helper == null)
                {
                    return false;
                }

                MethodInfo loader = null;
                MethodInfo[] methods = helper.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy);
                for (int i = 0; i < methods.Length; i++)
                {
                    if (methods[i].Name != "LoadScene")
                    {
                        continue;
                    }

                    ParameterInfo[] parameters = methods[i].GetParameters();
                    // A LoadScene(string) overload wins as soon as it is seen. The first (string,
                    // bool) overload is only kept as a fallback, and the loop keeps looking for
                    // the single-argument form.
                    if (parameters.Length == 1 && parameters[0].ParameterType == typeof(string))
                    {
                        loader = methods[i];
                        break;
                    }

                    if (parameters.Length == 2 && parameters[0].ParameterType == typeof(string) && parameters[1].ParameterType == typeof(bool) && loader == null)
                    {
                        loader = methods[i];
                    }
                }

                if (loader == null)
                {
                    return false;
                }

                // The two-argument form always receives true as its bool.
                object[] arguments = loader.GetParameters().Length == 2
                                         ? new object[] { scene, true }
                                         : new object[] { scene };
                loader.Invoke(null, arguments);
                // PendingScene is read back only for this log line.
                _plugin.LogInfo("SceneHelper.LoadScene('" + scene + "') invoked; PendingScene now '" + (ReadStaticSceneHelperString("PendingScene") ?? string.Empty) + "'.");
                return true;
            }
            catch (Exception ex)
            {
                LastError = "SceneHelper.LoadScene('" + scene + "') failed: " + UnwrapMessage(ex);
                _plugin.LogWarning(LastError);
                return false;
            }
        }

        /// <summary>
        /// Reflection wraps exceptions thrown inside invoked methods in TargetInvocationException,
        /// so the inner message is reported instead; only one level is unwrapped.
        /// </summary>
        private static string UnwrapMessage(Exception ex)
        {
            TargetInvocationException wrapped = ex as TargetInvocationException;
            if (wrapped != null && wrapped.InnerException != null)
            {
                ex = wrapped.InnerException;
            }

            return ex.Message;
        }

        // One-click diagnostics dump listing what the current game build exposes, so
        // targeted fixes do not need guesswork.
        public string BuildReport()
        {
            // ResolveTypes may still be inside its 30-frame wait, in which case types that are
            // still missing show as NOT FOUND until a later report.
            ResolveTypes();

            List<string> lines = new List<string>();
            lines.Add("ULTRAKILL TAS Tool - game bridge report");
            lines.Add("Unity: " + Application.unityVersion);
            lines.Add("Scene: " + SceneName);
            lines.Add("Level id: " + (CurrentLevelId.Length == 0 ? "(none)" : CurrentLevelId)
                      + "   SceneHelper.CurrentScene: " + (ReadStaticSceneHelperString("CurrentScene") ?? "(missing)"));
            lines.Add("Types:");
            lines.Add("  NewMovement: " + DescribeType(_newMovementType));
            lines.Add("  CameraController: " + DescribeType(_cameraControllerType));
            lines.Add("  GunControl: " + DescribeType(_gunControlType));
            lines.Add("  InputManager: " + DescribeType(_inputManagerType));
            lines.Add("  OptionsManager: " + DescribeType(_optionsManagerType));
            lines.Add("  BaseInput (legacy UI): " + DescribeType(_baseInputType));
            lines.Add("Singletons:");
            // Each line resolves its singleton through the normal getter, so building the report
            // can itself trigger scene searches.
            lines.Add("  player: " + (PlayerComponent != null ? "ok" : "not present (menu?)"));
            lines.Add("  camera: " + (CameraController != null ? "ok" : "missing"));
            lines.Add("  gun control: " + (GunControl != null ? "ok" : "missing"));
            lines.Add("  input manager: " + (InputManager != null ? "ok" : "missing"));
            lines.Add("  options: " + (OptionsManager != null ? "ok" : "missing"));

            object camera = CameraController;
            lines.Add("Camera members:");
            lines.Add("  rotationX: " + MemberStatus(camera, "rotationX"));
            lines.Add("  rotationY: " + MemberStatus(camera, "rotationY"));
            lines.Add("  cam: " + MemberStatus(camera, "cam"));

            object gun = GunControl;
            lines.Add("Gun members:");
            // These probes check single exact names, while the runtime accessors try several
            // candidates, so NOT FOUND here does not mean the accessor fails.
            lines.Add("  currentSlot: " + MemberStatus(gun, "currentSlot"));
            lines.Add("  currentVariation: " + MemberStatus(gun, "currentVariation"));

            object movement = NewMovement;
            lines.Add("Player members:");
            lines.Add("  rb: " + MemberStatus(movement, "rb"));
            lines.Add("  hp: " + MemberStatus(movement, "hp"));
            lines.Add("  antiHp: " + MemberStatus(movement, "antiHp"));
            lines.Add("  stamina: " + MemberStatus(movement, "stamina"));

            object input = InputSource;
            lines.Add("Input:");
            lines.Add("  InputSource: " + (input != null ? input.GetType().Name : "missing"));
            string[] probeActions = { "W", "A", "S", "D", "Jump", "Slide", "Dodge", "Fire1", "Fire2", "Punch", "Hook", "Slot1", "Slot2", "Slot3", "Slot4", "Slot5", "Slot6" };
            int resolved = 0;
            for (int i = 0; i < probeActions.Length; i++)
            {
                // Counts how many probe names exist as members on the input source's type.
                bool ok = input != null && FindMember(input.GetType(), probeActions[i]) != null;
                if (ok)
                {
                    resolved++;
                }
            }

            lines.Add("  action states resolved: " + resolved + "/" + probeActions.Length);
            lines.Add("  inputsDictionary: " + (InputBindings != null ? InputBindings.Count + " bindings" : "missing"));

            lines.Add("Misc:");
            lines.Add("  OptionsManager.paused: " + MemberStatus(OptionsManager, "paused"));
            lines.Add("  savestate scope: player, living enemies, doors, projectiles/coins");
            lines.Add("  last error: " + (string.IsNullOrEmpty(LastError) ? "none" : LastError));
            return string.Join("\n", lines.ToArray());
        }

        private static string DescribeType(Type type)
        {
            return type == null ? "NOT FOUND" : type.FullName;
        }

        /// <summary>
        /// Same base-class walk as FindMember, but uncached, and it reports whether the name is a
        /// field or a property.
        /// </summary>
        private static string MemberStatus(object target, string name)
        {
            if (target == null)
            {
                return "n/a (object missing)";
            }

            for (Type t = target.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
            {
                if (t.GetField(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly) != null)
                {
                    return "field ok";
                }

                if (t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly) != null)
                {
                    return "property ok";
                }
            }

            return "NOT FOUND";
        }

        /// <summary>
        /// Snapshot filled by TryGetLevelStats. "--" ranks and -1 values mean unavailable;
        /// Challenge is 0 while running, 1 when done and 2 when failed.
        /// </summary>
        public sealed class LevelStatsInfo
        {
            public int Kills;
            public int Score;
            public float Seconds;
            public int Restarts;
            /// <summary>
            /// True once the fr results object was found alive after infoSent.
            /// </summary>
            public bool EndScreen;
            public string KillsRank = "--";
            public string ScoreRank = "--";
            public string TimeRank = "--";
            public string TotalRank = "--";
            /// <summary>
            /// Last entry of each threshold array, or -1 when that array was missing.
            /// </summary>
            public int KillsForS = -1;
            public int ScoreForS = -1;
            public int TimeForS = -1;
            public int Challenge = -1;
        }

        /// <summary>
        /// One coin as seen by CollectCoins; TargetPoint is meaningful only when HasTargetPoint is
        /// set.
        /// </summary>
        public sealed class CoinInfo
        {
            public Component Component;
            /// <summary>
            /// Instance id of the coin's GameObject, not of the Coin component.
            /// </summary>
            public int Id;
            public Vector3 Position;
            public bool Shot;
            public bool ShotByEnemy;
            public float Power;
            public int Ricochets;
            public Vector3 TargetPoint;
            public bool HasTargetPoint;
            public string Name = string.Empty;
        }
    }
}
