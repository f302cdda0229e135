/*
 * Each Update, detects pinch grabs by raycasting along the bone chains of the thumb and the other
 * four fingers. A rigidbody hit by both a thumb segment and another finger's segment becomes a
 * candidate, and only one entry per rigidbody is kept. Bodies not present the previous frame
 * become kinematic and are parented to the thumb's last bone. Bodies that are no longer candidates
 * go to the GameManager's Table and get physics back. The previous frame's list is the only state
 * carried between frames.
 */
using System.Collections.Generic;
using Leap.Unity.Interaction;
using System.Linq;
using UnityEngine;

namespace Solvira.Device.Leap
{
	[RequireComponent(typeof(HandSkeleton))]
	public class HandGrabber : MonoBehaviour
	{
		/// <summary>
		/// The constructor snapshots bone positions and axes, so GrabPoint, GrabDirection and
		/// GrabRotation describe the moment the entry was built.
		/// </summary>
		[System.Serializable]
		public class GrabbedObjects
		{
			public Rigidbody rigidbody;
			internal Transform thumbBone, fingerBone;
			private Vector3 grabPosition_thumbBone, grabPosition_fingerBone;
			private Vector3 grabForward_thumbBone, grabRight_thumbBone;
			/// <summary>
			/// Starts as the body's parent at construction; for an unchanged pinch it is copied
			/// from the previous entry, so it keeps the parent from before the grab.
			/// </summary>
			internal Transform lastParent;

			public GrabbedObjects(Rigidbody rigidbody, Transform thumbBone, Transform fingerBone)
			{
				this.rigidbody = rigidbody;
				this.thumbBone = thumbBone;
				this.fingerBone = fingerBone;
				this.grabPosition_thumbBone = thumbBone.position;
				this.grabPosition_fingerBone = fingerBone.position;
				this.grabForward_thumbBone = thumbBone.forward;
				this.grabRight_thumbBone = thumbBone.right;
				this.lastParent = rigidbody.transform.parent;
			}

			/// <summary>
			/// Origin point when the grab action defined
			/// </summary>
			public Vector3 GrabPoint()
			{
				// Midpoint between the thumb and finger positions.
				return Vector3.Lerp(grabPosition_thumbBone, grabPosition_fingerBone, 0.5f);
			}

			/// <summary>
			/// Direction of the hold
			/// </summary>
			public Vector3 GrabDirection()
			{
				return (grabPosition_fingerBone - grabPosition_thumbBone).normalized;
			}

			/// <summary>
			/// Normal direction of the grab
			/// </summary>
			public Vector3 GrabNormal()
			{
				// Uses thumb forward unless its dot with the grab direction is 0.95 or more, then
				// thumb right.
				return Vector3.Cross(
					Vector3.Dot(grabForward_thumbBone, GrabDirection()) < 0.95f ? grabForward_thumbBone : grabRight_thumbBone,
					GrabDirection()
				);
			}

			/// <summary>
			/// Gets a rotation aligned with the grab
			/// </summary>
			public Quaternion GrabRotation()
			{
				var forward = GrabDirection();
				var upwards = GrabNormal();
				// Forward points from thumb to finger and up follows GrabNormal.
				return Quaternion.LookRotation(forward, upwards);
			}

			public Vector3 GetMovement()
			{
				return Vector3.zero;
			}
		}

		
		/// <summary>
		/// Last frame's grab entries; compared to each new frame by rigidbody reference.
		/// </summary>
		List<GrabbedObjects> _possiblyGrabbedRigidbodies = new List<GrabbedObjects>();
		private HandSkeleton skeleton;
		void Start()
		{
			skeleton = GetComponent<HandSkeleton>();
		}

		void Update()
		{
			List<GrabbedObjects> candidates = new List<GrabbedObjects>();

			// Index 0 is the base bone; FingerRaycast follows first children from there.
			var thumbBoneRaycast = FingerRaycast(skeleton.arm.wrist.thumb.bones[0]);

			var fingersBaseRaycast = FingerRaycast(skeleton.arm.wrist.index.bones[0]);
			// Union compares these class instances by reference, so every hit from each finger is
			// kept.
			fingersBaseRaycast = fingersBaseRaycast.Union(FingerRaycast(skeleton.arm.wrist.middle.bones[0])).ToList();
			fingersBaseRaycast = fingersBaseRaycast.Union(FingerRaycast(skeleton.arm.wrist.ring.bones[0])).ToList();
			fingersBaseRaycast = fingersBaseRaycast.Union(FingerRaycast(skeleton.arm.wrist.pinky.bones[0])).ToList();

			foreach (var raycastReport in thumbBoneRaycast)
			{
				var objectRb = raycastReport.raycastHit.collider.GetComponentInParent<Rigidbody>();
				// GetComponentInParent also checks the collider's own object.
				if (objectRb == null) continue; 
				// One candidate per pairing: a thumb hit plus index and middle hits on the same
				// body gives two candidates.
				var fingers = fingersBaseRaycast.FindAll(x => x.raycastHit.collider.GetComponentInParent<Rigidbody>() == objectRb);

				foreach (var finger in fingers)
				{
					candidates.Add(new GrabbedObjects(objectRb, raycastReport.bone, finger.bone));
				}

			}

			List<GrabbedObjects> newPossiblyGrabbedRigidbodies = new List<GrabbedObjects>();
			foreach (var possiblyGrabbed in candidates)
			{
				// Only the first candidate per rigidbody is kept, in thumb-hit order.
				bool isAlreadyInTheList = newPossiblyGrabbedRigidbodies.Any(x => x.rigidbody == possiblyGrabbed.rigidbody);
				if (isAlreadyInTheList) continue;
				var wasAlreadyGrabbedFromFormerList =
					_possiblyGrabbedRigidbodies.Find(x => x.rigidbody == possiblyGrabbed.rigidbody);
				var samePinchFromFormerList =
					wasAlreadyGrabbedFromFormerList != null ? _possiblyGrabbedRigidbodies.Find(x => x.rigidbody == possiblyGrabbed.rigidbody && x.thumbBone == possiblyGrabbed.thumbBone && x.fingerBone == possiblyGrabbed.fingerBone) : null;
				// Both branches add the candidate; a matching thumb/finger pair also carries over
				// lastParent.
				if (wasAlreadyGrabbedFromFormerList != null && samePinchFromFormerList != null)
				{
					newPossiblyGrabbedRigidbodies.Add(possiblyGrabbed);
					newPossiblyGrabbedRigidbodies.Last().lastParent = samePinchFromFormerList.lastParent;
					Debug.Log("Object still grabbed : " + possiblyGrabbed.rigidbody.name);
				}
				else
				{
					newPossiblyGrabbedRigidbodies.Add(possiblyGrabbed);
					Debug.Log("New object grabbed : " + possiblyGrabbed.rigidbody.name);
				}
			}

			foreach (var grabbed in newPossiblyGrabbedRigidbodies)
			{
				// Bodies missing from last frame's list are newly grabbed.
				if (_possiblyGrabbedRigidbodies.Find(x => x.rigidbody == grabbed.rigidbody) == null)
				{
					grabbed.rigidbody.isKinematic = true;
					// Parented to the last bone in the thumb list so the body follows it while
					// kinematic.
					grabbed.rigidbody.transform.SetParent(skeleton.arm.wrist.thumb.bones.Last());
				}
			}

			// Bodies in last frame's list but not in this one are released.
			foreach (var grabbed in _possiblyGrabbedRigidbodies)
			{
				if (newPossiblyGrabbedRigidbodies.Find(x => x.rigidbody == grabbed.rigidbody) == null)
				{
					// The Table transform becomes the parent before physics is turned back on.
					grabbed.rigidbody.transform.SetParent(Singleton<GameManager>.Instance.Table);
					grabbed.rigidbody.isKinematic = false;
					Debug.Log("Released object : " + grabbed.rigidbody.name);
				}
			}

			_possiblyGrabbedRigidbodies.Clear();
			// A copy of this frame's list becomes the state compared against next frame.
			_possiblyGrabbedRigidbodies = new List<GrabbedObjects>(newPossiblyGrabbedRigidbodies);
		}

		/// <summary>
		/// A hit plus the ray that produced it and the bone whose segment was cast.
		/// </summary>
		public class RaycastHitImproved
		{
			public RaycastHit raycastHit;
			public Vector3 origin, direction;
			public float maxDistance;
			public Transform bone;
		}

		/// <summary>
		/// Casting rays from a hand bone to its child in order to measure interaction distance
		/// </summary>
		/// <param name="baseFingerBone">Top most bone of a finger</param>
		private List<RaycastHitImproved> FingerRaycast(Transform baseFingerBone)
		{
			List<RaycastHitImproved> result = new List<RaycastHitImproved>();
			Transform currentFingerBone = baseFingerBone;
			while(currentFingerBone != null)
			{
				// Only the first child is followed; a bone without children ends the chain and
				// casts no ray.
				var child = currentFingerBone.childCount > 0 ? currentFingerBone.GetChild(0) : null;
				
				if(child != null)
				{
					// Casts from the bone toward its first child over exactly the segment length,
					// discarding hits under any InteractionManager.
					var raycastResults = Physics.RaycastAll(currentFingerBone.position, (child.position - currentFingerBone.position).normalized, (child.position - currentFingerBone.position).magnitude)
						.ToList().FindAll(hit => !hit.collider.gameObject.GetComponentInParent<InteractionManager>())
						.Select(hit => new RaycastHitImproved { raycastHit = hit, origin = currentFingerBone.position, direction = (child.position - currentFingerBone.position).normalized, maxDistance = (child.position - currentFingerBone.position).magnitude, bone = currentFingerBone })
						.ToList();

					result = result.Union(raycastResults).ToList();
				}
				
				// Moves down the chain to the next bone.
				currentFingerBone = child;
			}
			return result;
		}
	}
}
