// Stand-in for the game's own types (BONELAB's Il2CppSLZ.Marrow): the hands and their controllers, guns and their
// cartridges, blades, the rig, and the surface data that tells what an object is made of. Plain data that the game
// fills in; only the members the mod reads.
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow.Data;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public class Hand : MonoBehaviour
    {
        /// <summary>The hand's controller; null when it has none.</summary>
        public BaseController Controller;
        /// <summary>What the hand holds, or null.</summary>
        public GameObject m_CurrentAttachedGO;
    }

    public class BaseController : MonoBehaviour
    {
        // Stand-in only: each finger's curl (0 flat, 1 curled), as the game reads it from the controller.
        public float IndexCurl, MiddleCurl, RingCurl, PinkyCurl;

        public float GetIndexCurlAxis() => IndexCurl;
        public float GetMiddleCurlAxis() => MiddleCurl;
        public float GetRingCurlAxis() => RingCurl;
        public float GetPinkyCurlAxis() => PinkyCurl;
    }

    public class Gun : MonoBehaviour
    {
        public Transform firePointTransform;
        public CartridgeData chamberedCartridge;
        public CartridgeData defaultCartridge;
    }

    public class StabSlash : MonoBehaviour
    {
        public Il2CppReferenceArray<SlashBlade> slashBlades;

        public sealed class SlashBlade : Il2CppObjectBase { }
    }

    public class ImpactProperties : MonoBehaviour
    {
        public SurfaceData surfaceData;
        public SurfaceData _cachedSurfaceData;
    }

    public class RigManager : MonoBehaviour { }
}

namespace Il2CppSLZ.Marrow.Data
{
    public class CartridgeData : UnityEngine.Object
    {
        public ProjectileData projectile;
    }

    public class ProjectileData : UnityEngine.Object
    {
        public float damageMultiplier;
        public int count;
        public float angle;
    }

    /// <summary>What a surface is made of; its name says it.</summary>
    public class SurfaceData : UnityEngine.Object { }
}
