/*
 * Runs Naruto's Wind and Fire combo off the combo's timed cues, checked each fixed step. The throw
 * forms a shuriken in his left palm, and the release swaps it for a thrown prefab that flies to
 * the vortex point. The vortex, ignition and burst cues then fire effects and damage there. Wind
 * and fire damage come as evenly spaced ticks counted in windDone and fireDone, so a slow frame
 * catches up on ticks instead of dropping them. The held field links the throw, the release and
 * the exit, which removes a shuriken that was never thrown.
 */
using KizunaMod;
using RoR2;
using UnityEngine;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Bonds {
  // Wind and Fire, taken by Naruto: he forms a shuriken in his palm and throws it into a vortex
  // above the mark; the vortex ticks wind damage until it ignites, then fire damage until the
  // burst ends the combo.
  public class WindAndFireNaruto : SixPathsKizunaPart {
    private GameObject held;
    private bool released;
    private int windDone;
    private int fireDone;
    private bool rekindled;

    /// <summary>
    /// Recomputed on every read from the current target, so the vortex follows the mark.
    /// </summary>
    private Vector3 Heart => target + Vector3.up * combo["vortexHeight"];

    public override void OnEnter() {
      base.OnEnter();
      if (combo == null) return;
      // a side step from the mark, on the ground
      Arrive(Frame(-combo["standSide"], -combo["standDistance"], 0f));
    }

    public override void FixedUpdate() {
      base.FixedUpdate();
      if (combo == null) return;
      Hold();
      Face(forward);

      if (Passed("throw")) Wind();
      if (Passed("release")) Release();
      if (Passed("vortex")) Vortex();

      // the wind ticks from the vortex to the ignition, then the fire until the burst
      var windTicks = Mathf.Max(1, Mathf.RoundToInt(combo["windTicks"]));
      // Each tick sits mid-slot: with vortex 1.0, ignite 2.0 and 4 ticks, the step is 0.25 and
      // hits land at 1.125, 1.375, 1.625 and 1.875. The Max(1) keeps a zero count from dividing by
      // zero.
      var windStep = (combo["ignite"] - combo["vortex"]) / windTicks;
      while (windDone < windTicks && fixedAge >= combo["vortex"] + windStep * (windDone + 0.5f)) { windDone++; Strike(Heart, combo["vortexRadius"], combo["windDamage"], force: -600f, proc: 0.5f); }
      // A second grind flare 0.2 s after ignition marks the switch from wind to fire.
      if (!rekindled && fixedAge >= combo["ignite"] + 0.2f) { rekindled = true; Spawn(NarutoAssets.shurikenGrindEffect, Heart, combo["vortexRadius"]); }
      var fireTicks = Mathf.Max(1, Mathf.RoundToInt(combo["fireTicks"]));
      var fireStep = (combo["burst"] - combo["ignite"]) / fireTicks;
      while (fireDone < fireTicks && fixedAge >= combo["ignite"] + fireStep * (fireDone + 0.5f)) { fireDone++; Strike(Heart, combo["vortexRadius"], combo["fireDamage"], force: -600f, proc: 0.5f); }

      if (Passed("burst")) Burst();
    }

    private void Wind() {
      var rate = (combo["release"] - combo["throw"]) / 0.3f;
      PlayCrossfade("Gesture, Override", "Throw", "ThrowBomb.playbackRate", rate * 1.6f, 0.05f);
      var palm = FindModelChild("PalmL");
      if (palm && NarutoAssets.shurikenHandPrefab) {
        held = Object.Instantiate(NarutoAssets.shurikenHandPrefab, palm);
        held.transform.localPosition = Vector3.zero;
        held.transform.rotation = Quaternion.identity;
      }
      Util.PlaySound(NarutoSounds.rasenganForm, gameObject);
      Modules.StormVoice.Say(gameObject, NarutoVoiceLines.Throw);
    }

    private void Release() {
      released = true;
      Vector3 from;
      if (held) { from = held.transform.position; Destroy(held); }
      else from = characterBody.corePosition + Vector3.up;
      var shuriken = NarutoAssets.LoadPrefab("NarutoSixPathsShuriken");
      // The flight lasts from the release cue to the vortex cue, so the shuriken reaches the heart
      // as the vortex opens.
      if (shuriken) Components.StraightFlight.Begin(Object.Instantiate(shuriken, from, Quaternion.identity), Heart, combo["vortex"] - combo["release"]);
      Util.PlaySound(NarutoSounds.shurikenThrow, gameObject);
    }

    private void Vortex() {
      Spawn(NarutoAssets.shurikenGrindEffect, Heart, combo["vortexRadius"]);
      Util.PlaySound(NarutoSounds.shurikenGrind, gameObject);
      Shake(target, 1.5f, combo["ignite"] - combo["vortex"], combo.radius * 3f);
    }

    private void Burst() {
      FinalStrike(2500f);
      Spawn(NarutoAssets.shurikenBlastEffect, Heart, combo.radius * 0.8f);
      Shake(target, 5f, 0.6f, combo.radius * 4f);
    }

    public override void OnExit() {
      // Release has already destroyed the held shuriken, so this only covers a Bond left before
      // the release.
      if (held && !released) Destroy(held);
      base.OnExit();
    }
  }
}
