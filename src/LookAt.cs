/*
 * Turns this object to face the target every frame, including in edit mode.
 */
using UnityEngine;

[ExecuteAlways]
public class LookAt : MonoBehaviour
{
    public Transform target;

    void Update()
    {
        if (target != null)
        {
            this.transform.LookAt(target);
        }
    }
}
