/*
 * Stand-in for part of the game engine's API (not the real engine): shapes as read from shape JSON
 * (elements with faces and children, animations) and the animation side of block
 * entities. The animator keeps which animations run and their frame; nothing is drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public class Shape
    {
        public ShapeElement[] Elements;
        public Animation[] Animations;

        public Shape Clone() => JsonConvert.DeserializeObject<Shape>(JsonConvert.SerializeObject(this));
    }

    public class ShapeElement
    {
        public string Name;
        public double[] From, To, RotationOrigin;
        public double RotationX, RotationY, RotationZ;
        // Keyed by face name: north, east, south, west, up, down.
        public Dictionary<string, ShapeElementFace> Faces;
        public ShapeElement[] Children;
    }

    public class ShapeElementFace
    {
        // "#code": the texture code the texture source is asked for.
        public string Texture;
    }

    public class Animation
    {
        public string Code;
        public int QuantityFrames;
    }

    public class AnimationMetaData
    {
        public string Animation, Code;
        public float AnimationSpeed = 1, EaseInSpeed = 1, EaseOutSpeed = 1;
        public AnimationMetaData Init() => this;
    }

    public class RunningAnimation
    {
        public Animation Animation;
        public float CurrentFrame;
    }

    public class ElementPose
    {
        public float[] AnimModelMatrix;
    }

    public interface IAnimator
    {
        int ActiveAnimationCount { get; }
        RunningAnimation GetAnimationState(string code);
        ElementPose GetPosebyName(string name);
    }

    public interface IAnimationManager
    {
        Dictionary<string, AnimationMetaData> ActiveAnimationsByAnimCode { get; }
        IAnimator Animator { get; }
    }

    // Runs the shape's animations named by the active metas; poses stay unanimated.
    public class ShapeAnimator : IAnimator
    {
        readonly Shape shape;
        readonly Dictionary<string, AnimationMetaData> active;
        readonly Dictionary<string, RunningAnimation> states = new();

        public ShapeAnimator(Shape shape, Dictionary<string, AnimationMetaData> active) { this.shape = shape; this.active = active; }

        public int ActiveAnimationCount => active.Count;

        public RunningAnimation GetAnimationState(string code)
        {
            if (!active.TryGetValue(code, out var meta)) { states.Remove(code); return null; }
            if (!states.TryGetValue(code, out var st))
                states[code] = st = new RunningAnimation { Animation = shape.Animations?.FirstOrDefault(a => string.Equals(a.Code, meta.Animation, StringComparison.OrdinalIgnoreCase)) };
            return st;
        }

        public ElementPose GetPosebyName(string name)
            => Find(shape.Elements, name) == null ? null : new ElementPose { AnimModelMatrix = new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 } };

        static ShapeElement Find(ShapeElement[] elements, string name)
        {
            foreach (var e in elements ?? Array.Empty<ShapeElement>())
            {
                if (e.Name == name) return e;
                if (Find(e.Children, name) is { } hit) return hit;
            }
            return null;
        }
    }
}

namespace Vintagestory.GameContent
{
    using Vintagestory.API.Common;

    public class AnimatorRenderer
    {
        public bool backfaceCulling = true;
    }

    public class BlockEntityAnimationUtil
    {
        public Dictionary<string, AnimationMetaData> activeAnimationsByAnimCode = new();
        public IAnimator animator;
        public AnimatorRenderer renderer;
        readonly ICoreAPI api;
        readonly BlockEntity be;

        public BlockEntityAnimationUtil(ICoreAPI api, BlockEntity be) { this.api = api; this.be = be; }

        // Tesselates the shape as the animated model would be built, asking texSource for every face.
        public MeshData InitializeAnimator(string cacheDictKey, Shape shape, ITexPositionSource texSource, Vec3f rotationDeg)
        {
            MeshData mesh = null;
            (api as ICoreClientAPI)?.Tesselator.TesselateShape(cacheDictKey, shape, out mesh, texSource, rotationDeg);
            animator = new ShapeAnimator(shape, activeAnimationsByAnimCode);
            renderer = new AnimatorRenderer();
            return mesh;
        }

        public bool StartAnimation(AnimationMetaData meta)
        {
            if (animator == null || activeAnimationsByAnimCode.ContainsKey(meta.Code)) return false;
            activeAnimationsByAnimCode[meta.Code] = meta;
            // The animated model now draws the entity, so its chunk mesh is redrawn without the static one.
            be.MarkDirty(true);
            return true;
        }

        public void StopAnimation(string code) { activeAnimationsByAnimCode.Remove(code); }

        public void Dispose()
        {
            activeAnimationsByAnimCode.Clear();
            animator = null;
            renderer = null;
        }
    }
}
