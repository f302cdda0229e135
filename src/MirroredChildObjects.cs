/*
 * Keeps this root's children and the mirrored root's children as reflections of each other across
 * HandsManager's mirror plane, paired by child index. In each LateUpdate while the mirror is on,
 * the side not owned by the main hand copies its partner's reflected pose. With
 * NotMirroredMovement, grasping decides who follows, and interaction and respawn components are
 * switched per side. It also passes the plane to each child's material and toggles renderers. In
 * mirrored mode it respawns a pair whose main-side object crosses the plane.
 */
using UnityEngine;
using Solvira;
using Solvira.Device.Leap;

/// <summary>
/// Script MirroredChildObjects pour les objets mirror
/// </summary>
public class MirroredChildObjects : MonoBehaviour
{
    public Hand hand;

    public MirroredChildObjects mirrored;
    Renderer[] _meshRenderers;
    Transform[] _children;
    Transform[] _mirroredChildren;

    void Start()
    {
        _meshRenderers = GetComponentsInChildren<Renderer>();
        var count = transform.childCount;
        _children = new Transform[count];
        _mirroredChildren = new Transform[count];
        for (int i = 0; i < count; i++)
        {
            _children[i] = transform.GetChild(i);
            // Children are paired by index, so the mirrored root needs at least as many children,
            // in matching order; GetChild throws otherwise.
            _mirroredChildren[i] = mirrored.transform.GetChild(i);
        }
    }

    void LateUpdate()
    {
        // With the mirror off nothing is updated, and every object keeps its last pose.
        if (!HandsManager.Instance.mirrorEnabled)
        {
            return;
        }

        for (int i = 0; i < _children.Length; i++)
        {
            var child = _children[i];
            var mirroredChild = _mirroredChildren[i];

            if (child == null || mirroredChild == null)
            {
                continue;
            }

            // si on est pas en mode not mirrored movement, on applique la posotion mirroree des objets a chaque frame
            if (!Variables.NotMirroredMovement && Variables.MainHand != hand)
            {
                var p = mirroredChild.position;
                var p2 = HandsManager.Instance.MirrorPlane.ClosestPointOnPlane(p);
                // Reflection across the plane is p minus twice its offset from the nearest plane
                // point. For a plane through the origin with normal x, (0.3, 1, 0.5) maps to
                // (-0.3, 1, 0.5).
                child.position = p - 2 * (p - p2);
                var rot = Quaternion.Inverse(mirrored.transform.rotation) * mirroredChild.rotation;
                // The partner's rotation, taken relative to its root, is mirrored across the local
                // X axis. Because q and -q are the same rotation, (-x, y, z, -w) equals (x, -y,
                // -z, w). The result is applied relative to this child's parent.
                child.localRotation = new Quaternion(-rot.x, rot.y, rot.z, -rot.w);
            }

            bool isGrasped = child.GetComponent<Leap.Unity.Interaction.InteractionBehaviour>()?.isGrasped ?? false;
            bool isMirroredGrasped = mirroredChild.GetComponent<Leap.Unity.Interaction.InteractionBehaviour>()?.isGrasped ?? false;
            // In this mode the main-side object follows its reflected partner only while it is not
            // grasped. The other side follows only while its partner is grasped, and also copies
            // linear and angular velocity.
            if (Variables.NotMirroredMovement)
            {
                if (Variables.MainHand == hand && !isGrasped)
                {
                    child.position = mirroredChild.position - 2 * (mirroredChild.position - HandsManager.Instance.MirrorPlane.ClosestPointOnPlane(mirroredChild.position));
                    var rot = Quaternion.Inverse(mirrored.transform.rotation) * mirroredChild.rotation;
                    child.localRotation = new Quaternion(-rot.x, rot.y, rot.z, -rot.w);
                }
                if (Variables.MainHand != hand && isMirroredGrasped)
                {
                    child.position = mirroredChild.position - 2 * (mirroredChild.position - HandsManager.Instance.MirrorPlane.ClosestPointOnPlane(mirroredChild.position));
                    var rot = Quaternion.Inverse(mirrored.transform.rotation) * mirroredChild.rotation;
                    child.localRotation = new Quaternion(-rot.x, rot.y, rot.z, -rot.w);
                    child.GetComponent<Rigidbody>().velocity = mirroredChild.GetComponent<Rigidbody>().velocity;
                    child.GetComponent<Rigidbody>().angularVelocity = mirroredChild.GetComponent<Rigidbody>().angularVelocity;
                }
            }

            if (child.GetComponent<Leap.Unity.Interaction.InteractionBehaviour>())
            {
                child.GetComponent<Leap.Unity.Interaction.InteractionBehaviour>().enabled = !Variables.NotMirroredMovement || Variables.MainHand == hand;
            }

            if (child.GetComponent<RespawnableObject>())
            {
                // In NotMirroredMovement mode, respawn checks are off on the main side, and off on
                // the other side while its partner is grasped.
                child.GetComponent<RespawnableObject>().enabled = !Variables.NotMirroredMovement || (Variables.MainHand != hand && !isMirroredGrasped);
            }

            if (child.GetComponent<Renderer>())
            {
                var material = child.GetComponent<Renderer>().material;
                material.SetVector("_mirrorOrigin", HandsManager.Instance.MirrorPosition);
                // The two sides get opposite signs of MirrorDirection as their normal, positive
                // for the left hand.
                material.SetVector("_mirrorNormal", (hand == Hand.Left ? 1 : -1) * HandsManager.Instance.MirrorDirection);
                material.SetInt("_mirrorEnabled", HandsManager.Instance.mirrorEnabled && Variables.MainHandVisibility != HandVisibility.Hidden ? 1 : 0);
            }
        }

        //Les mains elles-memes

        foreach (var renderer in _meshRenderers)
        {
            // The other side is always rendered. The main side is rendered only when it is Visible
            // and NotMirroredMovement is off.
            renderer.enabled = (Variables.MainHandVisibility == HandVisibility.Visible || Variables.MainHand != hand) && (!Variables.NotMirroredMovement || Variables.MainHand != hand);
        }

        if (!Variables.NotMirroredMovement)
        {
            for (int i = 0; i < _children.Length; i++)
            {
                var interactionBehaviour = _children[i].GetComponent<Leap.Unity.Interaction.InteractionBehaviour>();
                if (interactionBehaviour != null && !interactionBehaviour.isGrasped)
                {
                    // Signed distance along MirrorDirection. A main Right hand expects it to be 0
                    // or above, and a main Left hand 0 or below, so with main Right a value of
                    // -0.1 re-parents and respawns both objects of the pair.
                    var dist = Vector3.Dot(_children[i].position - HandsManager.Instance.MirrorPosition, HandsManager.Instance.MirrorDirection);
                    if (hand == Variables.MainHand)
                    {
                        if (Variables.MainHand == Hand.Right && dist < 0 || Variables.MainHand == Hand.Left && dist > 0)
                        {
                            _children[i].SetParent(transform);
                            _mirroredChildren[i].SetParent(mirrored.transform);
                            _children[i].GetComponent<RespawnableObject>().TriggerRespawn();
                            _mirroredChildren[i].GetComponent<RespawnableObject>().TriggerRespawn();
                            Debug.Log("respawn()");
                        }
                    }
                }
            }
        }
    }

    private void OnDestroy()
    {
        for (int i = 0; i < _children.Length; i++)
        {
            Destroy(_children[i].gameObject); //On detruit les gameobjects parent qui servent a initialiser le monde mirror
        }
    }

    private void InvertObjects(Transform a, Transform b)
    {
        var aPosition = a.position;
        a.position = b.position;
        b.position = aPosition;
        var aRotation = a.rotation;
        a.rotation = b.rotation;
        b.rotation = aRotation;

        var aRigidbody = a.GetComponent<Rigidbody>();
        var bRigidbody = b.GetComponent<Rigidbody>();

        Debug.Log("Invert objects ! ", a.gameObject);

        aRigidbody.velocity = bRigidbody.velocity = Vector3.zero;
        aRigidbody.angularVelocity = bRigidbody.angularVelocity = Vector3.zero;
    }
}
