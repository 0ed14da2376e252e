using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimBuildGrid
{
    /// <summary>
    /// RUG / CARPET PLACEMENT MODULE
    /// Prevents rugs from snapping to each other or blocking floor placement.
    /// When active (ON via hotkey), temporarily disables physics colliders of existing rug pieces
    /// under the player's aim during placement, causing rugs to be treated as pass-through.
    /// </summary>
    public static class RugPlacementModule
    {
        /// <summary>
        /// Starts on, so pass-through works without the hotkey. AutoRugMode matters only once this
        /// is toggled off.
        /// </summary>
        public static bool IsRugModeActive = true;
        // Temporarily holds colliders disabled during our PrePlacement override so we can restore them after placement
        private static readonly List<Collider> s_disabledColliders = new List<Collider>(64);
        /// <summary>
        /// Not readonly, because PrePlacement replaces it with a larger array when it fills.
        /// </summary>
        private static Collider[] s_overlapCollidersBuffer = new Collider[32];
        private static readonly RaycastHit[] s_raycastHitsBuffer = new RaycastHit[16];
        private static readonly HitDistanceComparer s_hitDistanceComparer = new HitDistanceComparer();
        /// <summary>
        /// Keyed by Unity instance ID. The whole cache is dropped once it passes 1024 entries,
        /// rather than evicting single entries.
        /// </summary>
        private static readonly Dictionary<int, bool> s_isRugCache = new Dictionary<int, bool>(128);

        private class HitDistanceComparer : IComparer<RaycastHit>
        {
            public int Compare(RaycastHit a, RaycastHit b)
            {
                return a.distance.CompareTo(b.distance);
            }
        }

        public static ConfigEntry<bool> EnableRugMode;
        public static ConfigEntry<KeyCode> ToggleRugModeKey;
        public static ConfigEntry<bool> AutoRugMode;

        /// <summary>
        /// Reads Player's private m_placeRayMask. If it stays null, the floor raycast uses -1,
        /// meaning all layers.
        /// </summary>
        private static Func<Player, int> s_getPlaceRayMask;

        private static void InitReflection()
        {
            if (s_getPlaceRayMask == null)
                s_getPlaceRayMask = FastReflection.CreateGetter<Player, int>("m_placeRayMask");
        }

        public static void InitConfig(ConfigFile config)
        {
            // Also called lazily from TryPassThroughRugToFloor, so the getter exists even if that
            // runs first.
            InitReflection();
            EnableRugMode = config.Bind("7. Rugs & Carpets (Add-on)", "EnableRugMode", true,
                "Enable the rug pass-through module (placement ignores existing rugs and targets the floor beneath them).");
            ToggleRugModeKey = config.Bind("7. Rugs & Carpets (Add-on)", "ToggleRugModeKey", KeyCode.P,
                "Key to toggle rug pass-through mode on/off.");
            AutoRugMode = config.Bind("7. Rugs & Carpets (Add-on)", "AutoRugMode", true,
                "Automatically enable rug pass-through when a rug or carpet is selected in the build menu.");
        }

        public static void HandleInput()
        {
            if (EnableRugMode == null || !EnableRugMode.Value) return;

            if (Input.GetKeyDown(ToggleRugModeKey.Value))
            {
                IsRugModeActive = !IsRugModeActive;
                BuildGridPlugin.Log($"Rug Placement Mode toggled: {IsRugModeActive}");

                if (MessageHud.instance != null)
                {
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, BuildGridLocalization.RugModeToggleStatus(IsRugModeActive));
                }
            }
        }

        /// <summary>
        /// Determines if a piece or collider is classified as a rug or carpet.
        /// Checks GameObject name and Piece name (case-insensitive), with instance caching.
        /// </summary>
        public static bool IsRug(GameObject go, Piece piece)
        {
            // The GameObject's ID takes precedence over the piece's. With both null the key is 0,
            // and the result is computed but not cached.
            int key = go != null ? go.GetInstanceID() : (piece != null ? piece.GetInstanceID() : 0);

            if (key != 0 && s_isRugCache.TryGetValue(key, out bool cached))
            {
                return cached;
            }

            bool result = ComputeIsRug(go, piece);

            if (key != 0)
            {
                if (s_isRugCache.Count > 1024) s_isRugCache.Clear();
                s_isRugCache[key] = result;
            }

            return result;
        }

        private static bool ComputeIsRug(GameObject go, Piece piece)
        {
            // 1. GameObject name check
            if (go != null)
            {
                string goName = go.name;
                // Substring match, case-insensitive: any name containing "rug" or "carpet"
                // anywhere counts.
                if (goName.IndexOf("rug", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    goName.IndexOf("carpet", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            // 2. Piece name / localized name check
            if (piece != null && !string.IsNullOrEmpty(piece.m_name))
            {
                if (piece.m_name.IndexOf("rug", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    piece.m_name.IndexOf("carpet", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }

                if (Localization.instance != null)
                {
                    // The localized display name is also checked, against the Cyrillic terms
                    // below.
                    string localized = Localization.instance.Localize(piece.m_name);
                    if (!string.IsNullOrEmpty(localized))
                    {
                        if (localized.IndexOf("ковер", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            localized.IndexOf("ковёр", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            localized.IndexOf("коврик", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Checks if a target piece is a rug or carpet.
        /// </summary>
        public static bool IsRugPiece(Piece piece)
        {
            if (piece == null) return false;
            return IsRug(piece.gameObject, piece);
        }

        /// <summary>
        /// Checks if a collider belongs to a rug or carpet piece.
        /// </summary>
        public static bool IsRugCollider(Collider c)
        {
            if (c == null) return false;
            
            // A collider on a child object is classified by its owning piece, so the piece's names
            // decide.
            Piece parentPiece = c.GetComponentInParent<Piece>();
            if (parentPiece != null)
            {
                return IsRug(parentPiece.gameObject, parentPiece);
            }
            
            return IsRug(c.gameObject, null);
        }

        /// <summary>
        /// Checks if rug pass-through should be active for the current placement context.
        /// </summary>
        public static bool ShouldIgnoreRugs(GameObject placementGhost)
        {
            if (EnableRugMode == null || !EnableRugMode.Value) return false;
            // Manual mode wins. Auto mode only looks at the ghost being placed.
            if (IsRugModeActive) return true;

            if (AutoRugMode != null && AutoRugMode.Value && placementGhost != null)
            {
                Piece ghostPiece = placementGhost.GetComponent<Piece>();
                if (IsRug(placementGhost, ghostPiece))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Temporarily disables Piece collider(s) of RUG objects within the player's aim radius before placement.
        /// Call this before the original placement update.
        /// </summary>
        public static void PrePlacement(Player player, GameObject placementGhost)
        {
            // Cleared first, so PostPlacement restores only colliders disabled by this call.
            s_disabledColliders.Clear();

            if (player == null || !ShouldIgnoreRugs(placementGhost))
            {
                return;
            }

            // Calculate player's placement aiming point
            Vector3 aimPoint = player.m_eye != null
                ? player.m_eye.transform.position + player.m_eye.transform.forward * 4f
                : player.transform.position + player.transform.forward * 4f;

            // Query nearby piece colliders within 6m sphere, growing the buffer until all of them fit
            int pieceLayerMask = LayerMask.GetMask("piece", "Default");
            // A 6 m sphere around a point 4 m ahead of the eye reaches up to 10 m from the eye.
            int count = Physics.OverlapSphereNonAlloc(aimPoint, 6f, s_overlapCollidersBuffer, pieceLayerMask);
            // NonAlloc returns at most the buffer length, so a full buffer may be truncated. It is
            // doubled and re-queried (32, 64, 128 …), and the larger buffer is kept.
            while (count == s_overlapCollidersBuffer.Length)
            {
                s_overlapCollidersBuffer = new Collider[count * 2];
                count = Physics.OverlapSphereNonAlloc(aimPoint, 6f, s_overlapCollidersBuffer, pieceLayerMask);
            }

            for (int i = 0; i < count; i++)
            {
                Collider c = s_overlapCollidersBuffer[i];
                // Colliders already disabled are skipped, so PostPlacement never enables something
                // it did not turn off. Triggers are skipped as well.
                if (c == null || !c.enabled || c.isTrigger) continue;

                // Skip the colliders of the ghost itself
                if (placementGhost != null && (c.gameObject == placementGhost || c.transform.IsChildOf(placementGhost.transform)))
                {
                    // The ghost's own colliders stay enabled even when the ghost is itself a rug.
                    continue;
                }

                if (IsRugCollider(c))
                {
                    c.enabled = false;
                    s_disabledColliders.Add(c);
                }
            }
        }

        /// <summary>
        /// Restores collider state disabled in PrePlacement. Call AFTER placement.
        /// </summary>
        public static void PostPlacement()
        {
            for (int i = 0; i < s_disabledColliders.Count; i++)
            {
                Collider c = s_disabledColliders[i];
                // Destroyed Unity objects compare equal to null. This covers a rug removed between
                // PrePlacement and PostPlacement.
                if (c != null)
                {
                    c.enabled = true;
                }
            }
            s_disabledColliders.Clear();
        }

        /// <summary>
        /// Passes through rug targets (hitPiece or collider belongs to a rug) and re-raycasts below the rug to hit the floor underneath.
        /// </summary>
        public static bool TryPassThroughRugToFloor(Player player, GameObject placementGhost, ref Vector3 hitPoint, ref Vector3 hitNormal, ref Piece hitPiece, ref Collider collider)
        {
            if (!ShouldIgnoreRugs(placementGhost))
            {
                return false;
            }

            bool isRugHit = IsRugPiece(hitPiece) || IsRugCollider(collider);
            if (!isRugHit)
            {
                return false;
            }

            // We hit a RUG! Re-raycast slightly lower to find the floor underneath.
            InitReflection();
            int rayMask = s_getPlaceRayMask != null && player != null ? s_getPlaceRayMask(player) : -1;
            // The ray starts 0.2 above the rug hit and runs 5 m down, so it hits both the rug and
            // whatever lies beneath. At most 16 hits are kept.
            int hitCount = Physics.RaycastNonAlloc(hitPoint + Vector3.up * 0.2f, Vector3.down, s_raycastHitsBuffer, 5f, rayMask);

            if (hitCount > 0)
            {
                if (hitCount > 1)
                {
                    // RaycastNonAlloc does not order its hits, so they are sorted to take the
                    // nearest non-rug surface first.
                    Array.Sort(s_raycastHitsBuffer, 0, hitCount, s_hitDistanceComparer);
                }

                for (int i = 0; i < hitCount; i++)
                {
                    RaycastHit floorHit = s_raycastHitsBuffer[i];
                    Collider floorCollider = floorHit.collider;
                    if (floorCollider == null) continue;

                    // Skip collider if it belongs to a rug
                    Piece floorPiece = floorCollider.GetComponentInParent<Piece>();
                    if (floorPiece != null && IsRugPiece(floorPiece))
                    {
                        continue;
                    }
                    if (IsRugCollider(floorCollider))
                    {
                        continue;
                    }

                    // Found a non-rug surface underneath
                    hitPoint = floorHit.point;
                    hitNormal = floorHit.normal;
                    // hitPiece becomes null when the surface below is not part of a piece, such as
                    // terrain.
                    hitPiece = floorPiece;
                    collider = floorCollider;
                    return true;
                }
            }

            // When only rugs lie within 5 m below, the ref values are left unchanged.
            return false;
        }

        public static void Reset()
        {
            // Colliders are restored before the cache is cleared, since the restore does not use
            // the cache.
            PostPlacement();
            s_isRugCache.Clear();
        }
    }
}
