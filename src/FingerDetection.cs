/*
 * Gives a fingertip a tiny trigger capsule, tracks overlapping colliders and estimates velocity
 * from the position LateUpdate stores each frame.
 */
using System.Collections.Generic;
using UnityEngine;

public class FingerDetection : MonoBehaviour
{
    List<Collider> _hoveredColliders = new List<Collider>();
    /// <summary>
    /// Returns a copy, so callers cannot change the tracked set.
    /// </summary>
    public List<Collider> Hovered => new List<Collider>(_hoveredColliders);
    public HandGrabber handGrabber;
    Vector3 _previousPosition;

    /// <summary>
    /// World position of the capsule's middle, matching its center offset of half the height.
    /// </summary>
    public Vector3 Center => transform.TransformPoint(Vector3.up * 0.000125f);

    /// <summary>
    /// Velocity since last frame; meaningful only when read before LateUpdate overwrites the
    /// previous position.
    /// </summary>
    public Vector3 Direction => (Center - _previousPosition) / Time.deltaTime;

    private void Start()
    {
        CapsuleCollider capsule = gameObject.AddComponent<CapsuleCollider>();
        capsule.isTrigger = true;
        capsule.radius = 0.0001f;
        capsule.height = 0.00025f;
        capsule.center = Vector3.up * capsule.height / 2;
        capsule.direction = 1; // Along Y.

        _previousPosition = Center;
    }

    private void LateUpdate()
    {
        _previousPosition = Center;
    }

    void OnTriggerEnter(Collider other)
    {
        if (!_hoveredColliders.Contains(other))
        {
            _hoveredColliders.Add(other);
        }
    }

    void OnTriggerStay(Collider other)
    {
        // The Contains check prevents duplicates.
        if (!_hoveredColliders.Contains(other))
        {
            _hoveredColliders.Add(other);
        }
    }

    void OnTriggerExit(Collider other)
    {
        if (_hoveredColliders.Contains(other))
        {
            _hoveredColliders.Remove(other);
        }
    }
}
