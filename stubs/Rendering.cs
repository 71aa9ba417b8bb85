/*
 * Plain stand-in of Unity's render pipelines (core and HDRP), not a renderer: volumes with a shared
 * profile of components, the HDRP fog component, the HDRP light data and the local volumetric fog
 * that the game's weather, reverb zones and indoor fog use. Values are held, nothing is drawn.
 */
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public class VolumeComponent : ScriptableObject { }

    public class FloatParameter
    {
        public FloatParameter(float value) { this.value = value; }
        public float value { get; set; }
    }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            component = components.OfType<T>().FirstOrDefault();
            return component != null;
        }
    }

    public class Volume : MonoBehaviour
    {
        public VolumeProfile sharedProfile;
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public class Fog : VolumeComponent
    {
        public FloatParameter meanFreePath = new FloatParameter(400f);
    }

    public class HDAdditionalLightData : MonoBehaviour
    {
        public float range { get; set; }
        public float intensity { get; set; }
    }

    public struct LocalVolumetricFogArtistParameters
    {
        public float meanFreePath;
    }

    public class LocalVolumetricFog : MonoBehaviour
    {
        public LocalVolumetricFogArtistParameters parameters;
    }
}
