using BepInEx.Configuration;
using UnityEngine;

namespace ValheimBuildGrid
{
    /// <summary>
    /// SMART AXIS LOCK / GUIDE RAIL MODULE
    /// When active (ON via hotkey), locks placement movement so the player can only
    /// build perfectly straight rows:
    ///  - Anchor is set with the first piece (or on ground). Then:
    ///  - Movement during aiming is locked exclusively to the longitudinal or transverse axis
    ///    of the anchor piece (exclusive horizontal axis lock).
    /// Hotkey: ToggleGuideRailKey (default L). Color: GuideRailColor (ember orange #FF8A4CFF).
    /// </summary>
    public static class GuideRailModule
    {
        /// <summary>
        /// IsRailActive changes only through the hotkey in HandleInput and through Reset. The
        /// anchor fields below mean something only while HasAnchor is true.
        /// </summary>
        public static bool IsRailActive = false;
        public static bool HasAnchor = false;
        public static Vector3 AnchorPoint = Vector3.zero;
        public static Vector3 AnchorNormal = Vector3.up;
        public static Vector3 AnchorDirX = Vector3.right; // Transverse axis (width/X)
        public static Vector3 AnchorDirZ = Vector3.forward; // Longitudinal axis (depth/Z)
        public static bool AnchorIsOnPiece = false;

        public enum LockedAxis { None, AxisX, AxisZ }
        public static LockedAxis CurrentAxis = LockedAxis.None;

        public static ConfigEntry<bool> EnableGuideRail;
        public static ConfigEntry<KeyCode> ToggleGuideRailKey;
        public static ConfigEntry<string> GuideRailColorHex;

        public static void InitConfig(ConfigFile config)
        {
            EnableGuideRail = config.Bind("5. Guide Rail (Add-on)", "EnableGuideRail", true,
                "Enable the Guide Rail module (smart axis lock for placing straight rows).");
            ToggleGuideRailKey = config.Bind("5. Guide Rail (Add-on)", "ToggleGuideRailKey", KeyCode.L,
                "Key to toggle the guide rail on/off.");
            GuideRailColorHex = config.Bind("5. Guide Rail (Add-on)", "GuideRailColor", "#FF8A4CFF",
                "Guide rail line and anchor color in HEX with alpha (Default: ember orange #FF8A4CFF).");
        }

        /// <summary>
        /// Handles toggle key (default L) and resets state if turned off.
        /// </summary>
        public static void HandleInput()
        {
            // When the module is switched off in config, any active rail is cleared at once so no
            // stale anchor or axis lock lingers.
            if (EnableGuideRail == null || !EnableGuideRail.Value)
            {
                if (IsRailActive) Reset();
                return;
            }

            if (Input.GetKeyDown(ToggleGuideRailKey.Value))
            {
                IsRailActive = !IsRailActive;
                if (!IsRailActive)
                {
                    Reset();
                }
                else
                {
                    // Turning the rail on always starts without an anchor. The next ApplyAxisLock
                    // call captures the current target as the anchor.
                    HasAnchor = false;
                    CurrentAxis = LockedAxis.None;
                }

                if (MessageHud.instance != null)
                {
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, BuildGridLocalization.GuideRailToggleStatus(IsRailActive));
                }
            }
        }

        /// <summary>
        /// Adjusts raw snapped placement point.
        /// Returns the locked point and replaces the normal with the anchor normal once an anchor exists.
        /// </summary>
        public static Vector3 ApplyAxisLock(Vector3 rawSnappedPoint, ref Vector3 normal, Piece hitPiece, float gridSize)
        {
            // Inactive rail: the point is returned as is and the ref normal is left untouched.
            if (!IsRailActive || (EnableGuideRail != null && !EnableGuideRail.Value))
            {
                return rawSnappedPoint;
            }

            // 1. If no anchor exists, set it from current target (no locking on first piece)
            if (!HasAnchor)
            {
                AnchorPoint = rawSnappedPoint;
                AnchorNormal = normal;
                // AnchorIsOnPiece later decides whether locked points are re-projected onto
                // terrain. Below it, |normal.y| > 0.7 (a surface within about 45.6° of horizontal)
                // counts as floor, and anything steeper counts as wall.
                AnchorIsOnPiece = hitPiece != null;

                // Compute local axes of the anchor piece/surface
                if (Mathf.Abs(normal.y) > 0.7f)
                {
                    // Horizontal surface (floor or roof/slope)
                    if (hitPiece != null)
                    {
                        // Piece horizontal axes projected on the plane
                        Vector3 dirZ = Vector3.ProjectOnPlane(hitPiece.transform.forward, normal).normalized;
                        Vector3 dirX = Vector3.ProjectOnPlane(hitPiece.transform.right, normal).normalized;

                        // Vector3.normalized yields zero for a near-zero vector. If a piece axis
                        // is almost parallel to the normal, its projection collapses, and the 0.1
                        // test falls back to world axes.
                        if (dirZ.sqrMagnitude > 0.1f && dirX.sqrMagnitude > 0.1f)
                        {
                            AnchorDirZ = dirZ;
                            AnchorDirX = dirX;
                        }
                        else
                        {
                            AnchorDirX = Vector3.right;
                            AnchorDirZ = Vector3.forward;
                        }
                    }
                    else
                    {
                        // Ground without piece: align to camera-facing direction projected to horizontal plane
                        Vector3 camForward = Camera.main != null ? Camera.main.transform.forward : Vector3.forward;
                        // On bare ground the longitudinal axis follows the camera's horizontal
                        // look direction. Without a main camera, world forward is used.
                        Vector3 dirZ = Vector3.ProjectOnPlane(camForward, Vector3.up).normalized;

                        if (dirZ.sqrMagnitude > 0.1f)
                        {
                            AnchorDirZ = dirZ;
                            // Cross(up, dirZ) gives the horizontal axis to the right of dirZ. For
                            // example, dirZ (0,0,1) gives (1,0,0).
                            AnchorDirX = Vector3.Cross(Vector3.up, dirZ).normalized;
                        }
                        else
                        {
                            AnchorDirX = Vector3.right;
                            AnchorDirZ = Vector3.forward;
                        }
                    }
                }
                else
                {
                    // Wall surface
                    AnchorDirZ = Vector3.up;
                    // On walls the longitudinal axis is vertical, so rows run up the wall, and the
                    // transverse axis runs along the wall.
                    if (hitPiece != null)
                    {
                        Vector3 dirX = Vector3.ProjectOnPlane(hitPiece.transform.right, normal).normalized;
                        if (dirX.sqrMagnitude > 0.1f)
                        {
                            AnchorDirX = dirX;
                        }
                        else
                        {
                            // Cross(normal, up) is horizontal and lies in the wall plane. For
                            // example, normal (0,0,-1) gives (1,0,0).
                            AnchorDirX = Vector3.Cross(normal, Vector3.up).normalized;
                        }
                    }
                    else
                    {
                        AnchorDirX = Vector3.Cross(normal, Vector3.up).normalized;
                    }

                    if (AnchorDirX.sqrMagnitude < 0.1f)
                    {
                        AnchorDirX = Vector3.right;
                    }
                }

                HasAnchor = true;
                CurrentAxis = LockedAxis.None;
                // The anchoring call returns the raw point and keeps the caller's normal. Only
                // later calls replace it.
                return rawSnappedPoint;
            }

            // 2. Anchor exists, extract axis lock state
            normal = AnchorNormal;
            // From here on, every result uses the anchor normal, so the whole row shares one
            // orientation. Offsets are measured along the anchor axes: with default axes, delta
            // (3, 0.5, 0.4) gives offsetX 3 and offsetZ 0.4.
            Vector3 delta = rawSnappedPoint - AnchorPoint;
            float offsetX = Vector3.Dot(delta, AnchorDirX);
            float offsetZ = Vector3.Dot(delta, AnchorDirZ);

            float absX = Mathf.Abs(offsetX);
            float absZ = Mathf.Abs(offsetZ);

            // Catch axis locking movement along dominant axis
            if (CurrentAxis == LockedAxis.None)
            {
                // Inside a 0.15 dead zone on both axes no axis is chosen. On a tie, X wins.
                if (absX > 0.15f || absZ > 0.15f)
                {
                    CurrentAxis = absX >= absZ ? LockedAxis.AxisX : LockedAxis.AxisZ;
                }
            }
            else
            {
                // Check to break existing locks if movement becomes dominant on the orthogonal axis (hysteresis buffer)
                if (CurrentAxis == LockedAxis.AxisX && absZ > absX + 0.5f)
                {
                    // An existing lock switches only when the other axis leads by more than 0.5.
                    // For example, locked on X at absX 1.0, absZ must exceed 1.5.
                    CurrentAxis = LockedAxis.AxisZ;
                }
                else if (CurrentAxis == LockedAxis.AxisZ && absX > absZ + 0.5f)
                {
                    CurrentAxis = LockedAxis.AxisX;
                }
            }

            // Calculate locked row position
            float gs = gridSize > 0.001f ? gridSize : 1f;
            // A grid size of 0.001 or less falls back to 1 so the division below cannot blow up.
            Vector3 lockedPoint;

            if (CurrentAxis == LockedAxis.AxisX)
            {
                // Only the locked axis offset survives, rounded to whole grid steps, so the point
                // stays on the line through the anchor. For example, offsetX 2.7 with gs 2 rounds
                // 1.35 to 1, giving 2.
                float snappedOffsetX = Mathf.Round(offsetX / gs) * gs;
                lockedPoint = AnchorPoint + AnchorDirX * snappedOffsetX;
            }
            else if (CurrentAxis == LockedAxis.AxisZ)
            {
                float snappedOffsetZ = Mathf.Round(offsetZ / gs) * gs;
                lockedPoint = AnchorPoint + AnchorDirZ * snappedOffsetZ;
            }
            else
            {
                // Not locked yet, stay at anchor (to prevent snap flicker around anchor)
                lockedPoint = AnchorPoint;
            }

            // 3. Re-project height to ground if floor selected (foundations must remain at ground level)
            if (!AnchorIsOnPiece && ZoneSystem.instance != null && Mathf.Abs(AnchorNormal.y) > 0.7f)
            {
                // Ground height is sampled at the locked x/z only. This applies just to anchors
                // set on flat-ish terrain, not on pieces.
                float groundY = ZoneSystem.instance.GetGroundHeight(new Vector3(lockedPoint.x, 0f, lockedPoint.z));
                lockedPoint.y = groundY;
            }

            return lockedPoint;
        }

        /// <summary>
        /// Draws the anchor marker and visual lock lines along the selected/anchor axes.
        /// </summary>
        public static void AppendRailVisuals()
        {
            if (!IsRailActive || !HasAnchor || (EnableGuideRail != null && !EnableGuideRail.Value))
            {
                return;
            }

            // The fallback color is used when the hex value is unset or fails to parse.
            Color railColor = BuildGridPlugin.ParseColor(GuideRailColorHex != null ? GuideRailColorHex.Value : "#FF8A4CFF", new Color(1f, 0.54f, 0.3f, 1f));
            float lineWidth = 0.024f;
            float halfLength = 25f;

            float normalOffset = 0.020f;
            // The marker sits 0.002 above the lines drawn at the 0.020 offset, so it is not hidden
            // by them.
            Vector3 anchorCenter = AnchorPoint + AnchorNormal * (normalOffset + 0.002f);

            // Render marker at anchor
            GridRenderer.AddSnapIndicator(anchorCenter, AnchorDirX, AnchorDirZ, 0.22f, railColor);

            // Render axis lock lines
            if (CurrentAxis == LockedAxis.AxisX)
            {
                RenderAxisLine(AnchorPoint, AnchorDirX, AnchorNormal, halfLength, lineWidth, normalOffset, railColor);
            }
            else if (CurrentAxis == LockedAxis.AxisZ)
            {
                RenderAxisLine(AnchorPoint, AnchorDirZ, AnchorNormal, halfLength, lineWidth, normalOffset, railColor);
            }
            else
            {
                // Render two fading orthogonal lines radiating from anchor to hint linear lock potential
                Color dimColor = new Color(railColor.r, railColor.g, railColor.b, railColor.a * 0.45f);
                // Before an axis is chosen, both axes are drawn as hints: 6 m each way, at 70%
                // width and 45% alpha.
                RenderAxisLine(AnchorPoint, AnchorDirX, AnchorNormal, 6f, lineWidth * 0.7f, normalOffset, dimColor);
                RenderAxisLine(AnchorPoint, AnchorDirZ, AnchorNormal, 6f, lineWidth * 0.7f, normalOffset, dimColor);
            }
        }

        private static void RenderAxisLine(Vector3 center, Vector3 dir, Vector3 normal, float halfLength, float width, float normalOffset, Color color)
        {
            // These conditions mirror the ground re-projection in ApplyAxisLock, so drawn lines
            // follow the same height the piece is placed at.
            bool followGround = !AnchorIsOnPiece && Mathf.Abs(normal.y) > 0.7f && ZoneSystem.instance != null;

            int segments = 24;
            // For example, halfLength 25 gives 50 / 24 ≈ 2.08 m per segment, and halfLength 6
            // gives 0.5 m.
            float segmentLength = (halfLength * 2f) / segments;
            Vector3 startPos = center - dir * halfLength;
            Vector3 upNormal = followGround ? Vector3.up : normal;

            for (int i = 0; i < segments; i++)
            {
                Vector3 p0 = startPos + dir * (i * segmentLength);
                Vector3 p1 = startPos + dir * ((i + 1) * segmentLength);

                if (followGround)
                {
                    // Each segment end is sampled separately so the line drapes over uneven
                    // terrain.
                    p0.y = ZoneSystem.instance.GetGroundHeight(new Vector3(p0.x, 0f, p0.z)) + normalOffset;
                    p1.y = ZoneSystem.instance.GetGroundHeight(new Vector3(p1.x, 0f, p1.z)) + normalOffset;
                }
                else
                {
                    p0 += normal * normalOffset;
                    p1 += normal * normalOffset;
                }

                // Fade toward ends
                Color c0 = FadeColor(color, (float)i / segments);
                Color c1 = FadeColor(color, (float)(i + 1) / segments);

                GridRenderer.AddLineQuad(p0, p1, upNormal, width, c0, c1);
            }
        }

        private static Color FadeColor(Color color, float t)
        {
            // Opacity stays full for the central 30% of each half and eases to zero at the ends.
            // For example, t 0.5 gives fade 1 and t 0 gives fade 0; with halfLength 25, full
            // opacity reaches 7.5 m from the anchor.
            float dist = Mathf.Abs(t * 2f - 1f); // 0.0 at anchor, 1.0 at ends
            float fade = 1.0f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.30f, 1.0f, dist));
            return new Color(color.r, color.g, color.b, color.a * fade);
        }

        /// <summary>
        /// Reset also switches the rail off, not just the anchor.
        /// </summary>
        public static void Reset()
        {
            IsRailActive = false;
            HasAnchor = false;
            CurrentAxis = LockedAxis.None;
            AnchorPoint = Vector3.zero;
            AnchorNormal = Vector3.up;
            AnchorDirX = Vector3.right;
            AnchorDirZ = Vector3.forward;
            AnchorIsOnPiece = false;
        }
    }
}
