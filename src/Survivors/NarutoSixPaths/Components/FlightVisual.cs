using RoR2;
using UnityEngine;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Components
{
	/// <summary>
	/// The flame shown on Naruto's model while he flies: parented to the model a little above its root,
	/// kept upright, and let go to fade out when the flight ends.
	/// </summary>
	public class FlightVisual : MonoBehaviour
	{
		private const float height = 1;

		/// <summary>Puts the flight effect on a body's model, or takes it off.</summary>
		public static void Set(GameObject bodyObject, bool on)
		{
			var locator = bodyObject ? bodyObject.GetComponent<ModelLocator>() : null;
			var modelTransform = locator ? locator.modelTransform : null;   // any body without a model: no flame
			if (!modelTransform) return;
			var visual = modelTransform.GetComponent<FlightVisual>();
			if (!visual) { if (!on) return; visual = modelTransform.gameObject.AddComponent<FlightVisual>(); }
			visual.Show(on);
		}

		private GameObject effect;

		private void Show(bool on)
		{
			// This compares a bool with a GameObject through Unity's implicit bool, so it returns
			// when already on with an effect or already off without one.
			if (on == effect) return;
			if (on)
			{
				if (!NarutoAssets.flightPrefab) return;
				// Parented to the model, so the flame moves the way he does.
				effect = Object.Instantiate(NarutoAssets.flightPrefab, transform);
				effect.transform.localPosition = Vector3.up * height;
				// A world rotation is used here so the flame starts upright regardless of the
				// model's facing.
				effect.transform.rotation = Quaternion.identity;
			}
			else
			{
				// The flame lets go where it is and fades out there.
				Effects.LetGo(effect, 1.2f);
				effect = null;
			}
		}

		private void LateUpdate()
		{
			if (effect) effect.transform.rotation = Quaternion.identity;   // kept upright whatever the model does
		}

		private void OnDisable()
		{
			// The flame is destroyed outright, with no fade, when the component or model is
			// disabled.
			if (effect) Destroy(effect);
			effect = null;
		}
	}
}
