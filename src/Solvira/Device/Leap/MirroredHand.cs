/*
 * Makes this skeleton a reflected copy of targetHand. Each LateUpdate it places its root at the
 * mirror origin, facing along the mirror normal, then copies the world pose of the target's elbow,
 * wrist and finger bones. Finally it negates the root's local z scale, which reflects all of those
 * bones across the mirror plane. Execution order 120 runs it after plain skeletons at 80.
 */
using UnityEngine;
using UnityEngine.Serialization;

namespace Solvira.Device.Leap
{
    [DefaultExecutionOrder(120)]
    public class MirroredHand : HandSkeleton
    {
        public HandSkeleton targetHand;

        public enum ScalingMode
        {
            None,
            Duplication,
            Inversion,
            Inversion_And_Setting,
        };

        public ScalingMode scalingMode;

        protected override void LateUpdate()
        {
            base.LateUpdate();

            transform.position = Singleton<HandsManager>.Instance.MirrorPosition;
            transform.LookAt(transform.position + Singleton<HandsManager>.Instance.MirrorDirection);

            if (targetHand != null)
            {
                // Copying the target's scale first resets the z sign each frame, so the final
                // negation never accumulates. For example, a target scale of (1, 1, 1) ends as (1,
                // 1, −1).
                transform.localScale = targetHand.transform.localScale;
                MirrorTransform(arm.elbowBone, targetHand.arm.elbowBone);
                MirrorTransform(arm.wrist.wristBone, targetHand.arm.wrist.wristBone);

                // Finger copying pairs bones by index, so both rigs need matching finger bone
                // counts.
                if (targetHand.arm.wrist.FingersAreSet())
                    for (int j = 0; j < targetHand.arm.wrist.Fingers.Count; j++)
                    {
                        for (int i = 0; i < targetHand.arm.wrist.Fingers[j].bones.Count; i++)
                        {
                            MirrorTransform(arm.wrist.Fingers[j].bones[i], targetHand.arm.wrist.Fingers[j].bones[i]);
                        }
                    }

                // Override the local z scale just to reverse the hand.
                transform.localScale = new Vector3(transform.localScale.x, transform.localScale.y, -transform.localScale.z);
            }

            // Copies world position and rotation but local scale; the bones are reflected
            // afterwards through the negative root scale.
            void MirrorTransform(Transform transform, Transform origin)
            {
                transform.position = origin.position;
                transform.localScale = origin.localScale;
                transform.rotation = origin.rotation;
            }
        }
    }
}
