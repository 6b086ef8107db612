// Stand-in for the Unity engine: URP volumes and their post-processing components. They hold values; nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

    public class VolumeParameter<T>
    {
        public T value;
        public VolumeParameter(T value = default) { this.value = value; }
        public void Override(T x) => value = x;
        public static implicit operator T(VolumeParameter<T> p) => p.value;
    }
    /// <summary>
    /// The min and max bounds are ignored here, so values are never clamped, unlike Unity, which
    /// clamps them to the range; MinFloatParameter likewise ignores its minimum.
    /// </summary>
    public class ClampedFloatParameter : VolumeParameter<float> { public ClampedFloatParameter(float v, float min = 0, float max = 1) : base(v) { } }
    public class MinFloatParameter : VolumeParameter<float> { public MinFloatParameter(float v, float min = 0) : base(v) { } }
    public class FloatParameter : VolumeParameter<float> { public FloatParameter(float v) : base(v) { } }
    public class ColorParameter : VolumeParameter<Color> { public ColorParameter(Color v) : base(v) { } }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;
    }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new();
        /// <summary>
        /// The overrides argument is ignored here, unlike Unity, which uses it to switch on every
        /// parameter's override state.
        /// </summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            if (components.Any(c => c is T)) throw new InvalidOperationException("Component already exists in the volume");
            var c = CreateInstance<T>(); components.Add(c); return c;
        }
        public bool TryGet<T>(out T component) where T : VolumeComponent { component = components.OfType<T>().FirstOrDefault(); return component != null; }
        internal override Object CloneAsset() { var p = (VolumeProfile)base.CloneAsset(); p.components = components.Select(c => (VolumeComponent)c.CloneAsset()).ToList(); return p; }
    }

    public class Volume : MonoBehaviour
    {
        VolumeProfile own;
        public bool isGlobal = true;
        public float priority, weight = 1;
        public VolumeProfile sharedProfile;
        /// <summary>Like Unity: the first read gives this volume its own copy of the shared profile.</summary>
        public VolumeProfile profile
        {
            get { if (own == null) { own = sharedProfile != null ? (VolumeProfile)sharedProfile.CloneAsset() : ScriptableObject.CreateInstance<VolumeProfile>(); sharedProfile = own; } return own; }
            set { own = value; }
        }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum DepthOfFieldMode { Off, Gaussian, Bokeh }
    public enum MotionBlurMode { CameraOnly, CameraAndObjects }
    public enum MotionBlurQuality { Low, Medium, High }

    public sealed class ChromaticAberration : VolumeComponent { public ClampedFloatParameter intensity = new(0); }
    public sealed class ColorAdjustments : VolumeComponent
    {
        public ColorParameter colorFilter = new(Color.white);
        public FloatParameter postExposure = new(0);
        public ClampedFloatParameter contrast = new(0, -100, 100), saturation = new(0, -100, 100);
    }
    public sealed class DepthOfField : VolumeComponent
    {
        public VolumeParameter<DepthOfFieldMode> mode = new(DepthOfFieldMode.Off);
        public MinFloatParameter gaussianStart = new(10), gaussianEnd = new(30);
        public ClampedFloatParameter gaussianMaxRadius = new(1, 0.5f, 1.5f);
    }
    public sealed class FilmGrain : VolumeComponent { public ClampedFloatParameter intensity = new(0), response = new(0.8f); }
    public sealed class LensDistortion : VolumeComponent { public ClampedFloatParameter intensity = new(0, -1, 1), scale = new(1, 0.01f, 5); }
    public sealed class MotionBlur : VolumeComponent
    {
        public VolumeParameter<MotionBlurMode> mode = new(MotionBlurMode.CameraOnly);
        public VolumeParameter<MotionBlurQuality> quality = new(MotionBlurQuality.Low);
        public ClampedFloatParameter intensity = new(0);
    }
    public sealed class SplitToning : VolumeComponent
    {
        public ColorParameter shadows = new(Color.grey), highlights = new(Color.grey);
        public ClampedFloatParameter balance = new(0, -100, 100);
    }
    public sealed class Vignette : VolumeComponent
    {
        public ColorParameter color = new(Color.black);
        public ClampedFloatParameter intensity = new(0), smoothness = new(0.2f, 0.01f, 1);
    }
    public sealed class WhiteBalance : VolumeComponent { public ClampedFloatParameter temperature = new(0, -100, 100), tint = new(0, -100, 100); }
}

namespace UnityEngine.U2D
{
    /// <summary>Placeholder: the scripts import this namespace only.</summary>
    public sealed class SpriteAtlas : Object { }
}

namespace UnityEngine.Serialization
{
    /// <summary>Placeholder: the scripts import this namespace only.</summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class FormerlySerializedAsAttribute : Attribute { public FormerlySerializedAsAttribute(string oldName) { this.oldName = oldName; } public string oldName { get; } }
}
