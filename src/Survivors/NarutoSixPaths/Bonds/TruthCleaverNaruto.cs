using KizunaMod;
using RoR2;
using UnityEngine;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Bonds {
  // Truth Cleaver, taken by Naruto: he floats beside the target and sends his orbs out; each one
  // strikes the mark on its own cue, then they swing up to their places, burst dark and go out,
  // and the impact ends the combo.
  public class TruthCleaverNaruto : SixPathsKizunaPart {
    private const float orbSize = 3.2f;
    private const float lift = 1.2f;

    // where each of his nine started from - captured once the set is out
    private readonly Vector3[] leftFrom = new Vector3[9];
    private readonly bool[] hit = new bool[9];
    private bool taken;
    private bool forged;

    public override void OnEnter() {
      base.OnEnter();
      if (combo == null) return;
      Arrive(Frame(combo["narutoSide"], -combo["standDistance"], 0f), lift);
    }

    public override void FixedUpdate() {
      base.FixedUpdate();
      if (combo == null) return;
      Hover();
      Face(target - characterBody.footPosition);

      if (Passed("orbs")) Take();
      for (var i = 0; taken && i < orbs.Length; i++) {
        // Damage runs on fixedAge, while Update moves the orbs on age. The hit flag keeps it to
        // one strike per orb, even when several cues pass in one tick.
        if (hit[i] || fixedAge < KizunaCombos.TruthOrbHit(combo, i)) continue;
        hit[i] = true;
        Through(i);
      }
      if (Passed("forge")) Forge();
      if (Passed("impact")) Impact();
    }

    private void Take() {
      taken = true;
      TakeOrbs(orbSize);
      // each orb starts where it was taken - the core where none was
      for (var i = 0; i < orbs.Length; i++) leftFrom[i] = orbs[i] ? orbs[i].transform.position : characterBody.corePosition;
      PlayCrossfade("Gesture, Override", "OgiCast", "ThrowBomb.playbackRate", 0.7f, 0.08f);
      Modules.StormVoice.Say(gameObject, NarutoVoiceLines.Ogi);
    }

    // one orb into the mark - a spark where it lands, not every one loudly
    private void Through(int i) {
      Spawn(NarutoAssets.orbBurstEffect, target + Vector3.up, combo["orbRadius"] * 0.5f);
      // Only orbs 0, 3 and 6 play the hit sound.
      if (i % 3 == 0) Util.PlaySound(NarutoSounds.orbHit, gameObject);
      Strike(target + Vector3.up, combo["orbRadius"], combo["orbDamage"], proc: 0.4f);
    }

    // the orbs burst dark where they hang and go out
    private void Forge() {
      forged = true;
      for (var i = 0; i < orbs.Length; i++) {
        if (!orbs[i]) continue;
        Spawn(NarutoAssets.giantBurstDarkEffect, orbs[i].transform.position, 1.6f);
        // The orbs are only hidden here. ReturnOrbs at the impact destroys them.
        orbs[i].SetActive(false);
      }
      Util.PlaySound(NarutoSounds.ogiCast, gameObject);
      PlayCrossfade("Gesture, Override", "AshuraPose", "ThrowBomb.playbackRate",
        combo["impact"] - combo["forge"], 0.1f);
    }

    private void Impact() {
      ReturnOrbs();
      FinalStrike(1800f);
      Spawn(NarutoAssets.giantBurstDarkEffect, target + Vector3.up, combo.radius * 0.5f);
      Spawn(NarutoAssets.giantBurstGoldEffect, target + Vector3.up, combo.radius * 0.35f);
      Shake(target, 5.5f, 0.6f, combo.radius * 4f);
      PlayCrossfade("Gesture, Override", "BufferEmpty", 0.3f);
    }

    // each frame the orbs fly in to the mark until their hit, then curve up and over to their
    // places until the forge
    public override void Update() {
      base.Update();
      // Movement stops at the forge, once the orbs are hidden.
      if (combo == null || !taken || forged) return;
      for (var i = 0; i < orbs.Length; i++) {
        var orb = orbs[i];
        if (!orb) continue;
        var hitAt = KizunaCombos.TruthOrbHit(combo, i);            // the moment this orb strikes
        var centre = target + Vector3.up;
        var place = KizunaCombos.TruthOrbPlace(combo, target, forward, i);
        if (age < hitAt) {
          // Max(0.05) guards a hit cue equal to the orbs cue. For example, with orbs 1.0, hitAt 1.5
          // and age 1.25, t is 0.5, so the orb is 0.25 of the way there, accelerating in.
          var t = Mathf.Clamp01((age - combo["orbs"]) / Mathf.Max(0.05f, hitAt - combo["orbs"]));
          orb.transform.position = Vector3.Lerp(leftFrom[i], centre, t * t);
        } else {
          var e = Mathf.SmoothStep(0f, 1f, (age - hitAt) / Mathf.Max(0.05f, combo["forge"] - hitAt));
          var control = centre + forward * 2.5f + Vector3.up * 2f;
          // The nested Lerps form a quadratic Bézier bent through a point 2.5 ahead of the centre
          // and 2 above it.
          orb.transform.position = Vector3.Lerp(Vector3.Lerp(centre, control, e), Vector3.Lerp(control, place, e), e);
        }
      }
    }
  }
}
