// Stand-in for the game's API (Vintagestory.API.Common.Entities): the entity behaviour base class.
using System.Text;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common.Entities
{
    /// <summary>A piece of entity logic; the entity calls these hooks from its own flow.</summary>
    public abstract class EntityBehavior
    {
        public Entity entity;

        public EntityBehavior(Entity entity)
        {
            this.entity = entity;
        }

        /// <summary>The behaviour's code as registered and named in the entity JSON.</summary>
        public abstract string PropertyName();

        public virtual void Initialize(EntityProperties properties, JsonObject attributes) { }
        public virtual void OnGameTick(float deltaTime) { }
        public virtual void OnEntityReceiveDamage(DamageSource damageSource, ref float damage) { }
        public virtual void OnEntityDeath(DamageSource damageSourceForDeath) { }
        public virtual void OnEntityDespawn(EntityDespawnData despawn) { }
        public virtual void OnInteract(EntityAgent byEntity, ItemSlot itemslot, Vec3d hitPosition, EnumInteractMode mode, ref EnumHandling handled) { }
        public virtual void GetInfoText(StringBuilder infotext) { }
    }
}
