// Stand-in for the OpenXR hand-tracking extension (XR_EXT_hand_tracking): GetJointLocations
// returns the joints the host last reported for a hand, false when it reported none. Joint 0
// carries the wrist pose and its location flags (POSITION_TRACKED = 0x8, as in OpenXR).
// Member for the host only: Interop.ReportJoints.
namespace VIVE.OpenXR
{
    public struct XrVector3f { public float x, y, z; }
    public struct XrQuaternionf { public float x, y, z, w; }
    public struct XrPosef { public XrQuaternionf orientation; public XrVector3f position; }

    public enum XrSpaceLocationFlags : ulong { XR_SPACE_LOCATION_POSITION_TRACKED_BIT = 0x8 }

    public class XR_EXT_hand_tracking
    {
        public static class Interop
        {
            private static Hand.XrHandJointLocationEXT[] left, right;

            /// <summary>The device reports a hand's joints, or null when it sees no hand (host only).</summary>
            public static void ReportJoints(bool isLeft, Hand.XrHandJointLocationEXT[] joints)
            {
                if (isLeft) left = joints; else right = joints;
            }

            public static bool GetJointLocations(bool isLeft, out Hand.XrHandJointLocationEXT[] handJointLocation)
            {
                handJointLocation = isLeft ? left : right;
                return handJointLocation != null;
            }
        }
    }
}

namespace VIVE.OpenXR.Hand
{
    public struct XrHandJointLocationEXT
    {
        public ulong locationFlags;
        public XrPosef pose;
    }
}
