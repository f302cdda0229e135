/*
 * Measures, for each finger, an angle around that finger's base-bone axis between a target point
 * and a reference point. Update reads the skeleton's fingers in order and writes one angle per
 * finger into resultAngles, which GetResultAngles hands out.
 */
using System.Collections.Generic;
using UnityEngine;
using Solvira.Device.Leap;
public class MirrorFingersGame : MonoBehaviour
{
    public HandSkeleton handSkeleton;

    public List<Transform> FingerPoints = new List<Transform>();
    public List<Transform> FingerTargets = new List<Transform>();

    public float[] targetAngles = new float[5];
    float[] resultAngles = new float[5];

    void Update()
    {
        // FingerTargets and FingerPoints need at least as many entries as the skeleton has
        // fingers, and resultAngles holds only five.
        for (int i = 0; i < handSkeleton.arm.wrist.Fingers.Count; i++)
        {
            Transform hand = handSkeleton.arm.wrist.Fingers[i].bones[0];
            Vector3 handPosition = hand.position;

            Vector3 target = FingerTargets[i].position - handPosition;
            Vector3 axis = handSkeleton.arm.wrist.Fingers[i].bones[0].forward;

            Vector3 palm = FingerPoints[i].position - handPosition;
            // The result is in degrees, from -180 to 180, with its sign taken around the reversed
            // bone axis.
            resultAngles[i] = SignedProjectedAngle(target, palm, -axis);
        }
    }

    public float[] GetResultAngles()
    {
        // Returns the same array that each Update overwrites, not a snapshot.
        return resultAngles;
    }

    Vector3 Rotate(Vector3 vector, float angle, Vector3 axis)
    {
        return Quaternion.AngleAxis(angle, axis) * vector;
    }

    Vector3 Rotate(Vector3 point, float angle, Vector3 axis, Vector3 origin)
    {
        return Quaternion.AngleAxis(angle, axis) * (point - origin) + origin;
    }

    float SignedProjectedAngle(Vector3 from, Vector3 to, Vector3 axis)
    {
        // A plane through the origin, so ClosestPointOnPlane only removes each vector's component
        // along the axis.
        Plane plane = new Plane(axis, Vector3.zero);
        var p = plane.ClosestPointOnPlane(from);
        var q = plane.ClosestPointOnPlane(to);
        return Vector3.SignedAngle(p, q, axis);
    }
}
