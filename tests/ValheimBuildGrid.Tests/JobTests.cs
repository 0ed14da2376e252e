/*
 * Drives the build-grid plug-in end to end, one scenario per test: each test builds a TestWorld,
 * adds pieces and colliders, then runs frames with a camera position and key presses. After each
 * frame it checks where Player puts the placement ghost, the plug-in's static state, the HUD text,
 * the centre messages and the drawn grid mesh. The expected numbers assume a camera looking
 * straight down unless a rotation is given, a 1 m grid by default, and a default ghost whose
 * origin sits 0.1 above the surface it rests on, with a 2 by 2 footprint.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Xunit;

namespace ValheimBuildGrid.Tests
{
    /// <summary>One test a job, through the plug-in as the host starts it.</summary>
    public class JobTests
    {
        /// <summary>
        /// Five metres above terrain point (0.3, 0.4). On the 1 m grid the nearest node is the
        /// origin, and the cell around that point is centred on (0.5, 0.5).
        /// </summary>
        private static readonly Vector3 s_overOrigin = new Vector3(0.3f, 5f, 0.4f);

        [Fact]
        public void Start_WritesEverySection_AndAnEditedValueTakesEffectOnTheNextStart()
        {
            using (TestWorld world = new TestWorld())
            {
                // The first start must have written the .cfg with all seven sections and their
                // defaults. Colour entries are checked only up to their leading #, except the
                // guide rail colour, which is checked in full.
                string config = File.ReadAllText(world.ConfigFile);
                foreach (string entry in new[]
                {
                    "[1. General]", "ModEnabled = true", "ShowKeyHints = true",
                    "[2. Hotkeys]", "ToggleGridKey = G", "CycleGridSizeKey = H", "CycleRotationKey = J", "ToggleSnapTargetKey = K",
                    "[3. Snapping]", "SnapAllPieces = true",
                    "[4. Visuals]", "ShowVisualGrid = true", "ShowFootprint = true", "GridColor = #", "ActiveNodeColor = #",
                    "FootprintColor = #", "GridLineWidth = 0.02", "GridRadiusCells = 4",
                    "[5. Guide Rail (Add-on)]", "EnableGuideRail = true", "ToggleGuideRailKey = L", "GuideRailColor = #FF8A4CFF",
                    "[6. Slope Alignment (Add-on)]", "EnableSlopeSnapping = true",
                    "[7. Rugs & Carpets (Add-on)]", "EnableRugMode = true", "ToggleRugModeKey = P", "AutoRugMode = true"
                })
                {
                    Assert.Contains(entry, config);
                }

                // The edited file only counts after Restart, which starts the plug-in again and
                // reads the file anew.
                File.WriteAllText(world.ConfigFile, config.Replace("ModEnabled = true", "ModEnabled = false"));
                world.Restart();
                world.Frame(s_overOrigin, KeyCode.G);

                Assert.False(BuildGridPlugin.ModEnabled.Value);
                Assert.False(BuildGridPlugin.IsGridActive);
                // With the mod off, G does nothing. Player puts the ghost's origin on the ray's
                // hit, here the terrain top at y 0 straight under the camera.
                TestWorld.AssertNear(new Vector3(0.3f, 0f, 0.4f), world.Ghost.transform.position);
            }
        }

        [Fact]
        public void GridOnTerrain_SnapsToTheGrid_AndRestsOnTheGroundAtTheSnappedPoint()
        {
            using (TestWorld world = new TestWorld())
            {
                // A terrain strip from x 1.8 to 3.0 with its top at y 0.5. The ray at x 1.6 misses
                // it and hits the flat terrain.
                world.Box("Hill", "terrain", new Vector3(2.4f, 0.25f, 0f), new Vector3(1.2f, 0.5f, 10f)).AddComponent<Heightmap>();

                world.Frame(new Vector3(1.6f, 5f, 0.3f), KeyCode.G);
                // The hit at x 1.6 rounds to the node at x 2, which lies on the hill. The ghost
                // therefore rises to the hill top 0.5 plus 0.1, so the height follows the snapped
                // point rather than the ray's hit.
                TestWorld.AssertNear(new Vector3(2f, 0.6f, 0f), world.Ghost.transform.position);
                Assert.True(world.Player.IsPlacementGhostValid());

                // G again turns the grid off, which leaves the unsnapped hit at y 0.
                world.Frame(new Vector3(1.6f, 5f, 0.3f), KeyCode.G);
                TestWorld.AssertNear(new Vector3(1.6f, 0f, 0.3f), world.Ghost.transform.position);

                // A Water-layer box with its top at y 1. Player's placement ray mask leaves out
                // Water unless the ghost is a water piece.
                world.Box("Lake", "Water", new Vector3(-10f, 0.5f, 0f), new Vector3(10f, 1f, 10f));
                // Pitched down 45 degrees, the ray would meet the lake top near z -0.6, but it
                // passes through. It reaches the terrain at (-10.3, 0, 0.4), which snaps to (-10,
                // 0.1, 0) once G turns the grid back on.
                world.Frame(new Vector3(-10.3f, 5f, -4.6f), Quaternion.Euler(45f, 0f, 0f), KeyCode.G);
                TestWorld.AssertNear(new Vector3(-10f, 0.1f, 0f), world.Ghost.transform.position);
            }
        }

        [Fact]
        public void GridOnPiece_SnapsInThePiecesAxesOnTopAndSideFaces_AndAManualSnapPointWins()
        {
            using (TestWorld world = new TestWorld())
            {
                // A 2 m floor turned 30 degrees, with its top at local y 0.1.
                GameObject floor = world.Piece("wood_floor", new Vector3(10f, 0.1f, 0f), new Vector3(2f, 0.2f, 2f), 30f);
                // The camera is above floor-local point (0.7, 0.6). The grid turns with the floor,
                // so that point snaps to local (1, 1), and the ghost's origin sits at local y 0.2:
                // the top plus half the ghost's height.
                world.Frame(floor.transform.TransformPoint(new Vector3(0.7f, 5f, 0.6f)), KeyCode.G);
                TestWorld.AssertNear(new Vector3(1f, 0.2f, 1f), floor.transform.InverseTransformPoint(world.Ghost.transform.position));

                // A wall turned 30 degrees. The camera below is turned with it, so it looks along
                // the wall's local +z at the front face, which lies at local z -0.1.
                GameObject wall = world.Piece("wood_wall", new Vector3(0f, 1f, 20f), new Vector3(2f, 2f, 0.2f), 30f);
                world.Frame(wall.transform.TransformPoint(new Vector3(0.7f, 0.6f, -5f)), Quaternion.Euler(0f, 30f, 0f));
                // The hit at local (0.7, 0.6) on the face snaps to (1, 1) on the face. The ghost
                // must touch that point, and its centre must lie on the face's outward side rather
                // than inside the wall.
                Vector3 faceTarget = wall.transform.TransformPoint(new Vector3(1f, 1f, -0.1f));
                Vector3 faceNormal = -wall.transform.forward;
                TestWorld.AssertNear(faceTarget, world.Ghost.GetComponent<Collider>().ClosestPoint(faceTarget));
                Assert.True(Vector3.Dot(world.Ghost.transform.position - faceTarget, faceNormal) > 0f);

                GameObject deck = world.Track(new GameObject("wood_deck"));
                deck.transform.position = new Vector3(-20f, 0.1f, 0f);
                deck.AddComponent<Piece>().m_name = "$wood_deck";
                // The collider sits on a child turned 90 degrees about x, so its 2 by 2 by 0.2 box
                // lies flat, 0.2 thick, with its top at y 0.2. The Piece is found on the parent.
                GameObject board = new GameObject("collider");
                board.layer = LayerMask.NameToLayer("piece");
                board.transform.SetParent(deck.transform, false);
                board.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                board.AddComponent<BoxCollider>().size = new Vector3(2f, 2f, 0.2f);
                world.Frame(new Vector3(-19.3f, 5f, 0.6f));
                // The hit (-19.3, 0.2, 0.6) is deck-local (0.7, 0.6). It snaps to (1, 1) and is
                // lifted 0.1, giving (-19, 0.3, 1).
                TestWorld.AssertNear(new Vector3(-19f, 0.3f, 1f), world.Ghost.transform.position);

                // A snap point at the ghost's local (1, -0.1, 1), a bottom corner, selected by
                // writing Player's private manual snap index.
                TestWorld.AddSnapPoint(world.Ghost, new Vector3(1f, -0.1f, 1f));
                Traverse.Create(world.Player).Field("m_manualSnapPoint").SetValue(0);
                world.Frame(s_overOrigin);
                // The chosen snap point, not the origin, goes onto node (0, 0, 0). The ghost's
                // origin therefore lands at the node minus the point's offset: (-1, 0.1, -1).
                TestWorld.AssertNear(new Vector3(-1f, 0.1f, -1f), world.Ghost.transform.position);
            }
        }

        [Fact]
        public void SnapTarget_SwitchesBetweenGridLinesAndCellCentres()
        {
            using (TestWorld world = new TestWorld())
            {
                world.Frame(s_overOrigin, KeyCode.G);
                TestWorld.AssertNear(new Vector3(0f, 0.1f, 0f), world.Ghost.transform.position);

                // After K the same aim snaps to the centre of the 1 m cell that it falls in,
                // instead of the nearest grid-line crossing.
                world.Frame(s_overOrigin, KeyCode.K);
                TestWorld.AssertNear(new Vector3(0.5f, 0.1f, 0.5f), world.Ghost.transform.position);
            }
        }

        [Fact]
        public void GridSizeAndRotationKeys_StepTheirLadders_AndTheGhostTurnsByTheStep()
        {
            using (TestWorld world = new TestWorld())
            {
                // One rotation step, so the ghost's turn equals the current step size.
                world.Player.m_placeRotation = 1;
                // In one frame G turns the grid on, H takes the size from 1 to 2 m, and J takes
                // the step from 22.5 to 45 degrees. Then x 1.2 snaps to the 2 m node at x 2, and
                // the ghost turns 45 degrees.
                world.Frame(new Vector3(1.2f, 5f, 0.3f), KeyCode.G, KeyCode.H, KeyCode.J);
                Assert.Equal(2f, BuildGridPlugin.CurrentGridSize);
                Assert.Equal(45f, world.Player.m_placeRotationDegrees);
                TestWorld.AssertNear(new Vector3(2f, 0.1f, 0f), world.Ghost.transform.position);
                Assert.True(Quaternion.Angle(Quaternion.Euler(0f, 45f, 0f), world.Ghost.transform.rotation) < 0.01f);

                float[] sizes = new float[3];
                float[] steps = new float[4];
                // Three more H and J presses, then J alone. The size goes from 2 to 0.25, 0.5 and
                // 1, back where it began after four presses. The step goes from 45 to 90, wraps to
                // 5, then 15, and returns to 22.5.
                for (int i = 0; i < 4; i++)
                {
                    world.Frame(s_overOrigin, i < 3 ? new[] { KeyCode.H, KeyCode.J } : new[] { KeyCode.J });
                    if (i < 3)
                    {
                        sizes[i] = BuildGridPlugin.CurrentGridSize;
                    }
                    steps[i] = BuildGridPlugin.CurrentRotationDegrees;
                }
                Assert.Equal(new[] { 0.25f, 0.5f, 1f }, sizes);
                Assert.Equal(new[] { 90f, 5f, 15f, 22.5f }, steps);
            }
        }

        [Fact]
        public void DrawnGrid_HoldsTheGridMarkerAndFootprint_AndHidesWhenItShouldNot()
        {
            using (TestWorld world = new TestWorld())
            {
                world.Frame(s_overOrigin, KeyCode.G);
                Mesh mesh = TestWorld.GridMesh();
                // Sub-mesh 0 holds the grid lines. Sub-mesh 1 is an overlay with a vertex near the
                // snapped node and vertices at the corners (-1, -1) and (1, 1) of the ghost's
                // footprint, lifted a few millimetres.
                Assert.Equal(2, mesh.subMeshCount);
                Assert.NotEmpty(mesh.GetTriangles(0));
                Vector3[] vertices = mesh.vertices;
                Vector3[] overlay = mesh.GetTriangles(1).Select(index => vertices[index]).ToArray();
                Assert.Contains(overlay, vertex => Vector3.Distance(vertex, new Vector3(0f, 0.018f, 0f)) < 0.2f);
                Assert.Contains(overlay, vertex => Vector3.Distance(vertex, new Vector3(-1f, 0.006f, -1f)) < 0.02f);
                Assert.Contains(overlay, vertex => Vector3.Distance(vertex, new Vector3(1f, 0.006f, 1f)) < 0.02f);

                // Once G turns the grid off, GridMesh gives null.
                world.Frame(s_overOrigin, KeyCode.G);
                Assert.Null(TestWorld.GridMesh());

                // Grid on but no ghost, so not in place mode: nothing is drawn.
                world.Frame(s_overOrigin, KeyCode.G);
                world.Player.SetPlacementGhost(null);
                world.Frame(s_overOrigin);
                Assert.Null(TestWorld.GridMesh());

                world.Player.SetPlacementGhost(world.Ghost);
                // Hiding the drawn grid leaves snapping on, and the ghost still sits on the node.
                BuildGridPlugin.ShowVisualGrid.Value = false;
                world.Frame(s_overOrigin);
                Assert.Null(TestWorld.GridMesh());
                TestWorld.AssertNear(new Vector3(0f, 0.1f, 0f), world.Ghost.transform.position);

                BuildGridPlugin.ShowVisualGrid.Value = true;
                GameObject stoneGhost = world.Track(new GameObject("stone_floor_2x2"));
                stoneGhost.layer = LayerMask.NameToLayer("ghost");
                stoneGhost.AddComponent<Piece>();
                // The only collider is a MeshCollider, which no query hits but which reports
                // bounds of 2 by 0.2 by 2.
                stoneGhost.AddComponent<MeshCollider>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, new Vector3(2f, 0.2f, 2f)) };
                // Two steps of 22.5 turn it 45 degrees. The footprint must still span local x -1
                // to 1, the full width of those bounds.
                world.Player.m_placeRotation = 2;
                world.Player.SetPlacementGhost(stoneGhost);
                world.Frame(s_overOrigin);
                mesh = TestWorld.GridMesh();
                vertices = mesh.vertices;
                float[] footprintX = mesh.GetTriangles(1).Select(index => stoneGhost.transform.InverseTransformPoint(vertices[index]).x).ToArray();
                Assert.True(footprintX.Min() <= -1f && footprintX.Max() >= 1f, "footprint x from " + footprintX.Min() + " to " + footprintX.Max());

                world.Player.SetPlacementGhost(world.Ghost);
                // Read through the same mesh reference, the overlay for the box ghost, also turned
                // 45 degrees, must end before local x 1.5.
                world.Frame(s_overOrigin);
                vertices = mesh.vertices;
                footprintX = mesh.GetTriangles(1).Select(index => world.Ghost.transform.InverseTransformPoint(vertices[index]).x).ToArray();
                Assert.True(footprintX.Max() < 1.5f, "footprint x to " + footprintX.Max());

                world.Restart();
                // The held mesh must compare equal to null after Restart, as a destroyed Unity
                // object does.
                Assert.True(mesh == null);
            }
        }

        [Fact]
        public void KeyHintBar_ShowsTheKeysAndState_FollowsChanges_SpeaksRussian_AndHides()
        {
            using (TestWorld world = new TestWorld())
            {
                GameObject buildHints = world.AddKeyHints();
                world.Frame(s_overOrigin);
                GameObject bar = GameObject.Find("BuildGrid_KeyHintBar");
                // The plug-in's bar is placed beside the build hints, under the same parent.
                Assert.Same(buildHints.transform.parent, bar.transform.parent);
                // The default text, with the grid off and rug pass-through on, built from the
                // configured keys, size and step.
                Assert.Equal("[G] Grid: OFF    [H] Size: 1 m    [J] Rotation: 22.5°    [K] Snap: grid lines    [L] Rail: OFF    [P] Rugs: ON",
                    bar.GetComponent<TextMeshProUGUI>().text);

                world.Frame(s_overOrigin, KeyCode.G);
                Assert.Contains("[G] Grid: ON", bar.GetComponent<TextMeshProUGUI>().text);

                // After the language changes, the bar's words are in Russian on the next frame.
                Localization.instance.SetLanguage("Russian");
                world.Frame(s_overOrigin);
                Assert.Contains("[G] Сетка: ВКЛ", bar.GetComponent<TextMeshProUGUI>().text);

                // A disabled guide rail drops its entry from the bar.
                GuideRailModule.EnableGuideRail.Value = false;
                world.Frame(s_overOrigin);
                Assert.DoesNotContain("Направляющая", bar.GetComponent<TextMeshProUGUI>().text);
                // Rebinding the grid toggle changes the key shown in its entry.
                BuildGridPlugin.ToggleGridKey.Value = KeyCode.L;
                world.Frame(s_overOrigin);
                Assert.StartsWith("[L] Сетка", bar.GetComponent<TextMeshProUGUI>().text);

                // The bar still exists but becomes inactive.
                BuildGridPlugin.ShowKeyHints.Value = false;
                world.Frame(s_overOrigin);
                Assert.False(bar.activeSelf);
            }
        }

        [Fact]
        public void GuideRail_AnchorsLocksToTheDominantAxisSwitchesPastTheHysteresis_AndResetsWhenOff()
        {
            using (TestWorld world = new TestWorld())
            {
                // G and L together: the rail turns on, announces it, and anchors at the node over
                // the origin.
                world.Frame(s_overOrigin, KeyCode.G, KeyCode.L);
                Assert.Equal("Guide rail: ON", MessageHud.instance.m_lastCenterMessage);
                TestWorld.AssertNear(Vector3.zero, GuideRailModule.AnchorPoint);

                // From the anchor, (3.2, 1.1) snaps to (3, 1). The x offset of 3 is larger, so the
                // rail locks to x and drops the z offset.
                world.Frame(new Vector3(3.2f, 5f, 1.1f));
                TestWorld.AssertNear(new Vector3(3f, 0.1f, 0f), world.Ghost.transform.position);

                // At (3, 3) the offsets tie, and the lock stays on x.
                world.Frame(new Vector3(3.2f, 5f, 3.4f));
                TestWorld.AssertNear(new Vector3(3f, 0.1f, 0f), world.Ghost.transform.position);

                // At (3, 4) z leads by 1 m, past the margin. The lock switches to z, and the x
                // offset is dropped: (0, 0.1, 4).
                world.Frame(new Vector3(3.2f, 5f, 4.1f));
                Assert.Equal(GuideRailModule.LockedAxis.AxisZ, GuideRailModule.CurrentAxis);
                TestWorld.AssertNear(new Vector3(0f, 0.1f, 4f), world.Ghost.transform.position);

                // Turning the rail off clears the anchor, and the same aim now snaps freely to (3,
                // 0.1, 4).
                world.Frame(new Vector3(3.2f, 5f, 4.1f), KeyCode.L);
                Assert.Equal("Guide rail: OFF", MessageHud.instance.m_lastCenterMessage);
                Assert.False(GuideRailModule.HasAnchor);
                TestWorld.AssertNear(new Vector3(3f, 0.1f, 4f), world.Ghost.transform.position);
            }
        }

        [Fact]
        public void Slope_SnapsAlongA45DegreeRoof_AndTheGridLiesOnIt()
        {
            using (TestWorld world = new TestWorld())
            {
                GameObject roof = world.Track(new GameObject("wood_roof_45"));
                roof.transform.position = new Vector3(20f, 1f, 0f);
                roof.AddComponent<Piece>().m_name = "$piece_roof45";
                GameObject tile = new GameObject("collider");
                tile.layer = LayerMask.NameToLayer("piece");
                tile.transform.SetParent(roof.transform, false);
                // A tile turned -45 degrees about x, 2.83 m long, so the slope rises 2 m over a 2
                // m run.
                tile.transform.localRotation = Quaternion.Euler(-45f, 0f, 0f);
                tile.AddComponent<BoxCollider>().size = new Vector3(2f, 0.2f, 2.83f);

                world.Frame(new Vector3(20.3f, 5f, 0.5f), KeyCode.G);

                // The tile's outward normal and uphill direction. The expected snap is 1 m up the
                // slope from the roof's origin, lifted 0.1 along the normal, which is half the
                // ghost's thickness.
                float half = Mathf.Sqrt(0.5f);
                Vector3 normal = new Vector3(0f, half, -half);
                Vector3 uphill = new Vector3(0f, half, half);
                Vector3 snapped = roof.transform.position + uphill * 1f + normal * 0.1f;
                Assert.True(SlopeAlignmentModule.LastSlope.IsSlope);
                // The ghost's box must reach that point.
                TestWorld.AssertNear(snapped, world.Ghost.GetComponent<Collider>().ClosestPoint(snapped));

                Mesh mesh = TestWorld.GridMesh();
                Vector3[] vertices = mesh.vertices;
                // Every grid-line vertex lies 0.015 along the normal from the plane through the
                // roof's origin, so the grid is drawn parallel to the slope.
                foreach (int index in mesh.GetTriangles(0))
                {
                    Assert.Equal(0.015f, Vector3.Dot(vertices[index] - roof.transform.position, normal), 3);
                }
            }
        }

        [Fact]
        public void Rugs_PassThroughToTheFloorWhileRugModeOrAutoMode_AndTheirCollidersComeBack()
        {
            using (TestWorld world = new TestWorld())
            {
                // Thirty-two small piece-layer boxes about 3 to 4.5 m away, inside the 10 m sphere
                // in which Player looks for nearby pieces.
                for (int i = 0; i < 32; i++)
                {
                    world.Box("stone", "piece", new Vector3(33f, 0.1f, -3f + i * 0.2f), new Vector3(0.1f, 0.1f, 0.1f));
                }
                world.Piece("wood_floor", new Vector3(30f, 0.1f, 0f), new Vector3(2f, 0.2f, 2f), 0f);
                // A rug lying on the floor: the floor's top is at y 0.2 and the rug's at 0.22.
                GameObject rug = world.Piece("rug_deer", new Vector3(30f, 0.21f, 0f), new Vector3(1.5f, 0.02f, 2f), 0f);
                Vector3 overRug = new Vector3(30.3f, 5f, 0.4f);

                // With the grid off, the ray still passes through the rug, and the ghost's origin
                // goes on the floor top at 0.2.
                world.Frame(overRug);
                TestWorld.AssertNear(new Vector3(30.3f, 0.2f, 0.4f), world.Ghost.transform.position);

                // With the grid on, node (30, 0) on the floor plus 0.1 gives y 0.3. The rug's
                // collider is enabled again after the frame.
                world.Frame(overRug, KeyCode.G);
                TestWorld.AssertNear(new Vector3(30f, 0.3f, 0f), world.Ghost.transform.position);
                Assert.True(rug.GetComponent<Collider>().enabled);

                // The result is the same with the camera 40 m up, which is still within Player's
                // 50 m ray.
                world.Frame(new Vector3(30.3f, 40f, 0.4f));
                TestWorld.AssertNear(new Vector3(30f, 0.3f, 0f), world.Ghost.transform.position);

                // P turns pass-through off, and the ghost now stands on the rug: 0.22 plus 0.1.
                world.Frame(overRug, KeyCode.P);
                Assert.Equal("Rug pass-through: OFF", MessageHud.instance.m_lastCenterMessage);
                TestWorld.AssertNear(new Vector3(30f, 0.32f, 0f), world.Ghost.transform.position);

                // A rug used as the ghost passes through the other rug even with rug mode off. It
                // lies on the floor at 0.2 plus half its own 0.02, and the rug below keeps its
                // collider enabled.
                GameObject rugGhost = world.Piece("rug_wolf", Vector3.zero, new Vector3(1.5f, 0.02f, 2f), 0f);
                rugGhost.layer = LayerMask.NameToLayer("ghost");
                world.Player.SetPlacementGhost(rugGhost);
                world.Frame(overRug);
                TestWorld.AssertNear(new Vector3(30f, 0.21f, 0f), rugGhost.transform.position);
                Assert.True(rug.GetComponent<Collider>().enabled);
            }
        }

        [Fact]
        public void Validity_TheGhostIsInvalidInsideANoBuildLocationOrAWard()
        {
            using (TestWorld world = new TestWorld())
            {
                // A no-build location and a ward, both with a 5 m radius at the origin.
                world.Track(new GameObject("Location")).AddComponent<Location>().m_exteriorRadius = 5f;
                world.Track(new GameObject("guard_stone")).AddComponent<PrivateArea>().m_radius = 5f;
                // At x 30, far from both, the ghost stays valid.
                world.Frame(new Vector3(30.3f, 5f, 0.4f), KeyCode.G);
                Assert.True(world.Player.IsPlacementGhostValid());

                world.Frame(s_overOrigin);
                Assert.False(world.Player.IsPlacementGhostValid());

                // With the location gone, the ward alone still makes the ghost invalid.
                UnityEngine.Object.Destroy(GameObject.Find("Location"));
                world.Frame(s_overOrigin);
                Assert.False(world.Player.IsPlacementGhostValid());
            }
        }

        [Fact]
        public void SnapAllPiecesOff_APieceWithSnapPointsNextToAnotherKeepsVanillaPlacement()
        {
            using (TestWorld world = new TestWorld())
            {
                // The ghost and a floor 4 m away each get a snap point, and the floor lies inside
                // Player's 10 m search sphere.
                TestWorld.AddSnapPoint(world.Ghost, new Vector3(1f, -0.1f, 1f));
                GameObject floor = world.Piece("wood_floor", new Vector3(4f, 0.1f, 0f), new Vector3(2f, 0.2f, 2f), 0f);
                TestWorld.AddSnapPoint(floor, new Vector3(1f, 0.1f, 1f));

                world.Frame(s_overOrigin, KeyCode.G);
                // SnapAllPieces is on by default, so grid snapping still wins.
                TestWorld.AssertNear(new Vector3(0f, 0.1f, 0f), world.Ghost.transform.position);

                BuildGridPlugin.SnapAllPieces.Value = false;
                // With it off, a ghost with snap points next to another piece with snap points
                // keeps the unsnapped hit (0.3, 0, 0.4).
                world.Frame(s_overOrigin);
                TestWorld.AssertNear(new Vector3(0.3f, 0f, 0.4f), world.Ghost.transform.position);
            }
        }
    }
}
