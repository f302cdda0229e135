/*
 * Extension methods that set a GameObject's own active flag or a Behaviour's enabled flag only
 * when it differs, returning whether anything changed; a null component returns false.
 */
using UnityEngine;

public static class GameObjectHelper
{
    public static bool SetActiveIfNeeded(this GameObject gameObject, bool activate)
    {
        if (gameObject.activeSelf != activate)
        {
            gameObject.SetActive(activate);
            return true;
        }

        return false;
    }

    public static bool SetEnabledIfNeeded<T>(this T component, bool enable) where T : Behaviour
    {
        if (component != null && component.enabled != enable)
        {
            component.enabled = enable;
            return true;
        }

        return false;
    }
}
