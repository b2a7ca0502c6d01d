// Building decor through the stand-in game: placement rules, well, bell, dice, knocker, stage, bed,
// seats, ladders, castle stone, overlays, board walls, fort pieces, shutters, arches, arrow slits and
// hanging decor.
using LorriVel.Decor;
using Vintagestory.API.MathTools;

namespace LorriVel.Tests;

/// <summary>
/// Each test starts a world with alice joined and drives placement, use and breaking through
/// console commands. It reads the outcome from the command echo, chat, "info", "be", "ground" and
/// "mesh". Some tests also call PlaceMath, BlockDecorArch or BlockArrowSlit directly.
/// </summary>
public class BuildingDecorTests
{
    /// <summary>
    /// The extra lines run after alice has joined, so they act as alice unless they switch player.
    /// </summary>
    static Play Start(params string[] lines)
    {
        var p = new Play();
        p.Run("join alice");
        p.Run(lines);
        return p;
    }

    // give, then place (the block taken from the bags)
    static string[] Put(string code, string at) => new[] { "give " + code, $"place {code} {at}" };

    [Fact]
    public void FurnitureFootprintRefusesABlockInItsReach()
    {
        // The north-facing bench at 5 1 5 reaches 6 1 5, so planks there are refused. Its one
        // remaining plank is then placed at 5 1 7, beyond that reach.
        var p = Start(Put("lorravia:bench-north", "5 1 5"));
        var o = p.Run(Put("game:planks-oak", "6 1 5"));
        Assert.Contains("place refused: lorravia-overlap", o);
        Assert.Contains("placed game:planks-oak", p.Run("place game:planks-oak 5 1 7"));
    }

    [Fact]
    public void PlaceRulesSurfaceNoStackFenceAndMultiblockCleanup()
    {
        var p = Start(Put("lorravia:table-north", "8 1 8"));
        // 9 1 8 is a filler cell of the table, and "info" there reports the table block.
        var o = p.Run("info 9 1 8");
        Assert.Contains("lorravia:block-table-north", o);                       // the filler leads to the table
        // A second table on top of the first is refused. At 12 2 12 nothing lies below, so the
        // "needsurface" refusal comes back.
        Assert.Contains("place refused: lorravia-nostack", p.Run(Put("lorravia:table-north", "8 2 8")));
        Assert.Contains("place refused: lorravia-needsurface", p.Run("place lorravia:table-north 12 2 12"));
        p.Run(Put("lorravia:fence-high", "3 1 3"));
        // A low fence on top of a high one is refused, and the player is told why in chat.
        Assert.Contains("place refused: lorravia-fencestack", p.Run(Put("lorravia:fence-low", "3 2 3")));
        Assert.Contains("These fences do not stack.", p.Run("chat"));
        // a filler beyond the multiblock's own cells that points at the table goes with it (mbCleanup)
        p.Run("join admin admin creative", "place game:multiblock-monolithic-0-0-n1 8 1 9", "as alice");
        // The admin places a filler at 8 1 9, outside the table's own cells. Breaking the table
        // must then clear both 9 1 8 and that extra cell.
        p.Run("break 8 1 8");
        Assert.Contains("game:block-air", p.Run("info 9 1 8"));
        Assert.Contains("game:block-air", p.Run("info 8 1 9"));
    }

    [Fact]
    public void RugOverlapDependsOnOrientation()
    {
        // Two granite blocks two apart on x serve as floors for two wool rugs.
        var p = Start("give game:rock-granite 2", "place game:rock-granite 20 1 20", "place game:rock-granite 22 1 20",
            "give lorravia:rug-wool_2x3-ns 2");
        p.Run("place lorravia:rug-wool_2x3-ns 20 2 20");
        // placed from the east the rug turns along x and reaches the first rug two blocks away
        Assert.Contains("place refused: lorravia-rugoverlap", p.Run("tp 40 1 20.5", "place lorravia:rug-wool_2x3-ns 22 2 20"));
        // from the south it lies along z and does not
        Assert.Contains("placed lorravia:rug-wool_2x3-ns at 22 2 20", p.Run("tp 22.5 1 40", "place lorravia:rug-wool_2x3-ns 22 2 20"));
        // RugSize reads "wool_2x3" as width 2. A name without a size gives false.
        Assert.Equal(2, PlaceMath.RugSize("wool_2x3", out var w, out var l) ? w : 0);
        Assert.False(PlaceMath.RugSize("wool", out _, out _));
        // Only the second argument changes between these two calls, from 1 to 2, and that turns an
        // overlap into none.
        Assert.True(PlaceMath.RugsOverlap(0, 1, 1, 2, false, 1, 2, false));
        Assert.False(PlaceMath.RugsOverlap(0, 2, 1, 2, false, 1, 2, false));
    }

    [Fact]
    public void PlaceMathCellsAndOverlap()
    {
        // CellLo rounds 0.99 up to cell 1. CellHi keeps an edge at exactly 1 in cell 0, and puts
        // 2.5 in cell 2.
        Assert.Equal(1, PlaceMath.CellLo(0.99f));
        Assert.Equal(0, PlaceMath.CellHi(0f, 1f));
        Assert.Equal(2, PlaceMath.CellHi(0f, 2.5f));
        var a = new Cuboidf(0, 0, 0, 1, 1, 1);
        // Unit boxes offset by 1 on x only touch faces, which is not an overlap. A box two wide,
        // with the other shifted -1, does overlap.
        Assert.False(PlaceMath.Overlap(a, a, 1, 0, 0));                           // touching faces
        Assert.True(PlaceMath.Overlap(a, new Cuboidf(0, 0, 0, 2, 1, 1), -1, 0, 0));
        // A bottom box from x -1 to 1 covers two cells.
        Assert.Equal(2, PlaceMath.BottomCells(new[] { new Cuboidf(-1, 0, 0, 1, 1, 1) }).Length);
        // Only High over Low is denied here; Std over Low is allowed.
        Assert.True(PlaceMath.FenceStackDenied(PlaceMath.FenceHeight.High, PlaceMath.FenceHeight.Low));
        Assert.False(PlaceMath.FenceStackDenied(PlaceMath.FenceHeight.Std, PlaceMath.FenceHeight.Low));
    }

    [Fact]
    public void WellFillsABucket()
    {
        var p = Start(Put("lorravia:well-north", "5 1 5"));
        p.Run("give game:woodbucket", "select 0");
        // Using the well with an empty wooden bucket plays a water sound and leaves 1000 water
        // portions in the bucket.
        var o = p.Run("use 5 1 5", "inv");
        Assert.Contains("sound game:sounds/block/water", o);
        Assert.Contains("1 game:woodbucket {contents={0=[1000 game:waterportion]}}", o);
    }

    [Fact]
    public void BellRingsWithCooldownAndFallback()
    {
        // Bob joins and control returns to alice, so bob's chat can be read at the end.
        var p = Start("join bob", "as alice");
        p.Run(Put("lorravia:bell-north", "7 1 5"));
        p.Run(Put("lorravia:handbell-north", "9 1 5"));
        p.Run("select 5");
        // The ring sound plays at the block's centre in x and z, at height 2.5.
        Assert.Contains("sound lorravia:sounds/block/bell 7.5 2.5 5.5", p.Run("use 7 1 5"));
        Assert.DoesNotContain("sound", p.Run("use 7 1 5"));                      // within the cooldown
        // After a 2.5 second tick the same bell rings again.
        Assert.Contains("sound lorravia:sounds/block/bell", p.Run("tick 2.5", "use 7 1 5"));
        Assert.Contains("sound game:sounds/block/anvil1", p.Run("use 9 1 5"));   // its sound is not shipped
        var bob = p.Run("as bob", "chat");
        // Bob's chat must hold exactly two ring messages, one for each bell use that actually
        // rang.
        Assert.Equal(2, bob.Split("alice rings the bell.").Length - 1);
    }

    [Fact]
    public void DiceRollToPlayersNearby()
    {
        var p = Start(Put("lorravia:dicetable-north", "5 1 5"));
        p.Run("select 5");
        var o = p.Run("use 5 1 5", "chat");
        Assert.Contains("sound game:sounds/block/loosestone1", o);
        // The message lists two single-digit dice and their total.
        Assert.Matches(@"alice rolls the dice: (\d) and (\d), \d+ in all\.", o);
    }

    [Fact]
    public void KnockerKnocksThriceThenCoolsDown()
    {
        var p = Start(Put("lorravia:knocker-north", "5 1 5"));
        p.Run("select 5");
        var o = p.Run("use 5 1 5", "chat");
        // The first knock sounds at 5.5 1.55 5.5 and is announced in chat.
        Assert.Contains("sound game:sounds/block/planks 5.5 1.55 5.5", o);
        Assert.Contains("alice knocks at the door.", o);
        // Each 0.3 second tick plays one further knock, with "be" dumps in between.
        Assert.Contains("sound game:sounds/block/planks", p.Run("tick 0.3"));
        p.Run("be 5 1 5");
        Assert.Contains("sound game:sounds/block/planks", p.Run("tick 0.3"));
        p.Run("be 5 1 5");
        // After the third knock, another tick and a use within the cooldown stay silent.
        Assert.DoesNotContain("sound", p.Run("tick 0.3", "use 5 1 5"));           // the third was the last; then the cooldown
        // a later world in the same process starts its clock anew, and its knocker still knocks
        Assert.Contains("sound game:sounds/block/planks", p.Run("tick 30", "use 5 1 5"));
        // Thirty seconds later a use knocks again. A second world built in the same process must
        // knock on its first use as well.
        var again = Start(Put("lorravia:knocker-north", "5 1 5"));
        Assert.Contains("sound game:sounds/block/planks", again.Run("select 5", "use 5 1 5"));
    }

    [Fact]
    public void StageCurtainTogglesFromAnyCellAndDropsClosed()
    {
        var p = Start(Put("lorravia:stage-closed-north", "5 1 5"));
        p.Run("select 5");
        // Using the upper cell 5 2 5 switches the whole stage to its open variant, with a cloth
        // sound.
        var o = p.Run("use 5 2 5", "be 5 1 5");
        Assert.Contains("sound game:sounds/block/cloth", o);
        Assert.Contains("(lorravia:stage-open-north)", o);
        p.Run("break 5 2 5");
        // Breaking from the upper cell drops the closed variant, not the open one.
        Assert.Contains("ground 1 lorravia:stage-closed-north", p.Run("ground"));
    }

    [Fact]
    public void BedOnlyForTheTired()
    {
        var p = Start(Put("lorravia:bed-north", "8 1 8"));
        p.Run("select 5");
        // Without tiredness the use is not handled and chat says so. After a day passes, alice
        // mounts the bed and the block entity records her uid.
        Assert.Contains("not handled", p.Run("use 8 1 8"));
        Assert.Contains("You are not tired enough to sleep.", p.Run("chat"));
        var o = p.Run("days 1", "use 8 1 8", "be 8 1 8");
        Assert.Contains("mounted alice on bed", o);
        Assert.Contains("mountedByPlayerUid = alice", o);
        p.Run("join bob", "days 1");
        // Bob, tired after another day, is not mounted because alice already lies in the bed.
        Assert.DoesNotContain("mounted bob", p.Run("select 5", "use 8 1 8"));   // taken
    }

    [Fact]
    public void SitStandAndRemountAfterReload()
    {
        var p = Start(Put("lorravia:bench-north", "5 1 5"));
        p.Run("give game:planks-oak", "select 0");
        // Using the bench while holding planks, or while sneaking, does not mount.
        Assert.DoesNotContain("mounted", p.Run("use 5 1 5"));                    // holding an item
        p.Run("select 5");
        Assert.DoesNotContain("mounted", p.Run("use 5 1 5 shift"));
        // With slot 5 selected and a hit point in the cell, alice mounts seat 0 and gets the
        // stand-up notice.
        var o = p.Run("use 5 1 5 at 0.5 0.5 0.5", "chat");
        Assert.Contains("mounted alice on lorraviaseat-0", o);
        Assert.Contains("notice lorravia-seat: Press Shift to stand up.", o);
        // Sneaking sets the player down beside the seat, at 5.5 1 6.3.
        Assert.Contains("unmounted alice at 5.5 1 6.3", p.Run("key sneak"));    // beside the seat
        p.Run("use 5 1 5 at 0.5 0.5 0.5", "reload");
        // remounted from the save: standing up again works; with the side blocked, on top of the seat
        p.Run("give game:planks-oak", "place game:planks-oak 5 1 6");
        // Planks at 5 1 6 now block that side, so standing up after the reload lands on top of the
        // seat, at 5.5 2 5.5.
        Assert.Contains("unmounted alice at 5.5 2 5.5", p.Run("key sneak"));
    }

    [Fact]
    public void TallLadderBreaksAsOneFromAnyPart()
    {
        var p = Start(Put("lorravia:ladder-north", "5 1 5"));
        // The ladder is three blocks tall. "info" at its top cell 5 3 5 reports the main ladder
        // block.
        Assert.Contains("lorravia:block-ladder-north", p.Run("info 5 3 5"));
        // Breaking the top part removes every cell and drops one ladder. Once that drop line is
        // removed from the output, no "ladder-north" text may remain.
        Assert.Contains("broke lorravia:ladderpart-north", p.Run("break 5 3 5"));
        var o = p.Run("ground", "info 5 1 5", "info 5 2 5");
        Assert.Contains("ground 1 lorravia:ladder-north", o);
        Assert.DoesNotContain("ladder-north", o.Replace("ground 1 lorravia:ladder-north", ""));
        p.Run(Put("game:planks-oak", "7 3 5"));
        // Planks at 7 3 5 fill the ladder's third cell, so placing a ladder at 7 1 5 is refused
        // for lack of space.
        Assert.Contains("place refused: notenoughspace", p.Run(Put("lorravia:ladder-north", "7 1 5")));
    }

    [Fact]
    public void CastleStoneCornersDampAndSeam()
    {
        var p = Start("give lorravia:castlestone-granite-0000 2", "give lorravia:castlestone-limestone-0000");
        p.Run("place lorravia:castlestone-granite-0000 10 1 10");
        // A lone granite stone becomes the 1111 variant and gets damp decor on its east face.
        var o = p.Run("be 10 1 10", "info 10 1 10");
        Assert.Contains("(lorravia:castlestone-granite-1111)", o);
        Assert.Contains("decor east lorravia:castledamp-granite-", o);
        p.Run("place lorravia:castlestone-granite-0000 11 1 10");
        o = p.Run("be 10 1 10", "info 10 1 10");
        // With a neighbour at 11 1 10 the first stone becomes 0011, and its damp decor moves from
        // east to west.
        Assert.Contains("(lorravia:castlestone-granite-0011)", o);
        Assert.DoesNotContain("decor east", o);
        Assert.Contains("decor west lorravia:castledamp-granite-", o);
        p.Run("place lorravia:castlestone-limestone-0000 10 2 10");
        o = p.Run("info 10 2 10");
        // Limestone placed above at 10 2 10 carries a granite seam on its north face and no damp.
        Assert.Contains("decor north lorravia:castleseam-granite-", o);
        Assert.DoesNotContain("castledamp", o);
        p.Run("break 11 1 10");
        // Breaking a stone drops the 0000 variant, whatever shape it had become.
        Assert.Contains("ground 1 lorravia:castlestone-granite-0000", p.Run("ground"));
    }

    [Fact]
    public void OverlayGoesOnAFreeSolidSideFace()
    {
        var p = Start("give game:rock-granite", "place game:rock-granite 5 1 5", "give lorravia:overlay-shield-north 4");
        // Clicking the north face of 5 1 4 puts the shield as north decor on the granite at 5 1 5,
        // with the build sound.
        var o = p.Run("place lorravia:overlay-shield-north 5 1 4 north", "info 5 1 5");
        Assert.Contains("sound game:sounds/player/build", o);
        Assert.Contains("decor north lorravia:overlay-shield-north", o);
        Assert.Contains("place refused: lorravia-overlay-taken", p.Run("place lorravia:overlay-shield-north 5 1 4 north"));
        // A second shield on the same face, a shield on a top face, and a shield with no solid
        // block behind it each get their own refusal.
        Assert.Contains("place refused: lorravia-overlay-side", p.Run("place lorravia:overlay-shield-north 5 2 5 up"));
        Assert.Contains("place refused: lorravia-overlay-solid", p.Run("place lorravia:overlay-shield-north 9 1 4 north"));
    }

    [Fact]
    public void BoardWallsTakeTheirOuterEdgesAndUpdateAcross()
    {
        var p = Start("give lorravia:woodwall-board-0000 4");
        p.Run("place lorravia:woodwall-board-0000 5 1 5");
        // A board wall on the ground keeps 0000. One placed in the air at y 3 becomes d1111.
        Assert.Contains("(lorravia:woodwall-board-0000)", p.Run("be 5 1 5"));    // on the ground
        p.Run("place lorravia:woodwall-board-0000 10 3 10");
        Assert.Contains("(lorravia:woodwall-board-d1111)", p.Run("be 10 3 10"));
        p.Run("place lorravia:woodwall-board-0000 11 3 10");
        // A neighbour at 11 3 10 turns the first wall into d1011.
        Assert.Contains("(lorravia:woodwall-board-d1011)", p.Run("be 10 3 10"));
        p.Run("place lorravia:woodwall-board-0000 14 3 10");                      // three across: 11 sees it
        // A wall at 14 3 10, three blocks from 11, still changes 11 to d1010.
        Assert.Contains("(lorravia:woodwall-board-d1010)", p.Run("be 11 3 10"));
    }

    [Fact]
    public void FortBeamsAlignAndPostsFollow()
    {
        // The player stands west of the beams at x 3.
        var p = Start("give lorravia:fortbeam-z 2", "give lorravia:fortpost-n", "tp 3 1 20.5");
        p.Run("place lorravia:fortbeam-z 5 3 20");
        // A lone beam keeps its z variant.
        Assert.Contains("(lorravia:fortbeam-z)", p.Run("be 5 3 20"));
        p.Run("tp 3 1 20.5", "place lorravia:fortbeam-z 6 3 20");
        // A second beam placed beside it at 6 3 20 turns both beams into the x variant.
        var o = p.Run("be 5 3 20", "be 6 3 20");
        Assert.Equal(2, o.Split("(lorravia:fortbeam-x)").Length - 1);
        p.Run("place lorravia:fortpost-n 5 2 20");
        // A post under the beam at 5 2 20 follows it to the x variant.
        Assert.Contains("(lorravia:fortpost-x)", p.Run("be 5 2 20"));
        p.Run("break 5 3 20");
        // Breaking the beam drops the z variant it was given as.
        Assert.Contains("ground 1 lorravia:fortbeam-z", p.Run("ground"));
    }

    [Fact]
    public void FortWalkMasksItsOpenSides()
    {
        // Granite at 5 1 4 and 5 2 4 is the wall just north of the walk at 5 2 5.
        var p = Start("give game:rock-granite 2", "place game:rock-granite 5 1 4", "place game:rock-granite 5 2 4",
            "give lorravia:fortwalk-000f-north 2");
        p.Run("tp 5.5 1 8.5", "place lorravia:fortwalk-000f-north 5 2 5");
        // The walk is placed from the south and becomes 111.
        Assert.Contains("(lorravia:fortwalk-111-north)", p.Run("be 5 2 5"));     // wall north, open around
        p.Run("tp 8.5 1 5.5", "place lorravia:fortwalk-000f-north 6 2 5");
        // A second walk placed east of it at 6 2 5 turns the first into 110.
        Assert.Contains("(lorravia:fortwalk-110-north)", p.Run("be 5 2 5"));     // west, south, east: east now taken
    }

    [Fact]
    public void ShutterOpensAndBarsOnlyFromInside()
    {
        // The player stands south of the shutter at z 7.5, and slot 5 is used for every
        // interaction.
        var p = Start("give lorravia:shutter-closed-north", "tp 5.5 1 7.5", "place lorravia:shutter-closed-north 5 1 5", "select 5");
        // A plain use opens the shutter with a door sound, and a second use closes it.
        Assert.Contains("sound game:sounds/block/door", p.Run("use 5 1 5 south"));
        Assert.Contains("(lorravia:shutter-open-north)", p.Run("be 5 1 5"));
        p.Run("use 5 1 5 south");
        // A ctrl-use from the south bars it with a planks sound.
        Assert.Contains("sound game:sounds/block/planks", p.Run("use 5 1 5 south ctrl"));
        p.Run("tp 5.5 1 2.5");
        // From the north at z 2.5, a use and a ctrl-use bring the two messages in the next dump,
        // and the shutter stays barred.
        p.Run("use 5 1 5 north", "use 5 1 5 north ctrl");
        var o = p.Run("chat", "be 5 1 5");
        Assert.Contains("The shutter is barred from inside.", o);
        Assert.Contains("The shutter can only be barred from inside.", o);
        Assert.Contains("(lorravia:shutter-barred-north)", o);
        p.Run("break 5 1 5");
        // Breaking it drops the closed variant.
        Assert.Contains("ground 1 lorravia:shutter-closed-north", p.Run("ground"));
    }

    [Fact]
    public void ArchShapeChosenPlacedAndFittedToAnOpening()
    {
        // Granite sits in slot 0 and the arches in slot 1.
        var p = Start("give game:rock-granite 6", "place game:rock-granite 5 1 5", "give lorravia:wallarch-north 3", "select 1");
        // The tool mode list shows Lancet as option 4. Picking it is confirmed by "iteminfo".
        Assert.Contains("[4] Lancet", p.Run("key toolmodeselect"));
        Assert.Contains("Arch shape: Lancet", p.Run("click 4", "iteminfo"));
        // Placed on the granite's north face, the arch stores shape 3 and width 2. After one tick
        // its mesh has vertices.
        var o = p.Run("place lorravia:wallarch-north 5 1 4 north", "be 5 1 4", "tick 1", "mesh 5 1 4");
        Assert.Contains("shape = 3", o);
        Assert.Contains("w = 2", o);
        Assert.Matches(@"mesh 5 1 4: meshes 1 vertices [1-9]", o);
        // A top face, a spot with nothing solid behind it, and an already occupied spot are
        // refused one by one.
        Assert.Contains("place refused: lorravia-arch-side", p.Run("place lorravia:wallarch-north 5 2 5 up"));
        Assert.Contains("place refused: lorravia-arch-solid", p.Run("place lorravia:wallarch-north 9 1 4 north"));
        Assert.Contains("place refused: lorravia-arch-busy", p.Run("place lorravia:wallarch-north 5 1 4 north"));
        // a one-wide, two-high opening under the clicked stone: the arch takes its size
        p.Run("place game:rock-granite 10 3 10", "place game:rock-granite 9 2 10", "place game:rock-granite 11 2 10",
            "place game:rock-granite 9 1 10", "place game:rock-granite 11 1 10", "place lorravia:wallarch-north 10 3 9 north");
        // Stone above at 10 3 10 and pillars at x 9 and 11 for y 1 and 2 leave a gap one wide and
        // two high. The arch clicked onto that stone takes width 1 and height 2.
        o = p.Run("be 10 3 9");
        Assert.Contains("w = 1", o);
        Assert.Contains("h = 2", o);
        p.Run("break 10 3 9");
        // The dropped arch keeps its shape and size as item attributes.
        Assert.Contains("archShape=3, archW=1, archH=2", p.Run("ground"));
    }

    [Fact]
    public void FitOpeningTooWideKeepsTheDefault()
    {
        var p = Start();
        var ba = p.Game.Server.HWorld;
        // A single granite block is set directly into the world, with no player placement
        // involved.
        ba.SetBlock(p.Game.Server.GetBlock(new Vintagestory.API.Common.AssetLocation("game:rock-granite")).BlockId, new BlockPos(10, 3, 10));
        // FitOpening returns false when no opening fits: under this block the ground is open on
        // both sides, and at y 1 soil fills the space below.
        Assert.False(BlockDecorArch.FitOpening(ba, new BlockPos(10, 3, 10), BlockFacing.NORTH, out _, out _, out _));   // open ground 11 wide
        Assert.False(BlockDecorArch.FitOpening(ba, new BlockPos(10, 1, 10), BlockFacing.NORTH, out _, out _, out _));   // soil below: no opening
    }

    [Fact]
    public void ArrowSlitBoxesTurnWithTheSide()
    {
        // One arrow slit is placed facing east, and its mesh must have vertices.
        var p = Start(Put("lorravia:arrowslit-east", "5 1 5"));
        Assert.Matches(@"mesh 5 1 5: meshes 1 vertices [1-9]", p.Run("mesh 5 1 5"));
        var b = (BlockArrowSlit)p.Game.Server.GetBlock(new Vintagestory.API.Common.AssetLocation("lorravia:arrowslit-east"));
        // The block's SlitBoxes must all stay within x 0 to 1.
        Assert.All(b.SlitBoxes, x => Assert.True(x.X2 <= 1 && x.X1 >= 0));
        // One of the boxes must span exactly 0.75 to 1 on x.
        Assert.Contains(b.SlitBoxes, x => x.X1 == 0.75f && x.X2 == 1f);          // the outer layer lies on the east face
    }

    [Fact]
    public void HangingNeedsACeilingAndFallsWithIt()
    {
        var p = Start("give lorravia:lantern-hanging 2");
        // With nothing above 8 2 8, a hanging lantern at 8 1 8 is refused.
        Assert.Contains("place refused: lorravia-hang-noceiling", p.Run("place lorravia:lantern-hanging 8 1 8"));
        p.Run(Put("game:planks-oak", "5 3 5"));
        // Under planks at 5 3 5, a lantern at 5 2 5 is placed.
        Assert.Contains("placed lorravia:lantern-hanging", p.Run("place lorravia:lantern-hanging 5 2 5"));
        // Breaking the planks clears the lantern's cell and drops the lantern on the ground.
        p.Run("break 5 3 5");
        var o = p.Run("info 5 2 5", "ground");
        Assert.Contains("game:block-air", o);
        Assert.Contains("ground 1 lorravia:lantern-hanging", o);
    }
}
