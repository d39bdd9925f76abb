using NarutoSixPathsMod.Survivors.NarutoSixPaths.Components;
using KizunaMod;
using R2API;
using RoR2;
using UnityEngine;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Bonds {
  // Part for The Six Paths' kizunas - shared bases, common actions. Concrete parts subclass it
  // and read their prepared combo.
  public abstract class SixPathsKizunaPart : KizunaPart {
    protected bool floating;
    private bool orbsTaken;
    private Animator animator;

    // the combos held above the ground report grounded to the Animator while they float, so the
    // model keeps its standing pose
    public override void OnEnter() {
      base.OnEnter();
      animator = GetModelAnimator();
      // With no combo the chakra flare falls back to three seconds.
      ChakraShell.Flare(gameObject, (combo != null ? combo.duration : 3f));
    }

    public override void Update() {
      base.Update();
      // This only applies while floating. A grounded arrival leaves the Animator's own values
      // alone.
      if (floating && animator) {
        animator.SetBool("isGrounded", true);
        animator.SetFloat("upSpeed", 0f);
      }
    }

    // is the body already inside one of these Bonds?
    public static bool Going(CharacterBody body) {
      // A null body, or one with no machine named "Body", gives false.
      var machine = body ? EntityStateMachine.FindByCustomName(body.gameObject, "Body") : null;
      return machine && machine.state is SixPathsKizunaPart;
    }

    // a burst of dash-end clouds at a spot - the hand-off
    protected static void Flare(Vector3 at, float scale) {
      if (NarutoAssets.dashEndEffect)
        EffectManager.SpawnEffect(NarutoAssets.dashEndEffect, new EffectData { origin = at, scale = scale }, false);
    }

    // arrive where the Bond's frame put the target's feet; a lift puts the body in the sky too -
    // flagged so the combo holds them there against the gravity they would otherwise fall back into
    protected Vector3 Arrive(Vector3 feet, float lift = 0f) {
      // The first flare marks the spot he leaves, before he moves.
      Flare(characterBody.corePosition, 1.2f);
      var spot = Appear(feet) + Vector3.up * lift;
      if (lift > 0f) {
        floating = true;
        // Only the authority moves the body. With no lift the body is not teleported here, and the
        // spot is just returned.
        if (isAuthority) TeleportHelper.TeleportBody(characterBody, spot);
      }
      Flare(spot + Vector3.up, 1.3f);
      Util.PlaySound(NarutoSounds.cloneAppear, gameObject);
      return spot;
    }

    // the nine orbs - spare clones of the model's gudodama children, the originals sent away
    // while they are out; `size` is each orb against its gudodama's parent scale
    protected readonly GameObject[] orbs = new GameObject[9];

    protected void TakeOrbs(float size) {
      // Taking twice would clone a second set and leak the first, so a repeat call does nothing.
      if (orbsTaken) return;
      orbsTaken = true;
      var locator = GetModelChildLocator();
      for (var i = 0; i < orbs.Length; i++) {
        var source = locator ? locator.FindChild("Gudodama" + (i + 1)) : null;
        // A missing child leaves its slot null, and every user of the array skips null slots.
        if (!source) continue;
        var orb = Object.Instantiate(source.gameObject, source.position, source.rotation);
        // For example, a parent lossyScale of (1,1,1) with size 3.2 gives an orb scaled 3.2 on
        // every axis.
        orb.transform.localScale = (source.parent ? source.parent.lossyScale : Vector3.one) * size;
        // This includes inactive children, so the clone shows even where the source's renderers
        // were turned off.
        foreach (var renderer in orb.GetComponentsInChildren<Renderer>(true)) renderer.enabled = true;
        orbs[i] = orb;
      }
      OrbsVisual.Away(gameObject, true);
      Util.PlaySound(NarutoSounds.orbShot, gameObject);
    }

    protected void ReturnOrbs() {
      // This does nothing unless orbs are out, so OnExit can call it after a finisher has already
      // returned them.
      if (!orbsTaken) return;
      orbsTaken = false;
      for (var i = 0; i < orbs.Length; i++) {
        if (orbs[i]) Destroy(orbs[i]);
        orbs[i] = null;
      }
      OrbsVisual.Away(gameObject, false);
    }

    // a blast at a spot, fired only by the authority
    protected void Strike(Vector3 at, float radius, float coefficient, float force = 0f, float proc = 1f, bool stun = false) {
      // Non-authority instances return here, so each blast's damage fires once.
      if (!isAuthority) return;
      var type = DamageTypeCombo.GenericSpecial;
      // The OR keeps GenericSpecial's type and adds the stun.
      if (stun) type.damageType |= DamageType.Stun1s;
      var attack = FinalBlast(type);
      attack.position = at;
      attack.radius = radius;
      attack.baseDamage = damageStat * coefficient;
      attack.baseForce = force;
      attack.procCoefficient = proc;
      attack.Fire();
    }

    protected void FinalStrike(float lift = 2500f) {
      if (!isAuthority) return;
      var type = DamageTypeCombo.GenericSpecial;
      type.damageType |= DamageType.Stun1s;
      var attack = FinalBlast(type);
      attack.baseForce = 1500f;
      attack.bonusForce = Vector3.up * lift;
      attack.Fire();
    }

    protected static void Shake(Vector3 at, float amplitude, float seconds, float reach) {
      ShakeEmitter.CreateSimpleShakeEmitter(at, new Wave { amplitude = amplitude, frequency = 22f, cycleOffset = 0f }, seconds, reach, true);
    }

    protected static void Spawn(GameObject effect, Vector3 at, float scale) {
      if (effect) EffectManager.SpawnEffect(effect, new EffectData { origin = at, scale = scale }, false);
    }

    // a shuriken at a spot, grown to size; null when there is no prefab
    protected static GameObject Shuriken(GameObject prefab, Vector3 at, float size, float growTime) {
      if (!prefab) return null;
      var shuriken = Object.Instantiate(prefab, at, Quaternion.identity);
      shuriken.transform.localScale *= size;
      var gather = shuriken.transform.Find("Gather");
      if (gather) gather.gameObject.SetActive(false);
      if (growTime > 0f) GrowIn.AddTo(shuriken, growTime);
      return shuriken;
    }

    public override void OnExit() {
      // Orbs go back before base.OnExit runs.
      ReturnOrbs();
      floating = false;
      // clear the layered poses the combo left when the Bond ends
      PlayCrossfade("Gesture, Override", "BufferEmpty", 0.2f);
      PlayCrossfade("FullBody, Override", "BufferEmpty", 0.3f);
      base.OnExit();
    }
  }
}
