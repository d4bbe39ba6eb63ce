// Stand-in for the Unity engine's package namespaces the scripts import: render pipeline, event system, UI Toolkit and TextMesh Pro.
using UnityEngine;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum AmbientMode { Skybox, Trilight, Flat = 3, Custom }
    public enum DefaultReflectionMode { Skybox, Custom }

    public class VolumeParameter<T>
    {
        public T value;
        public bool overrideState;
        public VolumeParameter(T value = default) { this.value = value; }
        public void Override(T x) { overrideState = true; value = x; }
    }
    public class FloatParameter : VolumeParameter<float> { public FloatParameter(float value = 0f) : base(value) { } }
    public class VolumeComponent : ScriptableObject { }

    public sealed class VolumeProfile : ScriptableObject
    {
        public readonly System.Collections.Generic.List<VolumeComponent> components = new System.Collections.Generic.List<VolumeComponent>();
        /// <summary>
        /// The overrides argument is ignored here; in the render pipeline, true marks every
        /// parameter of the new component as overridden.
        /// </summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent, new() { var c = new T(); components.Add(c); return c; }
    }

    public sealed class Volume : Behaviour
    {
        public bool isGlobal;
        public float priority;
        public VolumeProfile sharedProfile;
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum TonemappingMode { None, Neutral, ACES }
    public sealed class TonemappingModeParameter : VolumeParameter<TonemappingMode> { }
    public sealed class Tonemapping : VolumeComponent { public readonly TonemappingModeParameter mode = new TonemappingModeParameter(); }
    public sealed class ColorAdjustments : VolumeComponent
    {
        public readonly FloatParameter postExposure = new FloatParameter(), saturation = new FloatParameter(), contrast = new FloatParameter();
    }
    public sealed class UniversalAdditionalCameraData : MonoBehaviour { public bool renderPostProcessing; }
    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera) =>
            camera.GetComponent<UniversalAdditionalCameraData>() ?? camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData { public Vector2 position, delta; }
    public interface IPointerDownHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IDragHandler { void OnDrag(PointerEventData eventData); }
    public interface IPointerUpHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerExitHandler { void OnPointerExit(PointerEventData eventData); }
}

namespace UnityEngine.UIElements
{
    public class StyleSheet : ScriptableObject { }
}

namespace TMPro
{
    public class TextMeshProUGUI : MonoBehaviour { public string text { get; set; } = ""; }
}
