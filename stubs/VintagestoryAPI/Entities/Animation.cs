// Stand-in for the game's API (Vintagestory.API.Common): animation meta data, animators and the animation manager that records running animations.
using System;
using System.Collections.Generic;
using Vintagestory.API.Common.Entities;

namespace Vintagestory.API.Common
{
    public enum EnumAnimationBlendMode
    {
        Add,
        Average,
        AddAverage
    }

    /// <summary>How to play one animation of a shape.</summary>
    public class AnimationMetaData
    {
        public string Code;
        public string Animation;
        public float Weight = 1f;
        public Dictionary<string, float> ElementWeight = new Dictionary<string, float>();
        public float AnimationSpeed = 1f;
        public bool MulWithWalkSpeed;
        public float EaseInSpeed = 10f;
        public float EaseOutSpeed = 10f;
        public bool ClientSide;
        public bool TriggeredBy;
        public EnumAnimationBlendMode BlendMode = EnumAnimationBlendMode.Add;
        public Dictionary<string, EnumAnimationBlendMode> ElementBlendMode = new Dictionary<string, EnumAnimationBlendMode>(StringComparer.OrdinalIgnoreCase);
        public bool SupressDefaultAnimation;

        /// <summary>Normalises the codes (lower case; Code defaults to Animation).</summary>
        public AnimationMetaData Init()
        {
            Animation = Animation?.ToLowerInvariant();
            Code = (Code ?? Animation)?.ToLowerInvariant();
            return this;
        }

        public AnimationMetaData Clone()
        {
            var m = (AnimationMetaData)MemberwiseClone();
            m.ElementWeight = new Dictionary<string, float>(ElementWeight);
            m.ElementBlendMode = new Dictionary<string, EnumAnimationBlendMode>(ElementBlendMode, StringComparer.OrdinalIgnoreCase);
            return m;
        }
    }

    /// <summary>Runs animations of a shape; the stand-in only keeps what is running.</summary>
    public interface IAnimator
    {
        int ActiveAnimationCount { get; }
    }

    /// <summary>A plain animator over a shape's animations: it knows them and counts the running ones.</summary>
    public class ClientAnimator : IAnimator
    {
        public readonly Dictionary<string, Animation> AnimationsByCode = new Dictionary<string, Animation>(StringComparer.OrdinalIgnoreCase);
        readonly Func<int> activeCount;

        public ClientAnimator(Animation[] animations, Func<int> activeCount)
        {
            foreach (var a in animations ?? new Animation[0]) if (a?.Code != null) AnimationsByCode[a.Code] = a;
            this.activeCount = activeCount;
        }

        public int ActiveAnimationCount => activeCount();
    }

    /// <summary>Starts, stops and lists an entity's animations.</summary>
    public interface IAnimationManager
    {
        Dictionary<string, AnimationMetaData> ActiveAnimationsByAnimCode { get; }
        bool StartAnimation(AnimationMetaData animdata);
        bool StartAnimation(string configCode);
        void StopAnimation(string code);
        bool IsAnimationActive(params string[] anims);
        void StopAllAnimations();
    }

    /// <summary>The animation manager of an entity: records running animations by code.</summary>
    public class AnimationManager : IAnimationManager
    {
        readonly Entity entity;
        public Dictionary<string, AnimationMetaData> ActiveAnimationsByAnimCode { get; } = new Dictionary<string, AnimationMetaData>(StringComparer.OrdinalIgnoreCase);

        public AnimationManager(Entity entity) { this.entity = entity; }

        public virtual bool StartAnimation(AnimationMetaData animdata)
        {
            if (animdata?.Code == null) return false;
            if (ActiveAnimationsByAnimCode.TryGetValue(animdata.Code, out var active) && active == animdata) return false;
            ActiveAnimationsByAnimCode[animdata.Code] = animdata;
            return true;
        }

        /// <summary>Starts an animation by its code in the entity type's client animation list.</summary>
        public virtual bool StartAnimation(string configCode)
        {
            if (configCode == null) return false;
            var list = entity?.Properties?.Client?.AnimationsByMetaCode;
            if (list != null && list.TryGetValue(configCode, out var meta)) return StartAnimation(meta);
            return StartAnimation(new AnimationMetaData { Code = configCode, Animation = configCode }.Init());
        }

        public virtual void StopAnimation(string code)
        {
            if (code != null) ActiveAnimationsByAnimCode.Remove(code);
        }

        public bool IsAnimationActive(params string[] anims)
        {
            foreach (var a in anims) if (a != null && ActiveAnimationsByAnimCode.ContainsKey(a)) return true;
            return false;
        }

        public void StopAllAnimations() => ActiveAnimationsByAnimCode.Clear();
    }
}
