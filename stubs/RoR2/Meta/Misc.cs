// Stand-in for smaller parts of the game (the game can't be had here): legacy resource loading (through
// Addressables, so StandIn.Engine.AssetProvider answers with the base game's prefabs), the asset address
// constants of RoR2BepInExPack (and StandIn's answer for the base game's assets), hull sizes, elites, minion
// owners, team filters, teleporting, lobby mannequins, model panels and ragdolls.
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Object = UnityEngine.Object;

namespace StandIn
{
    internal static class BaseGameAssets
    {
        // Set when the RoR2 stand-in loads: paths and addresses of the base game's prefabs answer with them.
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Install() => Engine.AssetProvider = Provide;

        private static Object Provide(string key, Type type)
        {
            GameObject prefab = BaseGame.GetPrefab(key);
            if (!prefab) return null;
            if (type.IsAssignableFrom(typeof(GameObject))) return prefab;
            return typeof(Component).IsAssignableFrom(type) ? prefab.GetComponent(type) : null;
        }
    }
}

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace RoR2
{
    public static class LegacyResourcesAPI
    {
        public static T Load<T>(string path) where T : Object => Addressables.LoadAssetAsync<T>(path).WaitForCompletion();
    }

    public enum HullClassification
    {
        Human, Golem
    }

    public static class TeleportHelper
    {
        public static void TeleportBody(CharacterBody body, Vector3 targetFootPosition) =>
            TeleportGameObject(body.gameObject, targetFootPosition + (body.transform.position - body.footPosition));

        public static void TeleportGameObject(GameObject gameObject, Vector3 newPosition)
        {
            CharacterMotor motor = gameObject.GetComponent<CharacterMotor>();
            if (motor && motor.Motor) motor.Motor.SetPosition(newPosition);
            gameObject.transform.position = newPosition;
        }
    }

    /// <summary>
    /// Empty in this stub, unlike the game's EliteDef, which carries the elite's equipment,
    /// modifier token and stat boost coefficients.
    /// </summary>
    public class EliteDef : ScriptableObject
    {
    }

    public class MinionOwnership : MonoBehaviour
    {
        public CharacterMaster ownerMaster { get; private set; }

        public void SetOwner(CharacterMaster newOwnerMaster) => ownerMaster = newOwnerMaster;
    }

    public class TeamFilter : MonoBehaviour
    {
        [SerializeField] private TeamIndex teamIndexInternal = TeamIndex.None;

        public TeamIndex teamIndex { get => teamIndexInternal; set => teamIndexInternal = value; }
    }

    public class ModelPanelParameters : MonoBehaviour
    {
        public Transform focusPointTransform;
        public Transform cameraPositionTransform;
        public Quaternion modelRotation = Quaternion.identity;
        public float minDistance = 1f;
        public float maxDistance = 10f;
    }

    public class RagdollController : MonoBehaviour
    {
        public Transform[] bones = new Transform[0];
        public MonoBehaviour[] componentsToDisableOnRagdoll = new MonoBehaviour[0];
        public Animator animator;

        // The bones on the ragdoll layer leave the rig and fall as free bodies, pushed by the force.
        public void BeginRagdoll(Vector3 force)
        {
            if (!animator) animator = GetComponent<Animator>();
            if (animator) animator.enabled = false;
            foreach (Transform bone in bones)
            {
                if (!bone || bone.gameObject.layer != LayerIndex.ragdoll.intVal) continue;
                bone.SetParent(transform, true);
                Rigidbody rigidbody = bone.GetComponent<Rigidbody>();
                Collider collider = bone.GetComponent<Collider>();
                if (collider) collider.enabled = true;
                if (!rigidbody) continue;
                rigidbody.isKinematic = false;
                rigidbody.AddForce(force, ForceMode.VelocityChange);
            }
            foreach (MonoBehaviour component in componentsToDisableOnRagdoll)
                if (component) component.enabled = false;
        }
    }
}

namespace RoR2.SurvivorMannequins
{
    public class SurvivorMannequinSlotController : MonoBehaviour
    {
        public NetworkUser networkUser;
        private SurvivorDef survivorDef;
        private Transform mannequinInstanceTransform;

        // The lobby shows the survivor's display model on the slot, in the skin of its user's loadout.
        public SurvivorDef currentSurvivorDef
        {
            get => survivorDef;
            set
            {
                survivorDef = value;
                if (mannequinInstanceTransform) Destroy(mannequinInstanceTransform.gameObject);
                mannequinInstanceTransform = value && value.displayPrefab ? Instantiate(value.displayPrefab, transform.position, transform.rotation, transform).transform : null;
                ModelSkinController skins = mannequinInstanceTransform ? mannequinInstanceTransform.GetComponentInChildren<ModelSkinController>() : null;
                UserProfile profile = networkUser ? networkUser.localUser?.userProfile : null;
                if (skins && profile != null) skins.ApplySkin((int)profile.loadout.bodyLoadoutManager.GetSkinIndex(BodyCatalog.FindBodyIndex(value.bodyPrefab)));
            }
        }
    }
}

namespace RoR2.Navigation
{
    /// <summary>
    /// No members here, whereas the game's NodeGraph holds the nodes and links that monster pathing
    /// reads.
    /// </summary>
    public class NodeGraph : ScriptableObject
    {
    }
}

namespace RoR2.Networking
{
    /// <summary>
    /// A plain MonoBehaviour with no members in this stub, whereas the game's NetworkManagerSystem
    /// derives from UNet's NetworkManager and runs the host and client connections.
    /// </summary>
    public class NetworkManagerSystem : MonoBehaviour
    {
    }
}

namespace RoR2BepInExPack.GameAssetPathsBetter
{
    public static class RoR2_Base_Titan
    {
        public const string LaserTitan_prefab = "RoR2/Base/Titan/LaserTitan.prefab";
    }

    public static class RoR2_Base_Bandit2
    {
        public const string Bandit2ShivProjectile_prefab = "RoR2/Base/Bandit2/Bandit2ShivProjectile.prefab";
    }
}
