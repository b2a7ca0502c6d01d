// Stand-in for the game's base content (Vintagestory.GameContent): entity behaviours (health, body temperature, tiredness, name tag, gear), wearables, projectiles and the entity shape renderer.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    /// <summary>Names the entity shape element that a worn shape's element hangs under.</summary>
    public class StepParentElementTo
    {
        public string ElementName;
    }

    /// <summary>Where a worn item goes (character slot index).</summary>
    public enum EnumCharacterDressType
    {
        Unknown = -1,
        Foot = 0,
        Hand = 1,
        Shoulder = 2,
        UpperBody = 3,
        LowerBody = 4,
        UpperBodyOver = 5,
        Neck = 6,
        Emblem = 7,
        Face = 8,
        Head = 9,
        Arm = 10,
        Waist = 11,
        ArmorHead = 12,
        ArmorBody = 13,
        ArmorLegs = 14
    }
}

namespace Vintagestory.GameContent
{
    /// <summary>Something that can be worn on an entity's shape.</summary>
    public interface IAttachableToEntity
    {
        string GetCategoryCode(ItemStack stack);
        bool IsAttachable(Entity toEntity, ItemStack itemStack);
        CompositeShape GetAttachedShape(ItemStack stack, string slotCode);
        string GetTexturePrefixCode(ItemStack stack);
        string[] GetDisposeElements(ItemStack stack);

        /// <summary>The collectible itself when it is attachable, else one read from its "attachableToEntity" attribute (or its "clothescategory").</summary>
        public static IAttachableToEntity FromCollectible(CollectibleObject cobj)
        {
            if (cobj == null) return null;
            if (cobj is IAttachableToEntity own) return own;
            var fromIface = cobj.GetCollectibleInterface<IAttachableToEntity>();
            if (fromIface != null) return fromIface;
            JsonObject attr = cobj.Attributes?["attachableToEntity"];
            if (attr != null && attr.Exists) return AttributeAttachableToEntity.From(cobj, attr);
            string cat = cobj.Attributes?["clothescategory"]?.AsString();
            if (cat != null) return new AttributeAttachableToEntity(cobj, cat, null, null, null);
            return null;
        }
    }

    /// <summary>Attachable data read from an item's attributes.</summary>
    public class AttributeAttachableToEntity : IAttachableToEntity
    {
        readonly CollectibleObject cobj;
        readonly string categoryCode;
        readonly CompositeShape attachedShape;
        readonly string texturePrefix;
        readonly string[] disposeElements;

        public AttributeAttachableToEntity(CollectibleObject cobj, string categoryCode, CompositeShape attachedShape, string texturePrefix, string[] disposeElements)
        {
            this.cobj = cobj;
            this.categoryCode = categoryCode;
            this.attachedShape = attachedShape;
            this.texturePrefix = texturePrefix;
            this.disposeElements = disposeElements;
        }

        public static AttributeAttachableToEntity From(CollectibleObject cobj, JsonObject attr)
        {
            return new AttributeAttachableToEntity(cobj,
                attr["categoryCode"].AsString() ?? cobj.Attributes?["clothescategory"]?.AsString(),
                attr["attachShape"].AsObject<CompositeShape>(null, cobj.Code.Domain),
                attr["texturePrefixCode"].AsString(),
                attr["disableElements"].AsArray<string>(null));
        }

        public string GetCategoryCode(ItemStack stack) => categoryCode;
        public bool IsAttachable(Entity toEntity, ItemStack itemStack) => true;

        /// <summary>The attach shape, else the item's own shape (items) or the block's shape.</summary>
        public CompositeShape GetAttachedShape(ItemStack stack, string slotCode)
        {
            if (attachedShape != null) return attachedShape;
            if (cobj is Item item) return item.Shape;
            return (cobj as Block)?.Shape;
        }

        public string GetTexturePrefixCode(ItemStack stack) => texturePrefix ?? cobj.Code.ToShortString() + "-";
        public string[] GetDisposeElements(ItemStack stack) => disposeElements;
    }

    /// <summary>A behaviour that carries an inventory (gear, bags).</summary>
    public abstract class EntityBehaviorContainer : EntityBehavior
    {
        protected EntityBehaviorContainer(Entity entity) : base(entity) { }

        public abstract InventoryBase Inventory { get; }
        public abstract string InventoryClassName { get; }

        /// <summary>Keeps the inventory in the entity's watched attributes (so it is saved and synced).</summary>
        public void storeInv()
        {
            var tree = new TreeAttribute();
            Inventory.ToTreeAttributes(tree);
            entity.WatchedAttributes["inventory"] = tree;
            entity.WatchedAttributes.MarkPathDirty("inventory");
        }

        protected void loadInv()
        {
            if (entity.WatchedAttributes.GetTreeAttribute("inventory") is ITreeAttribute tree) Inventory.FromTreeAttributes(tree);
            if (entity.World != null) Inventory.ResolveBlocksOrItems();
        }

        /// <summary>
        /// Adds a worn item's shape to an entity shape: each top element of the item's shape is hung
        /// under the entity element the override names for it (by element name, or "" for all), else
        /// at the shape's root; the item's textures go into intoDict (existing codes win), its
        /// dispose elements into willDeleteElements.
        /// </summary>
        public static Shape addGearToShape(ICoreAPI api, Entity entity, ITextureAtlasAPI targetAtlas, Shape entityShape, ItemStack stack, IAttachableToEntity iatta, string slotCode, string shapePathForLogging, ref string[] willDeleteElements, Dictionary<string, CompositeTexture> intoDict, Dictionary<string, StepParentElementTo> overrideStepParent = null)
        {
            if (stack == null || iatta == null || entityShape == null) return entityShape;
            string[] dispose = iatta.GetDisposeElements(stack);
            if (dispose != null)
            {
                var all = new List<string>(willDeleteElements ?? new string[0]);
                all.AddRange(dispose);
                willDeleteElements = all.ToArray();
            }

            CompositeShape cshape = iatta.GetAttachedShape(stack, slotCode);
            if (cshape?.Base == null) return entityShape;
            AssetLocation loc = cshape.Base.Clone();
            if (!loc.HasDomain()) loc.Domain = stack.Collectible.Code.Domain;
            Shape gearShape = Shape.TryGet(api, loc.WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json"));
            if (gearShape == null)
            {
                api.Logger.Warning("Entity gear shape {0} defined in {1} not found", loc, shapePathForLogging);
                return entityShape;
            }

            if (gearShape.Textures != null && intoDict != null)
                foreach (var kv in gearShape.Textures) if (!intoDict.ContainsKey(kv.Key)) intoDict[kv.Key] = new CompositeTexture { Base = kv.Value };

            var roots = new List<ShapeElement>(entityShape.Elements ?? new ShapeElement[0]);
            foreach (ShapeElement el in gearShape.Elements ?? new ShapeElement[0])
            {
                if (el == null) continue;
                StepParentElementTo over = null;
                if (overrideStepParent != null && !overrideStepParent.TryGetValue(el.Name ?? "", out over)) overrideStepParent.TryGetValue("", out over);
                ShapeElement parent = over?.ElementName == null ? null : FindElement(entityShape.Elements, over.ElementName);
                if (parent == null) { el.ParentElement = null; roots.Add(el); continue; }
                el.ParentElement = parent;
                var children = new List<ShapeElement>(parent.Children ?? new ShapeElement[0]) { el };
                parent.Children = children.ToArray();
            }
            entityShape.Elements = roots.ToArray();
            return entityShape;
        }

        static ShapeElement FindElement(ShapeElement[] els, string name)
        {
            if (els == null) return null;
            foreach (var e in els)
            {
                if (e == null) continue;
                if (string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase)) return e;
                var found = FindElement(e.Children, name);
                if (found != null) return found;
            }
            return null;
        }
    }

    /// <summary>The gear (clothes, armour) of a humanoid that is not a player.</summary>
    public class EntityBehaviorSeraphInventory : EntityBehaviorContainer
    {
        InventoryGeneric inv;

        public EntityBehaviorSeraphInventory(Entity entity) : base(entity)
        {
            inv = new InventoryGeneric(18, InventoryClassName, entity.EntityId.ToString(), entity.Api);
        }

        public override InventoryBase Inventory => inv;
        public override string InventoryClassName => "gear";
        public override string PropertyName() => "seraphinventory";

        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            base.Initialize(properties, attributes);
            inv.LateInitialize(InventoryClassName + "-" + entity.EntityId, entity.Api);
            loadInv();
        }
    }

    /// <summary>A name shown over the entity, kept in the watched attribute "nametag".</summary>
    public class EntityBehaviorNameTag : EntityBehavior
    {
        public EntityBehaviorNameTag(Entity entity) : base(entity) { }

        public override string PropertyName() => "displayname";

        public string DisplayName => entity.WatchedAttributes.GetTreeAttribute("nametag")?.GetString("name");

        public void SetName(string playername)
        {
            ITreeAttribute tree = entity.WatchedAttributes.GetOrAddTreeAttribute("nametag");
            tree.SetString("name", playername);
            entity.WatchedAttributes.MarkPathDirty("nametag");
        }
    }

    /// <summary>Health in the watched attribute "health"; damage lowers it, at zero the entity dies.</summary>
    public class EntityBehaviorHealth : EntityBehavior
    {
        public EntityBehaviorHealth(Entity entity) : base(entity) { }

        ITreeAttribute HealthTree => entity.WatchedAttributes.GetOrAddTreeAttribute("health");

        public float Health
        {
            get => HealthTree.GetFloat("currenthealth");
            set { HealthTree.SetFloat("currenthealth", value); entity.WatchedAttributes.MarkPathDirty("health"); }
        }

        public float MaxHealth
        {
            get => HealthTree.GetFloat("maxhealth");
            set { HealthTree.SetFloat("maxhealth", value); entity.WatchedAttributes.MarkPathDirty("health"); }
        }

        public override string PropertyName() => "health";

        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            base.Initialize(properties, attributes);
            if (!HealthTree.HasAttribute("maxhealth")) MaxHealth = attributes?["maxhealth"]?.AsFloat(20) ?? 20;
            if (!HealthTree.HasAttribute("currenthealth")) Health = attributes?["currenthealth"]?.AsFloat(MaxHealth) ?? MaxHealth;
        }

        public override void OnEntityReceiveDamage(DamageSource damageSource, ref float damage)
        {
            if (entity.World?.Side != EnumAppSide.Server || damage <= 0) return;
            if (damageSource?.Type == EnumDamageType.Heal) { Health = Math.Min(MaxHealth, Health + damage); return; }
            Health -= damage;
            if (Health <= 0)
            {
                Health = 0;
                entity.Die(EnumDespawnReason.Death, damageSource);
            }
        }
    }

    /// <summary>Tiredness (hours without sleep), kept in the watched attribute "tiredness".</summary>
    public class EntityBehaviorTiredness : EntityBehavior
    {
        // the calendar hour up to which tiredness has grown
        double grownTo;

        public EntityBehaviorTiredness(Entity entity) : base(entity) { grownTo = entity.World?.Calendar?.TotalHours ?? 0; }

        /// <summary>Grows by one per game hour passed since it last grew.</summary>
        public float Tiredness
        {
            get
            {
                double now = entity.World?.Calendar?.TotalHours ?? grownTo;
                float t = entity.WatchedAttributes.GetTreeAttribute("tiredness")?.GetFloat("tiredness") ?? 0;
                if (now > grownTo) { t += (float)(now - grownTo); grownTo = now; entity.WatchedAttributes.GetOrAddTreeAttribute("tiredness").SetFloat("tiredness", t); }
                return t;
            }
            set
            {
                entity.WatchedAttributes.GetOrAddTreeAttribute("tiredness").SetFloat("tiredness", value);
                entity.WatchedAttributes.MarkPathDirty("tiredness");
            }
        }

        public override string PropertyName() => "tiredness";
    }

    /// <summary>
    /// Body temperature: every second on the server it asks getNearHeatSourceStrength (the heat of
    /// IHeatSource blocks and block entities within 3 blocks) and keeps the result.
    /// </summary>
    public class EntityBehaviorBodyTemperature : EntityBehavior
    {
        private bool inEnclosedRoom;
        private float slowaccum;
        /// <summary>The last result of getNearHeatSourceStrength.</summary>
        public float nearHeatSourceStrength;

        public EntityBehaviorBodyTemperature(Entity entity) : base(entity) { }

        public override string PropertyName() => "bodytemperature";

        public override void OnGameTick(float deltaTime)
        {
            if (entity.World?.Side != EnumAppSide.Server) return;
            slowaccum += deltaTime;
            if (slowaccum < 1f) return;
            slowaccum = 0;
            nearHeatSourceStrength = getNearHeatSourceStrength();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private float getNearHeatSourceStrength()
        {
            IWorldAccessor world = entity.World;
            BlockPos epos = entity.Pos.AsBlockPos;
            float strength = 0;
            var p = new BlockPos(epos.dimension);
            for (int dx = -3; dx <= 3; dx++)
                for (int dy = -3; dy <= 3; dy++)
                    for (int dz = -3; dz <= 3; dz++)
                    {
                        p.Set(epos.X + dx, epos.Y + dy, epos.Z + dz);
                        if (world.BlockAccessor.GetBlockEntity(p) is IHeatSource src) strength += src.GetHeatStrength(world, p, epos);
                        else if (world.BlockAccessor.GetBlock(p) is IHeatSource bsrc) strength += bsrc.GetHeatStrength(world, p, epos);
                    }
            return strength;
        }
    }

    /// <summary>A flying (or stuck) projectile such as an arrow.</summary>
    public class EntityProjectileBase : Entity
    {
        public bool Stuck;
        public Entity FiredBy;
        public float Damage;
        public ItemStack ProjectileStack;
    }
}

namespace Vintagestory.GameContent
{
    /// <summary>Draws an entity's shape on the client (the stand-in turns the body toward BodyYaw and counts frames).</summary>
    public class EntityShapeRenderer : Vintagestory.API.Client.IRenderer
    {
        protected Entity entity;
        protected ICoreClientAPI capi;
        private float smoothedBodyYaw;
        public int FramesRendered;

        public EntityShapeRenderer(Entity entity, ICoreClientAPI api)
        {
            this.entity = entity;
            capi = api;
            smoothedBodyYaw = (entity as EntityAgent)?.BodyYaw ?? entity.Pos.Yaw;
        }

        public double RenderOrder => 0.4;
        public int RenderRange => 99;

        /// <summary>The rendered body yaw follows the entity's BodyYaw.</summary>
        public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
        {
            smoothedBodyYaw = (entity as EntityAgent)?.BodyYaw ?? entity.Pos.Yaw;
            FramesRendered++;
        }

        public void Dispose() { }
    }
}
