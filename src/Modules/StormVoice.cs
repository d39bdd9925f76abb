using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx.Configuration;
using RoR2;

namespace NarutoSixPathsMod.Modules
{
    /// <summary>
    /// Config entries are null until Init runs; the banks named there are loaded together, and a
    /// success or a failure is kept for good.
    /// </summary>
    public static class StormVoice
    {
        public static ConfigEntry<bool> enabled;
        public static ConfigEntry<float> volume;
        public static ConfigEntry<bool> effects;
        static string[] resourceNames;
        static bool loaded, failed;

        public static void Init(params string[] resources)
        {
            resourceNames = resources;
            enabled = Config.BindAndOptions("Voice", "Storm voice lines", true,
                "His English voice lines from Naruto Storm 4");
            volume = Config.BindAndOptionsSlider("Voice", "Voice volume", 100f,
                "His voice lines' volume, in % of the game's sound effects volume",
                0f, 100f);
            effects = Config.BindAndOptions("Voice", "Storm sound effects", true,
                "His blows' and jutsus' sound effects from Naruto Storm 4 (off: borrowed from the game's own sounds). Needs a restart");
            // The result is ignored here: if Wwise is not ready yet, Say retries the load on first
            // use.
            RoR2Application.onLoad += () => Load();
        }

        // The effect a move is given: a random one of its Storm 4 variants when Storm sound
        // effects are on, the game's own sound when kept off
        public static string Sfx(string[] storm, string game)
        {
            // && binds tighter than ||, so before Init the Storm variants are used; a null or
            // empty list falls back to the game's sound.
            if (effects != null && !effects.Value || storm == null || storm.Length == 0)
            {
                return game;
            }
            // every variant knows the others, even before any of them has been drawn
            if (!variantsOf.ContainsKey(storm[0]))
            {
                foreach (string one in storm)
                {
                    variantsOf[one] = storm;
                }
            }
            return storm[UnityEngine.Random.Range(0, storm.Length)];
        }

        // The duration tables are keyed by one slot, whichever variant the effect drew
        public static string[] VariantsOf(string sound) =>
            sound != null && variantsOf.TryGetValue(sound, out string[] variants) ? variants : new[] { sound };
        static readonly System.Collections.Generic.Dictionary<string, string[]> variantsOf =
            new System.Collections.Generic.Dictionary<string, string[]>();

        // Done when the game has loaded, or at the first use if the sound engine
        // was not ready yet; a failed load is not retried
        public static bool Load()
        {
            if (loaded || failed)
            {
                return loaded;
            }
            // Not marked failed, so the next call tries again once the sound engine is up.
            if (!AkSoundEngine.IsInitialized())
            {
                return false;
            }
            // &= still calls LoadBank for every bank after a failure, and one failed bank marks
            // the whole load failed.
            loaded = true;
            foreach (string one in resourceNames)
            {
                loaded &= LoadBank(one);
            }
            failed = !loaded;
            return loaded;
        }

        static bool LoadBank(string resourceName)
        {
            Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
            if (stream == null)
            {
                Log.Error("[StormVoice] no " + resourceName + " in the dll");
                return false;
            }
            byte[] bank;
            using (stream)
            {
                bank = new byte[stream.Length];
                // Read may return fewer bytes than asked, so this loops until the buffer is full
                // or the stream ends.
                for (int filled = 0; filled < bank.Length;)
                {
                    int got = stream.Read(bank, filled, bank.Length - filled);
                    if (got <= 0)
                    {
                        break;
                    }
                    filled += got;
                }
            }
            // The engine keeps its own copy of the bank, so the unmanaged buffer is freed as soon
            // as the call returns.
            IntPtr memory = Marshal.AllocHGlobal(bank.Length);
            try
            {
                Marshal.Copy(bank, 0, memory, bank.Length);
                AKRESULT result = AkSoundEngine.LoadBankMemoryCopy(memory, (uint)bank.Length, out uint bankId);
                // KB is integer division: a 1,500-byte bank logs as 1 KB.
                Log.Info($"[StormVoice] {resourceName} ({bank.Length / 1024} KB) loaded into Wwise: {result}, bank {bankId}");
                // An already loaded bank counts as success, so it does not mark the load failed.
                return result == AKRESULT.AK_Success || result == AKRESULT.AK_BankAlreadyLoaded;
            }
            finally
            {
                Marshal.FreeHGlobal(memory);
            }
        }

        // A line on a random one of the body's candidates; chance < 1 keeps them rare.
        // Important lines break off whatever the hero is already saying
        public static void Say(UnityEngine.GameObject body, string[] lines, float chance = 1f, bool important = false)
        {
            if (body == null || lines == null || lines.Length == 0 || enabled == null || !enabled.Value)
            {
                return;
            }
            // A chance of 0.3 speaks on about 30% of calls; 1 or more never rolls.
            if (chance < 1f && UnityEngine.Random.value > chance)
            {
                return;
            }
            if (!Load())
            {
                return;
            }
            VoiceBox.Get(body).Say(lines[UnityEngine.Random.Range(0, lines.Length)], important);
        }

        // The lines of one key are said in turn rather than at random, so none comes back before
        // the others have been heard
        public static void SayInTurn(UnityEngine.GameObject body, string[] lines, string key, bool important = false)
        {
            if (body == null || lines == null || lines.Length == 0 || enabled == null || !enabled.Value || !Load())
            {
                return;
            }
            turns.TryGetValue(key, out int turn);
            turns[key] = turn + 1;
            VoiceBox.Get(body).Say(lines[turn % lines.Length], important);
        }
        static readonly System.Collections.Generic.Dictionary<string, int> turns =
            new System.Collections.Generic.Dictionary<string, int>();
    }

    // A child object for the hero's voice: its own Wwise emitter, so only one line
    // plays at a time, and Hush can cut one off
    public class VoiceBox : UnityEngine.MonoBehaviour
    {
        const string childName = "StormVoice";
        const float quietGap = 0.6f;
        uint playing;
        /// <summary>
        /// Starts far in the past, so the first line is never held back by the quiet gap.
        /// </summary>
        float quietSince = -99f;

        public static VoiceBox Get(UnityEngine.GameObject body)
        {
            UnityEngine.Transform existing = body.transform.Find(childName);
            if (existing)
            {
                return existing.GetComponent<VoiceBox>();
            }
            UnityEngine.GameObject child = new(childName);
            child.transform.SetParent(body.transform, false);
            child.transform.localPosition = UnityEngine.Vector3.up * 1.5f;
            return child.AddComponent<VoiceBox>();
        }

        // A weaker line stays silent while another plays and for a moment after it; the
        // important lines always break through
        public void Say(string line, bool important)
        {
            bool talking = playing != 0;
            if (!important && (talking || UnityEngine.Time.time - quietSince < quietGap))
            {
                return;
            }
            if (talking)
            {
                AkSoundEngine.StopPlayingID(playing, 80, AkCurveInterpolation.AkCurveInterpolation_Linear);
            }
            // Set before each line, so a changed setting applies to the next one; 50 gives 0.5.
            QuietSound.SetVolume(gameObject, UnityEngine.Mathf.Clamp01(StormVoice.volume.Value / 100f));
            playing = AkSoundEngine.PostEvent(line, gameObject, (uint)AkCallbackType.AK_EndOfEvent, Ended, null);
            if (playing == AkSoundEngine.AK_INVALID_PLAYING_ID)
            {
                // the line could not be posted: the quiet gap still starts now
                quietSince = UnityEngine.Time.time;
            }
        }

        public static void Hush(UnityEngine.GameObject body)
        {
            UnityEngine.Transform transform = body ? body.transform.Find(childName) : null;
            VoiceBox box = transform && transform.TryGetComponent(out VoiceBox found) ? found : null;
            if (!box || box.playing == 0)
            {
                return;
            }
            AkSoundEngine.StopPlayingID(box.playing, 80, AkCurveInterpolation.AkCurveInterpolation_Linear);
            // This does not restart the quiet gap, and the stopped line's end callback no longer
            // matches, so it is ignored.
            box.playing = 0;
        }

        void Ended(object cookie, AkCallbackType type, AkCallbackInfo info)
        {
            // a stale callback from a line that already stopped must not clear its
            // successor, nor wake a destroyed hero
            if (!this || !(info is AkEventCallbackInfo ending) || ending.playingID != playing)
            {
                return;
            }
            playing = 0;
            quietSince = UnityEngine.Time.time;
        }
    }
}
