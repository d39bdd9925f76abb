using System.Collections.Generic;
using KizunaMod;
using RoR2;
using UnityEngine;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Bonds {
  // Truth Reflected, taken by Naruto: he floats beside the target and sends his orbs out to the
  // mirrors; copies of them rain from each mirror onto the ground around the mark, then the orbs
  // gather above it, swell and slam down for the finish.
  public class TruthReflectedNaruto : SixPathsKizunaPart {
    private const float orbSize = 2.2f;
    private const float massSize = 2.4f;
    private const float copySize = 1.5f;
    private const float spread = 2.8f;   // how far from the mark a copy may land
    private const float lift = 1.2f;

    private readonly Vector3[] leftFrom = new Vector3[9];
    private readonly Vector3[] ownSize = new Vector3[9];   // each orb's own size, before the swell
    private readonly List<Drop> drops = new List<Drop>();
    private bool taken;
    private bool gathered;
    private int rained;
    private bool slammed;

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

      // the rain, copy by copy from each mirror on the combo's schedule
      var mirrors = KizunaCombos.HakuMirrorCount(combo);
      var copies = KizunaCombos.TruthCopies(combo);
      while (taken && rained < mirrors * copies && fixedAge >= KizunaCombos.TruthRain(combo, rained % mirrors, rained / mirrors)) Rain(rained % mirrors, rained++ / mirrors);
      // A copy lands by time (start plus rainFlight), not by reaching its spot.
      foreach (var drop in drops) if (!drop.landed && fixedAge >= drop.start + combo["rainFlight"]) Land(drop);

      if (Passed("gather")) Gather();
      if (Passed("slam")) Slam();
    }

    private void Take() {
      taken = true;
      TakeOrbs(orbSize);
      // Empty slots keep zero vectors. Rain skips them because their seed is null.
      for (var i = 0; i < orbs.Length; i++) if (orbs[i]) { leftFrom[i] = orbs[i].transform.position; ownSize[i] = orbs[i].transform.localScale; }
      PlayCrossfade("Gesture, Override", "OgiCast", "ThrowBomb.playbackRate", 0.6f, 0.08f);
      Modules.StormVoice.Say(gameObject, NarutoVoiceLines.Ogi);
    }

    // one copy of an orb, dropped from its mirror to a spot on the ground near the mark
    private void Rain(int i, int copy) {
      // A mirror index past the nine orbs gets no seed.
      var seed = i < orbs.Length ? orbs[i] : null;
      if (!seed) return;   // a mirror that drew no orb - skip rather than strand the count
      if (i == 0 && copy == 0) {
        // the pose is raised with the first copy
        PlayCrossfade("Gesture, Override", "AshuraPose", "ThrowBomb.playbackRate", combo["gather"] - combo["rain"], 0.1f);
        Util.PlaySound(NarutoSounds.orbShot, gameObject);
      }
      var from = KizunaCombos.HakuMirror(combo, target, forward, i);
      var offset = Random.insideUnitCircle * spread;
      // Each copy lands 0.4 above the ground point found under a random spot within 2.8 of the
      // mark.
      var to = Kizuna.Ground(target + new Vector3(offset.x, 0f, offset.y), 3f, 6f) + Vector3.up * 0.4f;
      var orb = Object.Instantiate(seed, from, Quaternion.identity);
      // The copy is sized from the orb's size when taken, not its current scale. An own scale of
      // 2.2 gives a copy of 3.3.
      orb.transform.localScale = ownSize[i] * copySize;
      // The seed may already be hidden at its mirror, so the clone is switched on here.
      orb.SetActive(true);
      drops.Add(new Drop { orb = orb, from = from, to = to, start = fixedAge });
    }

    private void Land(Drop drop) {
      drop.landed = true;
      // The drop stays in the list, so its index still orders the hit sounds.
      if (drop.orb) Destroy(drop.orb);
      Spawn(NarutoAssets.orbBurstEffect, drop.to, combo["orbRadius"] * 0.6f);
      // Only every third copy, in spawn order, plays a hit sound.
      if (drops.IndexOf(drop) % 3 == 0) Util.PlaySound(NarutoSounds.orbHit, gameObject);
      Strike(drop.to, combo["orbRadius"], combo["orbDamage"], proc: 0.4f);
    }

    // every orb shows again and is drawn above the mark
    private void Gather() {
      gathered = true;
      // This shows again the orbs that were hidden on reaching their mirrors.
      for (var i = 0; i < orbs.Length; i++) if (orbs[i]) orbs[i].SetActive(true);
      Util.PlaySound(NarutoSounds.ogiCast, gameObject);
      PlayCrossfade("Gesture, Override", "OgiCast", "ThrowBomb.playbackRate", combo["slam"] - combo["gather"], 0.1f);
    }

    // the slam that ends the combo
    private void Slam() {
      slammed = true;
      ReturnOrbs();
      FinalStrike(2000f);
      Spawn(NarutoAssets.giantBurstDarkEffect, target + Vector3.up, combo.radius * 0.55f);
      Spawn(NarutoAssets.giantBurstGoldEffect, target + Vector3.up, combo.radius * 0.4f);
      Shake(target, 5.5f, 0.6f, combo.radius * 4f);
      PlayCrossfade("Gesture, Override", "BufferEmpty", 0.3f);
    }

    // each frame the orbs fly to their mirrors and hide there; once gathered they swell on the way
    // to a point above the mark and drop into it at the slam; the falling copies move along too
    public override void Update() {
      base.Update();
      // Movement stops at the slam, because ReturnOrbs has destroyed the orbs.
      if (combo == null || !taken || slammed) return;
      var heart = target + Vector3.up * combo["gatherHeight"];
      var slamAt = combo["slam"] - 0.15f;   // the drop starts just before the slam
      for (var i = 0; i < orbs.Length; i++) {
        var orb = orbs[i];
        if (!orb) continue;
        var place = KizunaCombos.HakuMirror(combo, target, forward, i);
        if (!gathered) {
          // out to its mirror, hidden once it arrives
          var gone = KizunaCombos.TruthEnter(combo, i);
          var t = Mathf.Clamp01((age - combo["orbs"]) / Mathf.Max(0.05f, gone - combo["orbs"]));
          orb.transform.position = Vector3.Lerp(leftFrom[i], place, t * t);
          // An orb is hidden only once it has fully arrived.
          if (t >= 1f && orb.activeSelf) orb.SetActive(false);
        } else {
          // The swell reaches 1 at slamAt.
          var swell = Mathf.SmoothStep(0f, 1f, (age - combo["gather"]) / Mathf.Max(0.05f, slamAt - combo["gather"]));
          var at = Vector3.Lerp(place, heart, swell);
          if (age >= slamAt) at = Vector3.Lerp(heart, target + Vector3.up * 0.5f, Mathf.Clamp01((age - slamAt) / 0.15f));   // down into the mark over the last 0.15 s
          orb.transform.position = at;
          // At full swell an own scale of 2.2 becomes 5.28.
          orb.transform.localScale = ownSize[i] * Mathf.Lerp(1f, massSize, swell);
        }
      }
      foreach (var drop in drops) if (!drop.landed && drop.orb) {
        // t squared makes the copy speed up as it falls.
        var t = Mathf.Clamp01((age - drop.start) / Mathf.Max(0.05f, combo["rainFlight"]));
        drop.orb.transform.position = Vector3.Lerp(drop.from, drop.to, t * t);
      }
    }

    public override void OnExit() {
      foreach (var drop in drops) if (drop.orb) Destroy(drop.orb);   // a Bond broken midway takes the loose ones too
      drops.Clear();
      base.OnExit();
    }

    // one copy, in flight - its spare body, where it fell from and the ground it was aimed at
    private class Drop {
      public GameObject orb;
      public Vector3 from, to;
      public float start;
      public bool landed;
    }
  }
}
