using System;
using UnityEngine;

/// <summary>
/// Script debug pour afficher les bones
/// </summary>
[ExecuteInEditMode]
public class SkinnedMeshBonesGizmos : MonoBehaviour
{
    [Header("Affichage")]
    public Color boneColor = Color.green;
    public Color linkColor = Color.yellow;
    public float boneSphereSize = 0.01f;

    SkinnedMeshRenderer smr;

    private void OnDrawGizmos()
    {
        if (smr == null) // Essayez de récupérer le SkinnedMeshRenderer
        {
            smr = GetComponent<SkinnedMeshRenderer>();
        }

        if (smr == null || smr.bones == null) // Vérifiez si le smr ou les bones sont toujours nuls
            return;

        Gizmos.color = boneColor;

        foreach (Transform bone in smr.bones)
        {
            if (bone == null) // Vérifiez si un bone actif est nul
                continue;

            Gizmos.color = boneColor;
            Gizmos.DrawSphere(bone.position, boneSphereSize);

            // A line is drawn only when the parent bone is also in this renderer's bone list.
            if (bone.parent != null && Array.IndexOf(smr.bones, bone.parent) != -1)
            {
                Gizmos.color = linkColor;
                Gizmos.DrawLine(bone.position, bone.parent.position);
            }
        }
    }
}
