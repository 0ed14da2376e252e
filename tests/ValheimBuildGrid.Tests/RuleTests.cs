/*
 * Unit tests that pin the plug-in's small rules: which major-line period `GridRenderer` picks for
 * a cell size, how colour text is parsed or falls back, how a piece is recognised as a rug, what
 * the reflection getters return, and the text of the compact key hint. The tests that need game
 * objects build them inside a `TestWorld`, whose `Dispose` resets the shared static state.
 */
using UnityEngine;
using Xunit;

namespace ValheimBuildGrid.Tests
{
    /// <summary>The rules that the jobs rest on.</summary>
    public class RuleTests
    {
        [Fact]
        public void GetMajorPeriod_IsTheMetreOrTwoThatTheSizeDivides_ElseTheSizeItself()
        {
            Assert.Equal(1f, GridRenderer.GetMajorPeriod(0.25f));
            Assert.Equal(2f, GridRenderer.GetMajorPeriod(1f));
            // 0.3 and 4 fall under neither case, so each comes back as its own period.
            Assert.Equal(0.3f, GridRenderer.GetMajorPeriod(0.3f));
            Assert.Equal(4f, GridRenderer.GetMajorPeriod(4f));
        }

        [Fact]
        public void ParseColor_ReadsHexWithAlpha_AndFallsBackOnBadText()
        {
            Color fallback = new Color(0.1f, 0.2f, 0.3f, 0.4f);
            Color parsed = BuildGridPlugin.ParseColor("#FF800000", fallback);
            // Each byte pair maps to a channel over 255, read in RGBA order, so 80 gives 128/255
            // and the last 00 gives a fully transparent alpha.
            Assert.Equal(new[] { 1f, 128f / 255f, 0f, 0f }, new[] { parsed.r, parsed.g, parsed.b, parsed.a });
            // The cases are a missing '#', too few digits, a non-hex digit, empty text and null.
            foreach (string bad in new[] { "FF8A4CFF", "#FF8A4", "#GG8A4CFF", "", null })
            {
                Assert.Equal(fallback, BuildGridPlugin.ParseColor(bad, fallback));
            }
        }

        [Fact]
        public void IsRug_ByObjectName_PieceName_OrRussianLocalisedName()
        {
            using (TestWorld world = new TestWorld())
            {
                Assert.True(RugPlacementModule.IsRugPiece(world.Piece("Rug_Deer", Vector3.zero, Vector3.zero, 0f).GetComponent<Piece>()));
                // The object name carries no rug hint, so only `m_name` can make this match.
                Piece carpet = world.Piece("piece_13", Vector3.zero, Vector3.zero, 0f).GetComponent<Piece>();
                carpet.m_name = "$piece_carpet_blue";
                Assert.True(RugPlacementModule.IsRugPiece(carpet));

                // The added word is the localised text for the piece's "$wolfpelt" name, so only
                // that text can make it a rug.
                Localization.instance.SetLanguage("Russian");
                Localization.instance.AddWord("wolfpelt", "Ковёр из шкуры волка");
                Assert.True(RugPlacementModule.IsRugPiece(world.Piece("wolfpelt", Vector3.zero, Vector3.zero, 0f).GetComponent<Piece>()));
                Assert.False(RugPlacementModule.IsRugPiece(world.Piece("wood_floor", Vector3.zero, Vector3.zero, 0f).GetComponent<Piece>()));
            }
        }

        [Fact]
        public void CreateGetter_ReadsPrivateFields_AndIsNullForAMissingFieldOrWrongType()
        {
            using (TestWorld world = new TestWorld())
            {
                // `TestWorld` hands this ghost to `SetPlacementGhost`, so the getter must return
                // the same instance.
                Assert.Same(world.Ghost, FastReflection.CreateGetter<Player, GameObject>("m_placementGhost")(world.Player));
                Assert.Null(FastReflection.CreateGetter<Player, GameObject>("m_noSuchField"));
                Assert.Null(FastReflection.CreateGetter<Player, GameObject>("m_placeRayMask"));
            }
        }

        [Fact]
        public void CompactKeyHint_LeavesOutTheRailAndRugKeysOfSwitchedOffModules()
        {
            // The last two flags are false, so the hint stops after the snap entry and the two
            // null keys never appear.
            string hint = BuildGridLocalization.CompactKeyHint("G", "H", "J", "K", null, null, true, 0.5f, 45f, true, false, false);
            Assert.Equal("[G] Grid: ON    [H] Size: 0.5 m    [J] Rotation: 45°    [K] Snap: cell centres", hint);
        }
    }
}
