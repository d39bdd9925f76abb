// Stand-in for Risk of Rain 2's effects (the game can't be had here): EffectManager instantiates the
// effect prefab (blank art) at the EffectData's origin, hands the data to its EffectComponent and
// records an "effect" Report entry; DestroyOnTimer ends effects; overlays are placeholders that hold
// their values and end after their duration.
using System.Collections.Generic;
using RoR2.Audio;
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// EffectData carries an effect's origin, rotation and scale, plus an optional child reference
    /// that resolves through the root object's ModelLocator and ChildLocator; index -1 means the
    /// root itself. EffectManager gives each spawned instance's EffectComponent a copy of the data.
    /// That component's Start then moves, parents or scales the object from the reference before
    /// playing its sound. TemporaryOverlayManager's single Runner, made on the first AddOverlay,
    /// advances the stopwatch of every overlay each frame.
    /// </summary>
    public enum EffectIndex
    {
        Invalid = -1
    }

    public class EffectData
    {
        public Vector3 origin;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;
        public Vector3 start;
        public float genericFloat;
        public uint genericUInt;
        public GameObject rootObject;
        public short modelChildIndex = -1;
        private GameObject networkedObject;

        public void SetNetworkedObjectReference(GameObject networkedObject) => this.networkedObject = networkedObject;
        public GameObject ResolveNetworkedObjectReference() => networkedObject;

        public void SetChildLocatorTransformReference(GameObject rootObject, int childIndex)
        {
            this.rootObject = rootObject;
            modelChildIndex = (short)childIndex;
        }

        public Transform ResolveChildLocatorTransformReference()
        {
            if (!rootObject) return null;
            if (modelChildIndex == -1) return rootObject.transform;
            ModelLocator modelLocator = rootObject.GetComponent<ModelLocator>();
            ChildLocator childLocator = modelLocator && modelLocator.modelTransform ? modelLocator.modelTransform.GetComponent<ChildLocator>() : null;
            return childLocator ? childLocator.FindChild(modelChildIndex) : null;
        }

        public EffectData Clone() => (EffectData)MemberwiseClone();
    }

    public class EffectComponent : MonoBehaviour
    {
        public EffectIndex effectIndex = EffectIndex.Invalid;
        public bool positionAtReferencedTransform;
        public bool parentToReferencedTransform;
        public bool applyScale;
        public string soundName;
        [System.NonSerialized]
        public EffectData effectData;

        private void Start()
        {
            if (effectData != null)
            {
                Transform referenced = effectData.ResolveChildLocatorTransformReference();
                if (referenced && positionAtReferencedTransform) transform.SetPositionAndRotation(referenced.position, referenced.rotation);
                if (referenced && parentToReferencedTransform) transform.SetParent(referenced, true);
                if (applyScale) transform.localScale = Vector3.one * effectData.scale;
            }
            if (!string.IsNullOrEmpty(soundName)) Util.PlaySound(soundName, gameObject);
        }
    }

    public class EffectDef
    {
        public EffectIndex index = EffectIndex.Invalid;
        public GameObject prefab;

        public EffectDef(GameObject effectPrefab)
        {
            prefab = effectPrefab;
        }
    }

    public class VFXAttributes : MonoBehaviour
    {
        public enum VFXPriority { Low, Medium, Always }

        public VFXPriority vfxPriority;
        public bool DoNotPool;
    }

    public static class EffectManager
    {
        /// <summary>
        /// This stub ignores transmit and spawns the effect only locally, whereas the game's
        /// EffectManager sends transmitted effects to clients over the network.
        /// </summary>
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            if (!effectPrefab || effectData == null) return;
            GameObject effect = Object.Instantiate(effectPrefab, effectData.origin, effectData.rotation);
            EffectComponent component = effect.GetComponent<EffectComponent>();
            if (component) component.effectData = effectData.Clone();
            StandIn.Report.Add("effect", HealthComponent.Name(effectPrefab));
        }

        public static void SimpleMuzzleFlash(GameObject effectPrefab, GameObject obj, string muzzleName, bool transmit)
        {
            ModelLocator modelLocator = obj ? obj.GetComponent<ModelLocator>() : null;
            ChildLocator childLocator = modelLocator && modelLocator.modelTransform ? modelLocator.modelTransform.GetComponent<ChildLocator>() : null;
            int childIndex = childLocator ? childLocator.FindChildIndex(muzzleName) : -1;
            Transform muzzle = childIndex >= 0 ? childLocator.FindChild(childIndex) : null;
            if (!muzzle) return;
            EffectData effectData = new EffectData { origin = muzzle.position };
            effectData.SetChildLocatorTransformReference(obj, childIndex);
            SpawnEffect(effectPrefab, effectData, transmit);
        }

        public static void SimpleImpactEffect(GameObject effectPrefab, Vector3 hitPos, Vector3 normal, bool transmit)
        {
            SpawnEffect(effectPrefab, new EffectData { origin = hitPos, rotation = normal == Vector3.zero ? Quaternion.identity : Quaternion.LookRotation(normal) }, transmit);
        }

        public static void SimpleSoundEffect(NetworkSoundEventIndex soundEventIndex, Vector3 position, bool transmit)
        {
            PointSoundManager.EmitSoundServer(soundEventIndex, position);
        }
    }

    public class DestroyOnTimer : MonoBehaviour
    {
        public float duration;
        private float age;

        private void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            if (age > duration) Destroy(gameObject);
        }
    }

    // An overlay material laid over a model for a while (placeholder: no rendering).
    public class TemporaryOverlayInstance
    {
        public GameObject gameObject;
        public Material originalMaterial;
        public float duration = 1f;
        public bool animateShaderAlpha;
        public CharacterModel assignedCharacterModel;
        public float stopwatch;

        public void AddToCharacterModel(CharacterModel characterModel) => assignedCharacterModel = characterModel;

        public void Destroy()
        {
            assignedCharacterModel = null;
            TemporaryOverlayManager.overlays.Remove(this);
        }
    }

    public static class TemporaryOverlayManager
    {
        internal static readonly List<TemporaryOverlayInstance> overlays = new List<TemporaryOverlayInstance>();
        private static Runner runner;

        public static TemporaryOverlayInstance AddOverlay(GameObject gameObject)
        {
            TemporaryOverlayInstance overlay = new TemporaryOverlayInstance { gameObject = gameObject };
            overlays.Add(overlay);
            if (!runner) runner = new GameObject("TemporaryOverlayManager").AddComponent<Runner>();
            return overlay;
        }

        // Ends an animated overlay after its duration, or any overlay whose object is gone.
        public class Runner : MonoBehaviour
        {
            private void Update()
            {
                foreach (TemporaryOverlayInstance overlay in overlays.ToArray())
                {
                    overlay.stopwatch += Time.deltaTime;
                    if (!overlay.gameObject || (overlay.animateShaderAlpha && overlay.stopwatch >= overlay.duration)) overlay.Destroy();
                }
            }
        }
    }
}
