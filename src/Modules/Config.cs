using BepInEx.Configuration;
using RoR2;
using UnityEngine;

namespace NarutoSixPathsMod.Modules
{
    /// <summary>
    /// Settings bound in the plug-in's BepInEx config, and the key and d-pad reads for its casts.
    /// </summary>
    public static class Config
    {
        public static ConfigEntry<T> BindAndOptions<T>(string section, string name, T defaultValue, string description = "")
        {
            return NarutoSixPathsPlugin.instance.Config.Bind(section, name, defaultValue, description);
        }

        public static ConfigEntry<float> BindAndOptionsSlider(string section, string name, float defaultValue, string description, float min = 0f, float max = 20f)
        {
            return NarutoSixPathsPlugin.instance.Config.Bind(section, name, defaultValue,
                new ConfigDescription(description, new AcceptableValueRange<float>(min, max)));
        }

        /// <summary>
        /// True on the frame the main key goes down with every modifier held. Other keys held at
        /// the same time (moving, say) don't stop it.
        /// </summary>
        public static bool GetKeyPressed(KeyboardShortcut shortcut)
        {
            foreach (KeyCode modifier in shortcut.Modifiers)
            {
                if (!Input.GetKey(modifier)) return false;
            }
            return Input.GetKeyDown(shortcut.MainKey);
        }

        // The pad's stand-in for a key: d-pad up for the Ōgi, d-pad down for the form (second).
        private static string PadButton(bool second) => second ? "D-Pad Down" : "D-Pad Up";

        /// <summary>
        /// True on the frame the user's pad presses its d-pad button.
        /// </summary>
        public static bool DPadPressed(LocalUser user, bool second = false)
        {
            Rewired.Player player = user != null ? user.inputPlayer : null;
            if (player == null) return false;
            string button = PadButton(second);
            foreach (Rewired.Joystick joystick in player.controllers.Joysticks)
            {
                foreach (Rewired.Controller.Button element in joystick.Buttons)
                {
                    if (element.justPressed && element.name == button) return true;
                }
            }
            return false;
        }

        public static string KeyLabel(string key, bool second = false) => key + " / " + PadButton(second);
    }
}
