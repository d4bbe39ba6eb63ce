/*
 * Replaces the scene's lighting setup with a fixed one. Install disables every existing light and
 * Volume first, then adds two directional lights and a global post-processing volume under root.
 * It also sets trilight ambient colours and camera flags. ApplyBake swaps the materials of two
 * named objects for a shared baked-lightmap material when the object, its texture and the shader
 * all load. Because existing lights and volumes are disabled before the new ones are created, the
 * new ones stay enabled.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Seldavan
{
    public static class ClubLighting
    {
        public static void Install(Transform root, Camera camera)
        {
            foreach (Light stale in Object.FindObjectsByType<Light>()) stale.enabled = false;
            Directional(root, "Soft table key", new Vector3(56f, -28f, 0f), new Color(1f, .91f, .79f), 1.4f, true);
            Directional(root, "Cool window bounce", new Vector3(38f, 140f, 0f), new Color(.72f, .83f, 1f), .42f, false);
            RenderSettings.ambientMode = AmbientMode.Trilight;
            RenderSettings.ambientSkyColor = new Color(.38f, .40f, .42f);
            RenderSettings.ambientEquatorColor = new Color(.20f, .23f, .22f);
            RenderSettings.ambientGroundColor = new Color(.12f, .09f, .06f);
            RenderSettings.reflectionIntensity = .85f;
            ApplyBake("Blender walnut tournament table", "ClubTable");
            ApplyBake("Blender club interior", "ClubRoom");
            camera.backgroundColor = new Color(.095f, .12f, .115f);
            camera.allowHDR = true;
            camera.allowMSAA = true;
            // Post-processing must be enabled on the camera for the volume's tonemapping and
            // colour adjustments to appear.
            camera.GetUniversalAdditionalCameraData().renderPostProcessing = true;
            foreach (Volume inherited in Object.FindObjectsByType<Volume>()) inherited.enabled = false;
            // The volume has priority 20 and a profile created in memory, not loaded from an
            // asset.
            var volume = new GameObject("Diorama colour grade").AddComponent<Volume>();
            volume.transform.SetParent(root, false);
            volume.isGlobal = true;
            volume.priority = 20f;
            volume.sharedProfile = ScriptableObject.CreateInstance<VolumeProfile>();
            // Add with false leaves the component's parameters un-overridden. Only the parameters
            // passed to Override take effect.
            volume.sharedProfile.Add<Tonemapping>(false).mode.Override(TonemappingMode.Neutral);
            var grade = volume.sharedProfile.Add<ColorAdjustments>(false);
            grade.postExposure.Override(.12f);
            grade.saturation.Override(4f);
            grade.contrast.Override(4f);
        }

        /// <summary>
        /// Returns silently if the object, the bake texture or the shader cannot be found, leaving
        /// that object's materials as they were.
        /// </summary>
        private static void ApplyBake(string objectName, string name)
        {
            GameObject target = GameObject.Find(objectName);
            Texture2D bake = Resources.Load<Texture2D>("Club/Textures/" + name + "_Lighting");
            Shader shader = Resources.Load<Shader>("Club/Shaders/BakedClub");
            if (target == null || bake == null || shader == null) return;
            // One material instance is shared by every renderer under the target.
            Material material = new Material(shader) { name = name + " baked diorama" };
            material.SetTexture("_BakedMap", bake);
            material.SetFloat("_Exposure", 1.15f);
            foreach (Renderer renderer in target.GetComponentsInChildren<Renderer>())
            {
                Material[] materials = renderer.sharedMaterials;
                // sharedMaterials returns an array, so every slot is overwritten and the array is
                // assigned back. The slot count is kept.
                for (int i = 0; i < materials.Length; i++) materials[i] = material; renderer.sharedMaterials = materials;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
            }
        }

        /// <summary>
        /// Creates a directional light under root with fixed shadow bias and strength. Only the
        /// shadowed light becomes RenderSettings.sun, which in Install is the first, warm light.
        /// </summary>
        private static void Directional(Transform root, string name, Vector3 angle, Color color, float intensity, bool shadows)
        {
            Light light = new GameObject(name).AddComponent<Light>();
            light.transform.SetParent(root, false);
            light.transform.rotation = Quaternion.Euler(angle);
            light.type = LightType.Directional;
            light.color = color;
            light.intensity = intensity;
            light.shadows = shadows ? LightShadows.Soft : LightShadows.None;
            light.shadowBias = .005f;
            light.shadowNormalBias = .008f;
            light.shadowStrength = .6f;
            if (shadows) RenderSettings.sun = light;
        }
    }
}
