using UnityEngine;

public class SpawnObjectAtPosition : MonoBehaviour
{
    public Transform objectToSpawn; // Assign your object to this variable in the Unity Editor
    public Transform spawnPoint;    // Assign the empty child object (where you want to spawn your object) to this variable in the Unity Editor

    /// <summary>
    /// Ignores the spawn point's rotation, so the copy always appears unrotated and without a
    /// parent.
    /// </summary>
    public void SpawnObject()
    {
        // Instantiate the object at the spawn point's position
        Instantiate(objectToSpawn, spawnPoint.position, Quaternion.identity);
    }
}
