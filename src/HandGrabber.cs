/*
 * Adds pinch grabbing to a tracked hand, but only when HandsManager reports SteamVR tracking.
 * Start puts a FingerDetection on the last bone of each finger, and small colliders on the finger
 * bones and the wrist. Each Update estimates wrist velocity, collects the rigidbodies under the
 * thumb's detection and, for each rigidbody, which other fingers touch it. A body held between the
 * thumb and an opposing finger is frozen and parented to the wrist bone. While it is held the
 * finger capsules stay off. Once the thumb or every other finger loses it, Release restores
 * physics, throws it with the wrist velocity and turns the capsules back on a second later.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Solvira;
using Solvira.Device.Leap;
using System.Linq;

/// <summary>
/// Script HandGrabber pour grab des objets
/// </summary>
[RequireComponent(typeof(HandSkeleton))]
public class HandGrabber : MonoBehaviour
{
    internal HandSkeleton _skeleton;
    private FingerDetection _thumb;
    private List<FingerDetection> _otherFingers = new List<FingerDetection>();
    private List<Collider> _colliders = new List<Collider>();

    /// <summary>
    /// The held body, or null. While held it is kinematic and a child of the wrist bone, and
    /// _previousParent keeps its former parent for Release.
    /// </summary>
    private Rigidbody _grabbedObject;
    private Transform _previousParent;
    private Vector3 _previousPosition;
    /// <summary>
    /// Wrist velocity in units per second: a wrist moving 0.01 in a 0.02 s frame gives 0.5. Release
    /// hands this value to the dropped body.
    /// </summary>
    private Vector3 _velocity;
    private Coroutine _releaseCoroutine;

    private void Start()
    {
        _skeleton = GetComponent<HandSkeleton>();
        // On other technologies no detections are created, so _thumb stays null and Update returns
        // at once.
        if (HandsManager.Instance.detectedTechnology == HandTrackingTechnology.SteamVR)
        {
            foreach (var finger in _skeleton.arm.wrist.Fingers)
            {
                var detection = finger.bones.Last().gameObject.AddComponent<FingerDetection>();
                detection.handGrabber = this;
                if (finger == _skeleton.arm.wrist.thumb)
                {
                    _thumb = detection;
                }
                else
                {
                    _otherFingers.Add(detection);
                }
            }

            FingerColliders();
        }
    }

    private void Update()
    {
        if (_thumb == null)
        {
            return;
        }

        _velocity = (_skeleton.arm.wrist.wristBone.position - _previousPosition) / Time.deltaTime;
        _previousPosition = _skeleton.arm.wrist.wristBone.position;

        // A body with several colliders under the thumb is listed only once.
        var hoveredRigidbodies = new List<Rigidbody>();
        foreach (var collider in _thumb.Hovered)
        {
            if (collider == null)
            {
                continue;
            }

            var rigidbody = collider.GetComponentInParent<Rigidbody>();
            if (rigidbody == null)
            {
                continue;
            }

            if (!hoveredRigidbodies.Contains(rigidbody))
            {
                hoveredRigidbodies.Add(rigidbody);
            }
        }

        // Maps each body to the distinct non-thumb fingers touching it. Colliders with no parent
        // transform are skipped.
        var hoverDict = new Dictionary<Rigidbody, List<FingerDetection>>();
        foreach (var finger in _otherFingers)
        {
            foreach (var collider in finger.Hovered)
            {
                if (collider != null && collider.transform.parent != null)
                {
                    var rb = collider.GetComponentInParent<Rigidbody>();
                    if (rb != null)
                    {
                        if (!hoverDict.ContainsKey(rb))
                        {
                            hoverDict.Add(rb, new List<FingerDetection> { finger });
                        }
                        else if (!hoverDict[rb].Contains(finger))
                        {
                            hoverDict[rb].Add(finger);
                        }
                    }
                }
            }
        }

        if (!_grabbedObject)
        {
            foreach (var rigidbody in hoveredRigidbodies)
            {
                // A grab needs the thumb and some other finger on the same body, pointing in
                // opposite directions (negative dot product), with at least one direction longer
                // than 0.05 so near-zero vectors don't count. Several bodies can match in one
                // frame; only the first one grabbed is held.
                if (hoverDict.ContainsKey(rigidbody) && hoverDict[rigidbody].Any(finger => Vector3.Dot(_thumb.Direction.normalized, finger.Direction.normalized) < 0 && (_thumb.Direction.magnitude > 0.05f || finger.Direction.magnitude > 0.05f)))
                {
                    // Grab refuses bodies without gravity, so the loop stops only once a grab has
                    // taken effect; otherwise it tries the next candidate.
                    Grab(rigidbody);
                    if (_grabbedObject) break;
                }
            }
        }
        else
        {
            foreach (var collider in _colliders)
            {
                collider.enabled = false;
            }

            // Holding needs only contact, not opposition: the body is dropped once the thumb, or
            // all the other fingers, stop touching it.
            if (!hoveredRigidbodies.Contains(_grabbedObject) || !hoverDict.ContainsKey(_grabbedObject))
            {
                Release();
            }
        }
    }

    /// <summary>
    /// Requiring useGravity also rejects a body already held by a HandGrabber, because Grab turns
    /// its gravity off.
    /// </summary>
    private void Grab(Rigidbody target)
    {
        if (!target.useGravity)
        {
            return;
        }

        target.useGravity = false;
        target.isKinematic = true;
        _previousParent = target.transform.parent;
        target.transform.SetParent(_skeleton.arm.wrist.wristBone);
        _grabbedObject = target;
    }

    private void Release()
    {
        if (_grabbedObject)
        {
            _grabbedObject.useGravity = true;
            _grabbedObject.isKinematic = false;
            _grabbedObject.velocity = _velocity;
            _grabbedObject.transform.SetParent(_previousParent);
            _previousParent = null;
            _grabbedObject = null;
        }

        // Any pending re-enable is cancelled, so the one second counts from the latest release.
        // This also runs when nothing was held.
        if (_releaseCoroutine != null)
        {
            StopCoroutine(_releaseCoroutine);
        }

        _releaseCoroutine = StartCoroutine(EnableColliders());
    }

    private IEnumerator EnableColliders()
    {
        // A realtime wait, so the delay ignores Time.timeScale.
        yield return new WaitForSecondsRealtime(1); // attend 1 seconde

        if (_grabbedObject == null) // attend si on a pas grabbe quelque chose entre temps
        {
            foreach (var collider in _colliders)
            {
                collider.enabled = true;
            }
        }

        _releaseCoroutine = null;
    }

    private void FingerColliders()
    {
        foreach (var finger in _skeleton.arm.wrist.Fingers)
        {
            foreach (var bone in finger.bones) // ajoute des capsules sur toutes les bones des doigts
            {
                var collider = bone.gameObject.AddComponent<CapsuleCollider>();
                collider.radius = 0.00005f;
                collider.height = 0.0003f;
                // Shifting the centre by half the height makes each capsule span 0 to 0.0003 along
                // the bone's local up, rather than being centred on the bone origin.
                collider.center = Vector3.up * collider.height / 2;
                _colliders.Add(collider);
            }
        }

        // The wrist box is not added to _colliders, so grabbing never switches it off.
        var wristCollider = _skeleton.arm.wrist.wristBone.gameObject.AddComponent<BoxCollider>();
        wristCollider.size = new Vector3(0.00025f, 0.00075f, 0.00075f);
        wristCollider.center = new Vector3(0, 0.0005f, 0);
    }
}
