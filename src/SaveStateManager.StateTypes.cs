/*
 * Declares the records that SaveStateManager fills when it captures a scene and reads back when it
 * restores one, along with the SnapshotRing that stores whole savestates by tick. The private
 * nested classes group captured data by module: audio, bosses, coroutines, enemies, weapons,
 * joints, props, particles, gasoline stains and timing. The string tables name game types and
 * fields to be found by name at run time. The static dictionaries cache reflection results per
 * Type; being static, they are shared by every SaveStateManager instance and persist between
 * captures. Most of the public classes are plain field bags. SaveResult, ReferenceComparer and
 * SnapshotRing are the only types here with behaviour of their own.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace UltrakillTAS {
    public sealed partial class SaveStateManager {
        /// <summary>
        /// Music is a snapshot of a single component, and MusicType records its type as a string.
        /// Sources holds one AudioSnapshot per audio source and starts empty rather than null.
        /// </summary>
        private sealed class AudioModuleState {
            public ComponentSnapshot Music;
            public string MusicType;
            public List<AudioSnapshot> Sources = new List<AudioSnapshot>();
        }

        /// <summary>
        /// Records one boss helper object by its root, its type name as a string, its active flag
        /// and its world pose.
        /// </summary>
        private sealed class BossHelperState {
            public GameObject Root;
            public string TypeName;
            public bool ActiveSelf;
            public Vector3 Position;
            public Quaternion Rotation;
        }

        /// <summary>
        /// Intro and Helpers start as empty lists, so a module that captured nothing still has
        /// non-null collections. Captured is a separate flag and is not derived from whether those
        /// lists hold anything.
        /// </summary>
        private sealed class BossModuleState {
            public bool Captured;
            public List<ComponentSnapshot> Intro = new List<ComponentSnapshot>();
            public List<BossHelperState> Helpers = new List<BossHelperState>();
        }

        /// <summary>
        /// Pairs the component that owns a field with the FieldInfo of that field. Method holds a
        /// name as a string rather than a MethodInfo.
        /// </summary>
        private sealed class CoroutineFieldState {
            public Component Owner;
            public FieldInfo Field;
            public string Method;
            public bool Running;
        }

        /// <summary>
        /// Type names are held as plain strings, not Type references, so they compile without those
        /// types being referenced here.
        /// </summary>
        private static readonly string[] MusicTypeNames = {
            "MusicManager", "MusicController", "Music"
        };
        /// <summary>
        /// Boss-related type names, kept as strings like the music table above.
        /// </summary>
        private static readonly string[] BossIntroTypeNames = {
            "StatueIntroChecker", "SisyphusPrimeIntro", "MinosPrimeIntro",
            "PowerVoiceController", "Pincer", "BossHealthBar", "BossDoor",
            "BossBar", "BossMusic", "BossSequence"
        };
        /// <summary>
        /// Names of boss helper types, matched by string like the other type tables.
        /// </summary>
        private static readonly string[] BossHelperTypeNames = {
            "GeryonBeam", "GeryonBeamAttack", "PowerLimb", "SisyphusSnake",
            "MinosSnake", "SisyphusPrimeSnake", "MinosHand", "GeryonEye",
            "SisyphusArm"
        };

        /// <summary>
        /// Both caches are keyed by Type. CoroutineMethodCache adds a second level keyed by method
        /// name, so each type keeps its own name-to-MethodInfo map.
        /// </summary>
        private static readonly Dictionary<Type, FieldInfo[]> CoroutineFieldCache =
            new Dictionary<Type, FieldInfo[]>();
        private static readonly Dictionary<Type, Dictionary<string, MethodInfo>>
            CoroutineMethodCache = new Dictionary<Type, Dictionary<string, MethodInfo>>();
        /// <summary>
        /// Alternative field names for one flag. A single table covers types that name the same
        /// value differently.
        /// </summary>
        private static readonly string[] DeadNames = {
            "dead", "isDead", "enemyDead", "killed"
        };
        /// <summary>
        /// Candidate names for a health field, in the same style as DeadNames.
        /// </summary>
        private static readonly string[] HealthNames = {
            "health", "hp", "currentHealth", "hitPoints"
        };
        /// <summary>
        /// Candidate names for a bleed value.
        /// </summary>
        private static readonly string[] BleedNames = {
            "bleed", "bleedAmount", "bleedCounter", "bleedHealth"
        };
        /// <summary>
        /// Projectile-related type names, matched as strings.
        /// </summary>
        private static readonly string[] ProjectileTypeNames = {
            "Coin", "Projectile", "Nail", "Harpoon", "Grenade", "RevolverBeam",
            "Cannonball", "Magnet", "Explosion", "GasolineProjectile"
        };
        /// <summary>
        /// Type names for auxiliary components, kept as strings.
        /// </summary>
        private static readonly string[] AuxiliaryTypeNames = {
            "WeaponCharges", "WeaponHUD", "StatsManager", "StyleHUD",
            "StyleCalculator", "HookArm", "TimeController", "CheckPointsController",
            "CrateCounter"
        };

        /// <summary>
        /// FieldCache maps a type to its FieldPlan array. NamedFieldCache maps a type to its fields
        /// looked up by name.
        /// </summary>
        private static readonly Dictionary<Type, FieldPlan[]> FieldCache =
            new Dictionary<Type, FieldPlan[]>();
        private static readonly Dictionary<Type, Dictionary<string, FieldInfo>> NamedFieldCache =
            new Dictionary<Type, Dictionary<string, FieldInfo>>();
        /// <summary>
        /// Uses ordinal comparison, so entries count as duplicates only on an exact, case-sensitive
        /// match.
        /// </summary>
        private static readonly HashSet<string> CapNotices = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Keys take the form ClassName.fieldName and are compared ordinally, so both the class
        /// part and the field part must match exactly. Each key maps to the TimeClock its value is
        /// tied to; both entries here use TimeClock.Scaled.
        /// </summary>
        private static readonly Dictionary<string, TimeClock> RebaseFields =
            new Dictionary<string, TimeClock>(StringComparer.Ordinal) {
                { "NewMovement.slideTimestamp", TimeClock.Scaled },
                { "NewMovement.jumpTimestamp", TimeClock.Scaled }
            };
        /// <summary>
        /// Starts empty. Like the other sets here, it uses ordinal, case-sensitive comparison.
        /// </summary>
        private static readonly HashSet<string> RebaseHeuristicClasses =
            new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// The pattern is unanchored and ignores case, so it matches any name that contains one of
        /// these words anywhere. For example, "lastHitTime" and "NextFire" match, and so does
        /// "blastRadius", because it contains "last".
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex RebaseNamePattern =
            new System.Text.RegularExpressions.Regex(
                "(time|timer|stamp|next|last)",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant |
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        /// <summary>
        /// The enum is backed by byte. Unsupported is the zero value, so a TypePlan or DeepValue
        /// whose Kind is never set reads as Unsupported.
        /// </summary>
        private enum PlanKind : byte {
            Unsupported, Null, Scalar, TimeSince, UnscaledTimeSince,
            Rebased, UnityRef, Nullable, Curve,
            Array, List, HashSet, Queue, Stack, Dictionary, Object
        }

        /// <summary>
        /// Element and Value point to other TypePlans, so plans nest into a tree or graph rather
        /// than a flat record. Fields lists the per-field plans. Clear, Add and AddRange hold
        /// MethodInfo handles, not delegates.
        /// </summary>
        private sealed class TypePlan {
            public PlanKind Kind;
            public Type Type;
            public Type ElementType;
            public TypePlan Element;
            public TypePlan Value;
            public FieldPlan[] Fields;
            public MethodInfo Clear;
            public MethodInfo Add;
            public MethodInfo AddRange;
        }

        /// <summary>
        /// Couples a reflected field with the TypePlan for its value type, plus per-field flags:
        /// read-only, clock, and whether heuristic rebasing applies.
        /// </summary>
        private sealed class FieldPlan {
            public FieldInfo Field;
            public TypePlan Plan;
            public FieldKind Kind;
            public bool ReadOnly;
            public TimeClock Clock;
            public bool HeuristicRebase;
        }

        /// <summary>
        /// One node of a captured value tree. Items and Values hold child nodes; Fast holds a plain
        /// Array; Length records a count. Keys, PreWrap and PostWrap mirror the keyframes and the
        /// wrap modes before and after them that a Unity AnimationCurve carries.
        /// </summary>
        private sealed class DeepValue {
            public PlanKind Kind;
            public TypePlan Plan;
            public object Value;
            public Array Fast;
            public DeepValue[] Items;
            public DeepValue[] Values;
            public int Length;
            public TimeClock Clock;
            public Keyframe[] Keys;
            public WrapMode PreWrap;
            public WrapMode PostWrap;
        }

        /// <summary>
        /// Compares by object identity. Because x and y are typed as object, == is reference
        /// equality here, and RuntimeHelpers.GetHashCode ignores any GetHashCode override. Two
        /// distinct objects that are Equals therefore stay separate keys, while one object reached
        /// twice maps to a single entry. The members are implemented explicitly, so they are
        /// reachable only through IEqualityComparer&lt;object&gt;.
        /// </summary>
        private sealed class ReferenceComparer : IEqualityComparer<object> {
            public static readonly ReferenceComparer Instance = new ReferenceComparer();

            /// <summary>
            /// Operator == on two object operands compares references. Any overloaded == on
            /// UnityEngine.Object is not used.
            /// </summary>
            bool IEqualityComparer<object>.Equals(object x, object y) {
                return x == y;
            }

            /// <summary>
            /// Returns the identity hash, which stays the same even if the object's own GetHashCode
            /// would change with its contents.
            /// </summary>
            int IEqualityComparer<object>.GetHashCode(object obj) {
                return RuntimeHelpers.GetHashCode(obj);
            }
        }

        /// <summary>
        /// Seen maps each object already visited to its DeepValue by reference identity, so shared
        /// objects and cycles resolve to one node. Nodes is a running counter.
        /// </summary>
        private sealed class DeepContext {
            public readonly Dictionary<object, DeepValue> Seen =
                new Dictionary<object, DeepValue>(ReferenceComparer.Instance);
            public int Nodes;
        }

        /// <summary>
        /// A single shared DeepValue whose Kind is Null. Because it is shared, every use refers to
        /// the same instance.
        /// </summary>
        private static readonly DeepValue NullValue = new DeepValue { Kind = PlanKind.Null };
        /// <summary>
        /// A bare object instance. Under reference comparison it equals nothing but itself, so it
        /// can never be confused with null or with a real value.
        /// </summary>
        private static readonly object SkipValue = new object();
        /// <summary>
        /// A single static context. Its Seen map and Nodes counter carry over between uses unless
        /// they are reset.
        /// </summary>
        private static readonly DeepContext CaptureContext = new DeepContext();
        /// <summary>
        /// Keyed by DeepValue, which does not override Equals or GetHashCode, so lookups here are
        /// by node identity as well.
        /// </summary>
        private static readonly Dictionary<DeepValue, object> RestoredNodes =
            new Dictionary<DeepValue, object>();
        private static readonly Dictionary<Type, TypePlan> TypePlans =
            new Dictionary<Type, TypePlan>();
        private static readonly Dictionary<Type, bool> ShallowStructs =
            new Dictionary<Type, bool>();
        private static readonly Dictionary<Type, FieldInfo> StampFields =
            new Dictionary<Type, FieldInfo>();
        /// <summary>
        /// Each inner array holds exactly two strings: a type name followed by a field name on that
        /// type.
        /// </summary>
        private static readonly string[][] StaticFieldNames = {
            new[] { "SceneHelper", "<CurrentScene>k__BackingField" },
            new[] { "SceneHelper", "<LastScene>k__BackingField" },
            new[] { "SceneHelper", "<PendingScene>k__BackingField" },
            new[] { "Explosion", "globalSizeMulti" },
            new[] { "PlayerActivator", "lastActivatedPosition" },
            new[] { "FishingRodWeapon", "suggestedDistanceMulti" },
            new[] { "FishingRodWeapon", "minDistanceMulti" }
        };
        /// <summary>
        /// Extra component types to include, named as strings.
        /// </summary>
        private static readonly string[] ExtraComponentTypeNames = {
            "FireZone", "BurningVoxel"
        };
        /// <summary>
        /// Per-type cache of FieldInfo arrays, in the same pattern as the caches above.
        /// </summary>
        private static readonly Dictionary<Type, FieldInfo[]> ListFieldCache =
            new Dictionary<Type, FieldInfo[]>();
        /// <summary>
        /// Type names of sequencing components. ObjectActivator and ObjectSpawner also appear in
        /// LevelTypeNames.
        /// </summary>
        private static readonly string[] SequenceTypeNames = {
            "ObjectActivator", "ObjectActivatorStay", "ObjectActivateInSequence",
            "EventsSequence", "ObjectSpawner"
        };
        /// <summary>
        /// Style and stats type names. StyleHUD, StyleCalculator and StatsManager also appear in
        /// AuxiliaryTypeNames.
        /// </summary>
        private static readonly string[] StyleTypeNames = {
            "StyleHUD", "StyleCalculator", "CoinChainCache",
            "StyleManager", "StatsManager", "StyleBonus", "StyleRank"
        };
        /// <summary>
        /// Per-type cache of FieldInfo arrays.
        /// </summary>
        private static readonly Dictionary<Type, FieldInfo[]> EffectFieldCache =
            new Dictionary<Type, FieldInfo[]>();
        /// <summary>
        /// Field names looked up by string. Several spell out alternatives for a similar role, such
        /// as currentVariationIndex, currentVariation and currentVariant.
        /// </summary>
        private static readonly string[] WeaponFieldNames = {
            "slots", "slotDict", "retainedVariations", "currentSlotIndex",
            "currentSlot", "currentVariationIndex", "currentVariation",
            "currentVariant", "currentWeapon", "spawnedArmNums", "currentArm",
            "arm", "holding", "hasArm", "currentFist"
        };
        /// <summary>
        /// Level element type names. Some entries repeat names from SequenceTypeNames and
        /// BossIntroTypeNames.
        /// </summary>
        private static readonly string[] LevelTypeNames = {
            "ObjectActivator", "ActivateArena", "ActivateNextWave", "ActivateNextWaveHP",
            "ArenaStatus", "Arena", "CheckPoint", "Elevator", "FinalDoor", "FinalDoorOpener",
            "BigDoorOpener", "DoorOpener", "DoorController", "DoorLock", "DoorUnlocker",
            "Breakable", "Glass", "Torch", "MovingPlatform", "LinkPlatform", "Piston",
            "Rotator", "RotateOverTime", "LimboSwitch", "LimboSwitchLock", "ItemTrigger",
            "StatueActivator", "PlayerActivator", "ScriptActivator", "ObjectSpawner",
            "BossHealthBar", "HookPoint", "FinalPit", "SecretMissionPit", "ItemIdentifier",
            "RoomManager", "RoomArea", "FakeRoomActivator", "NextRoomInfo", "ObjectActivatorStay",
            "ItemPlaceZone", "CoinActivated", "EventsSequence", "ObjectActivateInSequence",
            "CheckpointsDisabler", "EventOnRandomTimer", "WeaponPickUp", "ClashModePickup",
            "LevelNameActivator", "DirectionalDotActivator", "RefCountedEvent",
            "BreakBreakables", "TimeBomb"
        };
        /// <summary>
        /// Per-type FieldInfo cache, keyed the same way as the other caches.
        /// </summary>
        private static readonly Dictionary<Type, FieldInfo[]> TargetFieldCache =
            new Dictionary<Type, FieldInfo[]>();
        /// <summary>
        /// Type names of transient objects, matched as strings.
        /// </summary>
        private static readonly string[] TransientTypeNames =
        {
            "PhysicalShockwave", "VirtueInsignia", "ContinuousBeam", "LightningStrikeExplosive",
            "ProjectileSpread", "Landmine", "ThrownSword", "BlackHoleProjectile",
            "Chainsaw", "CrateCoin"
        };
        /// <summary>
        /// Identifies a collider by the child Path plus an Index, with its type name as a string
        /// and its enabled flag.
        /// </summary>
        private sealed class EnemyChildCollider {
            public string Path;
            public int Index;
            public string TypeName;
            public bool Enabled;
        }

        /// <summary>
        /// Holds both LocalRotationEuler and LocalRotation, and the two are stored independently.
        /// Colliders is not initialized, so it can be null.
        /// </summary>
        private sealed class EnemyChildState {
            public string Path;
            public string Name;
            public bool ActiveSelf;
            public Vector3 LocalPosition;
            public Vector3 LocalRotationEuler;
            public Quaternion LocalRotation;
            public Vector3 LocalScale;
            public List<EnemyChildCollider> Colliders;
        }

        /// <summary>
        /// Identifies a renderer by child Path and Index, and records whether it was enabled.
        /// </summary>
        private sealed class EnemyChildRenderer {
            public string Path;
            public int Index;
            public bool Enabled;
        }

        /// <summary>
        /// Template is kept alongside a separate HasTemplate flag instead of relying on Template
        /// being null. None of the three lists is initialized, so each can be null.
        /// </summary>
        private sealed class EnemyExtraState {
            public Component Identifier;
            public GameObject Root;
            public string Key;
            public string DisplayName;
            public string IdentifierType;
            public GameObject Template;
            public bool HasTemplate;
            public List<EnemyChildState> Children;
            public List<EnemyChildCollider> Colliders;
            public List<EnemyChildRenderer> Renderers;
        }

        /// <summary>
        /// Records a named pending call on a component, with two float timings: Delay and
        /// Remaining.
        /// </summary>
        private sealed class InvokePendingState {
            public Component Owner;
            public string Name;
            public float Delay;
            public float Remaining;
            public bool Observed;
        }

        /// <summary>
        /// Holds either a single boxed Value or, when IsArray is set, an Array in Values.
        /// </summary>
        private sealed class RandomFieldState {
            public Component Owner;
            public FieldInfo Field;
            public object Value;
            public bool IsArray;
            public Array Values;
        }

        /// <summary>
        /// Randoms starts as an empty list.
        /// </summary>
        private sealed class MiscModuleState {
            public List<RandomFieldState> Randoms = new List<RandomFieldState>();
        }

        /// <summary>
        /// Wraps a FieldState for one field on one component.
        /// </summary>
        private sealed class HazardCooldownState {
            public Component Owner;
            public FieldInfo Field;
            public FieldState Value;
        }

        /// <summary>
        /// Cooldowns starts as an empty list.
        /// </summary>
        private sealed class PhysicsModuleState {
            public List<HazardCooldownState> Cooldowns = new List<HazardCooldownState>();
        }

        /// <summary>
        /// Stores the parent both as a Transform and as a GameObject, together with the sibling
        /// index and local pose. Platform is paired with a HasPlatform flag.
        /// </summary>
        private sealed class PlayerExtraState {
            public bool HasPlayer;
            public Transform Parent;
            public GameObject ParentObject;
            public int SiblingIndex;
            public Vector3 LocalPosition;
            public Quaternion LocalRotation;
            public Vector3 LocalScale;
            public bool HasPlatform;
            public Transform Platform;
            public bool IsKinematic;
        }

        /// <summary>
        /// Parts starts as an empty list.
        /// </summary>
        private sealed class StyleModuleState {
            public List<ComponentSnapshot> Parts = new List<ComponentSnapshot>();
        }

        /// <summary>
        /// The accumulator and carry values are doubles while TimeScale is a float. HasInput and
        /// HasAccumulator are flags stored next to the values they go with.
        /// </summary>
        private sealed class TimingState {
            public bool HasInput;
            public TasButtons HeldButtons;
            public bool HasAccumulator;
            public double PhysicsAccumulator;
            public double GameCarry;
            public int LastTickSteps;
            public float TimeScale;
            public TimeControllerHitstopPatch.Snapshot Hitstop;
            public bool HitstopTickPending;
            public double HitstopTickSeconds;
        }

        /// <summary>
        /// Named is not initialized and can be null.
        /// </summary>
        private sealed class WeaponPartState {
            public Component Component;
            public string TypeName;
            public List<FieldState> Named;
        }

        /// <summary>
        /// Parts starts as an empty list.
        /// </summary>
        private sealed class WeaponModuleState {
            public List<WeaponPartState> Parts = new List<WeaponPartState>();
        }

        /// <summary>
        /// ConnectedBody is paired with a HasConnectedBody flag, kept apart from a null check.
        /// </summary>
        private sealed class JointModuleState {
            public Joint Joint;
            public string TypeName;
            public List<FieldState> Fields;
            public Rigidbody ConnectedBody;
            public bool HasConnectedBody;
        }

        /// <summary>
        /// Stores a world position and rotation in addition to the BodyState.
        /// </summary>
        private sealed class PropBodyState {
            public Rigidbody Body;
            public Vector3 Position;
            public Quaternion Rotation;
            public BodyState State;
        }

        /// <summary>
        /// RandomSeed is a uint, the same type as ParticleSystem.randomSeed.
        /// </summary>
        private sealed class ParticleSeedState {
            public ParticleSystem System;
            public uint RandomSeed;
            public bool Playing;
            public bool Paused;
            public float Time;
        }

        /// <summary>
        /// Stores both the stain component and its root object, including RootName, parent and
        /// world pose. Template again comes with a separate HasTemplate flag.
        /// </summary>
        private sealed class GasolineStainState {
            public Component Stain;
            public GameObject Root;
            public string RootName;
            public Transform Parent;
            public Vector3 Position;
            public Quaternion Rotation;
            public Vector3 Scale;
            public bool ActiveSelf;
            public bool RendererEnabled;
            public List<FieldState> Fields;
            public GameObject Template;
            public bool HasTemplate;
        }

        /// <summary>
        /// All four lists start empty.
        /// </summary>
        private sealed class World2ModuleState {
            public List<JointModuleState> Joints = new List<JointModuleState>();
            public List<PropBodyState> Props = new List<PropBodyState>();
            public List<ParticleSeedState> Particles = new List<ParticleSeedState>();
            public List<GasolineStainState> Gasoline = new List<GasolineStainState>();
        }
    }

    /// <summary>
    /// Backup and Current are two distinct GameObject slots. Parent is paired with HadParent, so a
    /// record can tell a root object apart from a parent that is now null. Targets and Debris start
    /// empty.
    /// </summary>
    public sealed class RebuildRecord {
        public GameObject Backup;
        public GameObject Current;
        public Type ComponentType;
        public Transform Parent;
        public bool HadParent;
        public int SiblingIndex;
        public Vector3 LocalPosition;
        public Quaternion LocalRotation;
        public Vector3 LocalScale;
        public string Name;
        public Scene Scene;
        public List<GameObject> Targets = new List<GameObject>();
        public List<GameObject> Debris = new List<GameObject>();
    }

    /// <summary>
    /// Links a RebuildRecord to two independent flags, Alive and Broken.
    /// </summary>
    public sealed class RebuildState {
        public RebuildRecord Record;
        public bool Alive;
        public bool Broken;
    }

    /// <summary>
    /// Hash and Label start as string.Empty, so a fresh entry never has null strings there.
    /// </summary>
    public sealed class NorefreshEntry {
        public int Tick;
        public int SceneHandle;
        public string Hash = string.Empty;
        public Savestate State;
        public string Label = string.Empty;
        public float Pitch;
        public float Yaw;
        public TasButtons Buttons;
        public double Time;
    }

    /// <summary>
    /// Because SaveResult is a struct, default(SaveResult) reads as a failure with a null Message
    /// and zero counts.
    /// </summary>
    public struct SaveResult {
        public bool Success;
        public string Message;
        public int Restored;
        public int Missing;

        /// <summary>
        /// Leaves Restored and Missing at zero.
        /// </summary>
        public static SaveResult Fail(string message) {
            return new SaveResult { Success = false, Message = message };
        }

        /// <summary>
        /// The only factory that sets Success to true. It also takes the restored and missing
        /// counts.
        /// </summary>
        public static SaveResult Ok(string message, int restored, int missing) {
            return new SaveResult {
                Success = true,
                Message = message,
                Restored = restored,
                Missing = missing
            };
        }
    }

    /// <summary>
    /// Owner is typed as object rather than Component, so it can hold any owning instance.
    /// </summary>
    public sealed class FieldState {
        public FieldInfo Field;
        public string Name;
        public object Value;
        public FieldKind Kind;
        public TimeClock Clock;
        public object Owner;
    }

    /// <summary>
    /// Enabled is paired with HasEnabled, so a false Enabled can be told apart from one that was
    /// never recorded. None of the lists or arrays is initialized.
    /// </summary>
    public sealed class ComponentSnapshot {
        public Component Component;
        public bool HasEnabled;
        public bool Enabled;
        public List<FieldState> Fields;
        public List<ObjectFieldState> References;
        public InvokeInfo[] KnownInvokes;
        public List<ListRefState> ListRefs;
        public List<InvokeInfo> PendingInvokes;
        public List<FieldInfo> EmptyEffects;
    }

    /// <summary>
    /// Records one GameObject and its active flag.
    /// </summary>
    public sealed class ActiveFlag {
        public GameObject Object;
        public bool Active;
    }

    /// <summary>
    /// Records one collider and its enabled flag.
    /// </summary>
    public sealed class ColliderFlag {
        public Collider Collider;
        public bool Enabled;
    }

    /// <summary>
    /// Records a particle system's playing and paused flags and its current time.
    /// </summary>
    public sealed class ParticleSnapshot {
        public ParticleSystem System;
        public bool Playing;
        public bool Paused;
        public float Time;
    }

    /// <summary>
    /// Records an audio source's playing flag, time, pitch and volume.
    /// </summary>
    public sealed class AudioSnapshot {
        public AudioSource Source;
        public bool Playing;
        public float Time;
        public float Pitch;
        public float Volume;
    }

    /// <summary>
    /// RootId is an int stored alongside the Root reference.
    /// </summary>
    public sealed class LevelElementState {
        public ComponentSnapshot Component;
        public GameObject Root;
        public int RootId;
        public bool Active;
        public Transform Parent;
        public Vector3 Position;
        public Quaternion Rotation;
        public Vector3 Scale;
        public BodyState Body;
        public List<AnimatorState> Animators;
        public List<ColliderFlag> Colliders;
    }

    /// <summary>
    /// Value is typed as UnityEngine.Object and Plain as object, and WasNull is recorded as a
    /// separate flag.
    /// </summary>
    public sealed class ObjectFieldState {
        public FieldInfo Field;
        public UnityEngine.Object Value;
        public object Plain;
        public bool WasNull;
    }

    /// <summary>
    /// Has one value slot per parameter kind: float, int and bool. Type selects the relevant slot.
    /// AnimatorControllerParameterType also has Trigger, which has no slot of its own.
    /// </summary>
    public sealed class AnimatorParameterState {
        public int NameHash;
        public AnimatorControllerParameterType Type;
        public float FloatValue;
        public int IntValue;
        public bool BoolValue;
    }

    /// <summary>
    /// Enabled defaults to true and Speed to 1, the same as a fresh Unity Animator. LayerCount is a
    /// plain int that is not tied to the array lengths by any code here.
    /// </summary>
    public sealed class AnimatorState {
        public Animator Animator;
        public bool Enabled = true;
        public float Speed = 1f;
        public int LayerCount;
        public int[] StateHashes;
        public float[] NormalizedTimes;
        public float[] LayerWeights;
        public List<AnimatorParameterState> Parameters;
    }

    /// <summary>
    /// Mirrors NavMeshAgent settings: position, destination, velocity, stop state and the movement
    /// tuning values.
    /// </summary>
    public sealed class AgentState {
        public NavMeshAgent Agent;
        public Vector3 Position;
        public Vector3 Destination;
        public Vector3 Velocity;
        public bool IsStopped;
        public bool HasPath;
        public float Speed;
        public float Acceleration;
        public float AngularSpeed;
        public float StoppingDistance;
        public bool AutoBraking;
        public bool UpdatePosition;
        public bool UpdateRotation;
    }

    /// <summary>
    /// Mirrors Rigidbody flags, constraints, drag, sleep state and both velocities.
    /// </summary>
    public sealed class BodyState {
        public Rigidbody Body;
        public bool IsKinematic;
        public bool UseGravity;
        public bool DetectCollisions;
        public RigidbodyConstraints Constraints;
        public float Drag;
        public float AngularDrag;
        public bool Sleeping;
        public Vector3 Velocity;
        public Vector3 AngularVelocity;
    }

    /// <summary>
    /// GunSlot and GunVariation default to -1, so a value that was never set differs from index 0.
    /// </summary>
    public sealed class PlayerState {
        public bool HasPlayer;
        public bool Dead;
        public GameObject Root;
        public Transform Transform;
        public Component Movement;
        public Vector3 Position;
        public Quaternion Rotation;
        public BodyState Body;
        public float CameraPitch;
        public float CameraYaw;
        public int GunSlot = -1;
        public int GunVariation = -1;
        public float Health;
        public float HardDamage;
        public float Stamina;
        public List<FieldState> Fields;
        public ComponentSnapshot Extra;
        public List<AnimatorState> Animators;
        public List<AgentState> Agents;
    }

    /// <summary>
    /// ActiveSelf defaults to true, unlike the other bools, which default to false.
    /// </summary>
    public sealed class EnemyState {
        public Component Identifier;
        public GameObject Root;
        public string IdentifierType;
        public Vector3 Position;
        public Quaternion Rotation;
        public BodyState Body;
        public bool HasHealth;
        public float Health;
        public bool Dead;
        public float Bleed;
        public List<FieldState> Fields;
        public List<ObjectFieldState> References;
        public AnimatorState Animator;
        public AgentState Agent;
        public List<ComponentSnapshot> Behaviours;
        public List<ListRefState> ListRefs;
        public List<AnimatorState> ExtraAnimators;
        public List<ColliderFlag> Colliders;
        public List<ParticleSnapshot> Particles;
        public bool HasAgentComponent;
        public bool AgentEnabled;
        public bool Lightweight;
        public bool ActiveSelf = true;
    }

    /// <summary>
    /// A fixed-size circular buffer used as a stack of savestates, each tagged with a tick. _newest
    /// is the slot of the most recent entry, or -1 when empty, and _count is never above capacity.
    /// Because Push first discards every entry at or after its tick, ticks always increase from
    /// oldest to newest.
    /// </summary>
    public sealed class SnapshotRing {
        private readonly Savestate[] _states;
        private readonly int[] _ticks;
        private int _newest = -1;
        private int _count;

        /// <summary>
        /// A capacity below 1 is clamped to 1, so the modulo arithmetic never divides by zero.
        /// </summary>
        public SnapshotRing(int capacity) {
            if (capacity < 1) capacity = 1;
            _states = new Savestate[capacity];
            _ticks = new int[capacity];
        }

        public int Capacity { get { return _states.Length; } }
        public int Count { get { return _count; } }

        /// <summary>
        /// Only _states is cleared. The stale _ticks values are never read while _count is 0.
        /// </summary>
        public void Clear() {
            Array.Clear(_states, 0, _states.Length);
            _newest = -1;
            _count = 0;
        }

        /// <summary>
        /// A null state returns before any discard, so pushing null never drops newer entries. When
        /// the ring is full, the slot after _newest holds the oldest entry and is overwritten.
        /// Example with capacity 3: ticks 10, 20, 30 fill slots 0 to 2; Push(40) wraps to slot 0,
        /// replaces tick 10, and _count stays 3.
        /// </summary>
        public void Push(int tick, Savestate state) {
            if (state == null) return;
            DiscardFrom(tick);
            _newest = (_newest + 1) % _states.Length;
            _states[_newest] = state;
            _ticks[_newest] = tick;
            if (_count < _states.Length) _count++;
        }

        /// <summary>
        /// Pops from the newest end while the newest tick is at least the given tick. It can stop
        /// at the first smaller tick because ticks increase toward the newest entry. Example: with
        /// 10, 20, 30 stored, DiscardFrom(20) removes 30 and 20 and leaves 10.
        /// </summary>
        public void DiscardFrom(int tick) {
            while (_count > 0 && _ticks[_newest] >= tick)
                PopNewest();
        }

        /// <summary>
        /// Returns and removes the newest state whose tick is below the given tick, and also
        /// discards everything at or after that tick. Example: with 10, 20, 30, PopBefore(25) drops
        /// 30, returns the state for 20 with snapshotTick 20, and leaves 10. If no earlier entry
        /// exists, it returns null and sets snapshotTick to -1.
        /// </summary>
        public Savestate PopBefore(int tick, out int snapshotTick) {
            DiscardFrom(tick);
            snapshotTick = -1;
            if (_count == 0) return null;
            snapshotTick = _ticks[_newest];
            Savestate state = _states[_newest];
            PopNewest();
            return state;
        }

        /// <summary>
        /// The slot is nulled so the ring no longer holds the savestate. Adding the length before
        /// the modulo keeps the index non-negative; for example, with capacity 3, (0 - 1 + 3) % 3
        /// is 2. Resetting _newest to -1 when the ring empties makes the next Push start at slot 0.
        /// </summary>
        private void PopNewest() {
            _states[_newest] = null;
            _newest = (_newest - 1 + _states.Length) % _states.Length;
            _count--;
            if (_count == 0) _newest = -1;
        }
    }

    /// <summary>
    /// Most optional parts come as a Has flag plus a value: rigidbody, no-pass object, obstacle,
    /// light and light colour. Handles and Parts start empty, while the Root lists and Generic are
    /// left null.
    /// </summary>
    public sealed class DoorState {
        public Component Door;
        public GameObject Root;
        public Vector3 Position;
        public Quaternion Rotation;
        public bool Open;
        public bool Locked;
        public bool FullyOpened;
        public bool FullyClosed;
        public bool InPos;
        public int Requests;
        public int OpenLocks;
        public Vector3 TargetPos;
        public bool HasRigidbody;
        public bool RigidbodyKinematic;
        public Vector3 RigidbodyPosition;
        public Quaternion RigidbodyRotation;
        public bool HasNoPass;
        public bool NoPassActive;
        public bool HasObstacle;
        public bool ObstacleEnabled;
        public bool HasLight;
        public bool LightEnabled;
        public ComponentSnapshot Generic;
        public List<AnimatorState> RootAnimators;
        public List<ColliderFlag> RootColliders;
        public List<BehaviourFlag> RootBehaviours;
        public bool HasLightColor;
        public Color LightColor;
        public List<AnimatorState> Handles = new List<AnimatorState>();
        public List<DoorPart> Parts = new List<DoorPart>();
    }

    /// <summary>
    /// Stores a local pose together with an optional component snapshot.
    /// </summary>
    public sealed class DoorPart {
        public Component Component;
        public Vector3 LocalPosition;
        public Quaternion LocalRotation;
        public ComponentSnapshot Snapshot;
    }

    /// <summary>
    /// Keeps the type both as a TypeName string and as a ComponentType Type. Coin is a nested
    /// CoinState.
    /// </summary>
    public sealed class ProjectileState {
        public Component Component;
        public GameObject Root;
        public string TypeName;
        public Type ComponentType;
        public string PrefabName;
        public GameObject Template;
        public List<ObjectFieldState> References;
        public List<ListRefState> ListRefs;
        public Vector3 Position;
        public Quaternion Rotation;
        public Vector3 LocalScale;
        public BodyState Body;
        public int Ricochets;
        public int HitTimes;
        public float Lifetime;
        public List<FieldState> Fields;
        public CoinState Coin;
    }

    /// <summary>
    /// Each static table lists candidate field names for one coin value, in the same style as the
    /// enemy name tables. The instance fields hold the values found under those names.
    /// </summary>
    public sealed class CoinState {
        public float Timer;
        public int Hits;
        public bool Shot;
        public bool Splittable;
        public bool Alt;
        public UnityEngine.Object Target;
        public bool HasCollider;
        public bool ColliderEnabled;
        public float ColliderRadius;
        public Vector3 ColliderCenter;
        public static readonly string[] TimerNames = {
            "timer", "coinTimer", "lifetime", "life"
        };
        public static readonly string[] HitNames = {
            "hits", "hitTimes", "hitAmount", "ricochets"
        };
        public static readonly string[] ShotNames = {
            "shot", "wasShot", "hasBeenShot"
        };
        public static readonly string[] SplitNames = {
            "splitcoinable", "splittable", "splitable", "canSplit"
        };
        public static readonly string[] AltNames = {
            "alt", "isAlt", "altCoin", "alternate"
        };
        public static readonly string[] TargetNames = {
            "target", "currentTarget", "targetEnemy", "lockedTarget"
        };
    }

    /// <summary>
    /// Fields and References are not initialized and can be null.
    /// </summary>
    public sealed class AuxiliaryState {
        public Component Component;
        public string TypeName;
        public List<FieldState> Fields;
        public List<ObjectFieldState> References;
    }
}
