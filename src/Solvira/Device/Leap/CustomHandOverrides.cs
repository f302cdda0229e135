/*
 * Each LateUpdate, can force an opened pose by writing fixed local rotations into the finger
 * bones. For the elbow, wrist and every finger bone it then either records the bone's current pose
 * or, while the main hand is frozen and this is the unmirrored main hand, puts back the last
 * recorded pose. Last, it switches the skinned mesh renderer on or off. Components are looked up
 * lazily, so the order in which objects start up does not matter.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Solvira.Device.Leap
{
	/// <summary>
	/// Order 130 makes this run after components with lower order, such as DuplicatedHand (90), so
	/// it sees their bone poses for the frame.
	/// </summary>
	[DefaultExecutionOrder(130)]
	public class CustomHandOverrides : MonoBehaviour
	{
		[System.Serializable]
		public class OpenedHandRotations
		{
			/// <summary>
			/// One Euler angle triple per bone, in the finger's bone order; entries past the bone
			/// count are ignored.
			/// </summary>
			public List<Vector3> thumb = new List<Vector3>();
			public List<Vector3> index = new List<Vector3>();
			public List<Vector3> middle = new List<Vector3>();
			public List<Vector3> ring = new List<Vector3>();
			public List<Vector3> pinky = new List<Vector3>();
		}
		/// <summary>
		/// Holds world position and rotation but local scale, mirroring what Capture reads and
		/// Apply writes.
		/// </summary>
		public struct BoneData
		{
			public Vector3 position;
			public Quaternion rotation;
			public Vector3 scale;

			public BoneData(Vector3 pos, Quaternion rot, Vector3 sca)
			{
				position = pos;
				rotation = rot;
				scale = sca;
			}

			public void Apply(Transform bone)
			{
				bone.SetPositionAndRotation(position, rotation);
				bone.localScale = scale;
			}

			public void Capture(Transform bone)
			{
				position = bone.position;
				rotation = bone.rotation;
				scale = bone.localScale;
			}
		}

		private HandSkeleton _skeleton;
		private Renderer _handRenderer;
		private HandShader _handShader;
		/// <summary>
		/// Keyed by bone transform; an entry appears on a bone's first SetTransform and keeps its
		/// last pose captured while not frozen.
		/// </summary>
		public Dictionary<Transform, BoneData> _previousData = new Dictionary<Transform, BoneData>();

		public OpenedHandRotations openedHandRotations = new OpenedHandRotations();

		public void LateUpdate()
		{
			// These lookups are retried every frame until each component is found.
			if (!_skeleton) _skeleton = GetComponent<HandSkeleton>();
			if (!_handRenderer) _handRenderer = GetComponentInChildren<SkinnedMeshRenderer>();
			if (!_handShader) _handShader = GetComponentInChildren<HandShader>();

			if (_skeleton)
			{
				// The opened pose is written before SetTransform so that the captured poses
				// already contain it.
				if (Variables.HandPose == HandPose.Opened)
				{
					ApplyFingerRotations(_skeleton.arm.wrist.thumb.bones, openedHandRotations.thumb);
					ApplyFingerRotations(_skeleton.arm.wrist.index.bones, openedHandRotations.index);
					ApplyFingerRotations(_skeleton.arm.wrist.middle.bones, openedHandRotations.middle);
					ApplyFingerRotations(_skeleton.arm.wrist.ring.bones, openedHandRotations.ring);
					ApplyFingerRotations(_skeleton.arm.wrist.pinky.bones, openedHandRotations.pinky);
				}

				SetTransform(_skeleton.arm.elbowBone);
				SetTransform(_skeleton.arm.wrist.wristBone);
				var fingers = _skeleton.arm.wrist.Fingers;
				for (int i = 0; i < fingers.Count; i++)
				{
					var bones = fingers[i].bones;
					for (int j = 0; j < bones.Count; j++)
					{
						SetTransform(bones[j]);
					}
				}
			}

			// The renderer is hidden only when main visibility is Hidden, this hand's side is the
			// main hand and it is not mirrored.
			if (_handRenderer && _handShader)
				_handRenderer.enabled = 
					Variables.MainHandVisibility != HandVisibility.Hidden
					|| _handShader.handSide != Variables.MainHand
					|| _handShader.isMirrored;
		}

		void ApplyFingerRotations(List<Transform> bones, List<Vector3> rotations)
		{
			// With 3 bones and 4 rotations, only the first 3 rotations are applied.
			int count = Mathf.Min(bones.Count, rotations.Count);
			for (int i = 0; i < count; i++)
			{
				bones[i].localRotation = Quaternion.Euler(rotations[i]);
			}
		}

		void SetTransform(Transform bone)
		{
			// On first sight the current pose is stored, so freezing on that frame re-applies the
			// pose unchanged.
			if (!_previousData.ContainsKey(bone))
				_previousData.Add(bone, new BoneData(bone.position, bone.rotation, bone.localScale));

			// If my hand is frozen and not mirrored (so invisible), replace positions with old
			if (
				Variables.MainHandVisibility == HandVisibility.Frozen
				&& GetHand() == Variables.MainHand
				&& !IsMirrored()
			) {
				// Without a HandShader the hand counts as left and unmirrored, as GetHand says.
				_previousData[bone].Apply(bone);
			}
			else
			{
				// BoneData is a struct, so the captured copy must be written back into the
				// dictionary to persist.
				var boneData = _previousData[bone];
				boneData.Capture(bone);
				_previousData[bone] = boneData;
			}
		}

		public Hand GetHand()
		{
			return _handShader?.handSide ?? Hand.Left;
		}

		public bool IsMirrored()
		{
			return _handShader?.isMirrored ?? false;
		}
	}
}
