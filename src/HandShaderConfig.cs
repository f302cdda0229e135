/*
 * Asset of hand-shader fade settings. GetElbowFade maps Variables.HandScale from 80 to 120 onto
 * minElbowFade to maxElbowFade, clamped at both ends, so scale 100 gives 0.2045 with the defaults.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "new HandShaderConfig", menuName = "HandShaderConfig")]
public class HandShaderConfig : ScriptableObject
{
    [Range(0, 0.5f)] public float minElbowFade = 0.149f;
    [Range(0, 0.5f)] public float maxElbowFade = 0.26f;
    [Range(0, 0.5f)] public float elbowFadeDistance = 0.05f;
    [Range(0,1)] public float fadeDistance = 0.75f;
    public bool isMaskingHandInside = true;

    public float GetElbowFade()
    {
        float t = Mathf.InverseLerp(80, 120, Variables.HandScale); // lerp between scale 80 and 120 -> [0 ; 1]

        return Mathf.Lerp(minElbowFade, maxElbowFade, t);
    }
}
