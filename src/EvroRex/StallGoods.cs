/*
 * Sorts any item stack into a set of Goods flags and decides from those flags which stall module
 * may display or take it. Of builds the flags: tool classes, clothing categories, nutrition and
 * container types come first, and lowercased code-path word cues fill the gaps. Accepts runs Of
 * and then applies a rule per module, either a hand-written check or a mask from the Accept table.
 * Capacity, HintKey and the shelf, rack and liquid helpers answer the smaller questions a stall
 * asks once a module is chosen. Nothing is cached, so every call reclassifies the stack.
 */
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace EvroRex;

public static class StallGoods
{
    // substring cues kept as the fallback for items without a tool class / food category
    private static bool Has(string path, string[] words)
    {
        // The match is case-sensitive, so callers pass an already lowercased path. Cues that
        // contain a separator, such as "axe-battle", "flail-war" or "log-", can only be matched
        // here, because HasToken splits them apart.
        foreach (string w in words)
            if (path.Contains(w)) return true;
        return false;
    }

    // word cues matched at the start of a token, so short words don't misfire inside longer ones
    private static bool HasToken(string path, string[] words)
    {
        // For example, "chestnut" splits into one token that does not start with "nut", so it is
        // not caught, while the token "nuts" is.
        foreach (string token in path.Split('-', '/', '_'))
        foreach (string w in words)
            if (token.StartsWith(w)) return true;
        return false;
    }

    /// <summary>
    /// Matched as substrings on non-block paths only, and they add both Weapon and Long.
    /// </summary>
    private static readonly string[] LongWords =
        { "spear", "halberd", "guisarme", "glaive", "pike", "poleaxe", "polearm", "lance", "javelin", "staff", "longbow", "scythe", "pitchfork", "partisan", "bardiche", "voulge", "quarterstaff", "flail-war", "warscythe" };

    private static readonly string[] WeaponWords =
        { "blade", "sword", "sabre", "saber", "falx", "mace", "club", "bow", "crossbow", "warhammer", "morningstar", "flail", "axe-battle", "axe-war", "dagger", "seax", "messer", "shield", "sling" };

    private static readonly string[] TextileWords =
        { "cloth", "linen", "wool", "silk", "fabric", "twine", "flax", "burlap", "tapestry", "rug", "carpet", "thread", "yarn", "rope" };

    private static readonly string[] HideWords =
        { "hide", "pelt", "leather", "fur" };

    private static readonly string[] PotteryWords =
        { "bowl", "jug", "crock", "pot", "vessel", "amphora", "flowerpot", "planter", "storagevessel", "plate", "cup", "mug", "beaker", "flask", "bottle", "lamp", "wateringcan", "mold", "crucible" };

    private static readonly string[] BulkWords =
        { "seeds", "grain", "flour", "salt", "sugar", "legume", "nugget", "ore", "crushed", "powder", "dye",
          "lime", "saltpeter", "sulfur", "charcoal", "coal", "clay", "sand", "gravel", "bonemeal", "fat",
          "wax", "resin", "honeycomb", "cattailtops", "papyrustops", "drygrass" };

    // checked as tokens only, a substring would catch far too much
    private static readonly string[] BulkTokens = { "nut" };

    // fruit, vegetables and other kitchen ingredients
    private static readonly string[] ProduceWords =
        { "fruit", "vegetable", "mushroom", "egg", "flower", "herb", "berry", "onion", "carrot", "turnip",
          "parsnip", "cabbage", "pumpkin", "cassava", "pineapple", "bellpepper", "honey" };

    private static readonly string[] MeatWords =
        { "meat", "fish", "sausage", "bushmeat", "poultry", "redmeat", "jerky", "ham", "bacon" };

    private static readonly string[] BuildWords =
        { "brick", "stone", "cobble", "rock", "plank", "log-", "firewood", "beam", "tile", "shingle", "thatch",
          "mortar", "lime", "glass", "nails", "metalnailsandstrips", "clay", "sand", "gravel", "daub", "wattle", "slab", "stair" };

    // food-side bulk, sold from the grain sacks rack just like grains
    private static readonly string[] FoodBulkWords =
        { "salt", "sugar", "flour", "spice", "pepper", "grain", "seeds", "legume", "rice", "flax" };

    // tokens that veto the textile read on food seeds and grains
    private static readonly string[] GrainTokens = { "grain", "seed" };

    // documents and reference works
    private static readonly string[] PaperTokens =
        { "book", "paper", "parchment", "scroll", "letter", "envelope", "lore", "notebook", "journal", "codex", "tome",
          "manuscript", "charter", "wantedposter", "blueprint", "schematic", "deed", "ledger", "map", "chart" };

    // paper that reads as a plan, a spec or a record rather than a book
    private static bool IsPlanCode(string path)
    {
        // For example, "floorplan" ends with "plan" and counts, as do "blueprint-x" and
        // "schematics".
        foreach (string token in path.Split('-', '/', '_'))
            if (token.EndsWith("plan") || token.Contains("blueprint") || token.StartsWith("schematic")) return true;
        return false;
    }

    // books, plans, maps and the like, the books shelf's stock. Anything the game marks as
    // book-shelveable counts, otherwise blocks are left out and items are read by their code
    public static bool IsPaper(ItemStack st)
    {
        // A null stack or a collectible without a code is never paper.
        CollectibleObject c = st?.Collectible;
        if (c?.Code == null) return false;
        JsonObject attrs = c.Attributes;
        // The attribute check runs before the block check, so a block the game marks as
        // book-shelveable still counts as paper.
        if (attrs != null)
            if (attrs["bookshelveable"]?.AsBool(false) == true || attrs["bookshelveableByType"]?.Exists == true) return true;

        if (c is Block) return false;
        string path = c.Code.Path.ToLowerInvariant();
        if (IsPlanCode(path)) return true;
        // For "charter-old", the token "charter" passes through the "charter" cue, while "chart"
        // demands an exact token and "maple" never matches "map".
        foreach (string token in path.Split('-', '/', '_'))
            foreach (string w in PaperTokens)
            {
                // map and chart stay whole words, "charter" and "chart" share a stem
                if (w == "map" || w == "lore" || w == "chart" ? token == w : token.StartsWith(w)) return true;
            }
        return false;
    }

    public static bool IsRug(ItemStack st)
    {
        Block b = st?.Block;
        if (b?.Code == null) return false;
        // Only the segment before the first '-' is read, so "rug-red" tests "rug" and a later
        // segment has no effect.
        string mode = b.Code.Path.ToLowerInvariant().Split('-')[0];
        return mode.StartsWith("rug") || mode.Contains("carpet") || mode.StartsWith("tapestry");
    }

    public static bool IsPainting(ItemStack st)
    {
        Block b = st?.Block;
        if (b?.Code == null) return false;
        string mode = b.Code.Path.ToLowerInvariant().Split('-')[0];
        return mode.StartsWith("painting") || mode.StartsWith("portrait");
    }

    // a block that won't go on a shelf and is neither a rug nor a painting
    public static bool IsBlockSample(ItemStack st)
        => st?.Block != null && st.Class == EnumItemClass.Block
           && !Shelvable(st) && !IsRug(st) && !IsPainting(st);

    /// <summary>
    /// Flags are added, never cleared, so one stack can carry several kinds, and the order of the
    /// checks matters where a later check tests flags set earlier.
    /// </summary>
    public static Goods Of(IWorldAccessor world, ItemStack st)
    {
        CollectibleObject c = st?.Collectible;
        if (c?.Code == null) return Goods.None;
        // Returns at once, so a quarry slab carries Build and nothing else.
        if (StallCompat.IsQuarrySlab(st)) return Goods.Build;   // a Realistic Architecture slab, quarried rather than built
        string path = c.Code.Path.ToLowerInvariant();

        // This early return also skips every later check, so a plan code never gains Bulk, Food or
        // any other flag.
        Goods g = Goods.None;
        // plans and records that are neither blocks nor tools are paper, stackable ones small goods too
        if (c is not Block && c.Tool == null && IsPlanCode(path))
            return Goods.Paper | (c.MaxStackSize > 1 ? Goods.Small : Goods.None);

        // tool classes first, the game already knows what each one is
        bool polearm = c.Tool is EnumTool.Spear or EnumTool.Pike or EnumTool.Polearm
                       or EnumTool.Halberd or EnumTool.Poleaxe or EnumTool.Lance or EnumTool.Staff;
        // Path cues for weapons apply to non-blocks only, so blocks are classed as weapons solely
        // through their tool class.
        bool block = c is Block;
        if (polearm || !block && Has(path, LongWords))
            g |= Goods.Weapon | Goods.Long;
        if (c.Tool is EnumTool.Sword or EnumTool.Bow or EnumTool.Sling or EnumTool.Club
                or EnumTool.Mace or EnumTool.Shield or EnumTool.Whip or EnumTool.Flail or EnumTool.Javelin
                || !block && Has(path, WeaponWords))
            g |= Goods.Weapon;
        // Shield also sets Weapon, which is why the shield rack and the plain rack must test
        // Shield separately.
        if (c.Tool is EnumTool.Shield || !block && path.Contains("shield"))
            g |= Goods.Weapon | Goods.Shield;
        // This runs before the knife and axe line, so a knife or a plain axe ends up as Tool and
        // Weapon together. An axe already caught by "axe-battle" keeps Weapon only.
        if (c.Tool != null && (g & Goods.Weapon) == 0)
            g |= Goods.Tool;                                    // keeps weapon stands from taking hammers and rakes
        if (c.Tool is EnumTool.Knife or EnumTool.Axe)
            g |= Goods.Weapon;                                  // knives and axes count as weapons too

        // armour rooms serve on the game's own categories only, head kit gets its own stands.
        // The protection test keeps Bandana-style clothing out of the armour room while leaving
        // the Helmet and Armor slots alone, since those items carry real protection modifiers.
        string cat = c.Attributes?["clothescategory"]?.AsString() ?? ArmorAttachCategory(st);
        // A category such as "armorhead" gives Armor and Head. A category without protection
        // modifiers that does not start with "armor" falls to Clothes.
        if (cat != null)
        {
            bool armored = cat.StartsWith("armor") || c.Attributes?["protectionModifiers"]?.Exists == true;
            if (armored) g |= Goods.Armor;
            else g |= Goods.Clothes;
            if (cat.EndsWith("head") || cat == "face") g |= Goods.Head;
        }

        // cooked meals and the containers that hold them
        if (c is BlockCookedContainerBase || c is BlockMeal || c is IBlockMealContainer)
            g |= Goods.Meal;
        // Any nutrition at all marks Food. The category then adds one sub-kind, and other
        // categories add nothing more.
        FoodNutritionProperties n = SafeNutrition(world, st);
        if (n != null)
        {
            g |= Goods.Food;
            switch (n.FoodCategory)
            {
                case EnumFoodCategory.Grain: g |= Goods.Bulk; break;
                case EnumFoodCategory.Protein: g |= Goods.Meat; break;
                case EnumFoodCategory.Vegetable:
                case EnumFoodCategory.Fruit:
                case EnumFoodCategory.Dairy: g |= Goods.Produce; break;
            }
        }
        // Path cues add their flags even when nutrition is missing, so an item without nutrition
        // can still be Meat or Produce.
        if (Has(path.Replace("hammer", ""), MeatWords)) g |= Goods.Food | Goods.Meat;    // cooked cuts, sausages, fish
        if (StallCompat.IsCarcass(st)) g |= Goods.Meat | Goods.Carcass;
        if (Has(path, ProduceWords)) g |= Goods.Produce;
        if (Has(path, BulkWords) || HasToken(path, BulkTokens)) g |= Goods.Bulk;
        // For "seeds-flax" the cue "flax" hits the textile list, but the token "seeds" starts with
        // "seed", so it stays out of Textile and relies on its Bulk flags.
        if (Has(path, TextileWords) && (g & (Goods.Clothes | Goods.Armor)) == 0 && !HasToken(path, GrainTokens))
            g |= Goods.Textile;                                 // rope stays a bolt, seeds go with the grains
        if (HasToken(path, HideWords) && (g & (Goods.Weapon | Goods.Tool | Goods.Clothes | Goods.Armor)) == 0)
            g |= Goods.Hide;                                    // tool handles made of leather stand with the tools
        // A liquid container type makes the stack Liquid whatever its path says.
        if (c is ILiquidSource || c is ILiquidSink || c is BlockLiquidContainerBase)
            g |= Goods.Liquid;
        // && binds tighter than ||, so pottery path cues need a Block, while liquid and cooked
        // containers count as pottery on their type alone.
        if (c is Block && Has(path, PotteryWords) || c is BlockLiquidContainerBase or BlockCookedContainerBase)
            g |= Goods.Pottery;

        // building material, anything that is not gear, food or a container
        if ((g & (Goods.Weapon | Goods.Tool | Goods.Clothes | Goods.Armor | Goods.Food | Goods.Meal)) == 0 && Has(path, BuildWords)
            && c is not BlockContainer && c is not BlockLiquidContainerBase)
            g |= Goods.Build;
        // This reuses IsPaper, so a book-shelveable block that carries no gear or food flags also
        // gains Paper here.
        if ((g & (Goods.Weapon | Goods.Tool | Goods.Clothes | Goods.Armor | Goods.Food | Goods.Meal)) == 0 && IsPaper(st))
            g |= Goods.Paper;
        // whatever else stacks rolls as small goods
        if ((g & (Goods.Weapon | Goods.Tool | Goods.Clothes | Goods.Armor | Goods.Pottery | Goods.Meal)) == 0 && c.MaxStackSize > 1)
            g |= Goods.Small;

        // Food is not among the exclusions for Small, so a stackable food item such as bread comes
        // back as Food and Small.
        return g;
    }

    // the attachable category of a worn piece, only when it is armour
    public static string ArmorAttachCategory(ItemStack st)
    {
        // Any exception from the game's lookup turns into null, which Of then treats as no
        // category.
        try
        {
            // A non-armour category is discarded, so ordinary clothing is recognised only through
            // its clothescategory attribute.
            string cat = Vintagestory.GameContent.IAttachableToEntity.FromCollectible(st.Collectible)?.GetCategoryCode(st);
            return cat?.StartsWith("armor") == true ? cat : null;
        }
        catch (System.Exception) { return null; }
    }

    private static FoodNutritionProperties SafeNutrition(IWorldAccessor world, ItemStack st)
    {
        // A null entity is passed, so the nutrition returned is the stack's general value, not one
        // adjusted for a particular eater.
        try { return st.Collectible.GetNutritionProperties(world, st, null); } catch { return null; }
    }

    // whether a module's rack or chest will show or take the stack
    public static bool Accepts(IWorldAccessor world, string module, ItemStack st, bool head = false)
    {
        Goods g = Of(world, st);
        // "tools" and "stones" are decided before the long-weapon filter, so that filter never
        // applies to them.
        if (module == "tools")
        {
            // the tool stand takes rackable goods, blades, bows, haft weapons and shields left out
            return Rackable(st)
                   && st.Collectible.Tool is not (EnumTool.Sword or EnumTool.Spear or EnumTool.Bow or EnumTool.Mace
                          or EnumTool.Pike or EnumTool.Polearm or EnumTool.Shield)
                      and not (EnumTool.Halberd or EnumTool.Poleaxe or EnumTool.Lance or EnumTool.Staff);
        }
        // && binds tighter than ||. Any block without Liquid passes, and a block liquid container
        // passes only if its code path contains "storage".
        if (module == "stones")
        {
            // blocks that hold no liquid, plus storage vessels
            return st.Class == EnumItemClass.Block && (g & Goods.Liquid) == 0
                   || st.Collectible is BlockLiquidContainerBase && st.Class == EnumItemClass.Block
                      && st.Collectible.Code.Path.Contains("storage");
        }
        // long weapons only go to the modules listed in LongOk
        if ((g & Goods.Long) != 0 && !LongOk.Contains(module ?? "")) return false;
        // rackable tools and short weapons
        if (module == "rack") return (Rackable(st) || (g & Goods.Weapon) != 0) && (g & (Goods.Long | Goods.Shield)) == 0;
        // Shield comes with Weapon, so the plain rack keeps shields out while this rack takes
        // them.
        if (module == "rack-shield") return (g & Goods.Shield) != 0;
        // the long-weapons rack
        if (module == "bigrack") return (g & Goods.Long) != 0;
        // bulk food and milled goods, no gear
        if (module == "grainsacks") return (g & Goods.Bulk) != 0 && (g & (Goods.Weapon | Goods.Tool)) == 0
            && ((g & Goods.Food) != 0 || Has(st.Collectible.Code.Path, FoodBulkWords));
        // general goods without gear, food, liquid or cookery
        if (module == "crates")
            return (g & (Goods.Bulk | Goods.Small | Goods.Build)) != 0
                   && (g & (Goods.Weapon | Goods.Tool | Goods.Clothes | Goods.Armor | Goods.Food | Goods.Liquid | Goods.Pottery | Goods.Meal)) == 0;
        // armour and headwear are laid out separate, what the game classes as clothes racks as armour
        if (module == "armor")
            return head ? (g & Goods.Head) != 0 : (g & (Goods.Clothes | Goods.Armor)) != 0 && (g & Goods.Head) == 0;
        // Table modules need only one shared flag: "bins" takes any stack with Food, Bulk or
        // Small. An unknown or null module takes anything that is not gear, plus anything with
        // Tool, so a knife, which is Tool and Weapon, is still accepted.
        return module != null && Accept.TryGetValue(module, out Goods want)
            ? (g & want) != 0
            : (g & (Goods.Weapon | Goods.Clothes | Goods.Armor)) == 0 || (g & Goods.Tool) != 0;   // general fallback leaves tools on the tool stand
    }

    /// <summary>
    /// A null module counts as the general table here and as shelf-like in ShelfLike.
    /// </summary>
    public static bool GeneralTable(string module) => module == null || module == "side-table";
    public static bool ShelfLike(string module) => module == null || module == "crockery";

    // the layout a game shelf gives the stack, null for anything a shelf won't hold
    public static EnumShelvableLayout? ShelfLayout(ItemStack st)
    {
        // The game's shelf lookup may throw on odd stacks, so any exception reads as "not
        // shelvable".
        try { return BlockEntityShelf.GetShelvableLayout(st); }
        catch (System.Exception) { return null; }
    }

    public static bool LiquidOk(string module) => module == "barrels" || module == "side-barrels";

    public static bool Shelvable(ItemStack st)
    {
        try { return BlockEntityShelf.GetShelvableLayout(st) != null; }
        catch { return false; }
    }

    /// <summary>
    /// Either a tool class or a true "rackable" attribute qualifies, and a missing attribute reads
    /// as false.
    /// </summary>
    public static bool Rackable(ItemStack st) => st?.Collectible != null
        ? st.Collectible.Tool != null || (st.Collectible.Attributes?["rackable"]?.AsBool() ?? false)
        : false;

    // capacity is in individual items, stackable goods hold eight stacks, anything else one
    public static int Capacity(ItemStack st)
    {
        // A null stack holds zero, an unstackable item holds one, and a stack size of 64 gives 64
        // × 8 = 512 items.
        if (st?.Collectible == null) return 0;
        return st.Collectible.MaxStackSize > 1 ? st.Collectible.MaxStackSize * GameMath.Max(1, 8) : 1;
    }

    /// <summary>
    /// For example, "bins" gives "evrorex:accept-bins", while null or an unlisted module gives
    /// "evrorex:accept-general".
    /// </summary>
    public static string HintKey(string module)
        => "evrorex:accept-" + ((module != null
            && (Accept.ContainsKey(module) || module == "armor" || module == "tools")) ? module : "general");

    /// <summary>
    /// Masks are compared by overlap, so a stack qualifies with any one listed flag. Entries for
    /// modules that Accepts handles explicitly ("tools", "crates", "armor", "rack", "rack-shield",
    /// "bigrack", "grainsacks", "stones") only decide whether HintKey uses the module's own key.
    /// </summary>
    private static readonly Dictionary<string, Goods> Accept = new()
    {
        ["tools"] = Goods.Tool,
        ["weapons"] = Goods.Weapon | Goods.Long,
        ["clothes"] = Goods.Clothes,
        ["bolts"] = Goods.Textile,
        ["hides"] = Goods.Textile | Goods.Hide,
        ["hooks"] = Goods.Meat | Goods.Carcass,
        ["crockery"] = Goods.Liquid | Goods.Pottery,
        ["bins"] = Goods.Food | Goods.Bulk | Goods.Small,
        ["barrels"] = Goods.Liquid,
        ["crates"] = Goods.Bulk | Goods.Small | Goods.Build,
        ["sacks"] = Goods.Bulk,
        ["baskets"] = Goods.Food | Goods.Produce,
        ["armor"] = Goods.Clothes | Goods.Armor,
        ["weaponstand"] = Goods.Weapon,
        ["food"] = Goods.Meal,
        ["mannequin"] = Goods.Clothes | Goods.Armor,
        ["hanger"] = Goods.Produce | Goods.Meat | Goods.Textile | Goods.Hide | Goods.Carcass,
        ["rack"] = Goods.Weapon | Goods.Tool,
        ["rack-shield"] = Goods.Shield,
        ["bigrack"] = Goods.Long,
        ["grainsacks"] = Goods.Bulk,
        ["stones"] = Goods.Build,
        ["side-barrels"] = Goods.Food | Goods.Bulk | Goods.Liquid,
        ["side-rack"] = Goods.Clothes | Goods.Meat | Goods.Textile | Goods.Hide,
        ["side-cart"] = Goods.Food | Goods.Produce | Goods.Bulk,
        ["spears"] = Goods.Weapon | Goods.Long,
        ["rail"] = Goods.Clothes | Goods.Textile | Goods.Hide,
        ["peddler"] = Goods.Small,
        ["ctr-gear"] = Goods.Weapon | Goods.Clothes | Goods.Armor | Goods.Shield,
        ["ctr-rail"] = Goods.Produce | Goods.Meat | Goods.Textile | Goods.Hide,
        ["shields"] = Goods.Shield,
        ["building"] = Goods.Build,
        ["books"] = Goods.Paper,
        ["ctr-bread"] = Goods.Food,
        ["ctr-tubs"] = Goods.Food | Goods.Produce,
    };

    /// <summary>
    /// Any stack flagged Long is refused by every other module checked after "tools" and "stones",
    /// including the rack and the general fallback.
    /// </summary>
    private static readonly HashSet<string> LongOk = new() { "weapons", "spears", "bigrack", "ctr-gear" };
}
