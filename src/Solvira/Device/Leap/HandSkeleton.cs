/*
 * Describes one arm rig as an elbow, a wrist and five finger chains of Transforms, found by name,
 * and draws it as editor gizmos. Arm, Wrist and Finger nest the same way the bones do: the wrist
 * is the elbow's first child, and each finger starts at the wrist's first direct child whose
 * lowercased name contains the finger's word. A finger's bones then follow first children down to
 * a leaf. LateUpdate fills in missing pieces only while the application isn't playing, and each
 * step there needs the one before it. ArmTransformOverride holds a local position, rotation and
 * scale per bone in the same finger grouping.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

namespace Solvira.Device.Leap
{
    /// <summary>
    /// Order 80 makes plain skeletons run their LateUpdate before MirroredHand at 120, so bones are
    /// discovered before a mirrored copy reads them.
    /// </summary>
    [DefaultExecutionOrder(80)]
    public class HandSkeleton : MonoBehaviour
    {
        [Serializable]
        public class Arm
        {
            [Serializable]
            public class Wrist
            {
                [Serializable]
                public class Finger
                {
                    public List<Transform> bones = new List<Transform>();

                    public Finger()
                    {
                        bones = new List<Transform>();
                    }

                    /// <summary>
                    /// Follows first children only, so side branches are ignored. For example, bone
                    /// A with children [B, X], and B with child C, gives [A, B, C]. A null start
                    /// leaves the list empty, and IsSet then reports false.
                    /// </summary>
                    public Finger(Transform bone)
                    {
                        Transform child = bone;

                        while (child != null)
                        {
                            bones.Add(child);
                            child = child.childCount > 0 ? child.GetChild(0) : null;
                        }
                    }

                    public bool IsSet()
                    {
                        return bones.Count > 0;
                    }

                    public void OnDrawGizmos()
                    {
                        Gizmos.color = Color.cyan;

                        for (int i = 0; i < bones.Count; i++)
                        {
                            Gizmos.DrawSphere(bones[i].position, 0.005f);
                        }

                        for (int i = 1; i < bones.Count; i++)
                        {
                            Gizmos.DrawLine(bones[i - 1].position, bones[i].position);
                        }
                    }
                }

                public Transform wristBone;
                /// <summary>
                /// Not serialized by Unity, being private, so it starts null after loading and
                /// GetFingers rebuilds it.
                /// </summary>
                private List<Finger> fingers;

                public Finger thumb = new Finger();
                public Finger index = new Finger();
                public Finger middle = new Finger();
                public Finger ring = new Finger();
                public Finger pinky = new Finger();

                public List<Finger> Fingers => GetFingers();

                public Wrist()
                {
                    wristBone = null;
                }

                public Wrist(Transform wrist)
                {
                    wristBone = wrist;

                    // FindChild looks only at direct children and returns the first match in
                    // sibling order. A child named "L_Index_01" matches "index" because the name
                    // is lowercased first.
                    thumb = new Finger(FindChild(wristBone, (child) => child.name.ToLower().Contains("thumb")));
                    index = new Finger(FindChild(wristBone, (child) => child.name.ToLower().Contains("index")));
                    middle = new Finger(FindChild(wristBone, (child) => child.name.ToLower().Contains("middle")));
                    ring = new Finger(FindChild(wristBone, (child) => child.name.ToLower().Contains("ring")));
                    pinky = new Finger(FindChild(wristBone, (child) => child.name.ToLower().Contains("pinky")));
                }

                /// <summary>
                /// Builds the list once from the Finger objects present at that moment. Replacing a
                /// finger field afterwards is not reflected, because only an empty or null cache is
                /// rebuilt.
                /// </summary>
                public List<Finger> GetFingers()
                {
                    if (fingers == null || fingers.Count <= 0)
                        fingers = new List<Finger>
                        {
                            thumb,
                            index,
                            middle,
                            ring,
                            pinky
                        };

                    return fingers;
                }

                /// <summary>
                /// True only if every one of the five fingers has at least one bone; any empty
                /// finger makes the whole wrist count as unset.
                /// </summary>
                public bool FingersAreSet()
                {
                    if (Fingers == null || Fingers.Count <= 0)
                        return false;

                    for (int i = 0; i < Fingers.Count; i++)
                    {
                        if (!Fingers[i].IsSet())
                            return false;
                    }

                    return true;
                }

                public void OnDrawGizmos()
                {
                    Gizmos.color = Color.blue;

                    // Nothing is drawn without a wrist bone. With one, it draws lines from the
                    // wrist to the first bone of each set finger, then draws each finger's own
                    // chain.
                    if (wristBone)
                    {
                        Gizmos.DrawSphere(wristBone.position, 0.005f);

                        foreach (var finger in Fingers)
                        {
                            if (finger.IsSet())
                            {
                                Gizmos.DrawLine(wristBone.position, finger.bones[0].position);
                            }
                        }

                        foreach (var finger in Fingers)
                        {
                            if (finger.IsSet())
                            {
                                finger.OnDrawGizmos();
                            }
                        }
                    }
                }
            }

            public Transform elbowBone;
            public Wrist wrist = new Wrist();

            public Arm()
            {
                elbowBone = null;
            }

            /// <summary>
            /// Takes the elbow's first child as the wrist, so the rig must keep the wrist at child
            /// index 0.
            /// </summary>
            public Arm(Transform elbow)
            {
                elbowBone = elbow;
                wrist = new Wrist(elbow.GetChild(0));

            }

            public void OnDrawGizmos()
            {
                if (elbowBone)
                {
                    Gizmos.color = Color.black;
                    Gizmos.DrawSphere(elbowBone.position, 0.005f);
                    // Draws a line from the elbow to the wrist, which reads wrist.wristBone
                    // whenever an elbow is set.
                    Gizmos.DrawLine(elbowBone.position, wrist.wristBone.position);
                }

                wrist.OnDrawGizmos();
            }

        }

        [Serializable]
        public class ArmTransformOverride
        {
            [Serializable]
            public class TransformOverride
            {
                public Vector3 localPosition;
                public Vector3 localEulerAngles;
                /// <summary>
                /// Scale defaults to one, so an untouched override leaves size unchanged, while
                /// position and rotation default to zero.
                /// </summary>
                public Vector3 localScale = new Vector3(1f, 1f, 1f);
            }

            /// <summary>
            /// Cached like Wrist.fingers: the list holds the five arrays present at first access,
            /// so assigning a new array to a finger field later doesn't update it.
            /// </summary>
            private List<TransformOverride[]> fingers;
            public List<TransformOverride[]> Fingers => GetFingers();

            public TransformOverride elbow = new TransformOverride();
            public TransformOverride wrist = new TransformOverride();
            public TransformOverride[] thumb = new TransformOverride[0];
            public TransformOverride[] index = new TransformOverride[0];
            public TransformOverride[] middle = new TransformOverride[0];
            public TransformOverride[] ring = new TransformOverride[0];
            public TransformOverride[] pinky = new TransformOverride[0];

            private List<TransformOverride[]> GetFingers()
            {
                if (fingers == null || fingers.Count <= 0)
                    fingers = new List<TransformOverride[]>
                    {
                        thumb,
                        index,
                        middle,
                        ring,
                        pinky
                    };

                return fingers;
            }
        }


        public Arm arm = new Arm();
        public ArmTransformOverride transformsOverride = new ArmTransformOverride();

        /// <summary>
        /// Local delegate used by FindChild to test a single child Transform.
        /// </summary>
        private delegate bool Predicate(Transform transform);

        protected virtual void LateUpdate()
        {
            // All discovery happens only when not playing, so at runtime the bones stay as
            // assigned or serialized.
            if (!Application.isPlaying)
            {
                if (!arm.elbowBone)
                {
                    arm.elbowBone = FindChild(transform, (child) => child.name.ToLower().Contains("elbow"));
                }

                // The wrist is rebuilt from the elbow's first child only when none is set yet, so
                // an existing wrist is kept.
                if (arm.elbowBone && arm.wrist.wristBone == null)
                {
                    arm.wrist = new Arm.Wrist(arm.elbowBone.GetChild(0));
                }

                // Any finger without bones triggers a full rescan of the wrist's children, which
                // replaces all five fingers.
                if (arm.wrist.wristBone && !arm.wrist.FingersAreSet())
                {
                    arm.wrist = new Arm.Wrist(arm.wrist.wristBone);
                }
            }
        }

        /// <summary>
        /// Not recursive: only direct children are tested, and null is returned when none matches.
        /// </summary>
        private static Transform FindChild(Transform parent, Predicate predicate)
        {
            for (int i = 0; i < parent.childCount; i++)
            {
                if (predicate(parent.GetChild(i)))
                {
                    return parent.GetChild(i);
                }
            }

            return null;
        }

        /// <summary>
        /// Runs only while the object is selected in the editor.
        /// </summary>
        protected virtual void OnDrawGizmosSelected()
        {
            arm.OnDrawGizmos();
        }
    }
}
