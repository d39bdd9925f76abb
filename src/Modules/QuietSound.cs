/*
 * Plays sounds at reduced volume by routing them through child emitter objects whose Wwise output
 * bus volume is scaled. Play uses Emitter to find or create one emitter per rounded volume under
 * the source. A new emitter gets its volume set once through SetVolume, and the sound is then
 * played on it. QuietEffectSound applies the same volume scaling to its own object each time it is
 * enabled. It also throttles repeats of a sound name across all its instances through one shared
 * last-played table.
 */
using System.Collections.Generic;
using EntityStates;
using RoR2;
using UnityEngine;

namespace NarutoSixPathsMod.Modules
{
    public static class QuietSound
    {
        static bool reportedSuccess;
        static int reportedFailures;

        public static uint Play(string soundString, GameObject source, float volume, float attackSpeed = 1f)
        {
            // Returns 0 without playing when there is no sound name or the source is missing or
            // destroyed.
            if (string.IsNullOrEmpty(soundString) || !source) return 0;

            return Util.PlayAttackSpeedSound(soundString, Emitter(source, volume), attackSpeed);
        }

        public static void SetVolume(GameObject gameObject, float volume)
        {
            if (!gameObject.GetComponent<AkGameObj>()) gameObject.AddComponent<AkGameObj>();

            AKRESULT result = AkSoundEngine.SetGameObjectOutputBusVolume(AkSoundEngine.GetAkGameObjectID(gameObject), ulong.MaxValue, volume);
            // Logs only the first success and at most five failures, so repeated calls don't flood
            // the log; both counters are shared by every caller.
            if (result == AKRESULT.AK_Success ? !reportedSuccess : reportedFailures < 5)
            {
                if (result == AKRESULT.AK_Success) reportedSuccess = true;
                else reportedFailures++;

                Log.Info($"[QuietSound] {gameObject.name} set to {volume:0.00} of the game's volume: {result}");
            }
        }

        static GameObject Emitter(GameObject source, float volume)
        {
            // Emitters are keyed by volume in hundredths, e.g. 0.333 gives "QuietSound33", so
            // volumes that round alike reuse one emitter and its already-set volume.
            string name = "QuietSound" + Mathf.RoundToInt(volume * 100);
            Transform existing = source.transform.Find(name);
            if (existing) return existing.gameObject;

            GameObject emitter = new GameObject(name);
            emitter.transform.SetParent(source.transform, false);
            SetVolume(emitter, volume);
            return emitter;
        }
    }

    public class QuietEffectSound : MonoBehaviour
    {
        public string soundName;
        public float volume = 1f;
        public float minInterval = 0.1f;

        static readonly Dictionary<string, float> lastPlayed = new Dictionary<string, float>();

        void OnEnable()
        {
            if (string.IsNullOrEmpty(soundName)) return;

            float now = Time.unscaledTime;
            // Skips a name that was played less than minInterval ago; a stored time later than now
            // does not block playback.
            if (lastPlayed.TryGetValue(soundName, out float last) && now - last < minInterval && now >= last) return;
            lastPlayed[soundName] = now;

            QuietSound.SetVolume(gameObject, volume);
            Util.PlaySound(soundName, gameObject);
        }
    }
}
