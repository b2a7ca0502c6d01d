// Stand-in for the game's API (Vintagestory.API.Common.Entities): the entity base class, its type and despawn data.
using System;
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common.Entities
{
    public enum EnumEntityState
    {
        Active = 0,
        Inactive = 1,
        Despawned = 2
    }

    public enum EnumDespawnReason
    {
        Death,
        Combusted,
        OutOfRange,
        PickedUp,
        Unload,
        Disconnect,
        Expire,
        Removed
    }

    public class EntityDespawnData
    {
        public EnumDespawnReason Reason;
        public DamageSource DamageSourceForDeath;
    }

    /// <summary>One side's view of an entity type: its behaviours and their JSON.</summary>
    public class EntitySidedProperties
    {
        /// <summary>The behaviour instances of one entity (the stand-in game fills them through Entity.AddBehavior).</summary>
        public List<EntityBehavior> Behaviors = new List<EntityBehavior>();
        public JsonObject[] BehaviorsAsJsonObj = new JsonObject[0];
        public JsonObject Attributes;
    }

    public class EntityClientProperties : EntitySidedProperties
    {
        /// <summary>The entity's renderer on the client (null elsewhere).</summary>
        public object Renderer;
        public string RendererName;
        public Dictionary<string, AnimationMetaData> AnimationsByMetaCode = new Dictionary<string, AnimationMetaData>(StringComparer.OrdinalIgnoreCase);
    }

    public class EntityServerProperties : EntitySidedProperties
    {
    }

    /// <summary>An entity type as loaded from the assets.</summary>
    public class EntityProperties
    {
        public AssetLocation Code;
        public string Class;
        public Dictionary<string, string> Variant = new Dictionary<string, string>();
        public JsonObject Attributes;
        public double EyeHeight = 0.1;
        /// <summary>Collision box width and height in blocks.</summary>
        public float CollisionBoxWidth = 0.5f, CollisionBoxHeight = 0.5f;
        public EntityClientProperties Client = new EntityClientProperties();
        public EntityServerProperties Server = new EntityServerProperties();

        /// <summary>A copy with fresh behaviour lists, so every entity gets its own behaviour instances.</summary>
        public EntityProperties Clone()
        {
            var p = (EntityProperties)MemberwiseClone();
            p.Variant = new Dictionary<string, string>(Variant);
            p.Client = new EntityClientProperties
            {
                BehaviorsAsJsonObj = Client.BehaviorsAsJsonObj, Attributes = Client.Attributes,
                RendererName = Client.RendererName,
                AnimationsByMetaCode = new Dictionary<string, AnimationMetaData>(Client.AnimationsByMetaCode, StringComparer.OrdinalIgnoreCase)
            };
            p.Server = new EntityServerProperties { BehaviorsAsJsonObj = Server.BehaviorsAsJsonObj, Attributes = Server.Attributes };
            return p;
        }
    }

    /// <summary>Base of all entities: position, synced attributes, behaviours and the game's tick/damage flow.</summary>
    public abstract class Entity
    {
        public ICoreAPI Api;
        public IWorldAccessor World;
        public long EntityId;
        public long InChunkIndex3d;

        public EntityPos Pos = new EntityPos();
        public EntityPos ServerPos = new EntityPos();
        public EntityPos PreviousServerPos = new EntityPos();
        /// <summary>The server's position on the server, the client's own on the client.</summary>
        public EntityPos SidedPos => World?.Side == EnumAppSide.Client ? Pos : ServerPos;

        public EntityProperties Properties;
        public EntitySidedProperties SidedProperties => Properties == null ? null
            : (World?.Side == EnumAppSide.Client ? Properties.Client : Properties.Server);

        /// <summary>Attributes synced to the clients.</summary>
        public SyncedTreeAttribute WatchedAttributes = new SyncedTreeAttribute();
        /// <summary>Attributes that stay on this side.</summary>
        public TreeAttribute Attributes = new TreeAttribute();

        public EnumEntityState State = EnumEntityState.Active;
        public EntityDespawnData DespawnReason;
        public IAnimationManager AnimManager;

        public Cuboidf SelectionBox = new Cuboidf(-0.25f, 0, -0.25f, 0.25f, 0.5f, 0.25f);
        public Cuboidf CollisionBox = new Cuboidf(-0.25f, 0, -0.25f, 0.25f, 0.5f, 0.25f);
        public bool OnGround;
        public bool Swimming;
        public bool FeetInLiquid;
        public bool Teleporting;

        /// <summary>Eye offset from Pos.</summary>
        public Vec3d LocalEyePos = new Vec3d();

        protected Entity()
        {
            AnimManager = new AnimationManager(this);
        }

        public virtual AssetLocation Code => Properties?.Code;

        public virtual bool Alive
        {
            get => WatchedAttributes.GetInt("entityDead") == 0;
            set => WatchedAttributes.SetInt("entityDead", value ? 0 : 1);
        }

        public virtual bool StoreWithChunk => true;
        public virtual bool IsCreature => false;
        public virtual bool ApplyGravity => true;

        /// <summary>Sets up the entity in a world; the stand-in game calls it after AddBehavior for each configured behaviour.</summary>
        public virtual void Initialize(EntityProperties properties, ICoreAPI api, long InChunkIndex3d)
        {
            Api = api;
            World = api.World;
            Properties = properties;
            this.InChunkIndex3d = InChunkIndex3d;
            if (properties != null)
            {
                float w = properties.CollisionBoxWidth, h = properties.CollisionBoxHeight;
                CollisionBox = new Cuboidf(-w / 2, 0, -w / 2, w / 2, h, w / 2);
                SelectionBox = CollisionBox.Clone();
                LocalEyePos = new Vec3d(0, properties.EyeHeight, 0);
            }
            var sided = SidedProperties;
            if (sided != null)
            {
                foreach (var b in sided.Behaviors) b.Initialize(properties, BehaviorJson(sided, b.PropertyName()));
            }
        }

        static JsonObject BehaviorJson(EntitySidedProperties sided, string code)
        {
            foreach (var j in sided.BehaviorsAsJsonObj ?? new JsonObject[0])
                if (j?["code"]?.AsString() == code) return j;
            return null;
        }

        public virtual void AddBehavior(EntityBehavior behavior)
        {
            SidedProperties?.Behaviors.Add(behavior);
        }

        public virtual void RemoveBehavior(EntityBehavior behavior)
        {
            SidedProperties?.Behaviors.Remove(behavior);
        }

        public T GetBehavior<T>() where T : EntityBehavior
        {
            var list = SidedProperties?.Behaviors;
            if (list == null) return null;
            foreach (var b in list) if (b is T t) return t;
            return null;
        }

        public EntityBehavior GetBehavior(string name)
        {
            var list = SidedProperties?.Behaviors;
            if (list == null) return null;
            foreach (var b in list) if (b.PropertyName() == name) return b;
            return null;
        }

        public bool HasBehavior<T>() where T : EntityBehavior => GetBehavior<T>() != null;
        public bool HasBehavior(string name) => GetBehavior(name) != null;

        public virtual void OnGameTick(float dt)
        {
            var list = SidedProperties?.Behaviors;
            if (list == null) return;
            foreach (var b in list.ToArray()) b.OnGameTick(dt);
        }

        public virtual void OnInteract(EntityAgent byEntity, ItemSlot itemslot, Vec3d hitPosition, EnumInteractMode mode)
        {
            var list = SidedProperties?.Behaviors;
            if (list == null) return;
            EnumHandling handled = EnumHandling.PassThrough;
            foreach (var b in list.ToArray())
            {
                b.OnInteract(byEntity, itemslot, hitPosition, mode, ref handled);
                if (handled == EnumHandling.PreventSubsequent) break;
            }
        }

        public virtual bool ShouldReceiveDamage(DamageSource damageSource, float damage) => true;

        /// <summary>Runs the behaviours' damage hooks (health lowers there); false when the entity takes no damage.</summary>
        public virtual bool ReceiveDamage(DamageSource damageSource, float damage)
        {
            if (!Alive || !ShouldReceiveDamage(damageSource, damage)) return false;
            var list = SidedProperties?.Behaviors;
            if (list != null)
                foreach (var b in list.ToArray()) b.OnEntityReceiveDamage(damageSource, ref damage);
            return damage > 0;
        }

        /// <summary>
        /// Only marks the entity dead and runs each behaviour's death hook. The reason argument is
        /// ignored here, and no death event or item drops follow, which the game's Die brings about
        /// on the server.
        /// </summary>
        public virtual void Die(EnumDespawnReason reason = EnumDespawnReason.Death, DamageSource damageSourceForDeath = null)
        {
            if (!Alive) return;
            Alive = false;
            var list = SidedProperties?.Behaviors;
            if (list != null)
                foreach (var b in list.ToArray()) b.OnEntityDeath(damageSourceForDeath);
        }

        public virtual void OnEntityDespawn(EntityDespawnData despawn)
        {
            DespawnReason = despawn;
            State = EnumEntityState.Despawned;
            var list = SidedProperties?.Behaviors;
            if (list != null)
                foreach (var b in list.ToArray()) b.OnEntityDespawn(despawn);
        }

        public virtual bool ShouldDespawn => !Alive;

        public virtual void TeleportTo(Vec3d position) => TeleportToDouble(position.X, position.Y, position.Z);
        public virtual void TeleportTo(BlockPos position) => TeleportToDouble(position.X, position.Y, position.Z);
        public virtual void TeleportTo(EntityPos position) => TeleportToDouble(position.X, position.Y, position.Z);

        /// <summary>
        /// The three positions change at once and onTeleported runs before this returns. In the
        /// game, the server first loads the target chunks, so the move finishes and the callback
        /// runs later, while Teleporting stays true in the meantime.
        /// </summary>
        public virtual void TeleportToDouble(double x, double y, double z, Action onTeleported = null)
        {
            Teleporting = true;
            Pos.SetPos(x, y, z);
            ServerPos.SetPos(x, y, z);
            PreviousServerPos.SetPos(x, y, z);
            Teleporting = false;
            onTeleported?.Invoke();
        }

        public virtual string GetName()
        {
            string name = WatchedAttributes.GetTreeAttribute("nametag")?.GetString("name");
            if (!string.IsNullOrEmpty(name)) return name;
            return Code == null ? "entity" : Lang.Get(Code.Domain + ":item-creature-" + Code.Path);
        }

        public virtual string GetInfoText()
        {
            var sb = new StringBuilder();
            var list = SidedProperties?.Behaviors;
            if (list != null) foreach (var b in list) b.GetInfoText(sb);
            return sb.ToString();
        }
    }
}
