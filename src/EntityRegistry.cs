/*
 * Gives the enemies, projectiles and other listed object kinds of the current level numeric ids,
 * and answers lookups by id, by name, by ray pick and by saved snapshot. A scan of the level
 * scene, started by a scene load or by Poll when the player's scene changes, resolves the listed
 * game types by name through GameBridge, collects their components and numbers them in sorted
 * order. Anything met later through a pick, a name search or a hitbox link is registered on the
 * spot with the next spawned id. Ids live in two lists indexed by id plus a map keyed by
 * GameObject instance id, and every change bumps a revision that drops the cached snapshot.
 * CaptureIds and RestoreIds save that numbering and put it back, reattaching destroyed components
 * through RebuiltLookup.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace UltrakillTAS
{
    // Level content found by the scene scan gets ids from 1 in a fixed order: type name, then hierarchy position.
    // Entities found later (spawned or missed by the scan) get ids from 10000 in the order they are first met.
    public sealed class EntityRegistry
    {
        /// <summary>
        /// Find maps ids from here up onto _spawned by subtracting this value. Ids between the
        /// level count and this value resolve to nothing.
        /// </summary>
        public const int FirstSpawnedId = 10000;

        /// <summary>
        /// A saved copy of one entity's id. ObjectId keeps the GameObject instance id so that
        /// RestoreIds can look up a recreated component after the saved one is destroyed.
        /// </summary>
        public sealed class EntityIdState
        {
            /// <summary>
            /// The id the entity had when the snapshot was taken; RestoreIds puts the entry back at
            /// this position.
            /// </summary>
            public int Id;
            public Component Component;
            /// <summary>
            /// The GameObject instance id at capture time, or 0 when the component was already
            /// gone; it is passed to RebuiltLookup.
            /// </summary>
            public int ObjectId;
            public bool Spawned;
            public string TypeName = string.Empty;
            public string Category = string.Empty;
        }

        /// <summary>
        /// Revision is compared with the registry's current revision, so CaptureIds can hand back
        /// the same object while nothing has changed.
        /// </summary>
        public sealed class EntityIdSnapshot
        {
            public int Revision;
            public EntityIdState[] Entries;
        }

        private static readonly string[] EnemyTypeNames = { "EnemyIdentifier" };

        /// <summary>
        /// Category "projectile". TryGetCategory also assigns it to subclasses of these types.
        /// </summary>
        private static readonly string[] ProjectileTypeNames = { "Projectile", "Coin", "Nail", "Harpoon", "Grenade",
            "Cannonball", "Magnet", "GasolineProjectile", "Landmine", "ThrownSword", "BlackHoleProjectile", "Chainsaw" };

        private static readonly string[] ObjectTypeNames = { "ItemIdentifier", "Breakable" };

        /// <summary>
        /// Labels and StateCandidates are parallel by index: each label is printed for the first
        /// member name in the matching candidate row that GetMember resolves.
        /// </summary>
        private static readonly string[] StateLabels = { "hp", "dead", "type", "dmg", "friendly", "player",
            "parried", "rocket", "exploded", "item", "picked", "broken" };

        private static readonly string[][] StateCandidates = { new[] { "health", "hp", "currentHealth" },
            new[] { "dead", "isDead" }, new[] { "enemyType" }, new[] { "damage" }, new[] { "friendly" },
            new[] { "playerBullet" }, new[] { "parried" }, new[] { "rocket" }, new[] { "exploded" },
            new[] { "itemType" }, new[] { "pickedUp" }, new[] { "broken" } };

        /// <summary>
        /// The member on the hitbox link component that holds the enemy it belongs to.
        /// </summary>
        private static readonly string[] EnemyLinkNames = { "eid" };

        /// <summary>
        /// One numbered entity. Component may be null for placeholders that RestoreIds inserts to
        /// fill gaps in the id sequence.
        /// </summary>
        public sealed class Entity
        {
            public int Id;
            public Component Component;
            public bool Spawned;
            public string TypeName = string.Empty;
            public string Category = string.Empty;
        }

        private readonly Plugin _plugin;
        private readonly GameBridge _bridge;
        /// <summary>
        /// Keyed by GameObject instance id, not by component, so each game object maps to at most
        /// one entity even when it carries several tracked components.
        /// </summary>
        private readonly Dictionary<int, EntityRegistry.Entity> _byObject = new Dictionary<int, EntityRegistry.Entity>(256);
        /// <summary>
        /// Parallel to _types: the category at index i belongs to the type at index i, and
        /// FromCollider relies on that pairing.
        /// </summary>
        private readonly List<string> _typeCategories = new List<string>(16);
        private readonly Dictionary<System.Type, string> _categoryByType = new Dictionary<System.Type, string>(16);
        /// <summary>
        /// Shared buffer for Pick's ray and sphere casts; hits beyond 64 are dropped by the
        /// non-allocating casts.
        /// </summary>
        private readonly RaycastHit[] _hits = new RaycastHit[64];
        /// <summary>
        /// Level entities in id order: the entity with id n sits at index n - 1.
        /// </summary>
        private readonly List<EntityRegistry.Entity> _level = new List<EntityRegistry.Entity>(256);
        /// <summary>
        /// Spawned entities in id order: the entity with id FirstSpawnedId + k sits at index k.
        /// </summary>
        private readonly List<EntityRegistry.Entity> _spawned = new List<EntityRegistry.Entity>(64);
        private readonly List<System.Type> _types = new List<System.Type>(16);
        /// <summary>
        /// Each name that fails to resolve is warned about only once, even though ResolveTypes may
        /// retry.
        /// </summary>
        private readonly HashSet<string> _warnedNames = new HashSet<string>(System.StringComparer.Ordinal);
        /// <summary>
        /// Reused by DescribeState so that building state text does not allocate a new builder per
        /// call.
        /// </summary>
        private readonly StringBuilder _stateText = new StringBuilder(128);

        /// <summary>
        /// Set only once at least one type resolved, so a failed resolution is retried on the next
        /// rebuild.
        /// </summary>
        private bool _typesResolved;
        private System.Type _linkType;
        private bool _pickWarned;

        private Scene _scene;
        private bool _built;
        /// <summary>
        /// Bumped on every change to the id lists; a snapshot whose Revision differs from this is
        /// stale.
        /// </summary>
        private int _idRevision;
        private EntityRegistry.EntityIdSnapshot _idSnapshot;

        // Finds a recreated component by its former object id and type when a saved reference has been destroyed.
        public System.Func<int, System.Type, Component> RebuiltLookup;

        /// <summary>
        /// Holds the plugin for logging and the bridge for type lookup, member reads and the player
        /// transform.
        /// </summary>
        public EntityRegistry(Plugin plugin, GameBridge bridge)
        {
            _plugin = plugin;
            _bridge = bridge;
        }

        /// <summary>
        /// Its parameters have the shape of a SceneManager.sceneLoaded handler. Errors are caught
        /// and logged so a failed scan does not escape to the caller.
        /// </summary>
        public void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            try
            {
                if (!scene.IsValid() || !scene.isLoaded) return;

                Transform player = _bridge.PlayerTransform;
                // Compares scene handles rather than names, so two loaded scenes with the same
                // name are still told apart.
                bool sceneMatchesPlayer = player != null && player.gameObject.scene.handle == scene.handle;

                // Additive loads only count when the player is in the loaded scene.
                if (mode != LoadSceneMode.Single && !sceneMatchesPlayer) return;

                // A Single load rebuilds even when the player is not yet found in the new scene.
                Rebuild(scene);
            }
            catch (System.Exception e)
            {
                _plugin.LogWarning("Entity IDs: rebuild failed: " + e.Message);
            }
        }

        /// <summary>
        /// The player's scene wins over the active scene, because an additive load may leave
        /// another scene active while the player stands in the level.
        /// </summary>
        private Scene LevelScene()
        {
            Transform player = _bridge.PlayerTransform;
            if (player != null) return player.gameObject.scene;
            return UnityEngine.SceneManagement.SceneManager.GetActiveScene();
        }

        // Rebuilds when the level scene differs from the one last scanned.
        public void Poll()
        {
            Scene scene = LevelScene();
            if (!scene.IsValid() || !scene.isLoaded) return;
            // All three checks on _scene are needed: a scene unloaded since the scan is no longer
            // valid or loaded, and that forces a rescan even if a new scene were to reuse the
            // handle.
            if (_built && _scene.IsValid() && _scene.isLoaded && _scene.handle == scene.handle) return;
            try
            {
                Rebuild(scene);
            }
            catch (System.Exception e)
            {
                _plugin.LogWarning("Entity IDs: rebuild failed: " + e.Message);
            }
        }

        public int LevelCount
        {
            get { return _level.Count; }
        }

        /// <summary>
        /// Every public lookup goes through here, so a scene change is picked up lazily before any
        /// id is read.
        /// </summary>
        private void EnsureBuilt()
        {
            Poll();
        }

        /// <summary>
        /// Categories come from list order: enemy types are added first, then projectiles, then
        /// objects. FromCollider tries types in that same order.
        /// </summary>
        private void ResolveTypes()
        {
            if (_typesResolved) return;
            _types.Clear();
            _typeCategories.Clear();
            _categoryByType.Clear();

            AddTypes(EnemyTypeNames, "enemy");
            AddTypes(ProjectileTypeNames, "projectile");
            AddTypes(ObjectTypeNames, "object");

            // Enemy hitbox colliders carry a link component that points at their enemy.
            _linkType = _bridge.FindType("EnemyIdentifierIdentifier");
            if (_linkType == null && _warnedNames.Add("EnemyIdentifierIdentifier"))
                _plugin.LogWarning("Entity IDs: game type 'EnemyIdentifierIdentifier' not found; enemy hitboxes are matched by hierarchy only.");

            // Left false when nothing resolved, so the next rebuild tries again; the link type
            // alone does not count.
            _typesResolved = _types.Count > 0;
        }

        private void AddTypes(string[] names, string category)
        {
            for (int i = 0; i < names.Length; i++)
            {
                System.Type resolved = _bridge.FindType(names[i]);
                if (resolved == null)
                {
                    if (_warnedNames.Add(names[i]))
                        _plugin.LogWarning("Entity IDs: game type '" + names[i] + "' not found; it is skipped.");
                    continue;
                }
                // A name that resolves to a type already added keeps the first category it was
                // given.
                if (!_types.Contains(resolved))
                {
                    _types.Add(resolved);
                    _typeCategories.Add(category);
                    _categoryByType[resolved] = category;
                }
            }
        }

        /// <summary>
        /// Checks the exact type, then each base type in turn. A subclass of a listed type takes
        /// the category of the nearest listed ancestor; a type with no listed ancestor is not
        /// tracked.
        /// </summary>
        private bool TryGetCategory(System.Type type, out string category)
        {
            if (_categoryByType.TryGetValue(type, out category)) return true;
            for (System.Type bass = type.BaseType; bass != null; bass = bass.BaseType)
                if (_categoryByType.TryGetValue(bass, out category)) return true;
            category = string.Empty;
            return false;
        }

        /// <summary>
        /// Clears every list and the map, bumps the revision, then numbers the scene's tracked
        /// components. All ids and spawned entries from the previous scene are discarded, even when
        /// the scan then returns early.
        /// </summary>
        private void Rebuild(Scene scene)
        {
            _level.Clear();
            _spawned.Clear();
            _byObject.Clear();
            InvalidateIds();
            _scene = scene;
            // Set again only at the very end, so any early return leaves the registry marked
            // unbuilt and Poll retries.
            _built = false;
            if (!scene.IsValid() || !scene.isLoaded) return;
            ResolveTypes();
            // With no resolved types there is nothing to match, and the scan of every component is
            // skipped.
            if (_types.Count == 0) return;

            List<Component> components = new List<Component>(512);
            GameObject[] roots;
            try
            {
                roots = scene.GetRootGameObjects();
            }
            catch (System.Exception e)
            {
                _plugin.LogWarning("Entity IDs: scene root scan failed: " + e.Message);
                return;
            }
            for (int i = 0; i < roots.Length; i++)
            {
                GameObject root = roots[i];
                if (root == null) continue;
                Component[] found;
                try
                {
                    // Passing true includes inactive objects, so entities that are disabled at
                    // load time still get level ids.
                    found = root.GetComponentsInChildren<Component>(true);
                }
                catch (System.Exception e)
                {
                    _plugin.LogWarning("Entity IDs: scan of '" + root.name + "' failed: " + e.Message);
                    continue;
                }
                // Components from all roots are gathered first so they can be sorted together,
                // independent of root order.
                for (int j = 0; j < found.Length; j++) components.Add(found[j]);
            }

            List<KeyValuePair<string, EntityRegistry.Entity>> keyed = new List<KeyValuePair<string, EntityRegistry.Entity>>(components.Count);
            for (int i = 0; i < components.Count; i++)
            {
                Component component = components[i];
                if (component == null) continue;
                string category;
                // Keeps only components in the scene being scanned whose runtime type, or a base
                // type, is listed.
                if (component.gameObject.scene.handle != scene.handle || !TryGetCategory(component.GetType(), out category)) continue;
                EntityRegistry.Entity candidate = new EntityRegistry.Entity { Component = component,
                    TypeName = component.GetType().Name, Category = category };
                keyed.Add(new KeyValuePair<string, EntityRegistry.Entity>(SortKey(component), candidate));
            }
            // Ordinal comparison keeps the order independent of culture, so the same scene always
            // yields the same ids.
            keyed.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));

            for (int i = 0; i < keyed.Count; i++)
            {
                EntityRegistry.Entity entity = keyed[i].Value;
                // Ids start at 1 in sorted order; with three matches the ids are 1, 2 and 3.
                entity.Id = i + 1;
                _level.Add(entity);
                int instanceId = entity.Component.gameObject.GetInstanceID();
                // When one game object carries several tracked components, only the first in
                // sorted order is reachable through the map; the rest are still in _level by id.
                if (!_byObject.ContainsKey(instanceId)) _byObject.Add(instanceId, entity);
            }
            _built = true;
            _plugin.LogInfo("Entity IDs: " + _level.Count + " entities in scene '" + scene.name + "' (IDs 1-" + _level.Count + "; objects spawned later get IDs from " + FirstSpawnedId + ").");
        }

        // Type name, then the sibling index path from the root, then the component's index among its kind on the object.
        private static string SortKey(Component component)
        {
            StringBuilder sb = new StringBuilder(96);
            sb.Append(component.GetType().Name).Append('\u0001');
            List<int> path = new List<int>(16);
            // Walks leaf to root, so the list is reversed below to write the path root first.
            for (Transform t = component.transform; t != null; t = t.parent)
                path.Add(t.GetSiblingIndex());
            for (int i = path.Count - 1; i >= 0; i--)
                sb.Append(path[i].ToString("D6", System.Globalization.CultureInfo.InvariantCulture)).Append('/');
            // Position among components of the same type on the object, so two such components on
            // one object still get distinct keys.
            int index = System.Array.IndexOf(component.gameObject.GetComponents(component.GetType()), component);
            sb.Append('#').Append(index.ToString("D3", System.Globalization.CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        // Finds the best match for a type name, enemy type, object name or category ("enemy", "projectile", "object"),
        // nearest to origin among equally good matches.
        public bool TryFindNearest(string name, Vector3 origin, out EntityRegistry.Entity nearest, out float distance)
        {
            nearest = null;
            distance = float.MaxValue;
            if (string.IsNullOrEmpty(name)) return false;
            EnsureBuilt();
            // Also false when no type resolved, since every search is done per listed type.
            if (_types.Count == 0) return false;

            // A query that equals a listed type name, ignoring case, searches only that type.
            int exact = -1;
            for (int i = 0; i < _types.Count; i++)
                if (string.Equals(_types[i].Name, name, System.StringComparison.OrdinalIgnoreCase)) { exact = i; break; }
            // A category query with no matching type name searches only the types in that
            // category; any other query searches every type and lets MatchRank decide.
            bool categoryQuery = string.Equals(name, "enemy", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "projectile", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "object", System.StringComparison.OrdinalIgnoreCase);

            Transform player = _bridge.PlayerTransform;
            Component best = null;
            string bestCategory = null;
            int bestRank = int.MaxValue;
            float bestSqr = float.MaxValue;
            // A component found under more than one listed type (a subclass and its base, say) is
            // ranked only once.
            var seen = new HashSet<int>();
            for (int t = 0; t < _types.Count; t++)
            {
                if (exact >= 0 && t != exact) continue;
                if (exact < 0 && categoryQuery && !string.Equals(_typeCategories[t], name, System.StringComparison.OrdinalIgnoreCase)) continue;
                Object[] found;
                // Passing false skips inactive objects. A type that fails to be searched is
                // skipped rather than ending the search.
                try { found = Object.FindObjectsOfType(_types[t], false); }
                catch { continue; }
                string category = _typeCategories[t];
                for (int i = 0; i < found.Length; i++)
                {
                    Component component = found[i] as Component;
                    if (component == null || !GameBridge.IsAlive(component) || !component.gameObject.activeInHierarchy) continue;
                    if (!seen.Add(component.GetInstanceID())) continue; // each component is considered once
                    if (player != null && component.transform.IsChildOf(player)) continue; // the player's own objects are not targets
                    int rank = MatchRank(component, category, name);
                    if (rank < 0) continue;
                    float sqr = (component.transform.position - origin).sqrMagnitude;
                    // Rank comes before distance: a rank 1 match far away beats a rank 3 match
                    // right at the origin. Squared distances are compared so no square root is
                    // taken per candidate.
                    if (rank < bestRank || (rank == bestRank && sqr < bestSqr))
                    {
                        bestRank = rank; bestSqr = sqr; best = component; bestCategory = category;
                    }
                }
            }
            if (best != null)
            {
                // The winner is mapped to its existing id, or registered as spawned if the scan
                // did not know it, so a search can add ids and bump the revision.
                nearest = ResolveEntity(best, bestCategory);
                distance = Mathf.Sqrt(bestSqr);
            }
            return nearest != null;
        }

        // 0: the type name matches. 1: the enemy type or the object name matches. 2: the enemy type begins with the name.
        // 3: the name is the category. -1: no match.
        private int MatchRank(Component component, string category, string name)
        {
            if (string.Equals(component.GetType().Name, name, System.StringComparison.OrdinalIgnoreCase)) return 0;
            if (string.Equals(category, "enemy", System.StringComparison.Ordinal))
            {
                string sub = EnemySubtype(component);
                if (sub.Length > 0)
                {
                    if (string.Equals(sub, name, System.StringComparison.OrdinalIgnoreCase)) return 1;
                    // The prefix rule needs the subtype to be strictly longer, so an equal string
                    // is already caught by rank 1 above.
                    if (sub.Length > name.Length && sub.StartsWith(name, System.StringComparison.OrdinalIgnoreCase)) return 2;
                }
            }
            string objectName = component.gameObject.name;
            if (!string.IsNullOrEmpty(objectName) && string.Equals(objectName, name, System.StringComparison.OrdinalIgnoreCase)) return 1;
            // Category matching here is case-insensitive, while the enemy check above is exact
            // because categories are always stored in lower case.
            if (string.Equals(category, name, System.StringComparison.OrdinalIgnoreCase)) return 3;
            return -1;
        }

        // The enemy's enemyType, falling back to its overrideFullName.
        public string EnemySubtype(Component component)
        {
            if (component == null) return string.Empty;
            object name = _bridge.GetMember(component, new[] { "enemyType" });
            string text = name != null ? name.ToString() : string.Empty;
            if (string.IsNullOrEmpty(text))
            {
                object full = _bridge.GetMember(component, new[] { "overrideFullName" });
                if (full is string) text = (string)full;
            }
            return text ?? string.Empty;
        }

        private EntityRegistry.Entity ResolveEntity(Component component, string category)
        {
            int instanceId = component.gameObject.GetInstanceID();
            Entity known;
            // A known entry whose component has been destroyed is ignored, and the live component
            // takes a new spawned id.
            if (_byObject.TryGetValue(instanceId, out known) && GameBridge.IsAlive(known.Component)) return known;
            return RegisterSpawned(component, category);
        }

        /// <summary>
        /// Reads the Rigidbody on the entity's own game object only; a body on a parent or child is
        /// not found and the result is false.
        /// </summary>
        public bool TryGetVelocity(Entity entity, out Vector3 velocity)
        {
            velocity = Vector3.zero;
            if (entity == null || !GameBridge.IsAlive(entity.Component)) return false;
            Rigidbody body = entity.Component.GetComponent<Rigidbody>();
            if (body == null) return false;
            velocity = body.velocity;
            return true;
        }

        // Casts a ray, then a 0.5 m sphere, from origin and returns the nearest registered entity hit.
        // occluded reports a solid collider that is not an entity lying in front of it.
        public EntityRegistry.Entity Pick(Vector3 origin, Vector3 direction, float maxDistance, out float hitDistance, out bool occluded)
        {
            EnsureBuilt();
            hitDistance = 0f;
            occluded = false;
            float nearestSolid = float.MaxValue;
            Transform player = _bridge.PlayerTransform;
            Entity entity = null;
            try
            {
                // Trigger colliders are included because entity hitboxes may be triggers; triggers
                // never count as occluders in BestHit.
                int count = Physics.RaycastNonAlloc(origin, direction, _hits, maxDistance, Physics.AllLayers, QueryTriggerInteraction.Collide);
                entity = BestHit(count, player, ref hitDistance, ref nearestSolid);
                // The sphere cast runs only when the thin ray found no entity, widening the pick
                // for small or fast targets. nearestSolid keeps the closest blocker from both
                // casts.
                if (entity == null)
                {
                    count = Physics.SphereCastNonAlloc(origin, 0.5f, direction, _hits, maxDistance, Physics.AllLayers, QueryTriggerInteraction.Collide);
                    entity = BestHit(count, player, ref hitDistance, ref nearestSolid);
                }
            }
            catch (System.Exception e)
            {
                // Only the first failure is logged, so a repeating error does not flood the log
                // every frame.
                if (!_pickWarned)
                {
                    _pickWarned = true;
                    _plugin.LogWarning("Entity inspector: pick failed: " + e.Message);
                }
                return null;
            }

            // The 0.01 margin keeps a blocker at the same distance as the entity from counting.
            // Example: an entity at 5.00 with a wall at 4.995 is not occluded, but a wall at 4.9
            // is.
            occluded = entity != null && nearestSolid < hitDistance - 0.01f;
            return entity;
        }

        /// <summary>
        /// The cast results are not sorted by distance, so every hit is checked and the closest
        /// entity kept. FromCollider may register unknown entities as spawned while this runs.
        /// </summary>
        private Entity BestHit(int count, Transform player, ref float hitDistance, ref float nearestSolid)
        {
            Entity bestEntity = null;
            float bestDistance = float.MaxValue;
            for (int i = 0; i < count && i < _hits.Length; i++)
            {
                Collider collider = _hits[i].collider;
                if (collider == null) continue;
                if (player != null && collider.transform.IsChildOf(player)) continue;
                float distance = _hits[i].distance;
                Entity entity = FromCollider(collider);
                if (entity == null)
                {
                    // A non-entity, non-trigger collider only updates the nearest blocker.
                    if (!collider.isTrigger && distance < nearestSolid) nearestSolid = distance;
                    continue;
                }
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    bestEntity = entity;
                }
            }
            // hitDistance is overwritten only when this pass found an entity, so a failed ray pass
            // leaves it for the sphere pass.
            if (bestEntity != null) hitDistance = bestDistance;
            return bestEntity;
        }

        public bool TryGetAimPosition(int id, out Vector3 position)
        {
            // With an empty hitbox the aim point is the entity's centre.
            return TryGetAimPosition(id, string.Empty, out position);
        }

        // Aims at a named hitbox of the entity, or at its centre when none is named.
        public bool TryGetAimPosition(int id, string hitbox, out Vector3 position)
        {
            Entity entity = Find(id);
            // Inactive entities count as not aimable even when still alive.
            if (entity == null || entity.Component == null || !GameBridge.IsAlive(entity.Component) || !entity.Component.gameObject.activeInHierarchy)
            {
                position = Vector3.zero;
                return false;
            }
            return TryGetAimPoint(entity.Component, hitbox, out position);
        }

        /// <summary>
        /// Search order: centre words, then the weakPoint member for "head" or "weakpoint", then
        /// colliders by name, then child transforms by name, then the limbs array. On failure,
        /// position is left at the target's transform position.
        /// </summary>
        private bool TryGetAimPoint(Component target, string hitbox, out Vector3 position)
        {
            position = target.transform.position;
            // Normalizing first lets "Left Arm", "left_arm" and "LEFTARM" all compare as
            // "leftarm".
            string wanted = NormalizeHitboxName(hitbox);
            if (wanted.Length == 0 || wanted == "center" || wanted == "body" || wanted == "torso" || wanted == "chest" || wanted == "middle")
            {
                // The centre path always returns true; at worst it falls back to the transform
                // position.
                return TryGetTargetCenter(target, out position);
            }

            if (wanted == "head" || wanted == "weakpoint")
            {
                object weakRaw = _bridge.GetMember(target, new[] { "weakPoint" });
                Transform weak = LookAtTransformOf(weakRaw);
                // If weakPoint is missing or inactive, the search goes on to name matching, where
                // "head" can still match a collider named that way.
                if (weak != null && weak.gameObject.activeInHierarchy && TryGetTransformPoint(weak, out position)) return true;
            }

            Collider[] colliders = null;
            // Inactive children are included in the search but skipped inside the loop, so only
            // active, enabled colliders are aimed at.
            try { colliders = target.GetComponentsInChildren<Collider>(true); } catch { colliders = null; }
            if (colliders != null)
            {
                for (int i = 0; i < colliders.Length; i++)
                {
                    Collider collider = colliders[i];
                    if (collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy) continue;
                    // Both names are checked, covering a collider whose own name and object name
                    // differ.
                    if (HitboxNameMatches(collider.name, wanted) || HitboxNameMatches(collider.gameObject.name, wanted))
                    {
                        // The collider's world bounds centre is used directly, not the transform
                        // position, so offset colliders are aimed at their volume.
                        position = collider.bounds.center;
                        return true;
                    }
                }
            }

            Transform[] children = null;
            try { children = target.GetComponentsInChildren<Transform>(true); } catch { children = null; }
            if (children != null)
            {
                for (int i = 0; i < children.Length; i++)
                {
                    Transform child = children[i];
                    if (child == null || !child.gameObject.activeInHierarchy) continue;
                    if (!HitboxNameMatches(child.name, wanted)) continue;
                    if (TryGetTransformPoint(child, out position)) return true;
                }
            }

            // The limbs member is read as a plain array of Components; any other shape is ignored.
            object limbs = _bridge.GetMember(target, new[] { "limbs" });
            System.Array limbArray = limbs as System.Array;
            if (limbArray != null)
            {
                for (int i = 0; i < limbArray.Length; i++)
                {
                    Component limb = limbArray.GetValue(i) as Component;
                    if (limb == null || !limb.gameObject.activeInHierarchy) continue;
                    if (!HitboxNameMatches(limb.gameObject.name, wanted)) continue;
                    if (TryGetTransformPoint(limb.transform, out position)) return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Tries the overrideCenter member, then the union of collider bounds, then the union of
        /// renderer bounds, then the transform position, so it always returns true.
        /// </summary>
        private bool TryGetTargetCenter(Component target, out Vector3 position)
        {
            Transform center = LookAtTransformOf(_bridge.GetMember(target, new[] { "overrideCenter" }));
            if (center != null && center.gameObject.activeInHierarchy && TryGetTransformPoint(center, out position)) return true;
            if (TryGetColliderCenter(target, out position)) return true;
            if (TryGetRendererCenter(target, out position)) return true;
            position = target.transform.position;
            return true;
        }

        /// <summary>
        /// False only for a null transform; otherwise it returns a collider or renderer centre, or
        /// the transform's own position.
        /// </summary>
        private bool TryGetTransformPoint(Transform transform, out Vector3 position)
        {
            if (transform == null)
            {
                position = Vector3.zero;
                return false;
            }
            if (TryGetColliderCenter(transform, out position)) return true;
            if (TryGetRendererCenter(transform, out position)) return true;
            position = transform.position;
            return true;
        }

        private static bool TryGetColliderCenter(Component target, out Vector3 center)
        {
            center = Vector3.zero;
            Collider[] colliders;
            try { colliders = target.GetComponentsInChildren<Collider>(true); } catch { return false; }
            bool has = false;
            // Bounds start from the first valid collider rather than this default, which sits at
            // the world origin and would drag the union toward it.
            Bounds bounds = new Bounds();
            for (int i = 0; i < colliders.Length; i++)
            {
                Collider collider = colliders[i];
                if (collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy) continue;
                if (!has) { bounds = collider.bounds; has = true; }
                else bounds.Encapsulate(collider.bounds);
            }
            // No enabled, active collider in the hierarchy gives false and leaves the centre at
            // zero.
            if (!has) return false;
            center = bounds.center;
            return true;
        }

        private static bool TryGetRendererCenter(Component target, out Vector3 center)
        {
            center = Vector3.zero;
            Renderer[] renderers;
            try { renderers = target.GetComponentsInChildren<Renderer>(true); } catch { return false; }
            bool has = false;
            // Starts from the first valid renderer for the same reason as the collider union.
            Bounds bounds = new Bounds();
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
                if (!has) { bounds = renderer.bounds; has = true; }
                else bounds.Encapsulate(renderer.bounds);
            }
            if (!has) return false;
            center = bounds.center;
            return true;
        }

        // Accepts a Transform, a GameObject or any Component.
        private static Transform LookAtTransformOf(object value)
        {
            Transform transform = value as Transform;
            if (transform != null) return transform;
            GameObject go = value as GameObject;
            if (go != null) return go.transform;
            Component component = value as Component;
            return component != null ? component.transform : null;
        }

        /// <summary>
        /// Keeps only letters and digits, lowered with the invariant culture; "Left_Arm 2" becomes
        /// "leftarm2".
        /// </summary>
        private static string NormalizeHitboxName(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            StringBuilder sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }

        /// <summary>
        /// wanted must already be normalized; callers pass the result of NormalizeHitboxName.
        /// </summary>
        private static bool HitboxNameMatches(string candidate, string wanted)
        {
            string normal = NormalizeHitboxName(candidate);
            if (normal.Length == 0) return false;
            if (normal == wanted) return true;
            // Names may carry a suffix after the wanted name.
            return wanted.Length >= 3 && normal.Length > wanted.Length && normal.StartsWith(wanted, System.StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns the transform position, not the centre used for aiming.
        /// </summary>
        public bool TryGetPosition(int id, out Vector3 position)
        {
            Entity entity = Find(id);
            if (entity == null || !GameBridge.IsAlive(entity.Component))
            {
                position = Vector3.zero;
                return false;
            }
            position = entity.Component.transform.position;
            return true;
        }

        // Known entities up the hierarchy first, then the enemy a hitbox links to, then the first tracked type up the hierarchy.
        private EntityRegistry.Entity FromCollider(Collider collider)
        {
            Entity known;
            for (Transform t = collider.transform; t != null; t = t.parent)
            {
                // The walk starts at the collider's own object, so a collider on the entity's
                // object is found at once.
                if (_byObject.TryGetValue(t.gameObject.GetInstanceID(), out known) && GameBridge.IsAlive(known.Component)) return known;
            }

            Component link = _linkType != null ? collider.GetComponent(_linkType) : null;
            if (link != null)
            {
                Component target = _bridge.GetMember(link, EnemyLinkNames) as Component;
                // The linked enemy is returned as known even if destroyed, since this check does
                // not test it for life.
                if (target != null && _byObject.TryGetValue(target.gameObject.GetInstanceID(), out known)) return known;
                if (target != null) return RegisterSpawned(target, "enemy");
            }

            // No link: walk up the hierarchy, honouring the type order.
            for (Transform t = collider.transform; t != null; t = t.parent)
            {
                // Type order makes an enemy type win over a projectile or object type found on the
                // same transform.
                for (int i = 0; i < _types.Count; i++)
                {
                    Component component = t.GetComponent(_types[i]);
                    if (component != null) return RegisterSpawned(component, _typeCategories[i]);
                }
            }
            return null;
        }

        // Entities not found by the scene scan get the next id from FirstSpawnedId on.
        private EntityRegistry.Entity RegisterSpawned(Component component, string category)
        {
            int instanceId = component.gameObject.GetInstanceID();
            Entity known;
            if (_byObject.TryGetValue(instanceId, out known) && GameBridge.IsAlive(known.Component)) return known;
            known = new EntityRegistry.Entity { Id = FirstSpawnedId + _spawned.Count, Component = component,
                TypeName = component.GetType().Name, Category = category, Spawned = true };
            _spawned.Add(known);
            _byObject[instanceId] = known;
            // Any new id makes the cached snapshot stale, so the next CaptureIds builds a new one.
            InvalidateIds();
            return known;
        }

        /// <summary>
        /// Returns null for unused ids. Level ids are checked first, so they take precedence if the
        /// level ever held FirstSpawnedId or more entries.
        /// </summary>
        public EntityRegistry.Entity Find(int id)
        {
            EnsureBuilt();
            if (id >= 1 && id <= _level.Count) return _level[id - 1];
            int spawnedIndex = id - FirstSpawnedId;
            if (spawnedIndex >= 0 && spawnedIndex < _spawned.Count) return _spawned[spawnedIndex];
            return null;
        }

        // A short text of the entity's known state fields, e.g. "hp 10  dead no".
        public string DescribeState(EntityRegistry.Entity entity)
        {
            // Fields that GetMember cannot resolve are left out. A destroyed or missing entity
            // gives an empty string.
            if (entity == null || !GameBridge.IsAlive(entity.Component)) return string.Empty;
            _stateText.Length = 0;
            for (int i = 0; i < StateLabels.Length; i++)
            {
                object value = _bridge.GetMember(entity.Component, StateCandidates[i]);
                if (value == null) continue;
                if (_stateText.Length > 0) _stateText.Append("  ");
                _stateText.Append(StateLabels[i]).Append(' ');
                // Floats keep at most two decimals with a dot: 12.345 becomes "12.35" and 10
                // becomes "10".
                if (value is float) _stateText.Append(((float)value).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
                else if (value is bool) _stateText.Append((bool)value ? "yes" : "no");
                else _stateText.Append(value.ToString());
            }
            return _stateText.ToString();
        }

        // The snapshot is cached until the ids change.
        public EntityRegistry.EntityIdSnapshot CaptureIds()
        {
            EnsureBuilt();
            // The cached snapshot object itself is returned while the revision is unchanged.
            if (_idSnapshot != null && _idSnapshot.Revision == _idRevision) return _idSnapshot;
            var list = new List<EntityRegistry.EntityIdState>(_level.Count + _spawned.Count);
            for (int i = 0; i < _level.Count; i++) AddIdState(list, _level[i]);
            for (int i = 0; i < _spawned.Count; i++) AddIdState(list, _spawned[i]);
            _idSnapshot = new EntityRegistry.EntityIdSnapshot { Revision = _idRevision, Entries = list.ToArray() };
            return _idSnapshot;
        }

        private static void AddIdState(List<EntityRegistry.EntityIdState> into, EntityRegistry.Entity entity)
        {
            if (entity == null) return;
            // ObjectId is 0 when the component is missing or destroyed, because Unity's null check
            // also treats destroyed objects as null.
            into.Add(new EntityRegistry.EntityIdState { Id = entity.Id, Component = entity.Component,
                ObjectId = entity.Component != null ? entity.Component.gameObject.GetInstanceID() : 0,
                TypeName = entity.TypeName, Category = entity.Category, Spawned = entity.Spawned });
        }

        /// <summary>
        /// Every path that changes ids calls this, so a snapshot never survives a change it does
        /// not reflect.
        /// </summary>
        private void InvalidateIds()
        {
            _idRevision++;
            _idSnapshot = null;
        }

        /// <summary>
        /// Replaces every id with the saved ones, so each id names the same entity it named at
        /// capture time.
        /// </summary>
        public void RestoreIds(EntityRegistry.EntityIdSnapshot saved)
        {
            if (saved == null || saved.Entries == null || saved.Entries.Length == 0) return;
            // The same snapshot is already in place.
            if (_idSnapshot != null && ReferenceEquals(_idSnapshot.Entries, saved.Entries)) return;
            // Runs before clearing so that a pending rescan happens now; afterwards the registry
            // counts as built for this scene and Poll will not wipe the restored ids.
            EnsureBuilt();
            _level.Clear();
            _spawned.Clear();
            _byObject.Clear();
            for (int i = 0; i < saved.Entries.Length; i++)
            {
                EntityIdState state = saved.Entries[i];
                if (state == null) continue;
                Component current = state.Component;
                // A destroyed component compares equal to null under Unity's overloaded operator
                // while the reference is still set; the object cast tells that case apart from an
                // entry that never had a component.
                if (current == null && (object)state.Component != null && RebuiltLookup != null)
                {
                    try { current = RebuiltLookup(state.ObjectId, state.Component.GetType()); }
                    catch { current = null; }
                }
                EntityRegistry.Entity entity = new EntityRegistry.Entity { Id = state.Id, Component = current,
                    TypeName = state.TypeName, Category = state.Category, Spawned = state.Spawned };
                if (state.Spawned)
                {
                    while (_spawned.Count < state.Id - FirstSpawnedId) _spawned.Add(new EntityRegistry.Entity { Id = FirstSpawnedId + _spawned.Count });
                    _spawned.Add(entity);
                }
                else
                {
                    while (_level.Count < state.Id - 1) _level.Add(new EntityRegistry.Entity { Id = _level.Count + 1 });
                    _level.Add(entity);
                }
                // Only live components go into the map, so FromCollider and ResolveEntity register
                // anything else as new.
                if (entity.Component != null && GameBridge.IsAlive(entity.Component)) _byObject[entity.Component.gameObject.GetInstanceID()] = entity;
            }
            // The saved entries become the current snapshot under a new revision, so CaptureIds
            // hands them back and restoring the same snapshot again returns early.
            _idSnapshot = new EntityRegistry.EntityIdSnapshot { Revision = ++_idRevision, Entries = saved.Entries };
        }
    }
}
