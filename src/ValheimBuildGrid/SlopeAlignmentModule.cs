using BepInEx.Configuration;
using UnityEngine;

namespace ValheimBuildGrid
{
    /// <summary>
    /// SLOPE / PITCHED ROOF GRID ALIGNMENT SYSTEM
    /// Computes an oblique coordinate system aligned with sloped/tilted surfaces.
    /// All units are relative to the hit piece's bounds center.
    /// </summary>
    public static class SlopeAlignmentModule
    {
        public static ConfigEntry<bool> EnableSlopeSnapping;

        public static void InitConfig(ConfigFile config)
        {
            EnableSlopeSnapping = config.Bind("6. Slope Alignment (Add-on)", "EnableSlopeSnapping", true,
                "Align the grid and snapping to sloped surfaces (26°/45° roofs, ramps, rafters).");
        }

        /// <summary>
        /// Computes oblique grid axes if the hit normal is classified as a slope (0.20 <= |Y| <= 0.96, horizontal part >= 0.20).
        /// Axes: Lateral (u), Along-Slope (v), Slope Normal.
        /// </summary>
        public static bool TryAlignSlope(
            Piece hitPiece,
            Vector3 hitPoint,
            Vector3 hitNormal,
            Bounds bounds,
            float gridSize,
            bool snapToCenter,
            out Vector3 snappedWorldPoint,
            out Vector3 worldNormal)
        {
            snappedWorldPoint = Vector3.zero;
            worldNormal = Vector3.up;

            if (EnableSlopeSnapping == null || !EnableSlopeSnapping.Value || hitPiece == null)
            {
                // Every failing path clears LastSlope.IsSlope so the overlay never draws stale
                // slope axes.
                LastSlope.IsSlope = false;
                return false;
            }

            Transform pieceTransform = hitPiece.transform;
            Vector3 localHit = pieceTransform.InverseTransformPoint(hitPoint);
            // Working in the piece's local space makes the axes follow the piece's rotation.
            Vector3 localNormal = pieceTransform.InverseTransformDirection(hitNormal).normalized;

            float absY = Mathf.Abs(localNormal.y);
            float horizMag = Mathf.Sqrt(localNormal.x * localNormal.x + localNormal.z * localNormal.z);

            // Dispatcher check: slope threshold
            bool isSlope = horizMag >= 0.20f && absY >= 0.20f && absY <= 0.96f;

            // |y| between 0.20 and 0.96 means a tilt of about 16° to 78°. A 26° roof (y ≈ 0.90)
            // and a 45° roof (y ≈ 0.71) both pass, while flat floors and walls do not.
            if (!isSlope)
            {
                LastSlope.IsSlope = false;
                return false;
            }

            // Lateral Axis (u): horizontal, perpendicular to the downhill direction
            Vector3 horizNormal = new Vector3(localNormal.x, 0f, localNormal.z).normalized;
            // Cross(up, horizNormal) is horizontal and perpendicular to the downhill direction. It
            // is nonzero because horizMag is at least 0.20.
            Vector3 localU = Vector3.Cross(Vector3.up, horizNormal).normalized;

            // Along-Slope Axis (v): lies in the surface, oriented uphill
            Vector3 localV = Vector3.Cross(localNormal, localU).normalized;
            // The sign is flipped so V always points uphill, keeping snapped V offsets consistent
            // across faces.
            if (localV.y < 0f)
            {
                localV = -localV;
            }

            // Local anchor origin is the bounds center
            Vector3 localAnchor = bounds.center;
            Vector3 offset = localHit - localAnchor;

            float hitU = Vector3.Dot(offset, localU);
            float hitV = Vector3.Dot(offset, localV);
            // The offset along the normal is kept unsnapped, so the point stays on the surface
            // while U and V snap.
            float hitW = Vector3.Dot(offset, localNormal);

            // Snap independently along oblique coordinate axes
            float snappedU = PlayerPlacementPatch.SnapCoordinate(hitU, gridSize, snapToCenter);
            float snappedV = PlayerPlacementPatch.SnapCoordinate(hitV, gridSize, snapToCenter);

            Vector3 localSnappedPoint = localAnchor + localU * snappedU + localV * snappedV + localNormal * hitW;

            snappedWorldPoint = pieceTransform.TransformPoint(localSnappedPoint);
            worldNormal = pieceTransform.TransformDirection(localNormal).normalized;

            // Save state for visual overlay
            LastSlope.IsSlope = true;
            LastSlope.WorldNormal = worldNormal;
            LastSlope.WorldU = pieceTransform.TransformDirection(localU).normalized;
            LastSlope.WorldV = pieceTransform.TransformDirection(localV).normalized;
            LastSlope.LocalHitU = hitU;
            LastSlope.LocalHitV = hitV;
            LastSlope.LocalAnchor = localAnchor;
            // Holds a live transform reference. Reset nulls it so a destroyed piece is not kept
            // alive.
            LastSlope.PieceTransform = pieceTransform;

            return true;
        }

        public struct SlopeData
        {
            public bool IsSlope;
            public Vector3 WorldNormal;
            public Vector3 WorldU;
            public Vector3 WorldV;
            public float LocalHitU;
            public float LocalHitV;
            public Vector3 LocalAnchor;
            public Transform PieceTransform;
        }

        public static SlopeData LastSlope;

        public static void Reset()
        {
            LastSlope.IsSlope = false;
            // Reset clears only the flag and the transform. The other fields stay stale, but they
            // are only meaningful while IsSlope is true.
            LastSlope.PieceTransform = null;
        }
    }
}
