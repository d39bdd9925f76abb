using System.Collections.Generic;
using System.Reflection;
using RoR2;
using UnityEngine;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Components
{
	/// <summary>
	/// The blue aura around Naruto: his body and cloak meshes drawn a second time, skinned to the same
	/// bones and drawn with the aura shell material. Its intensity eases toward a resting level, rises to
	/// full for a while after a flare, and goes out while he's invisible, while his cloak part is hidden,
	/// or as the model fades.
	/// </summary>
	public class ChakraShell : MonoBehaviour
	{
		private readonly List<SkinnedMeshRenderer> shells = new List<SkinnedMeshRenderer>();

		/// <summary>The intensity the aura settles at when it isn't flaring.</summary>
		private const float resting = 0.5f;

		private float level = resting;   // what it's drawn at - it starts at rest
		private const float easeRate = 6f;   // how fast the level eases toward its target

		/// <summary>The model the shell sits on: its visibility and fade decide whether the shell shows.</summary>
		private CharacterModel characterModel;

		/// <summary>The cloak part: while it's hidden, the shell isn't drawn.</summary>
		private GameObject cloakPart;

		private MaterialPropertyBlock block;

		private static readonly string[] parts = { "NarutoSixPathsChakra", "NarutoSixPathsCoat" };   // the parts that get a shell

		private static readonly int intensityId = Shader.PropertyToID("_Intensity");

		/// <summary>CharacterModel's fade: not reachable from out here, so it's taken by name.</summary>
		private static readonly FieldInfo fadeField = typeof(CharacterModel).GetField("fade", BindingFlags.Instance | BindingFlags.NonPublic);

		/// <summary>Keeps the shell of one already wearing it at full brightness for the given seconds.
		/// Nothing added where there's no shell to be brightened.</summary>
		public static void Flare(GameObject bodyObject, float seconds)
		{
			var locator = bodyObject ? bodyObject.GetComponent<ModelLocator>() : null;
			var shell = locator && locator.modelTransform ? locator.modelTransform.GetComponent<ChakraShell>() : null;
			// Max makes a shorter flare never cut an existing one short.
			if (shell) shell.flareUntil = Mathf.Max(shell.flareUntil, Time.time + seconds);
		}

		private float flareUntil;

		private bool reported;

		private void Start()
		{
			characterModel = GetComponent<CharacterModel>();
			var childLocator = GetComponent<ChildLocator>();
			block = new MaterialPropertyBlock();
			// Without a locator or material the shell list stays empty, and LateUpdate does
			// nothing.
			if (!childLocator || !NarutoAssets.auraShellMaterial) return;
			var cloak = childLocator.FindChild("NarutoSixPathsChakra");
			cloakPart = cloak ? cloak.gameObject : null;
			foreach (string name in parts)
			{
				var part = childLocator.FindChild(name);
				var body = part ? part.GetComponent<SkinnedMeshRenderer>() : null;
				if (!body || !body.sharedMesh) continue;
				// the same mesh, skinned to the same bones, placed the same under the same parent
				var holder = new GameObject(name + "Shell") { layer = body.gameObject.layer };
				// Giving it the same parent and local transform makes the shell follow the body's
				// part wherever it's attached.
				holder.transform.SetParent(body.transform.parent, false);
				holder.transform.localPosition = body.transform.localPosition;
				holder.transform.localRotation = body.transform.localRotation;
				holder.transform.localScale = body.transform.localScale;
				var shell = holder.AddComponent<SkinnedMeshRenderer>();
				shell.sharedMesh = body.sharedMesh;
				shell.bones = body.bones;
				shell.rootBone = body.rootBone;
				shell.localBounds = body.localBounds;   // sitting apart from the body's own, it must carry its own bounds to be drawn
				shell.updateWhenOffscreen = true;       // skinned meshes stop updating off screen
				shell.sharedMaterial = NarutoAssets.auraShellMaterial;
				shell.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
				shell.receiveShadows = false;
				shells.Add(shell);
			}
		}

		private void LateUpdate()
		{
			if (shells.Count == 0) return;
			// This reports once, 8 s into the level, on the first shell only.
			if (!reported && Time.timeSinceLevelLoad > 8f && shells[0])
			{
				reported = true;
				var material = shells[0].sharedMaterial;
				Log.Info($"aura: {shells.Count} shells, {(material ? material.shader.name : "no material")}, supported {material && material.shader.isSupported}, "
					+ $"enabled {shells[0].enabled}, seen {shells[0].isVisible}, bounds {shells[0].bounds.size}, level {level:0.00}");
			}
			// shown only while he's fully visible and his cloak part is out
			bool shown = (!characterModel || characterModel.invisibilityCount <= 0 && characterModel.visibility == VisibilityLevel.Visible)
				& (!cloakPart || cloakPart.activeSelf);
			// With no model or no fade field found, the fade counts as 1, fully drawn.
			float faded = characterModel && fadeField != null ? (float)fadeField.GetValue(characterModel) : 1f;   // the model's fade, one when fully drawn
			float target = Time.time < flareUntil ? 1f : resting;   // full while flaring, resting otherwise
			// This is a frame-rate-independent ease: about 1−e^(−0.1)≈9.5% of the gap closes per
			// 60 fps frame.
			level = Mathf.Lerp(level, target, 1f - Mathf.Exp(-easeRate * Time.deltaTime));
			// The shell shows nothing below a fade of 0.6 and reaches full strength at a fade of
			// 1.
			float intensity = shown ? level * Mathf.InverseLerp(0.6f, 1f, faded) : 0f;
			block.SetFloat(intensityId, intensity);
			foreach (var shell in shells)
			{
				if (!shell) continue;
				// Checking first avoids writing enabled every frame.
				if (shell.enabled != intensity > 0.01f) shell.enabled = intensity > 0.01f;   // off once there's nothing to draw
				shell.SetPropertyBlock(block);
			}
		}

		private void OnDestroy()
		{
			// The shells sit under the body's parents and not under this object, so they need
			// destroying by hand.
			foreach (var shell in shells) if (shell) Destroy(shell.gameObject);
		}
	}
}
