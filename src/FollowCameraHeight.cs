/*
 * Matches the object's height to the main camera's, including in edit mode.
 */
using UnityEngine;

[ExecuteAlways]
public class FollowCameraHeight : MonoBehaviour
{
    private void Update()
    {
        transform.position = new Vector3(transform.position.x, Camera.main.transform.position.y, transform.position.z);
    }
}
