/*
 * Builds a placement guide for a build ghost as one hidden mesh with two sub-meshes. The first is
 * a square patch of grid that fades out from the cursor and uses a painted, repeating texture. The
 * second is a flat-coloured overlay holding the snap marker, the ghost's footprint outline and
 * fill, and any quads added through the public AddLineQuad, AddSnapIndicator and AddSnapMarker
 * helpers. UpdateGrid is the per-frame entry point: it compares the hit piece, ghost, grid size,
 * snapped point, ghost rotation and guide-rail and snap-to-center state against the last rebuild,
 * and calls BuildMesh only when one of them changed. BuildMesh refills the shared vertex, UV,
 * colour and index lists from empty, picks a slope, piece-face or terrain plane builder, appends
 * footprint and rail visuals, then uploads everything. The texture, materials, mesh and per-piece
 * bounds are created lazily and held in static fields; Destroy releases the Unity objects.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimBuildGrid
{
    /// <summary>
    /// Draws the build grid, snap marker and footprint into a single hidden mesh with a grid and an overlay sub-mesh.
    /// </summary>
    public static class GridRenderer
    {
        /// <summary>
        /// The texture holds exactly one major period across 512 pixels, and repeat wrapping tiles
        /// it over the plane, so one pixel covers period/512 metres.
        /// </summary>
        private const int GridTextureSize = 512;
        /// <summary>
        /// Quads per ring of the cell-centre marker, 15 degrees each.
        /// </summary>
        private const int RingSegments = 24;

        /// <summary>
        /// Shared vertex buffer refilled on every rebuild by all builders; s_uvs and s_colors must
        /// gain exactly one entry per vertex added here, in the same order, so the three lists line
        /// up when uploaded to the mesh.
        /// </summary>
        private static readonly List<Vector3> s_vertices = new List<Vector3>(2048);
        private static readonly List<Vector2> s_uvs = new List<Vector2>(2048);
        private static readonly List<Color> s_colors = new List<Color>(2048);
        /// <summary>
        /// Indices for sub-mesh 0, drawn with the grid texture material.
        /// </summary>
        private static readonly List<int> s_triangles = new List<int>(4096);
        /// <summary>
        /// Indices for sub-mesh 1, drawn with the white overlay material; their vertices live in
        /// the same shared vertex list as the grid's.
        /// </summary>
        private static readonly List<int> s_overlayTriangles = new List<int>(1024);
        /// <summary>
        /// Constant UV for overlay vertices; the overlay material's texture is plain white, so the
        /// vertex colour alone decides the tint.
        /// </summary>
        private static readonly Vector2 s_overlayUV = new Vector2(0.5f, 0.5f);

        // Cache
        private static Transform s_lastPieceTransform = null;
        /// <summary>
        /// Negative infinity is a sentinel: subtracting it from any real point gives an infinite
        /// distance, so the first UpdateGrid after start or after Hide always rebuilds.
        /// </summary>
        private static Vector3 s_lastSnappedPoint = Vector3.negativeInfinity;
        private static Vector3 s_lastGridCenter = Vector3.negativeInfinity;
        private static Quaternion s_lastGhostRotation = Quaternion.identity;
        /// <summary>
        /// -1 cannot match a real grid size within the 0.001 tolerance, which forces the first
        /// rebuild.
        /// </summary>
        private static float s_lastGridSize = -1f;
        private static bool s_lastRailActive = false;
        private static GuideRailModule.LockedAxis s_lastRailAxis = GuideRailModule.LockedAxis.None;
        private static bool s_lastSnapToCenter = false;
        /// <summary>
        /// Mirrors whether the visualizer object is active, so SetActive is only called when the
        /// state flips.
        /// </summary>
        private static bool s_isVisible = false;
        private static GameObject s_currentGhost = null;
        private static GameObject s_lastGhost = null;

        /// <summary>
        /// Grid size, period and major line width the texture pixels were last painted with; -1
        /// means the texture holds no valid pattern yet and must be painted.
        /// </summary>
        private static float s_texGridSize = -1f;
        private static float s_texPeriod = -1f;
        private static float s_texLineWidth = -1f;

        private static GameObject s_visualizerObject;
        private static MeshFilter s_meshFilter;
        private static MeshRenderer s_meshRenderer;
        private static Mesh s_gridMesh;
        private static Material s_gridMaterial;
        private static Material s_overlayMaterial;
        private static Texture2D s_proceduralGridTexture;
        /// <summary>
        /// Reused 512 by 512 pixel buffer (262,144 entries), so repainting does not allocate each
        /// time.
        /// </summary>
        private static Color32[] s_gridPixels;

        /// <summary>Matches the major grid periodicity used by gridTexture (see UpdateGridTexture).</summary>
        public static float GetMajorPeriod(float gridSize)
        {
            // The wanted major spacing is 1 m for sub-metre cells and 2 m otherwise.
            float baseP = gridSize < 0.999f ? 1.0f : 2.0f;
            float ratio = baseP / gridSize;
            // The major period must hold between 1 and 32 whole cells. For example, gridSize 0.5
            // gives ratio 2 and period 1. gridSize 0.3 gives ratio 3.33, which is not whole, so
            // the period falls back to 0.3 and the texture gets no separate minor lines. gridSize
            // 4 gives ratio 0.5, which also falls back.
            if (ratio < 0.999f || ratio > 32.001f || Mathf.Abs(ratio - Mathf.Round(ratio)) > 0.01f)
            {
                return gridSize;
            }
            return baseP;
        }

        /// <summary>
        /// Lazily creates the repeat-wrapped texture without mipmaps; HideAndDontSave keeps it out
        /// of the hierarchy and out of scene saving, so it lives until Destroy releases it.
        /// </summary>
        private static Texture2D GetOrCreateGridTexture()
        {
            if (s_proceduralGridTexture == null)
            {
                s_proceduralGridTexture = new Texture2D(GridTextureSize, GridTextureSize, TextureFormat.RGBA32, false);
                s_proceduralGridTexture.name = "PrecisionBuild_GridTexture";
                s_proceduralGridTexture.wrapMode = TextureWrapMode.Repeat;
                s_proceduralGridTexture.filterMode = FilterMode.Bilinear;
                s_proceduralGridTexture.hideFlags = HideFlags.HideAndDontSave;
                // A new texture has no pattern yet, so the cached parameters are invalidated to
                // make UpdateGridTexture paint it.
                s_texGridSize = -1.0f;
            }
            return s_proceduralGridTexture;
        }

        /// <summary>
        /// Paints one major period of the pattern into the texture. The plane builders set UV =
        /// coordinate / period, so each texture tile spans one period on the surface and minor
        /// lines fall at multiples of gridSize inside it.
        /// </summary>
        private static void UpdateGridTexture(float gridSize, float period, float majorWidth)
        {
            Texture2D tex = GetOrCreateGridTexture();

            // Skips repainting 262,144 pixels plus a GPU upload when all three parameters match
            // within 0.0001.
            if (Mathf.Abs(gridSize - s_texGridSize) < 0.0001f && Mathf.Abs(period - s_texPeriod) < 0.0001f && Mathf.Abs(majorWidth - s_texLineWidth) < 0.0001f)
            {
                return;
            }

            s_texGridSize = gridSize;
            s_texPeriod = period;
            s_texLineWidth = majorWidth;

            // For example, a 1 m period gives about 1.95 mm per pixel; this size also serves as
            // the antialiasing width.
            float pixelWorldSize = period / GridTextureSize;
            // Minor lines exist only when the period strictly exceeds the cell size, that is, when
            // GetMajorPeriod returned 1 or 2 rather than gridSize.
            bool hasDualLevel = period > gridSize + 0.001f;

            // Enforce a minimum pixel width so lines stay visible at small grid sizes.
            float majorHalfWidth = Mathf.Max(Mathf.Min(majorWidth, gridSize * 0.20f), pixelWorldSize * 1.5f) * 0.5f;
            // The intersection dot is 2.6 half widths in radius and the glow fades out over 5 half
            // widths. For example, majorWidth 0.02 with gridSize 0.5 gives half width 0.01 m, dot
            // radius 0.026 m and fade 0.05 m.
            float dotRadius = majorHalfWidth * 2.6f;
            float fadeDist = majorHalfWidth * 5.0f;

            // Allocates only on first use.
            if (s_gridPixels == null || s_gridPixels.Length != GridTextureSize * GridTextureSize)
            {
                s_gridPixels = new Color32[GridTextureSize * GridTextureSize];
            }

            for (int py = 0; py < GridTextureSize; py++)
            {
                // Samples at pixel centres.
                float y = (py + 0.5f) * pixelWorldSize;
                // Major lines lie on the tile edges at 0 and period. Because the texture repeats,
                // the edges of neighbouring tiles join into one line, so the distance is taken to
                // the nearer edge.
                float distToPeriodicLineY = Mathf.Min(y, period - y);
                // Minor lines lie at every multiple of gridSize inside the tile.
                float distToMinorY = DistanceToMultiple(y, gridSize);

                for (int px = 0; px < GridTextureSize; px++)
                {
                    float x = (px + 0.5f) * pixelWorldSize;
                    float distToPeriodicLineX = Mathf.Min(x, period - x);
                    float distToMinorX = DistanceToMultiple(x, gridSize);

                    // Distance to the nearest major line along either axis.
                    float dist = Mathf.Min(distToPeriodicLineX, distToPeriodicLineY);

                    // Soft glow: strongest close to the major lines
                    float factor = Mathf.Clamp01(1.0f - dist / fadeDist);
                    // Every pixel keeps at least 3.5% alpha, so the whole patch reads as a faint
                    // tint; the glow adds up to 0.22 on top of the line coverage.
                    float alpha = Mathf.Max(0.035f, LineCoverage(dist, majorHalfWidth, pixelWorldSize) + (factor * factor * 0.22f));

                    if (hasDualLevel)
                    {
                        float minDistMinor = Mathf.Min(distToMinorX, distToMinorY);
                        // Minor lines are thinner than major ones: 60% of the major width, capped
                        // at 12% of a cell, and at least 1.2 pixels. They are drawn at 45%
                        // strength, and Max keeps a major line from being dimmed where both
                        // coincide.
                        float minorHalfWidth = Mathf.Max(Mathf.Min(majorWidth * 0.6f, gridSize * 0.12f), pixelWorldSize * 1.2f) * 0.5f;
                        alpha = Mathf.Max(alpha, LineCoverage(minDistMinor, minorHalfWidth, pixelWorldSize) * 0.45f);
                    }

                    // Intersection node addition: circular core dot exactly at the periodicity vertex line intersections.
                    float distToNode = Mathf.Sqrt(distToPeriodicLineX * distToPeriodicLineX + distToPeriodicLineY * distToPeriodicLineY);
                    // A disc around the tile corner, which the repeat wrap turns into one dot at
                    // every major intersection.
                    alpha = Mathf.Max(alpha, LineCoverage(distToNode, dotRadius, pixelWorldSize));

                    // RGB stays white so the vertex colour from the plane builders sets the hue;
                    // alpha is rounded to the nearest byte.
                    s_gridPixels[py * GridTextureSize + px] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(alpha) * 255.0f + 0.5f));
                }
            }

            tex.SetPixels32(s_gridPixels);
            // Uploads without mipmaps and keeps the texture readable, so later repaints can
            // overwrite it in place.
            tex.Apply(false, false);
        }

        /// <summary>
        /// Distance from p to the nearest multiple of step; Floor keeps the remainder in [0, step)
        /// even for negative p. For example, p 0.7 with step 0.5 gives r 0.2 and a result of
        /// min(0.2, 0.3) = 0.2.
        /// </summary>
        private static float DistanceToMultiple(float p, float step)
        {
            float r = p - Mathf.Floor(p / step) * step;
            return Mathf.Min(r, step - r);
        }

        /// <summary>
        /// Antialiased coverage: 1 when dist ≤ halfWidth − antiAlias/2, 0 when dist ≥ halfWidth +
        /// antiAlias/2, linear in between, and 0.5 exactly at the edge. For example, halfWidth
        /// 0.01, antiAlias 0.002 and dist 0.0105 give 0.25.
        /// </summary>
        private static float LineCoverage(float dist, float halfWidth, float antiAlias)
        {
            return Mathf.Clamp01((halfWidth - dist) / antiAlias + 0.5f);
        }

        /// <summary>
        /// Builds an alpha-blended material with depth writes off and no culling. It returns null
        /// when none of the four shaders is found; the GetOrCreate helpers then keep null and try
        /// again on their next call.
        /// </summary>
        private static Material CreateMaterial(string name, Texture texture, int renderQueue)
        {
            // Sprites/Default is the main alpha line shader; the others are fallbacks.
            Shader shader = Shader.Find("Sprites/Default");
            // Each fallback is looked up only if every earlier lookup found nothing.
            if (shader == null) shader = Shader.Find("GUI/Text Shader");
            if (shader == null) shader = Shader.Find("Hidden/Internal-Colored");
            if (shader == null) shader = Shader.Find("Unlit/Transparent");

            if (shader == null)
            {
                return null;
            }

            Material mat = new Material(shader);
            mat.name = name;
            mat.hideFlags = HideFlags.HideAndDontSave;
            mat.mainTexture = texture;
            // These blend, cull and depth-write values take effect only in shaders that read
            // properties with these names.
            mat.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            mat.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
            mat.SetInt("_Cull", (int)CullMode.Off);
            mat.SetInt("_ZWrite", 0);
            // Queues 3100 and 3101 sit above the standard transparent queue (3000), so the grid
            // draws after ordinary transparent geometry and the overlay draws after the grid.
            mat.renderQueue = renderQueue;
            return mat;
        }

        private static Material GetOrCreateMaterial()
        {
            if (s_gridMaterial == null)
            {
                // The grid material samples the painted texture, which repeats across the plane.
                s_gridMaterial = CreateMaterial("BuildGridMaterial", GetOrCreateGridTexture(), 3100);
            }
            return s_gridMaterial;
        }

        private static Material GetOrCreateOverlayMaterial()
        {
            if (s_overlayMaterial == null)
            {
                // The overlay samples the built-in white texture, so only vertex colour shows.
                s_overlayMaterial = CreateMaterial("BuildGridOverlayMaterial", Texture2D.whiteTexture, 3101);
            }
            return s_overlayMaterial;
        }

        /// <summary>
        /// Creates the hidden object, renderer and mesh once; it runs again after Destroy because
        /// it tests s_visualizerObject for null.
        /// </summary>
        private static void EnsureVisualizerObject()
        {
            if (s_visualizerObject == null)
            {
                s_visualizerObject = new GameObject("_BuildGridVisualizer");
                s_visualizerObject.hideFlags = HideFlags.HideAndDontSave;
                s_meshFilter = s_visualizerObject.AddComponent<MeshFilter>();
                s_meshRenderer = s_visualizerObject.AddComponent<MeshRenderer>();
                // Material order matches sub-mesh order: slot 0 pairs with s_triangles and the
                // grid texture, slot 1 with s_overlayTriangles.
                s_meshRenderer.sharedMaterials = new Material[] { GetOrCreateMaterial(), GetOrCreateOverlayMaterial() };
                // The guide neither casts nor receives shadows and takes no light or reflection
                // probe data.
                s_meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
                s_meshRenderer.receiveShadows = false;
                s_meshRenderer.lightProbeUsage = LightProbeUsage.Off;
                s_meshRenderer.reflectionProbeUsage = ReflectionProbeUsage.Off;

                // One mesh is reused for every rebuild; BuildMesh clears and refills it.
                s_gridMesh = new Mesh();
                s_gridMesh.name = "BuildGridMesh";
                s_gridMesh.hideFlags = HideFlags.HideAndDontSave;
                s_meshFilter.sharedMesh = s_gridMesh;
            }
        }

        /// <summary>
        /// Per-frame entry point. It makes sure the object exists, decides whether the mesh is
        /// stale, rebuilds it if so, and shows the object if it was hidden. Callers pass the raw
        /// hit and the already snapped point; snapping itself is not done here.
        /// </summary>
        public static void UpdateGrid(Piece hitPiece, Collider collider, Vector3 hitPoint, Vector3 hitNormal, Vector3 snappedWorldPoint, float gridSize, GameObject placementGhost)
        {
            EnsureVisualizerObject();

            Transform currentHitPieceTransform = hitPiece != null ? hitPiece.transform : null;
            Quaternion currentGhostRotation = placementGhost != null ? placementGhost.transform.rotation : Quaternion.identity;

            Vector3 gridCenter;
            // gridCenter is the hit point rounded to 2 m steps, in piece-local space on a piece
            // and in world space otherwise. It is only used below to detect movement. For example,
            // hit x 3.1 gives Round(1.55) × 2 = 4.
            if (hitPiece != null)
            {
                Vector3 localPoint = currentHitPieceTransform.InverseTransformPoint(hitPoint);
                float snappedLocalX = Mathf.Round(localPoint.x / 2.0f) * 2.0f;
                float snappedLocalY = Mathf.Round(localPoint.y / 2.0f) * 2.0f;
                float snappedLocalZ = Mathf.Round(localPoint.z / 2.0f) * 2.0f;
                gridCenter = new Vector3(snappedLocalX, snappedLocalY, snappedLocalZ);
            }
            else
            {
                float snappedX = Mathf.Round(hitPoint.x / 2.0f) * 2.0f;
                float snappedY = Mathf.Round(hitPoint.y / 2.0f) * 2.0f;
                float snappedZ = Mathf.Round(hitPoint.z / 2.0f) * 2.0f;
                gridCenter = new Vector3(snappedX, snappedY, snappedZ);
            }

            // Keep a reference to the current ghost for use during mesh building.
            s_currentGhost = placementGhost;

            // Rebuilds when anything the mesh depends on changes: piece or ghost identity, grid
            // size beyond 0.001, grid centre beyond 0.1 m (any 2 m step passes), snapped point
            // beyond 0.01 m, ghost rotation beyond 0.5 degrees, or guide-rail or snap-to-centre
            // state.
            bool needsRebuild = currentHitPieceTransform != s_lastPieceTransform ||
                               placementGhost != s_lastGhost ||
                               Mathf.Abs(gridSize - s_lastGridSize) > 0.001f ||
                               (gridCenter - s_lastGridCenter).sqrMagnitude > 0.01f ||
                               (snappedWorldPoint - s_lastSnappedPoint).sqrMagnitude > 0.0001f ||
                               Quaternion.Angle(currentGhostRotation, s_lastGhostRotation) > 0.5f ||
                               GuideRailModule.IsRailActive != s_lastRailActive ||
                               GuideRailModule.CurrentAxis != s_lastRailAxis ||
                               BuildGridPlugin.IsSnapToCenter != s_lastSnapToCenter;

            if (needsRebuild)
            {
                // The cache is stored before BuildMesh, so it records the inputs this mesh is
                // built from.
                s_lastSnapToCenter = BuildGridPlugin.IsSnapToCenter;
                s_lastPieceTransform = currentHitPieceTransform;
                s_lastGhost = placementGhost;
                s_lastGridSize = gridSize;
                s_lastGridCenter = gridCenter;
                s_lastSnappedPoint = snappedWorldPoint;
                s_lastGhostRotation = currentGhostRotation;
                s_lastRailActive = GuideRailModule.IsRailActive;
                s_lastRailAxis = GuideRailModule.CurrentAxis;
                BuildMesh(hitPiece, collider, hitPoint, hitNormal, snappedWorldPoint, gridSize, placementGhost);
            }

            // Activation comes after any rebuild. After Hide reset the cache, the object is shown
            // again only with a freshly built mesh.
            if (!s_isVisible)
            {
                s_visualizerObject.SetActive(true);
                s_isVisible = true;
            }
        }

        /// <summary>
        /// Piece-local bounds keyed by Unity instance id. GetPieceLocalBounds fills it; Hide,
        /// Destroy, or growth past 512 entries empties it.
        /// </summary>
        private static readonly Dictionary<int, Bounds> s_boundsCache = new Dictionary<int, Bounds>();
        /// <summary>
        /// Scratch list for GetComponentsInChildren, so collider lookups reuse one list.
        /// </summary>
        private static readonly List<Collider> s_collidersCache = new List<Collider>();

        /// <summary>
        /// Returns a box along the piece's own axes that encloses every enabled, non-trigger
        /// collider on the piece and its children, including inactive ones. A null piece or an
        /// empty or near-zero result gives a 2 × 2 × 0.2 default.
        /// </summary>
        public static Bounds GetPieceLocalBounds(Piece p)
        {
            if (p == null)
            {
                // The default for a null piece is returned without caching.
                return new Bounds(Vector3.zero, new Vector3(2f, 2f, 0.2f));
            }

            int instanceId = p.GetInstanceID();
            Bounds cached;
            // A hit skips the collider scan, so later changes to a piece's colliders show only
            // after the cache is cleared.
            if (s_boundsCache.TryGetValue(instanceId, out cached))
            {
                return cached;
            }

            Transform pt = p.transform;
            s_collidersCache.Clear();
            p.GetComponentsInChildren<Collider>(true, s_collidersCache);

            bool initialized = false;
            Bounds totalLocalBounds = new Bounds(Vector3.zero, Vector3.zero);

            for (int i = 0; i < s_collidersCache.Count; i++)
            {
                Collider c = s_collidersCache[i];
                // Triggers and disabled colliders are left out of the bounds.
                if (c == null || c.isTrigger || !c.enabled) continue;

                BoxCollider box = c as BoxCollider;
                if (box != null)
                {
                    // Project the box center into piece space, scale its size by the collider's lossyScale
                    // and turn each axis of it by the collider's rotation inside the piece
                    Vector3 localCenter = pt.InverseTransformPoint(box.transform.TransformPoint(box.center));
                    Vector3 rawSize = box.size;
                    Vector3 scl = box.transform.lossyScale;
                    Quaternion toPiece = Quaternion.Inverse(pt.rotation) * box.transform.rotation;
                    // Summing the absolute components of the three turned edge vectors gives the
                    // turned box's extent along each piece axis. For example, a 2 × 1 × 0.2 box
                    // turned 90 degrees about Y inside the piece yields 0.2 × 1 × 2.
                    Vector3 sizeX = toPiece * new Vector3(rawSize.x * scl.x, 0f, 0f);
                    Vector3 sizeY = toPiece * new Vector3(0f, rawSize.y * scl.y, 0f);
                    Vector3 sizeZ = toPiece * new Vector3(0f, 0f, rawSize.z * scl.z);
                    Vector3 localSize = new Vector3(Mathf.Abs(sizeX.x) + Mathf.Abs(sizeY.x) + Mathf.Abs(sizeZ.x),
                        Mathf.Abs(sizeX.y) + Mathf.Abs(sizeY.y) + Mathf.Abs(sizeZ.y), Mathf.Abs(sizeX.z) + Mathf.Abs(sizeY.z) + Mathf.Abs(sizeZ.z));
                    Bounds boxBounds = new Bounds(localCenter, localSize);

                    // The first counted collider seeds the bounds, so the starting zero-size box
                    // at the origin is not pulled into the union.
                    if (!initialized)
                    {
                        totalLocalBounds = boxBounds;
                        initialized = true;
                    }
                    else
                    {
                        totalLocalBounds.Encapsulate(boxBounds);
                    }
                }
                else
                {
                    // Other collider shapes only give a world-axis box. Its three world edges are
                    // carried into piece space, so the result encloses that world box, which can
                    // already be larger than the collider when the piece is turned.
                    Bounds worldColliderBounds = c.bounds;
                    Vector3 localCenter = pt.InverseTransformPoint(worldColliderBounds.center);
                    // Each world axis of the box on its own, so that turned components add up instead of cancelling
                    Vector3 sizeX = pt.InverseTransformVector(new Vector3(worldColliderBounds.size.x, 0f, 0f));
                    Vector3 sizeY = pt.InverseTransformVector(new Vector3(0f, worldColliderBounds.size.y, 0f));
                    Vector3 sizeZ = pt.InverseTransformVector(new Vector3(0f, 0f, worldColliderBounds.size.z));
                    Vector3 localSize = new Vector3(Mathf.Abs(sizeX.x) + Mathf.Abs(sizeY.x) + Mathf.Abs(sizeZ.x),
                        Mathf.Abs(sizeX.y) + Mathf.Abs(sizeY.y) + Mathf.Abs(sizeZ.y), Mathf.Abs(sizeX.z) + Mathf.Abs(sizeY.z) + Mathf.Abs(sizeZ.z));
                    Bounds fallbackBounds = new Bounds(localCenter, localSize);

                    if (!initialized)
                    {
                        totalLocalBounds = fallbackBounds;
                        initialized = true;
                    }
                    else
                    {
                        totalLocalBounds.Encapsulate(fallbackBounds);
                    }
                }
            }

            // Empties the scratch list, so it holds no colliders between calls.
            s_collidersCache.Clear();

            // Final sanity check: prevent absurdly thin planes or zero-size grid spans
            if (!initialized || totalLocalBounds.size.sqrMagnitude < 0.01f)
            {
                // With no counted collider, or a box whose diagonal is under 0.1 m (squared size
                // under 0.01), the 2 × 2 × 0.2 default is used and cached like a measured result.
                totalLocalBounds = new Bounds(Vector3.zero, new Vector3(2f, 2f, 0.2f));
            }

            // Once the cache holds more than 512 entries, the next miss empties it wholesale
            // before adding its own entry, which bounds its size.
            if (s_boundsCache.Count > 512)
            {
                s_boundsCache.Clear();
            }

            s_boundsCache[instanceId] = totalLocalBounds;
            return totalLocalBounds;
        }

        /// <summary>
        /// Rebuilds all geometry from empty buffers, in this order: the texture is refreshed, one
        /// plane builder writes the grid patch and snap marker, the footprint is added, rail
        /// visuals are appended, and the lists are uploaded as two sub-meshes.
        /// </summary>
        private static void BuildMesh(Piece hitPiece, Collider collider, Vector3 hitPoint, Vector3 hitNormal, Vector3 snappedWorldPoint, float gridSize, GameObject placementGhost)
        {
            s_vertices.Clear();
            s_uvs.Clear();
            s_colors.Clear();
            s_triangles.Clear();
            s_overlayTriangles.Clear();

            // Each colour passes a second ParseColor of the setting's default value as its
            // fallback, and white is the fallback of that inner call.
            Color gridColor = BuildGridPlugin.ParseColor(BuildGridPlugin.GridColorHex.Value,
                BuildGridPlugin.ParseColor((string)BuildGridPlugin.GridColorHex.DefaultValue, Color.white));
            Color snapColor = BuildGridPlugin.ParseColor(BuildGridPlugin.ActiveNodeColorHex.Value,
                BuildGridPlugin.ParseColor((string)BuildGridPlugin.ActiveNodeColorHex.DefaultValue, Color.white));
            Color footprintColor = BuildGridPlugin.ParseColor(BuildGridPlugin.FootprintColorHex.Value,
                BuildGridPlugin.ParseColor((string)BuildGridPlugin.FootprintColorHex.DefaultValue, Color.white));

            // The line width is clamped to 2–100 mm before painting; UpdateGridTexture repaints
            // only if a parameter changed.
            float majorPeriod = GetMajorPeriod(gridSize);
            UpdateGridTexture(gridSize, majorPeriod, Mathf.Clamp(BuildGridPlugin.GridLineWidth.Value, 0.002f, 0.1f));

            // Patch half-size in metres is cells × grid size, kept within 1.8–10 m. For example, 8
            // cells of 0.5 m give 4 m, while 2 cells of 0.5 m are raised to 1.8 m.
            float radiusMeters = Mathf.Clamp(BuildGridPlugin.GridRadiusCells.Value * gridSize, 1.8f, 10.0f);

            Vector3 builtWorldNormal;

            if (hitPiece != null)
            {
                // The slope record is used only when it belongs to the piece under the cursor;
                // otherwise the grid goes on a face picked from the piece's bounds.
                if (SlopeAlignmentModule.LastSlope.IsSlope &&
                    SlopeAlignmentModule.LastSlope.PieceTransform == hitPiece.transform)
                {
                    builtWorldNormal = BuildSlopeSurfacePlane(SlopeAlignmentModule.LastSlope, hitPiece, hitPoint,
                        snappedWorldPoint, gridSize, radiusMeters, gridColor, snapColor);
                }
                else
                {
                    builtWorldNormal = BuildPieceSurfacePlane(hitPiece, hitPoint, hitNormal, snappedWorldPoint, gridSize, radiusMeters,
                        gridColor, snapColor);
                }
            }
            else
            {
                // The terrain grid always faces straight up, and this normal also places the
                // footprint.
                builtWorldNormal = Vector3.up;
                BuildTerrainPlane(hitPoint, snappedWorldPoint, gridSize, radiusMeters, gridColor, snapColor);
            }

            if (BuildGridPlugin.ShowFootprint.Value && placementGhost != null)
            {
                // The footprint is lifted along the normal the plane builder returned, so it sits
                // on the same side of the surface as the grid.
                BuildFootprintOnly(placementGhost, snappedWorldPoint, builtWorldNormal, gridSize, footprintColor);
            }

            // Anything this call appends to the shared buffers lands after the plane and footprint
            // geometry.
            GuideRailModule.AppendRailVisuals();

            // Clear drops the old data first. Vertices are set before the index lists, so every
            // index refers to an existing vertex when the triangles are assigned.
            s_gridMesh.Clear();
            s_gridMesh.subMeshCount = 2;
            s_gridMesh.SetVertices(s_vertices);
            s_gridMesh.SetUVs(0, s_uvs);
            s_gridMesh.SetColors(s_colors);
            s_gridMesh.SetTriangles(s_triangles, 0);
            s_gridMesh.SetTriangles(s_overlayTriangles, 1);
            // Vertices are world positions on an object left at its default transform, so the
            // recomputed bounds are the ones used for culling.
            s_gridMesh.RecalculateBounds();
        }

        /// <summary>
        /// Lays the patch on the slope face, spanned by the slope's WorldU and WorldV around its
        /// world anchor, and returns the face normal turned toward the camera.
        /// </summary>
        private static Vector3 BuildSlopeSurfacePlane(SlopeAlignmentModule.SlopeData slope, Piece hitPiece,
            Vector3 hitPoint, Vector3 snappedWorldPoint, float gridSize, float radiusMeters, Color gridColor, Color activeNodeColor)
        {
            // Grid plane equals the slope face (in-plane spans u and v derived from the face normal),
            // and the local origin sits on the same face plane as the cursor hit.
            Vector3 normal = slope.WorldNormal;
            // Turns the normal toward the camera, so the lift and the marker offset move to the
            // viewer's side of the face.
            if (Camera.main != null)
            {
                Vector3 camFwd = Camera.main.transform.forward;
                if (Vector3.Dot(normal, camFwd) > 0.0f)
                    normal = -normal;
            }

            // The grid sits 15 mm off the face, so it does not share depth with the surface.
            float faceOffset = 0.015f;
            float majorPeriod = GetMajorPeriod(gridSize);

            // The patch centre snaps to 2 m steps in slope coordinates and jumps only in whole
            // steps, while the UVs below use absolute u and v, so the pattern stays fixed on the
            // face.
            float cu = Mathf.Round(slope.LocalHitU / 2.0f) * 2.0f;
            float cv = Mathf.Round(slope.LocalHitV / 2.0f) * 2.0f;

            float minU = cu - radiusMeters, maxU = cu + radiusMeters;
            float minV = cv - radiusMeters, maxV = cv + radiusMeters;
            // 12 × 12 cells give 13 × 13 = 169 vertices. Each cell spans 2 × radius / 12, for
            // example 0.67 m for a 4 m radius.
            int segments = 12;
            float stepU = (maxU - minU) / segments;
            float stepV = (maxV - minV) / segments;

            // Indices are offset by the vertex count before this patch, so the patch can follow
            // other geometry in the buffer.
            int startIdx = s_vertices.Count;
            Vector3 worldAnchor = slope.PieceTransform.TransformPoint(slope.LocalAnchor);
            for (int v = 0; v <= segments; v++)
            {
                float vv = minV + (v * stepV);
                for (int u = 0; u <= segments; u++)
                {
                    float uu = minU + (u * stepU);
                    Vector3 p = worldAnchor + (slope.WorldU * uu) + (slope.WorldV * vv) + (normal * faceOffset);
                    s_vertices.Add(p);
                    // UV is slope coordinate divided by the major period, giving one texture tile
                    // per period; for example, with a 1 m period, u = 2.5 maps to U = 2.5.
                    s_uvs.Add(new Vector2(uu / majorPeriod, vv / majorPeriod));
                    // Alpha fades with the square of (1 − distance/radius), measured from the raw
                    // hit rather than the snapped centre. Halfway out the grid is at 25% of its
                    // colour's alpha, and it vanishes at the radius.
                    float dist = Mathf.Sqrt((uu - slope.LocalHitU) * (uu - slope.LocalHitU) + (vv - slope.LocalHitV) * (vv - slope.LocalHitV));
                    float envelope = Mathf.Clamp01(1.0f - dist / radiusMeters);
                    envelope *= envelope;
                    s_colors.Add(new Color(gridColor.r, gridColor.g, gridColor.b, gridColor.a * envelope));
                }
            }

            // Vertices per row.
            int stride = segments + 1;
            for (int v = 0; v < segments; v++)
            {
                for (int u = 0; u < segments; u++)
                {
                    int i0 = startIdx + (v * stride) + u;
                    int i1 = i0 + 1;
                    int i2 = startIdx + ((v + 1) * stride) + u;
                    int i3 = i2 + 1;
                    // Each cell is emitted in both windings, so it shows from either side even
                    // under a shader that culls back faces: 4 triangles and 12 indices per cell.
                    s_triangles.Add(i0); s_triangles.Add(i2); s_triangles.Add(i1);
                    s_triangles.Add(i1); s_triangles.Add(i2); s_triangles.Add(i3);
                    s_triangles.Add(i0); s_triangles.Add(i1); s_triangles.Add(i2);
                    s_triangles.Add(i1); s_triangles.Add(i3); s_triangles.Add(i2);
                }
            }

            // The marker is 35% of a cell, clamped to 6–14 cm, and sits 3 mm above the grid.
            float indicatorSize = Mathf.Clamp(gridSize * 0.35f, 0.06f, 0.14f);
            Vector3 markerPos = snappedWorldPoint + (normal * (faceOffset + 0.003f));
            AddSnapMarker(markerPos, slope.WorldU, slope.WorldV, indicatorSize, activeNodeColor, cellCenter: BuildGridPlugin.IsSnapToCenter);

            return normal;
        }

        /// <summary>
        /// Picks one face of the piece's local bounds from the dominant axis of the hit normal and
        /// lays the patch on that face in piece space. Returns the face normal in world space,
        /// turned toward the camera.
        /// </summary>
        private static Vector3 BuildPieceSurfacePlane(Piece hitPiece, Vector3 hitPoint, Vector3 hitNormal, Vector3 snappedWorldPoint,
            float gridSize, float radiusMeters, Color gridColor, Color activeNodeColor)
        {
            Transform pt = hitPiece.transform;
            Vector3 localHit = pt.InverseTransformPoint(hitPoint);
            Vector3 localNormal = pt.InverseTransformDirection(hitNormal);

            Bounds localBounds = GetPieceLocalBounds(hitPiece);
            // Tall, thin pieces (columns) use a side face instead of the horizontal top-cap
            // unless the hit is close to their top.
            bool isVerticalColumn = localBounds.size.y > 1.2f && (localBounds.size.z < 0.8f || localBounds.size.x < 0.8f);

            // Below the top 0.15 m of a column, the vertical component is zeroed, so a side face
            // wins the choice below even when the hit normal points up.
            bool isBelowTop = isVerticalColumn && (localHit.y < localBounds.max.y - 0.15f);

            float absX = Mathf.Abs(localNormal.x);
            float absY = Mathf.Abs(localNormal.y);
            float absZ = Mathf.Abs(localNormal.z);

            if (isBelowTop)
                absY = 0.0f;

            Vector3 localU, localV;
            float hitU, hitV, fixedLocal;
            Vector3 localOffsetAxis;

            // Dominant-axis choice, with ties going to Y, then Z, then X. The vertex loop repeats
            // the same test, so both must stay in step.
            if (absY >= absX && absY >= absZ)
            {
                localU = Vector3.right;
                localV = Vector3.forward;
                hitU = localHit.x;
                hitV = localHit.z;
                float sgnY = localNormal.y >= 0.0f ? 1.0f : -1.0f;
                // An upward normal puts the patch on the top face of the bounds, a downward one on
                // the bottom face.
                fixedLocal = (sgnY > 0.0f) ? localBounds.max.y : localBounds.min.y;
                localOffsetAxis = Vector3.up * sgnY;
            }
            else if (absZ >= absX && absZ >= absY)
            {
                localU = Vector3.right;
                localV = Vector3.up;
                hitU = localHit.x;
                hitV = localHit.y;
                // When the Z component is weak (0.1 or less), as after a column hit had its Y
                // zeroed, the face side comes from which half of the bounds the hit lies in.
                float sgnZ = Mathf.Abs(localNormal.z) > 0.1f ? Mathf.Sign(localNormal.z) : (localHit.z >= localBounds.center.z ? 1.0f : -1.0f);
                fixedLocal = (sgnZ > 0.0f) ? localBounds.max.z : localBounds.min.z;
                localOffsetAxis = Vector3.forward * sgnZ;
            }
            else
            {
                localU = Vector3.forward;
                localV = Vector3.up;
                hitU = localHit.z;
                hitV = localHit.y;
                // Same rule for X: a weak component picks the side from the hit's position against
                // the bounds centre.
                float sgnX = Mathf.Abs(localNormal.x) > 0.1f ? Mathf.Sign(localNormal.x) : (localHit.x >= localBounds.center.x ? 1.0f : -1.0f);
                fixedLocal = (sgnX > 0.0f) ? localBounds.max.x : localBounds.min.x;
                localOffsetAxis = Vector3.right * sgnX;
            }

            // Normalized because the piece transform may scale the direction.
            Vector3 worldNormal = pt.TransformDirection(localOffsetAxis).normalized;

            // Ensure normal points toward camera
            if (Camera.main != null)
            {
                Vector3 camForward = Camera.main.transform.forward;
                if (Vector3.Dot(worldNormal, camForward) > 0.0f)
                {
                    worldNormal = -worldNormal;
                }
            }

            // Same 15 mm lift as the slope builder.
            float faceOffset = 0.015f;
            float majorPeriod = GetMajorPeriod(gridSize);

            // Same 2 m snapping of the patch centre as the slope builder, here in piece-local u
            // and v.
            float snappedU = Mathf.Round(hitU / 2.0f) * 2.0f;
            float snappedV = Mathf.Round(hitV / 2.0f) * 2.0f;

            float minU = snappedU - radiusMeters;
            float maxU = snappedU + radiusMeters;
            float minV = snappedV - radiusMeters;
            float maxV = snappedV + radiusMeters;

            int segments = 12;
            float stepU = (maxU - minU) / segments;
            float stepV = (maxV - minV) / segments;

            int startIdx = s_vertices.Count;

            for (int v = 0; v <= segments; v++)
            {
                float planeV = minV + (v * stepV);
                for (int u = 0; u <= segments; u++)
                {
                    float planeU = minU + (u * stepU);

                    Vector3 localPoint;
                    // Must take the same branch as the axis choice above, so u and v land on the
                    // chosen local axes and the third coordinate is pinned to the bounds face.
                    if (absY >= absX && absY >= absZ)
                    {
                        localPoint = new Vector3(planeU, fixedLocal, planeV);
                    }
                    else if (absZ >= absX && absZ >= absY)
                    {
                        localPoint = new Vector3(planeU, planeV, fixedLocal);
                    }
                    else
                    {
                        localPoint = new Vector3(fixedLocal, planeV, planeU);
                    }

                    // Vertices go through the full piece transform, then the world lift is added,
                    // so the 15 mm does not scale with the piece.
                    Vector3 worldPoint = pt.TransformPoint(localPoint) + (worldNormal * faceOffset);
                    s_vertices.Add(worldPoint);
                    // UVs use piece-local coordinates, so grid lines follow the piece's own axes
                    // and origin.
                    s_uvs.Add(new Vector2(planeU / majorPeriod, planeV / majorPeriod));

                    // Same squared fade from the raw hit as in the slope builder.
                    float dist = Mathf.Sqrt((planeU - hitU) * (planeU - hitU) + (planeV - hitV) * (planeV - hitV));
                    float envelope = Mathf.Clamp01(1.0f - dist / radiusMeters);
                    envelope *= envelope;

                    s_colors.Add(new Color(gridColor.r, gridColor.g, gridColor.b, gridColor.a * envelope));
                }
            }

            int stride = segments + 1;
            for (int v = 0; v < segments; v++)
            {
                for (int u = 0; u < segments; u++)
                {
                    int i0 = startIdx + (v * stride) + u;
                    int i1 = i0 + 1;
                    int i2 = startIdx + ((v + 1) * stride) + u;
                    int i3 = i2 + 1;

                    s_triangles.Add(i0); s_triangles.Add(i2); s_triangles.Add(i1);
                    s_triangles.Add(i1); s_triangles.Add(i2); s_triangles.Add(i3);

                    s_triangles.Add(i0); s_triangles.Add(i1); s_triangles.Add(i2);
                    s_triangles.Add(i1); s_triangles.Add(i3); s_triangles.Add(i2);
                }
            }

            // The marker axes are the face's u and v turned into world space.
            Vector3 uDir = pt.TransformDirection(localU).normalized;
            Vector3 vDir = pt.TransformDirection(localV).normalized;

            float indicatorSize = Mathf.Clamp(gridSize * 0.35f, 0.06f, 0.14f);
            Vector3 markerPosition = snappedWorldPoint + (worldNormal * (faceOffset + 0.003f));
            AddSnapMarker(markerPosition, uDir, vDir, indicatorSize, activeNodeColor, cellCenter: BuildGridPlugin.IsSnapToCenter);

            return worldNormal;
        }

        /// <summary>
        /// Lays a world-aligned patch over the terrain around the hit; the caller treats its normal
        /// as straight up.
        /// </summary>
        private static void BuildTerrainPlane(Vector3 hitPoint, Vector3 snappedWorldPoint, float gridSize, float radiusMeters, Color gridColor, Color activeNodeColor)
        {
            Vector3 normal = Vector3.up;
            float faceOffset = 0.015f;
            float majorPeriod = GetMajorPeriod(gridSize);

            // The patch centre snaps to 2 m world steps.
            float snappedX = Mathf.Round(hitPoint.x / 2.0f) * 2.0f;
            float snappedZ = Mathf.Round(hitPoint.z / 2.0f) * 2.0f;

            float minX = snappedX - radiusMeters;
            float maxX = snappedX + radiusMeters;
            float minZ = snappedZ - radiusMeters;
            float maxZ = snappedZ + radiusMeters;

            int segments = 12;
            float stepX = (maxX - minX) / segments;
            float stepZ = (maxZ - minZ) / segments;

            int startIdx = s_vertices.Count;

            for (int z = 0; z <= segments; z++)
            {
                float wz = minZ + (z * stepZ);
                for (int x = 0; x <= segments; x++)
                {
                    float wx = minX + (x * stepX);

                    // Each vertex samples the ground height at its own x and z, so the patch
                    // drapes over the terrain; without a ZoneSystem instance it lies flat at
                    // height 0.
                    float groundY = 0.0f;
                    if (ZoneSystem.instance != null)
                    {
                        groundY = ZoneSystem.instance.GetGroundHeight(new Vector3(wx, 0f, wz));
                    }

                    Vector3 worldPoint = new Vector3(wx, groundY + faceOffset, wz);
                    s_vertices.Add(worldPoint);
                    // UVs are world x and z over the period, so terrain lines sit at world
                    // multiples of the period and the cell size.
                    s_uvs.Add(new Vector2(wx / majorPeriod, wz / majorPeriod));

                    float dist = Mathf.Sqrt((wx - hitPoint.x) * (wx - hitPoint.x) + (wz - hitPoint.z) * (wz - hitPoint.z));
                    float envelope = Mathf.Clamp01(1.0f - dist / radiusMeters);
                    envelope *= envelope;

                    s_colors.Add(new Color(gridColor.r, gridColor.g, gridColor.b, gridColor.a * envelope));
                }
            }

            int stride = segments + 1;
            for (int z = 0; z < segments; z++)
            {
                for (int x = 0; x < segments; x++)
                {
                    int i0 = startIdx + (z * stride) + x;
                    int i1 = i0 + 1;
                    int i2 = startIdx + ((z + 1) * stride) + x;
                    int i3 = i2 + 1;

                    s_triangles.Add(i0); s_triangles.Add(i2); s_triangles.Add(i1);
                    s_triangles.Add(i1); s_triangles.Add(i2); s_triangles.Add(i3);

                    s_triangles.Add(i0); s_triangles.Add(i1); s_triangles.Add(i2);
                    s_triangles.Add(i1); s_triangles.Add(i3); s_triangles.Add(i2);
                }
            }

            // The terrain marker allows a slightly larger range, 7–16 cm.
            float indicatorSize = Mathf.Clamp(gridSize * 0.35f, 0.07f, 0.16f);
            Vector3 markerPosition = snappedWorldPoint + (normal * (faceOffset + 0.003f));
            // The marker uses world x and z as its axes.
            AddSnapMarker(markerPosition, Vector3.right, Vector3.forward, indicatorSize, activeNodeColor, cellCenter: BuildGridPlugin.IsSnapToCenter);
        }

        /// <summary>
        /// Draws the outline and a faint fill of the ghost's local bounds rectangle in its XZ
        /// plane. A ghost without a Piece component draws nothing.
        /// </summary>
        private static void BuildFootprintOnly(GameObject ghost, Vector3 baseSnappedPos, Vector3 worldNormal, float gridSize, Color footprintColor)
        {
            Piece ghostPiece = ghost.GetComponent<Piece>();
            if (ghostPiece == null) return;

            Vector2 minXZ, maxXZ;
            GetGhostFootprint(ghostPiece, out minXZ, out maxXZ);

            float fOffset = 0.006f;
            // The fill uses 12% of the footprint colour's alpha.
            Color fillColor = new Color(footprintColor.r, footprintColor.g, footprintColor.b, footprintColor.a * 0.12f);

            float fLineWidth = 0.012f;
            // The corners use the ghost's rotation but not its scale or the bounds' height, and
            // are placed relative to the snapped point rather than the ghost's position; the 6 mm
            // lift along the normal is added after rotation.
            Vector3 bw0 = baseSnappedPos + (ghost.transform.rotation * new Vector3(minXZ.x, 0f, minXZ.y)) + (worldNormal * fOffset);
            Vector3 bw1 = baseSnappedPos + (ghost.transform.rotation * new Vector3(maxXZ.x, 0f, minXZ.y)) + (worldNormal * fOffset);
            Vector3 bw2 = baseSnappedPos + (ghost.transform.rotation * new Vector3(maxXZ.x, 0f, maxXZ.y)) + (worldNormal * fOffset);
            Vector3 bw3 = baseSnappedPos + (ghost.transform.rotation * new Vector3(minXZ.x, 0f, maxXZ.y)) + (worldNormal * fOffset);

            AddFootprintQuad(bw0, bw1, bw2, bw3, worldNormal, fLineWidth, footprintColor, fillColor);
        }

        /// <summary>
        /// Shares the bounds cache with the plane builder, so a ghost is measured once until the
        /// cache is cleared.
        /// </summary>
        private static void GetGhostFootprint(Piece ghostPiece, out Vector2 minXZ, out Vector2 maxXZ)
        {
            Bounds lb = GetPieceLocalBounds(ghostPiece);
            minXZ = new Vector2(lb.min.x, lb.min.z);
            maxXZ = new Vector2(lb.max.x, lb.max.z);
        }

        /// <summary>
        /// Draws the edges w0→w1→w2→w3→w0 and then the fill, so the corners must be given in order
        /// around the rectangle.
        /// </summary>
        private static void AddFootprintQuad(Vector3 w0, Vector3 w1, Vector3 w2, Vector3 w3, Vector3 normal, float lineWidth, Color lineColor, Color fillColor)
        {
            AddLineQuad(w0, w1, normal, lineWidth, lineColor);
            AddLineQuad(w1, w2, normal, lineWidth, lineColor);
            AddLineQuad(w2, w3, normal, lineWidth, lineColor);
            AddLineQuad(w3, w0, normal, lineWidth, lineColor);
            AddOverlayQuad(w0, w1, w2, w3, fillColor, fillColor, fillColor, fillColor);
        }

        /// <summary>
        /// Appends a four-vertex quad to the overlay sub-mesh with one colour per corner. It emits
        /// triangles (a,b,c) and (a,c,d) in both windings, 12 indices, so the corners must be given
        /// in order around the quad.
        /// </summary>
        private static void AddOverlayQuad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color ca, Color cb, Color cc, Color cd)
        {
            int ovStart = s_vertices.Count;
            s_vertices.Add(a);
            s_vertices.Add(b);
            s_vertices.Add(c);
            s_vertices.Add(d);
            s_uvs.Add(s_overlayUV);
            s_uvs.Add(s_overlayUV);
            s_uvs.Add(s_overlayUV);
            s_uvs.Add(s_overlayUV);
            s_colors.Add(ca);
            s_colors.Add(cb);
            s_colors.Add(cc);
            s_colors.Add(cd);

            s_overlayTriangles.Add(ovStart);
            s_overlayTriangles.Add(ovStart + 1);
            s_overlayTriangles.Add(ovStart + 2);
            s_overlayTriangles.Add(ovStart);
            s_overlayTriangles.Add(ovStart + 2);
            s_overlayTriangles.Add(ovStart + 3);
            s_overlayTriangles.Add(ovStart);
            s_overlayTriangles.Add(ovStart + 2);
            s_overlayTriangles.Add(ovStart + 1);
            s_overlayTriangles.Add(ovStart);
            s_overlayTriangles.Add(ovStart + 3);
            s_overlayTriangles.Add(ovStart + 2);
        }

        /// <summary>
        /// Single-colour overload.
        /// </summary>
        public static void AddLineQuad(Vector3 start, Vector3 end, Vector3 normal, float width, Color color)
        {
            AddLineQuad(start, end, normal, width, color, color);
        }

        public static void AddLineQuad(Vector3 start, Vector3 end, Vector3 normal, float width, Color startColor, Color endColor)
        {
            Vector3 dir = end - start;
            float dirLen = dir.magnitude;
            // Lines shorter than 0.1 mm are dropped, which also avoids dividing by a zero length.
            if (dirLen < 1e-4f) return;
            dir = dir / dirLen;

            // Width runs perpendicular to both the line and the normal. When the line runs along
            // the normal, the cross product is zero, normalizing leaves it zero, and the quad
            // collapses to no width.
            Vector3 perp = Vector3.Cross(normal, dir).normalized * (width * 0.5f);

            Vector3 v0 = start - perp;
            Vector3 v1 = start + perp;
            Vector3 v2 = end + perp;
            Vector3 v3 = end - perp;

            // Start corners take startColor and end corners endColor, so colour blends along the
            // line.
            AddOverlayQuad(v0, v1, v2, v3, startColor, startColor, endColor, endColor);
        }

        /// <summary>
        /// Draws a diamond with tips on ±u and ±v at half the size; for example, size 0.1 puts the
        /// tips 5 cm from the centre.
        /// </summary>
        public static void AddSnapIndicator(Vector3 center, Vector3 uAxis, Vector3 vAxis, float size, Color color)
        {
            float halfSize = size * 0.5f;

            Vector3 p0 = center + (vAxis * halfSize);
            Vector3 p1 = center + (uAxis * halfSize);
            Vector3 p2 = center - (vAxis * halfSize);
            Vector3 p3 = center - (uAxis * halfSize);

            AddOverlayQuad(p0, p1, p2, p3, color, color, color, color);
        }

        /// <summary>
        /// Draws a dark outline and then the coloured shape on top: a ring with a centre dot in
        /// cell-centre mode, otherwise a crosshair along u and v.
        /// </summary>
        public static void AddSnapMarker(Vector3 center, Vector3 uAxis, Vector3 vAxis, float size, Color color, bool cellCenter)
        {
            // This normal sets line widths and the lift direction; u and v should be perpendicular
            // unit axes for a round ring and square cross.
            Vector3 normal = Vector3.Cross(uAxis, vAxis).normalized;
            // The outline is black at 45% of the marker's alpha.
            Color outlineColor = new Color(0f, 0f, 0f, color.a * 0.45f);
            float innerLineWidth = size * 0.16f;
            float outlineWidth = size * 0.07f;
            // The coloured layer is offset 1 mm from the outline along the normal and added after
            // it in the buffers.
            Vector3 lift = normal * 0.001f;

            if (cellCenter)
            {
                float radius = size * 0.5f;
                AddRing(center, uAxis, vAxis, radius - innerLineWidth * 0.5f - outlineWidth, radius + innerLineWidth * 0.5f + outlineWidth, outlineColor);
                AddRing(center, uAxis, vAxis, 0f, innerLineWidth + outlineWidth, outlineColor);
                AddRing(center + lift, uAxis, vAxis, radius - innerLineWidth * 0.5f, radius + innerLineWidth * 0.5f, color);
                AddRing(center + lift, uAxis, vAxis, 0f, innerLineWidth, color);
            }
            else
            {
                // Example for size 0.1: the coloured arms reach 7.5 cm from the centre and are 1.6
                // cm wide, while the outline arms reach 8.2 cm and are 3 cm wide.
                float half = size * 0.75f;
                float outerHalf = half + outlineWidth;

                AddLineQuad(center - uAxis * outerHalf, center + uAxis * outerHalf, normal, innerLineWidth + outlineWidth * 2.0f, outlineColor);
                AddLineQuad(center - vAxis * outerHalf, center + vAxis * outerHalf, normal, innerLineWidth + outlineWidth * 2.0f, outlineColor);
                AddLineQuad(center + lift - uAxis * half, center + lift + uAxis * half, normal, innerLineWidth, color);
                AddLineQuad(center + lift - vAxis * half, center + lift + vAxis * half, normal, innerLineWidth, color);
            }
        }

        /// <summary>
        /// Builds an annulus from 24 quads between the two radii. An inner radius of 0 gives a
        /// filled disc, because each quad's inner corners meet at the centre.
        /// </summary>
        private static void AddRing(Vector3 center, Vector3 uAxis, Vector3 vAxis, float innerRadius, float outerRadius, Color color)
        {
            // 2π / 24, that is, 15 degrees.
            float step = 360.0f * Mathf.Deg2Rad / RingSegments;

            for (int i = 0; i < RingSegments; i++)
            {
                Vector3 a = (uAxis * Mathf.Cos(i * step)) + (vAxis * Mathf.Sin(i * step));
                Vector3 b = (uAxis * Mathf.Cos((i + 1) * step)) + (vAxis * Mathf.Sin((i + 1) * step));

                AddOverlayQuad(
                    center + (a * innerRadius),
                    center + (a * outerRadius),
                    center + (b * outerRadius),
                    center + (b * innerRadius),
                    color, color, color, color
                );
            }
        }

        /// <summary>
        /// Always resets the slope module; the rest runs only while the grid is visible.
        /// </summary>
        public static void Hide()
        {
            SlopeAlignmentModule.Reset();
            if (s_visualizerObject != null && s_isVisible)
            {
                s_visualizerObject.SetActive(false);
                s_isVisible = false;
                // Resetting the cache makes the next UpdateGrid see a change and rebuild before
                // showing.
                s_lastPieceTransform = null;
                s_lastSnappedPoint = Vector3.negativeInfinity;
                s_lastGridCenter = Vector3.negativeInfinity;
                s_lastRailActive = false;
                s_lastRailAxis = GuideRailModule.LockedAxis.None;
                s_currentGhost = null;
                // Pieces are measured afresh after the grid has been hidden.
                s_boundsCache.Clear();
            }
        }

        public static void Destroy()
        {
            Hide();
            // Cleared again here because Hide clears it only while the grid is visible.
            s_boundsCache.Clear();

            if (s_visualizerObject != null)
            {
                // The mesh is destroyed separately, since destroying the object does not destroy
                // the mesh assigned to it.
                UnityEngine.Object.Destroy(s_visualizerObject);
                s_visualizerObject = null;
            }

            if (s_gridMesh != null)
            {
                UnityEngine.Object.Destroy(s_gridMesh);
                s_gridMesh = null;
            }

            if (s_gridMaterial != null)
            {
                UnityEngine.Object.Destroy(s_gridMaterial);
                s_gridMaterial = null;
            }

            if (s_overlayMaterial != null)
            {
                UnityEngine.Object.Destroy(s_overlayMaterial);
                s_overlayMaterial = null;
            }

            if (s_proceduralGridTexture != null)
            {
                UnityEngine.Object.Destroy(s_proceduralGridTexture);
                s_proceduralGridTexture = null;
                // Invalidating the texture key makes a later re-created texture get painted.
                s_texGridSize = -1.0f;
            }
        }
    }
}
