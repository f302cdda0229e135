/*
 * Tells whether each hand is currently tracked, according to the technology chosen by
 * HandsManager. For Leap, it checks for a hand of that side in the provider's current frame. For
 * SteamVR, it reads OpenXR joint data and requires the first joint to be position-tracked and not
 * frozen in place. Static fields carry each hand's last position and still count between calls, so
 * the counting advances per call rather than per frame.
 */
namespace VIVE.OpenXR.Samples.Hand
{
    using Leap;
    using UnityEngine;
    using VIVE.OpenXR.Hand;
    using Solvira;
    using Solvira.Device.Leap;

    public static class HandTrackingUtils
    {
        /// <summary>
        /// Per-hand state for freeze detection; IsAnyHandTracked also advances it, since it calls
        /// the detection methods.
        /// </summary>
        private static Vector3 lastLeftWristPos = Vector3.zero;
        private static int stillFramesLeft = 0;

        private static Vector3 lastRightWristPos = Vector3.zero;
        private static int stillFramesRight = 0;

        public static bool LeftHandIsDetected()
        {
            if (Singleton<HandsManager>.Instance.detectedTechnology == HandTrackingTechnology.Leap)
            {
                return HandsManager.GetLeapProvider().CurrentFrame.Hands.Exists((Leap.Hand h) => h.IsLeft);
            }
            else if (Singleton<HandsManager>.Instance.detectedTechnology == HandTrackingTechnology.SteamVR)
            {
                if (XR_EXT_hand_tracking.Interop.GetJointLocations(true, out var locations))
                {
                    XrHandJointLocationEXT wrist = locations[0];

                    GetVectorFromOpenXR(wrist.pose.position, out Vector3 wristPos);

                    // An untracked joint returns false without touching the still counter or the
                    // last position.
                    if ((wrist.locationFlags & (ulong)XrSpaceLocationFlags.XR_SPACE_LOCATION_POSITION_TRACKED_BIT) != 0)
                    {
                        // A move shorter than 0.0001 units counts as still; any larger move resets
                        // the count to zero.
                        if (Vector3.Distance(wristPos, lastLeftWristPos) < 0.0001f)
                        {
                            stillFramesLeft++;
                        }
                        else
                        {
                            stillFramesLeft = 0;
                        }

                        lastLeftWristPos = wristPos;

                        // Reports lost after 180 consecutive still calls; at 90 calls per second
                        // that is 2 seconds instead of 3.
                        return stillFramesLeft < 3 * 60; // bloqué à 3 secondes (framerate au moins à 60 fps constant)
                    }
                }

                // Also reached when the joint locations can't be read.
                return false;
            }
            else
            {
                // Logs an error on every call when the technology is None.
                Debug.LogError("HandTrackingUtils: Unknown hand tracking technology.");
                return false;
            }
        }

        public static bool RightHandIsDetected()
        {
            if (Singleton<HandsManager>.Instance.detectedTechnology == HandTrackingTechnology.Leap)
            {
                // Same rules as the left hand, with its own still counter and last position.
                return HandsManager.GetLeapProvider().CurrentFrame.Hands.Exists((Leap.Hand h) => h.IsRight);
            }
            else if (Singleton<HandsManager>.Instance.detectedTechnology == HandTrackingTechnology.SteamVR)
            {
                if (XR_EXT_hand_tracking.Interop.GetJointLocations(false, out var locations))
                {
                    XrHandJointLocationEXT wrist = locations[0];

                    GetVectorFromOpenXR(wrist.pose.position, out Vector3 wristPos);

                    if ((wrist.locationFlags & (ulong)XrSpaceLocationFlags.XR_SPACE_LOCATION_POSITION_TRACKED_BIT) != 0)
                    {
                        if (Vector3.Distance(wristPos, lastRightWristPos) < 0.0001f)
                        {
                            stillFramesRight++;
                        }
                        else
                        {
                            stillFramesRight = 0;
                        }
                        lastRightWristPos = wristPos;

                        return stillFramesRight < 3 * 60; // bloqué à 3 secondes (framerate au moins à 60 fps constant)
                    }
                }

                return false;
            }
            else
            {
                Debug.LogError("HandTrackingUtils: Unknown hand tracking technology.");
                return false;
            }
        }

        /// <summary>
        /// Short-circuits: when the left hand is detected, the right check is skipped and its still
        /// counter doesn't advance.
        /// </summary>
        public static bool IsAnyHandTracked()
        {
            return LeftHandIsDetected() || RightHandIsDetected();
        }

        public static void GetVectorFromOpenXR(XrVector3f xrVec3, out Vector3 vec)
        {
            // Negating z converts between OpenXR's right-handed space and Unity's left-handed one.
            vec.x = xrVec3.x;
            vec.y = xrVec3.y;
            vec.z = -xrVec3.z;
        }

        public static void GetQuaternionFromOpenXR(XrQuaternionf xrQuat, out Quaternion qua)
        {
            // Negating z and w equals negating x and y, since q and −q describe the same rotation.
            qua.x = xrQuat.x;
            qua.y = xrQuat.y;
            qua.z = -xrQuat.z;
            qua.w = -xrQuat.w;
        }
    }
}
