using System;
using BepInEx.Configuration;
using EntityStates;
using RoR2;
using UnityEngine;

namespace NarutoSixPathsMod.Ogi
{
    // What one Ogi body is made of. Handed to OgiController.Register.
    public class OgiDefinition
    {
        public string bodyName;
        public float gaugeMax = 100f;
        /// <summary>
        /// Keep at or below gaugeMax; the gauge is clamped there, so a higher threshold is never
        /// reached.
        /// </summary>
        public float castThreshold = 50f;
        public float powerFloor = 25f;                     // the blast's power scales from here up to gaugeMax
        public BuffDef gaugeBuff;
        public ConfigEntry<KeyboardShortcut> key;          // null for a body without a cast key
        public string machineName = "Weapon";
        /// <summary>
        /// Called on every cast for a fresh state. Null disables casting.
        /// </summary>
        public Func<EntityState> castState;
        public InterruptPriority priority = InterruptPriority.PrioritySkill;
        // HUD
        public string nameToken;
        public string descriptionToken;
        public Sprite icon;
        public Color color = Color.white;
    }
}
