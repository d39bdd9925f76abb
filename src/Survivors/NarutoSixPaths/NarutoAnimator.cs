/*
 * Holds the animator layer and playback-rate parameter names used by the survivor's states. It
 * also provides a guard that swaps a requested state for a fallback when the animator can't play
 * it, and a table of clip durations looked up by clip name.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths
{
    public static class NarutoAnimator
    {
        public const string FullBody = "FullBody, Override";
        public const string Rate = "Roll.playbackRate";
        public const string Gesture = "Gesture, Override";
        public const string GestureRate = "ThrowBomb.playbackRate";
        public const string FaceLayer = "Face, Override";

        /// <summary>
        /// Returns stateName unchanged when there is no animator at all. It returns
        /// fallbackStateName when the layer is missing (GetLayerIndex gives -1) or when the layer
        /// exists but has no state of that name.
        /// </summary>
        public static string Resolve(Animator animator, string layerName, string stateName, string fallbackStateName)
        {
            if (!animator)
            {
                return stateName;
            }

            int layerIndex = animator.GetLayerIndex(layerName);
            if (layerIndex < 0)
            {
                return fallbackStateName;
            }

            // HasState takes a hash of the state's name, hence StringToHash.
            if (!animator.HasState(layerIndex, Animator.StringToHash(stateName)))
            {
                return fallbackStateName;
            }

            return stateName;
        }

        static readonly Dictionary<string, float> clipLengths = new Dictionary<string, float>
        {
            { "Staff1", 1.0666667f },
            { "Staff2", 0.6f },
            { "Staff3", 0.8f },
            { "ArmPunch", 1f },
            { "ArmFinisher", 1.3333334f },
            { "AirStaff1", 0.6f },
            { "AirStaff2", 0.8666667f },
            { "AirStaff3", 0.53333336f },
            { "DiveStart", 0.33333334f },
            { "DiveFall", 1.3333334f },
            { "DiveLand", 0.7f },
            { "Throw", 0.8333333f },
            { "ThrowBody", 0.6666667f },
            { "DashStart", 0.33333334f },
            { "DashFly", 1.3333334f },
            { "Bijuudama", 1.3333334f },
            { "OgiCast", 1.5666667f },
            { "Arrive", 0.6f },
            { "Awaken", 0.23333333f },
            { "Land", 0.46666667f },
        };

        /// <summary>
        /// Any clip name not in the table, including a misspelled one, yields 1 rather than an
        /// error.
        /// </summary>
        public static float ClipLength(string clip)
        {
            return clipLengths.TryGetValue(clip, out float length) ? length : 1f;
        }
    }
}
