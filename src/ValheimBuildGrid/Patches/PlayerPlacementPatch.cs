/*
 * Moves the building ghost onto a grid after the game has positioned it, then re-applies placement
 * validity for the new spot. The prefix gives the rug module its PrePlacement hook before the
 * vanilla UpdatePlacementGhost runs, and the postfix's finally block runs PostPlacement on every
 * exit. Between them, the postfix repeats the vanilla PieceRayTest through reflection. It snaps
 * the hit point either in the hit piece's local space or on terrain in world space, then lets the
 * slope, rail and rug modules adjust the target. Finally it offsets the ghost so its surface, or a
 * chosen snap point, rests on the target. Static caches keep reflection handles, snap-point
 * lookups, ghost colliders and the last computed offset between frames.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimBuildGrid
{
    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    public static class PlayerPlacementPatch
    {
        /// <summary>
        /// Reflection accessors for private Player members. All are filled by InitReflection, and
        /// any may stay null if the game lacks that member.
        /// </summary>
        private static Func<Player, GameObject> s_getPlacementGhost;
        private static Func<Player, int> s_getManualSnapPoint;
        private static Func<Player, List<Transform>> s_getTempSnapPoints1;
        private static Func<Player, List<Piece>> s_getTempPieces;
        private static Action<Player, bool> s_setPlacementGhostValid;
        private static MethodInfo s_pieceRayTestMethod;

        private static GameObject s_lastGhostInstance = null;

        /// <summary>
        /// Rounds a coordinate to the nearest grid line, or to the centre of the cell containing
        /// it. With val 1.3 and gridSize 0.5, val/gridSize is 2.6: normal snapping rounds to 3 and
        /// gives 1.5, while centre snapping floors to 2 and gives (2 + 0.5) × 0.5 = 1.25. A
        /// gridSize of zero divides by zero.
        /// </summary>
        public static float SnapCoordinate(float val, float gridSize, bool snapToCenter)
        {
            if (snapToCenter)
            {
                return (Mathf.Floor(val / gridSize) + 0.5f) * gridSize;
            }

            return Mathf.Round(val / gridSize) * gridSize;
        }

        [HarmonyPrefix]
        public static void Prefix(Player __instance)
        {
            if (!BuildGridPlugin.ModEnabled.Value)
            {
                return;
            }

            InitReflection();

            GameObject ghost = s_getPlacementGhost != null ? s_getPlacementGhost(__instance) : null;
            // Receives the ghost as it stands before vanilla code moves it. The ghost is null if
            // the getter is missing or the player has none.
            RugPlacementModule.PrePlacement(__instance, ghost);
        }

        [HarmonyPostfix]
        public static void Postfix(Player __instance, bool flashGuardStone)
        {
            // The try/finally guarantees RugPlacementModule.PostPlacement pairs with the
            // PrePlacement call from Prefix, even on early returns or exceptions.
            try
            {
                if (!BuildGridPlugin.ModEnabled.Value || !BuildGridPlugin.IsGridActive)
                {
                    s_lastGhostInstance = null;
                    GridRenderer.Hide();
                    return;
                }

                GameObject ghost = s_getPlacementGhost != null ? s_getPlacementGhost(__instance) : null;
                if (ghost == null)
                {
                    s_lastGhostInstance = null;
                    GridRenderer.Hide();
                    return;
                }

                if (ghost != s_lastGhostInstance)
                {
                    s_lastGhostInstance = ghost;
                }

                Piece ghostPiece = ghost.GetComponent<Piece>();
                if (ghostPiece == null)
                {
                    GridRenderer.Hide();
                    return;
                }

                // Without the PieceRayTest method there is no hit to snap to, so the ghost keeps
                // its vanilla position.
                if (!InitReflection())
                {
                    return;
                }

                bool hasNative = HasNativeSnapPoints(ghostPiece);
                // When SnapAllPieces is off, a piece with its own snap points defers to vanilla
                // snapping whenever the player's m_tempPieces list is non-empty. The grid is
                // hidden for that frame.
                if (!BuildGridPlugin.SnapAllPieces.Value)
                {
                    if (hasNative)
                    {
                        List<Piece> tempPieces = s_getTempPieces != null ? s_getTempPieces(__instance) : null;
                        if (tempPieces != null && tempPieces.Count > 0)
                        {
                            GridRenderer.Hide();
                            return;
                        }
                    }
                }

                // Passed as the sixth, by-value argument of PieceRayTest.
                bool rayHitsWater = ghostPiece.m_waterPiece || ghostPiece.m_noInWater;
                Vector3 hitPoint = Vector3.zero;
                Vector3 hitNormal = Vector3.zero;
                Piece hitPiece = null;
                Heightmap hitHeightmap = null;
                Collider hitCollider = null;

                // The shared argument array is refilled each call. MethodInfo.Invoke writes by-ref
                // results back into its elements, which is why the outputs are read from the array
                // afterwards and not from the locals.
                s_rayArgs[0] = hitPoint;
                s_rayArgs[1] = hitNormal;
                s_rayArgs[2] = hitPiece;
                s_rayArgs[3] = hitHeightmap;
                s_rayArgs[4] = hitCollider;
                s_rayArgs[5] = rayHitsWater;

                bool success = (bool)s_pieceRayTestMethod.Invoke(__instance, s_rayArgs);
                if (!success)
                {
                    GridRenderer.Hide();
                    return;
                }

                hitPoint = (Vector3)s_rayArgs[0];
                hitNormal = (Vector3)s_rayArgs[1];
                hitPiece = (Piece)s_rayArgs[2];
                hitHeightmap = (Heightmap)s_rayArgs[3];
                hitCollider = (Collider)s_rayArgs[4];

                // May replace the hit by reference, so every later step works from the adjusted
                // point, normal, piece and collider.
                RugPlacementModule.TryPassThroughRugToFloor(__instance, ghost, ref hitPoint, ref hitNormal, ref hitPiece, ref hitCollider);

                float activeGridSize = BuildGridPlugin.CurrentGridSize;
                Vector3 worldTarget;
                Vector3 targetNormal = Vector3.up;

                if (hitPiece != null)
                {
                    Bounds localBounds = GridRenderer.GetPieceLocalBounds(hitPiece);
                    bool isSnapToCenter = BuildGridPlugin.IsSnapToCenter;

                    // Slope alignment is tried first. Only when it declines is the hit snapped in
                    // the piece's local box below.
                    bool alignedToSlope = SlopeAlignmentModule.TryAlignSlope(hitPiece, hitPoint, hitNormal, localBounds, activeGridSize, isSnapToCenter, out worldTarget, out targetNormal);
                    if (!alignedToSlope)
                    {
                        Transform hitTransform = hitPiece.transform;
                        Vector3 localHitPt = hitTransform.InverseTransformPoint(hitPoint);
                        Vector3 localNormal = hitTransform.InverseTransformDirection(hitNormal);

                        // A tall thin piece is treated as a column: more than 1.2 high and under
                        // 0.8 deep on z or x. A hit more than 0.15 below its top has its vertical
                        // normal ignored, so it snaps to a side face. With bounds from 0 to 2 in
                        // y, a hit at y 1.0 lies below 1.85 and goes sideways.
                        bool isVerticalColumn = localBounds.size.y > 1.2f && (localBounds.size.z < 0.8f || localBounds.size.x < 0.8f);
                        bool isBelowTop = isVerticalColumn && localHitPt.y < localBounds.max.y - 0.15f;

                        float absX = Mathf.Abs(localNormal.x);
                        float absY = Mathf.Abs(localNormal.y);
                        float absZ = Mathf.Abs(localNormal.z);

                        if (isBelowTop)
                        {
                            absY = 0f;
                        }

                        // The dominant local normal axis picks the face. Ties favour Y, then Z,
                        // then X. The two in-plane coordinates are grid-snapped and the third is
                        // pinned to that face of the piece's bounds.
                        if (absY >= absX && absY >= absZ)
                        {
                            float sx = SnapCoordinate(localHitPt.x, activeGridSize, isSnapToCenter);
                            float sz = SnapCoordinate(localHitPt.z, activeGridSize, isSnapToCenter);
                            float signY = localNormal.y >= 0 ? 1f : -1f;
                            float faceY = signY > 0 ? localBounds.max.y : localBounds.min.y;
                            Vector3 snappedLocalPt = new Vector3(sx, faceY, sz);

                            targetNormal = Vector3.up * signY;
                            worldTarget = hitTransform.TransformPoint(snappedLocalPt);
                        }
                        else if (absZ >= absX && absZ >= absY)
                        {
                            float sx = SnapCoordinate(localHitPt.x, activeGridSize, isSnapToCenter);
                            float sy = SnapCoordinate(localHitPt.y, activeGridSize, isSnapToCenter);
                            // When the normal barely points along z, as after the column override,
                            // the side is picked from which half of the bounds the hit lies in.
                            float signZ = Mathf.Abs(localNormal.z) > 0.1f ? Mathf.Sign(localNormal.z) : (localHitPt.z >= localBounds.center.z ? 1f : -1f);
                            float faceZ = signZ > 0 ? localBounds.max.z : localBounds.min.z;
                            Vector3 snappedLocalPt = new Vector3(sx, sy, faceZ);

                            targetNormal = Vector3.forward * signZ;
                            worldTarget = hitTransform.TransformPoint(snappedLocalPt);
                        }
                        else
                        {
                            float sz = SnapCoordinate(localHitPt.z, activeGridSize, isSnapToCenter);
                            float sy = SnapCoordinate(localHitPt.y, activeGridSize, isSnapToCenter);
                            float signX = Mathf.Abs(localNormal.x) > 0.1f ? Mathf.Sign(localNormal.x) : (localHitPt.x >= localBounds.center.x ? 1f : -1f);
                            float faceX = signX > 0 ? localBounds.max.x : localBounds.min.x;
                            Vector3 snappedLocalPt = new Vector3(faceX, sy, sz);

                            targetNormal = Vector3.right * signX;
                            worldTarget = hitTransform.TransformPoint(snappedLocalPt);
                        }

                        // The target normal was built as a local axis, so it is brought back to
                        // world space here.
                        targetNormal = hitTransform.TransformDirection(targetNormal).normalized;
                    }

                    // If the normal points along the camera's view direction it faces away from
                    // the viewer, so it is flipped.
                    if (Camera.main != null)
                    {
                        Vector3 viewDir = Camera.main.transform.forward;
                        if (Vector3.Dot(targetNormal, viewDir) > 0f)
                        {
                            targetNormal = -targetNormal;
                        }
                    }
                }
                else
                {
                    // Terrain or non-piece hit: any slope state is cleared. X and z are snapped in
                    // world space, and y is taken from the ground height at the snapped column
                    // when ZoneSystem exists, or kept from the hit otherwise.
                    SlopeAlignmentModule.Reset();

                    bool isSnapToCenter = BuildGridPlugin.IsSnapToCenter;
                    float sx = SnapCoordinate(hitPoint.x, activeGridSize, isSnapToCenter);
                    float sz = SnapCoordinate(hitPoint.z, activeGridSize, isSnapToCenter);
                    float sy = hitPoint.y;

                    if (ZoneSystem.instance != null)
                    {
                        sy = ZoneSystem.instance.GetGroundHeight(new Vector3(sx, 0f, sz));
                    }

                    worldTarget = new Vector3(sx, sy, sz);
                    targetNormal = Vector3.up;

                    if (Camera.main != null)
                    {
                        Vector3 viewDir = Camera.main.transform.forward;
                        // With an upward normal this flips to down only when the camera looks
                        // upward.
                        if (Vector3.Dot(targetNormal, viewDir) > 0f)
                        {
                            targetNormal = -targetNormal;
                        }
                    }
                }

                // The guide rail may override both the target and, by reference, the normal.
                worldTarget = GuideRailModule.ApplyAxisLock(worldTarget, ref targetNormal, hitPiece, activeGridSize);

                Vector3 ghostOffset = Vector3.zero;
                bool hasManualOffset = false;

                // A manually selected snap point takes precedence. The ghost is shifted by its
                // rotated negative local position, which puts that point on the target; scale is
                // not applied.
                if (s_getManualSnapPoint != null && s_getTempSnapPoints1 != null)
                {
                    int manualIdx = s_getManualSnapPoint(__instance);
                    List<Transform> tempPts = s_getTempSnapPoints1(__instance);
                    if (manualIdx >= 0 && tempPts != null && manualIdx < tempPts.Count)
                    {
                        Transform snapPt = tempPts[manualIdx];
                        if (snapPt != null)
                        {
                            ghostOffset = ghost.transform.rotation * -snapPt.localPosition;
                            hasManualOffset = true;
                        }
                    }
                }

                if (!hasManualOffset)
                {
                    ghostOffset = CalculateSurfaceAlignmentOffset(ghost, worldTarget, targetNormal, ghost.transform.rotation);
                }

                ghost.transform.position = worldTarget + ghostOffset;

                // Validity is re-checked at the new position. No-build zones and ward access can
                // make it invalid. When both pass and the rug module says to ignore rugs, it is
                // forced valid; otherwise the vanilla verdict stands.
                if (Location.IsInsideNoBuildLocation(ghost.transform.position))
                {
                    SetPlacementGhostValid(__instance, false);
                }
                else
                {
                    PrivateArea pArea = ghostPiece.GetComponent<PrivateArea>();
                    // A ward being placed passes its own radius and the ward flag to the access
                    // check. Other pieces pass radius 0.
                    float pRadius = pArea != null ? pArea.m_radius : 0f;
                    bool isWard = pArea != null;
                    if (!PrivateArea.CheckAccess(ghost.transform.position, pRadius, flashGuardStone, isWard))
                    {
                        SetPlacementGhostValid(__instance, false);
                    }
                    else if (RugPlacementModule.ShouldIgnoreRugs(ghost))
                    {
                        SetPlacementGhostValid(__instance, true);
                    }
                }

                if (BuildGridPlugin.ShowVisualGrid.Value)
                {
                    GridRenderer.UpdateGrid(hitPiece, hitCollider, hitPoint, hitNormal, worldTarget, activeGridSize, ghost);
                }
                else
                {
                    GridRenderer.Hide();
                }
            }
            finally
            {
                RugPlacementModule.PostPlacement();
            }
        }

        /// <summary>
        /// A no-op when the delegate could not be created.
        /// </summary>
        private static void SetPlacementGhostValid(Player player, bool valid)
        {
            if (s_setPlacementGhostValid != null && player != null)
            {
                s_setPlacementGhostValid(player, valid);
            }
        }

        /// <summary>
        /// Returns the shift from target point to ghost pivot that rests the ghost's nearest
        /// collider surface on the target. The ghost is parked 50 units out along the normal so the
        /// target lies outside its colliders. The offset is pivot minus the closest collider point.
        /// For a 1 m cube centred on its pivot with normal up, the closest point is 0.5 below the
        /// pivot, so the offset is (0, 0.5, 0).
        /// </summary>
        public static Vector3 CalculateSurfaceAlignmentOffset(GameObject ghost, Vector3 targetPoint, Vector3 normal, Quaternion rot)
        {
            if (ghost == null) return Vector3.zero;

            // The target point is not part of the cache key. The ghost is always parked at target
            // plus normal × 50, so the offset depends only on ghost, rotation and normal. Normals
            // whose squared difference is under 0.0001 reuse it.
            if (ghost == s_lastOffsetGhost &&
                rot == s_lastOffsetRot &&
                (normal - s_lastOffsetNormal).sqrMagnitude < 0.0001f)
            {
                return s_lastComputedOffset;
            }

            // Active child colliders are gathered once per ghost object and reused until a
            // different ghost appears.
            if (ghost != s_cachedGhostForColliders)
            {
                s_cachedGhostForColliders = ghost;
                s_ghostCollidersList.Clear();
                ghost.GetComponentsInChildren<Collider>(false, s_ghostCollidersList);
            }
            // Returns before moving the ghost. This result is not cached.
            if (s_ghostCollidersList.Count == 0) return Vector3.zero;

            Transform ghostTransform = ghost.transform;
            Vector3 originalPos = ghostTransform.position;
            Quaternion originalRot = ghostTransform.rotation;

            // The real position and rotation are saved first and restored below, so the ghost's
            // transform is unchanged once the method returns.
            ghostTransform.position = targetPoint + normal * 50f;
            ghostTransform.rotation = rot;

            Vector3 closestToTarget = Vector3.zero;
            float minDist = 999999f;

            for (int i = 0; i < s_ghostCollidersList.Count; i++)
            {
                Collider col = s_ghostCollidersList[i];
                if (col == null || col.isTrigger || !col.enabled) continue;

                MeshCollider mc = col as MeshCollider;
                // Collider.ClosestPoint supports only box, sphere, capsule and convex mesh
                // colliders, so concave meshes are skipped, along with triggers and disabled
                // colliders.
                if (mc != null && !mc.convex) continue;

                Vector3 cp = col.ClosestPoint(targetPoint);
                float d = Vector3.Distance(cp, targetPoint);
                if (d < minDist)
                {
                    closestToTarget = cp;
                    minDist = d;
                }
            }

            Vector3 offset;
            // minDist keeps its 999999 start only when no collider qualified. In that case the
            // offset is half the rotated bounds along the normal: extents (1, 0.5, 1) with
            // identity rotation and normal up give 0.5.
            if (minDist < 999990f)
            {
                offset = ghostTransform.position - closestToTarget;
            }
            else
            {
                Piece p = ghost.GetComponent<Piece>();
                Bounds b = GridRenderer.GetPieceLocalBounds(p);
                float halfExtent = Mathf.Abs(Vector3.Dot(rot * b.extents, normal));
                offset = normal * halfExtent;
            }

            ghostTransform.position = originalPos;
            ghostTransform.rotation = originalRot;

            s_lastOffsetGhost = ghost;
            s_lastOffsetNormal = normal;
            s_lastOffsetRot = rot;
            s_lastComputedOffset = offset;

            return offset;
        }

        /// <summary>
        /// The private field getters and the SetPlacementGhostValid delegate are created once.
        /// PieceRayTest is looked up again on each call until found. The return value reports only
        /// whether PieceRayTest is available.
        /// </summary>
        private static bool InitReflection()
        {
            if (s_getPlacementGhost == null)
            {
                s_getPlacementGhost = FastReflection.CreateGetter<Player, GameObject>("m_placementGhost");
                s_getManualSnapPoint = FastReflection.CreateGetter<Player, int>("m_manualSnapPoint");
                s_getTempSnapPoints1 = FastReflection.CreateGetter<Player, List<Transform>>("m_tempSnapPoints1");
                s_getTempPieces = FastReflection.CreateGetter<Player, List<Piece>>("m_tempPieces");

                MethodInfo setValidMethod = AccessTools.Method(typeof(Player), "SetPlacementGhostValid", new Type[] { typeof(bool) });
                if (setValidMethod != null)
                {
                    try
                    {
                        // A failed delegate bind is swallowed and leaves the delegate null, which
                        // turns SetPlacementGhostValid into a no-op.
                        s_setPlacementGhostValid = (Action<Player, bool>)Delegate.CreateDelegate(typeof(Action<Player, bool>), setValidMethod);
                    }
                    catch
                    {
                    }
                }
            }

            if (s_pieceRayTestMethod == null)
            {
                // The signature has five by-ref outputs and a by-value bool, matching the
                // s_rayArgs layout used in Postfix.
                s_pieceRayTestMethod = AccessTools.Method(typeof(Player), "PieceRayTest", new Type[]
                {
                    typeof(Vector3).MakeByRefType(),
                    typeof(Vector3).MakeByRefType(),
                    typeof(Piece).MakeByRefType(),
                    typeof(Heightmap).MakeByRefType(),
                    typeof(Collider).MakeByRefType(),
                    typeof(bool)
                });
            }

            return s_pieceRayTestMethod != null;
        }

        /// <summary>
        /// Only direct children tagged snappoint count. Results are cached by the piece's instance
        /// ID.
        /// </summary>
        private static bool HasNativeSnapPoints(Piece piece)
        {
            if (piece == null)
            {
                return false;
            }

            int id = piece.GetInstanceID();
            bool cached;
            if (s_hasSnapPointsCache.TryGetValue(id, out cached))
            {
                return cached;
            }

            Transform pieceTransform = piece.transform;
            int childCount = pieceTransform.childCount;
            bool found = false;
            for (int i = 0; i < childCount; i++)
            {
                if (pieceTransform.GetChild(i).CompareTag("snappoint"))
                {
                    found = true;
                    break;
                }
            }

            // The cache is emptied once it holds more than 512 entries, so it stays bounded while
            // ghosts for new pieces keep adding IDs.
            if (s_hasSnapPointsCache.Count > 512)
            {
                s_hasSnapPointsCache.Clear();
            }

            s_hasSnapPointsCache[id] = found;
            return found;
        }

        /// <summary>
        /// Shared argument buffer for PieceRayTest, reused to avoid an allocation per frame.
        /// </summary>
        private static readonly object[] s_rayArgs = new object[6];

        private static readonly Dictionary<int, bool> s_hasSnapPointsCache = new Dictionary<int, bool>(64);
        /// <summary>
        /// Which ghost the collider list belongs to. The fields after it hold the key and result of
        /// the last offset computation.
        /// </summary>
        private static GameObject s_cachedGhostForColliders = null;
        private static readonly List<Collider> s_ghostCollidersList = new List<Collider>(16);
        private static GameObject s_lastOffsetGhost = null;
        private static Vector3 s_lastOffsetNormal = Vector3.zero;
        private static Quaternion s_lastOffsetRot = Quaternion.identity;
        private static Vector3 s_lastComputedOffset = Vector3.zero;
    }
}
