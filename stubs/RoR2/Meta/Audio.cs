// Stand-in for the game's sound events, RoR2.Audio and RoR2.WwiseUtils (the game can't be had here): networked sound events are
// catalogued defs; emitting one posts its event name (recorded as a "sound" entry, there is no sound).
using UnityEngine;

namespace RoR2
{
    public class NetworkSoundEventDef : ScriptableObject
    {
        public string eventName;
        public Audio.NetworkSoundEventIndex index { get; set; } = Audio.NetworkSoundEventIndex.Invalid;
    }
}

namespace RoR2.Audio
{
    public enum NetworkSoundEventIndex
    {
        Invalid = -1
    }

    public static class PointSoundManager
    {
        public static void EmitSoundServer(NetworkSoundEventIndex networkSoundEventIndex, Vector3 position) =>
            EmitSoundLocal(NetworkSoundEventCatalog.GetEventNameFromNetworkSoundEventIndex(networkSoundEventIndex), position);

        public static void EmitSoundLocal(string soundEventName, Vector3 position)
        {
            if (!string.IsNullOrEmpty(soundEventName)) StandIn.Report.Add("sound", $"{soundEventName} at {position}");
        }
    }
}

namespace RoR2.WwiseUtils
{
    public class SoundbankLoader : MonoBehaviour
    {
        public string[] soundbankStrings = new string[0];
    }
}
