/*
 * Swings local rotation between two Euler angles along a curve, even in edit mode.
 */
using UnityEngine;

[ExecuteAlways]
public class ArrowAnimation : MonoBehaviour
{
    public Vector3 from;
    public Vector3 to;
    public AnimationCurve animation;
    
    private void Update()
    {
        // Repeats every 3 seconds.
        var evaluationTime = Time.time % 3;
        
        transform.localEulerAngles = Vector3.LerpUnclamped(from, to, animation.Evaluate(evaluationTime));
    }
}
