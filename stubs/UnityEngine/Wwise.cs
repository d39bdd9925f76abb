// Stand-in for the Wwise sound engine's Unity API (AkSoundEngine and friends; the real one can't be had
// here): no sound plays; posted events add "sound" Report entries ("at" the emitter's bus volume when one is set other
// than 1), and an event's end-of-event callback comes in the frame after it was posted, as for a sound of no length.
// Rewired is only named.
using System;
using System.Collections.Generic;
using UnityEngine;

public enum AKRESULT { AK_Success = 1, AK_Fail = 2, AK_BankAlreadyLoaded = 73 }

public enum AkCurveInterpolation { AkCurveInterpolation_Linear = 4 }

[Flags]
public enum AkCallbackType { AK_EndOfEvent = 1 }

public class AkCallbackInfo { }

public class AkEventCallbackInfo : AkCallbackInfo
{
    public uint playingID { get; internal set; }
    public uint eventID { get; internal set; }
    public ulong gameObjID { get; internal set; }
}

public static class AkCallbackManager
{
    public delegate void EventCallback(object in_cookie, AkCallbackType in_type, AkCallbackInfo in_info);
}

public class AkGameObj : MonoBehaviour { }

public static class AkSoundEngine
{
    public const uint AK_INVALID_PLAYING_ID = 0;
    static uint nextPlaying;
    static readonly HashSet<uint> banks = new HashSet<uint>();
    static readonly List<(AkCallbackManager.EventCallback callback, object cookie, AkEventCallbackInfo info, int frame)> pending =
        new List<(AkCallbackManager.EventCallback, object, AkEventCallbackInfo, int)>();

    public static bool IsInitialized() => true;
    public static ulong GetAkGameObjectID(GameObject gameObject) => gameObject ? (ulong)(uint)gameObject.GetInstanceID() : ulong.MaxValue;

    public static uint PostEvent(string in_pszEventName, GameObject in_gameObjectID) => PostEvent(in_pszEventName, in_gameObjectID, 0, null, null);
    public static uint PostEvent(string in_pszEventName, GameObject in_gameObjectID, uint in_uFlags, AkCallbackManager.EventCallback in_pfnCallback, object in_pCookie) =>
        Post(in_pszEventName, GetIDFromString(in_pszEventName), in_gameObjectID, in_uFlags, in_pfnCallback, in_pCookie);

    static uint Post(string name, uint eventId, GameObject go, uint flags, AkCallbackManager.EventCallback callback, object cookie)
    {
        if (string.IsNullOrEmpty(name) || eventId == 0) return AK_INVALID_PLAYING_ID;
        StandIn.Report.Add("sound", busVolumes.TryGetValue(GetAkGameObjectID(go), out float volume) && volume != 1f ? $"{name} at {volume:0.##}" : name);
        uint playing = ++nextPlaying;
        if (callback != null && (flags & (uint)AkCallbackType.AK_EndOfEvent) != 0)
            pending.Add((callback, cookie, new AkEventCallbackInfo { playingID = playing, eventID = eventId, gameObjID = GetAkGameObjectID(go) }, Time.frameCount));
        return playing;
    }

    // Wwise's event ids: FNV-1 32-bit hash of the lower-case name.
    public static uint GetIDFromString(string in_pszString)
    {
        uint hash = 2166136261;
        foreach (byte b in System.Text.Encoding.UTF8.GetBytes((in_pszString ?? "").ToLowerInvariant())) hash = (hash * 16777619) ^ b;
        return hash;
    }

    public static void StopPlayingID(uint in_playingID, int in_uTransitionDuration, AkCurveInterpolation in_eFadeCurve) { }
    static readonly Dictionary<ulong, float> busVolumes = new Dictionary<ulong, float>();
    public static AKRESULT SetGameObjectOutputBusVolume(ulong in_emitterID, ulong in_listenerID, float in_fControlValue)
    {
        busVolumes[in_emitterID] = in_fControlValue;
        return AKRESULT.AK_Success;
    }

    // Any bytes load; the same bytes again report the bank as already loaded.
    public static AKRESULT LoadBankMemoryCopy(IntPtr in_pInMemoryBankPtr, uint in_uInMemoryBankSize, out uint out_bankID)
    {
        var bytes = new byte[in_uInMemoryBankSize];
        if (in_uInMemoryBankSize > 0) System.Runtime.InteropServices.Marshal.Copy(in_pInMemoryBankPtr, bytes, 0, bytes.Length);
        uint hash = 2166136261;
        foreach (byte b in bytes) hash = (hash * 16777619) ^ b;
        out_bankID = hash;
        return banks.Add(hash) ? AKRESULT.AK_Success : AKRESULT.AK_BankAlreadyLoaded;
    }

    internal static void DeliverCallbacks()
    {
        foreach (var p in pending.ToArray())
        {
            if (p.frame >= Time.frameCount) continue;
            pending.Remove(p);
            try { p.callback(p.cookie, AkCallbackType.AK_EndOfEvent, p.info); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }

    internal static void Reset() => pending.Clear();
}

namespace Rewired
{
    // Holds what the host sets: a player's joysticks and their buttons' states.
    public class Player
    {
        public sealed class ControllerHelper
        {
            public IList<Joystick> Joysticks { get; } = new List<Joystick>();
        }
        public ControllerHelper controllers { get; } = new ControllerHelper();
    }

    public abstract class Controller
    {
        public sealed class Button
        {
            public string name;
            public bool justPressed;
        }
        public IList<Button> Buttons { get; } = new List<Button>();
    }

    public sealed class Joystick : Controller { }
}

namespace Rewired.UI.ControlMapper
{
    public sealed class ControlMapper : MonoBehaviour { }
}
