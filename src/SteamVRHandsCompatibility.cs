/*
 * Each frame, points the DuplicatedHand at the SteamVR skeleton when SteamVR tracking is detected.
 * Any other technology gets the Leap Motion skeleton.
 */
using Solvira;
using Solvira.Device.Leap;
using UnityEngine;

[RequireComponent(typeof(DuplicatedHand))]
public class SteamVRHandsCompatibility : MonoBehaviour
{
    public HandSkeleton leapMotionTrackedHand;
    public HandSkeleton steamVRTrackedHand;
    
    private DuplicatedHand _duplicatedHand;

    void Start()
    {
        this._duplicatedHand = this.GetComponent<DuplicatedHand>();
    }

    void Update()
    {
        if (Singleton<HandsManager>.Instance.detectedTechnology ==
            HandTrackingTechnology.SteamVR)
        {
            this._duplicatedHand.targetHand = this.steamVRTrackedHand;
        }
        else
        {
            this._duplicatedHand.targetHand = this.leapMotionTrackedHand;
        }
    }
}
