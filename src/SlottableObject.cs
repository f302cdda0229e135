/*
 * Snaps an object into its slot when it comes close, or when it crosses the mirror onto the main
 * hand's opposite side. Snapping freezes the rigidbody and moves the object onto the slot.
 */
using Leap.Unity.Interaction;
using UnityEngine;
using Solvira;
using Solvira.Device.Leap;

public class SlottableObject : MonoBehaviour
{
    public Transform slot;

    private InteractionBehaviour _interactionBehaviour;
    private Rigidbody _attachedRigidbody;
    private bool isSlotted;
    private System.Diagnostics.Stopwatch _stopwatch = new System.Diagnostics.Stopwatch();
    void Start()
    {
        if (!_interactionBehaviour)
        {
            _interactionBehaviour = this.GetComponent<InteractionBehaviour>();
        }
        if (!_attachedRigidbody)
        {
            _attachedRigidbody = this.GetComponent<Rigidbody>();
        }
    }

    void Update()
    {
        // The threshold is a quarter of the scale's magnitude: at scale (1,1,1) that is about
        // 0.433 units.
        if (Vector3.Distance(transform.position, slot.transform.position) < 0.5f*transform.lossyScale.magnitude/2)
        {
            // Snap only on entering range; while it stays in range it is not forced back each
            // frame.
            if (!isSlotted)
            {
                isSlotted = true;
                AttachToSlot();
            }
        }
        else
        {
            // Reset values
            isSlotted = false;
            _attachedRigidbody.isKinematic = false;
        }

        if (Singleton<HandsManager>.Instance.mirrorEnabled)
        {
            // The sign of this dot product tells which side of the mirror plane the object is on.
            float side = Vector3.Dot(transform.position - Singleton<HandsManager>.Instance.MirrorPosition,
                Singleton<HandsManager>.Instance.MirrorDirection);
            if (Variables.MainHand == Hand.Right && side < 0)
            {
                AttachToSlot();
            }

            if (Variables.MainHand == Hand.Left && side > 0)
            {
                AttachToSlot();
            }
        }
    }

    void AttachToSlot()
    {
        MirroredChildObjects parent = GetComponentInParent<MirroredChildObjects>();
        // Objects under a MirroredChildObjects that belongs to the other hand are never snapped.
        if (parent == null || parent.hand == Variables.MainHand)
        {
            ForceAttach();
        }
    }

    void ForceAttach()
    {
        _attachedRigidbody.isKinematic = true;
        transform.position = slot.transform.position;
    }
}
