using KizunaMod;
using RoR2;
using UnityEngine;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Bonds {
  // The Six Paths' actor in the Kizuna valley: the body's own model holds a shuriken in its left
  // palm, turned toward the camera, and bursts it at release.
  public class SixPathsValley : KizunaValleyActor {
    internal static void Register() {
      // The actor is registered under the key "SixPaths".
      KizunaValley.Register("SixPaths", true, () => new SixPathsValley());
    }

    public SixPathsValley() {
      handChild = "PalmL";
      jutsuPrefab = NarutoAssets.shurikenHandPrefab;
      jutsuScale = 0.8f;
      jutsuGrowth = 1.3f;
      glow = new Color(1f, 0.75f, 0.35f);
    }

    // the standing set - the body itself without its ModelTilt, perched with the menu display's
    // idle clip when there is one
    protected override GameObject MakeModel() {
      var body = Kizuna.OwnBodyPrefab("QuaneniaNarutoSixPathsBody");
      var survivor = SurvivorCatalog.FindSurvivorDefFromBody(body);
      var display = survivor && survivor.displayPrefab ? survivor.displayPrefab.GetComponentInChildren<Animator>(true) : null;
      if (display && display.runtimeAnimatorController) {
        foreach (var clip in display.runtimeAnimatorController.animationClips) {
          // The last clip named MenuIdle wins. If none is found, perchPose is left as it was.
          if (clip && clip.name == "MenuIdle") perchPose = clip;
        }
      }
      // ModelTilt is left out of the copied model.
      return ModelOf(body, new[] { "ModelTilt" });
    }

    protected override void Ticked(float _) {
      var camera = Camera.main;
      if (jutsu && camera) {
        var toCamera = camera.transform.position - jutsu.transform.position;
        // This is halfway between straight up and the camera direction. A level camera tilts the
        // shuriken 45°.
        var up = (Vector3.up + toCamera.normalized).normalized;
        jutsu.transform.rotation = Quaternion.FromToRotation(Vector3.up, up);
      }
    }

    protected override void Formed() => Sound(NarutoSounds.rasenganForm);
    protected override void Met() => Sound(NarutoSounds.shurikenGrind);

    protected override void Burst() => Effect(NarutoAssets.shurikenBlastEffect, stage.Core, 1.2f * stage.CharacterScale);
    protected override void Puff(Vector3 at, float size) => Effect(NarutoAssets.awakenEffect, at, 0.8f * size);
  }
}
