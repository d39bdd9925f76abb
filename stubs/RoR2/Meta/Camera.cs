// Stand-in for the game's camera types (the game can't be had here): the camera rig follows its target (or
// an override provider) each frame into currentCameraState; target params hold the body's camera data and the
// overrides asked of it, the highest priority one winning; shake emitters are placeholders that expire.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using HG.BlendableTypes;
using UnityEngine;

namespace RoR2
{
    [Serializable]
    public struct CameraState
    {
        public Vector3 position;
        public Quaternion rotation;
        public float fov;
    }

    public interface ICameraStateProvider
    {
        void GetCameraState(CameraRigController cameraRigController, ref CameraState cameraState);
        bool IsUserLookAllowed(CameraRigController cameraRigController);
        bool IsUserControlAllowed(CameraRigController cameraRigController);
        bool IsHudAllowed(CameraRigController cameraRigController);
    }

    [Serializable]
    public struct CharacterCameraParamsData
    {
        public BlendableFloat minPitch;
        public BlendableFloat maxPitch;
        public BlendableFloat wallCushion;
        public BlendableFloat pivotVerticalOffset;
        public BlendableVector3 idealLocalCameraPos;
        public BlendableFloat fov;
    }

    public class CharacterCameraParams : ScriptableObject
    {
        public CharacterCameraParamsData data = new CharacterCameraParamsData
        {
            minPitch = -70f, maxPitch = 70f, wallCushion = 0.1f, pivotVerticalOffset = 1.6f, idealLocalCameraPos = new Vector3(0f, 0f, -12f), fov = 60f
        };
    }

    public class CameraTargetParams : MonoBehaviour
    {
        public struct CameraParamsOverrideRequest
        {
            public CharacterCameraParamsData cameraParamsData;
            public float priority;
        }

        public struct CameraParamsOverrideHandle
        {
            public object target;
        }

        private class Override
        {
            public CameraParamsOverrideRequest request;
        }

        public CharacterCameraParams cameraParams;
        private readonly List<Override> overrides = new List<Override>();

        public CharacterCameraParamsData currentCameraParamsData
        {
            get
            {
                Override best = null;
                foreach (Override o in overrides) if (best == null || o.request.priority >= best.request.priority) best = o;
                return best != null ? best.request.cameraParamsData : cameraParams ? cameraParams.data : default;
            }
        }

        /// <summary>
        /// In this stub the override applies at once and transitionDuration is ignored, while the
        /// game's CameraTargetParams blends toward the new parameters over that time.
        /// </summary>
        public CameraParamsOverrideHandle AddParamsOverride(CameraParamsOverrideRequest request, float transitionDuration = 0.2f)
        {
            Override o = new Override { request = request };
            overrides.Add(o);
            return new CameraParamsOverrideHandle { target = o };
        }

        public CameraParamsOverrideHandle RemoveParamsOverride(CameraParamsOverrideHandle handle, float transitionDuration = 0.2f)
        {
            overrides.Remove(handle.target as Override);
            return default;
        }
    }

    public class CameraRigController : MonoBehaviour
    {
        private static readonly List<CameraRigController> instancesList = new List<CameraRigController>();

        public static readonly ReadOnlyCollection<CameraRigController> readOnlyInstancesList = instancesList.AsReadOnly();

        public Camera sceneCam;
        public GameObject target;
        public NetworkUser viewer;
        public bool enableFading = true;
        public CameraState currentCameraState;
        private CameraState lerpCameraState;
        private ICameraStateProvider overrideCam;

        public bool hasOverride => overrideCam != null && !(overrideCam is UnityEngine.Object o && !o);

        private void OnEnable() => instancesList.Add(this);

        private void OnDisable() => instancesList.Remove(this);

        /// <summary>
        /// In this stub lerpDuration is ignored, so the view jumps straight to the new provider;
        /// the game's rig blends into it over that duration.
        /// </summary>
        public void SetOverrideCam(ICameraStateProvider newOverrideCam, float lerpDuration = 1f)
        {
            lerpCameraState = currentCameraState;
            overrideCam = newOverrideCam;
        }

        public bool IsOverrideCam(ICameraStateProvider testOverrideCam) => overrideCam == testOverrideCam;

        // Behind and above the target as its camera params ask, or where the override provider puts it.
        private void LateUpdate()
        {
            if (hasOverride) overrideCam.GetCameraState(this, ref currentCameraState);
            else if (target && target.GetComponent<CameraTargetParams>())
            {
                // Unlike the game's rig, which turns with the player's look input, this one reads
                // no input and leaves minPitch, maxPitch and wallCushion unused. The camera sits
                // at idealLocalCameraPos in the target's own rotation.
                CharacterCameraParamsData data = target.GetComponent<CameraTargetParams>().currentCameraParamsData;
                Quaternion rotation = target.transform.rotation;
                Vector3 pivot = target.transform.position + Vector3.up * data.pivotVerticalOffset.value;
                currentCameraState = new CameraState { position = pivot + rotation * data.idealLocalCameraPos.value, rotation = rotation, fov = data.fov.value };
            }
            if (sceneCam) sceneCam.transform.SetPositionAndRotation(currentCameraState.position, currentCameraState.rotation);
        }
    }

    [Serializable]
    public struct Wave
    {
        public float amplitude;
        public float frequency;
        public float cycleOffset;
    }

    public class ShakeEmitter : MonoBehaviour
    {
        public Wave wave;
        public float duration;
        public float radius;
        public bool amplitudeTimeDecay = true;
        private float age;

        public static ShakeEmitter CreateSimpleShakeEmitter(Vector3 position, Wave wave, float duration, float radius, bool amplitudeTimeDecay)
        {
            GameObject go = new GameObject("ShakeEmitter");
            go.transform.position = position;
            ShakeEmitter emitter = go.AddComponent<ShakeEmitter>();
            emitter.wave = wave;
            emitter.duration = duration;
            emitter.radius = radius;
            emitter.amplitudeTimeDecay = amplitudeTimeDecay;
            return emitter;
        }

        /// <summary>
        /// This stub only ages and destroys itself and moves no camera, whereas the game's
        /// ShakeEmitter shakes cameras within its radius.
        /// </summary>
        private void Update()
        {
            age += Time.deltaTime;
            if (age >= duration) Destroy(gameObject);
        }
    }
}
