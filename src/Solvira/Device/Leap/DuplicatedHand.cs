/*
 * A HandSkeleton that follows another skeleton, targetHand, each LateUpdate after its base update.
 * It first sets its own root scale from the target's according to scalingMode. It then copies the
 * wrist, elbow, wrist again, and the finger bones. Each copy takes world rotation, local scale and
 * a position scaled about the target's wrist, with optional per-bone overrides taken from this
 * skeleton or from the target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Solvira.Device.Leap
{

	[DefaultExecutionOrder(90)]
	public class DuplicatedHand : HandSkeleton
	{
		/// <summary>
		/// Inversion_And_Setting inverts like Inversion and then multiplies by Variables.HandScale
		/// read as a percentage.
		/// </summary>
		public enum ScalingMode
		{
			None, // No size modification
			Duplication, // Size is copied from another hand
			Inversion, // Size is inverted from another hand
			Inversion_And_Setting
		}

		public enum TransformOverrideMode
		{
			ApplyOnDuplicated,
			ApplyOnMe
		}

		public HandSkeleton targetHand;
		public ScalingMode scalingMode;
		public TransformOverrideMode transformOverrideMode;
		public Vector3 blenderRotation = Vector3.zero;

		private List<Arm.Wrist.Finger> fingers;

		/// <summary>
		/// ApplyOnMe uses this skeleton's transformsOverride, otherwise the target's; it is called
		/// again for every bone.
		/// </summary>
		public ArmTransformOverride GetOverride()
		{
			return transformOverrideMode == TransformOverrideMode.ApplyOnMe ?
			transformsOverride : targetHand.transformsOverride;
		}

		/// <summary>
		/// Factor applied to bone offsets from the target wrist; ScalingMode.None leaves the
		/// previous value, initially 1.
		/// </summary>
		private float scale = 1.0f;

		protected override void LateUpdate()
		{
			// A null override acts as identity. Rotation is origin rotation times blenderRotation
			// times the override angles, and scale is the origin's local scale multiplied per
			// axis.
			void CopyTransform(
				Transform transform, Vector3 to,
				Transform origin, ArmTransformOverride.TransformOverride transformOverride
			)
			{
				transform.rotation = origin.rotation *
				Quaternion.Euler(blenderRotation) *
		        Quaternion.Euler(transformOverride != null ? transformOverride.localEulerAngles : Vector3.zero);

				transform.localScale = new Vector3(
					origin.localScale.x * (transformOverride != null ? transformOverride.localScale.x : 1),
					origin.localScale.y * (transformOverride != null ? transformOverride.localScale.y : 1),
					origin.localScale.z * (transformOverride != null ? transformOverride.localScale.z : 1)
				);

				// Position is set after rotation so that Translate in Space.Self offsets along the
				// new bone axes.
				transform.position = to;
				transform.Translate(
					transformOverride != null ? transformOverride.localPosition : Vector3.zero,
					relativeTo: Space.Self
		        );
			}
			base.LateUpdate();
			if (targetHand == null)
			{
				return;
			}

			switch (scalingMode)
			{
				case ScalingMode.Duplication:
					scale = 1.0f;
					transform.localScale = targetHand.transform.localScale;
					break;
				case ScalingMode.Inversion:
					// With a target z scale of 2, scale becomes 0.5.
					scale = 1.0f / targetHand.transform.localScale.z;
					transform.localScale = new Vector3(
						1.0f / targetHand.transform.localScale.x,
						1.0f / targetHand.transform.localScale.y,
						1.0f / targetHand.transform.localScale.z
					);
					break;
				case ScalingMode.Inversion_And_Setting:
					// With a target z scale of 2 and HandScale 150: 0.5 × 1.5 = 0.75.
					scale = 1.0f / targetHand.transform.localScale.z * (Variables.HandScale / 100.0f);
					transform.localScale = new Vector3(
						1.0f / targetHand.transform.localScale.x,
						1.0f / targetHand.transform.localScale.y,
						1.0f / targetHand.transform.localScale.z
					);
					transform.localScale *= Variables.HandScale / 100.0f;
					break;
			}

			if (targetHand != null && targetHand.arm.wrist.wristBone != null)
			{
				// Copy wrist transform
				CopyTransform(arm.wrist.wristBone, targetHand.arm.wrist.wristBone.position,
					targetHand.arm.wrist.wristBone, GetOverride().wrist);

				if (targetHand.arm.elbowBone != null)
				{
					// If the target elbow is 0.3 from its wrist and scale is 0.5, the elbow lands
					// 0.15 from the wrist along the same direction.
					var targetPos = scale * (targetHand.arm.elbowBone.position - targetHand.arm.wrist.wristBone.position)
						+ targetHand.arm.wrist.wristBone.position;
					// Copy elbow transform
					CopyTransform(arm.elbowBone,
					              targetPos,
					              targetHand.arm.elbowBone,
					              GetOverride().elbow);
				}


				// Override wrist to elbow distance (because we didn't scale the hand yet)
				CopyTransform(arm.wrist.wristBone, targetHand.arm.wrist.wristBone.position,
					targetHand.arm.wrist.wristBone, GetOverride().wrist);

				// Finger i of the target is paired with finger i of this skeleton.
				if (targetHand.arm.wrist.FingersAreSet())
				{
					fingers = targetHand.arm.wrist.Fingers;
					// Copy fingers
					for (int i = 0; i < fingers.Count; i++)
					{
						for (int j = 0; j < fingers[i].bones.Count; j++)
						{
							var wristPos = targetHand.arm.wrist.wristBone.position;
							// Bones missing on this skeleton, or null on either side, are skipped.
							if (arm.wrist.Fingers[i].bones.Count <= j ||
								fingers[i].bones[j] == null ||
								arm.wrist.Fingers[i].bones[j] == null) continue;
							// For example, a fingertip 0.1 from the wrist with scale 0.75 is
							// placed 0.075 from it.
							var newPos = wristPos + scale * (fingers[i].bones[j].position - wristPos);
							ArmTransformOverride.TransformOverride transformOverride = null;
							// An override is used only when the override array has an entry for
							// this bone index.
							if (GetOverride().Fingers[i].Length > j)
							{
								transformOverride = GetOverride().Fingers[i][j];
							}

							CopyTransform(arm.wrist.Fingers[i].bones[j], newPos,
								fingers[i].bones[j], transformOverride);
						}
					}
				}
			}
		}
	}
}
