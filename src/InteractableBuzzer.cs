/*
 * A push button that lights up and raises OnPressed when a collider under a Leap
 * InteractionManager enters its trigger. The trigger callbacks keep a list of touching colliders.
 * Update prunes that list and reads Collision from it or from the mirrorFrom buzzer. It then sets
 * colour, light and button depth, and invokes OnPressed on the press. In edit mode it reapplies
 * the material and light colour instead of the runtime tinting.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

[ExecuteAlways]
public class InteractableBuzzer : MonoBehaviour
{
    public float pushDistance = 0.05f;
    public Material material;
    [Space(10)]
    public Renderer baseRenderer;
    public Renderer buttonRenderer;
    public Light light;
    public Transform buttonPivot;

    [Space(10)] public UnityEvent OnPressed = new UnityEvent();

    private List<Collider> _collisions = new List<Collider>();
    public InteractableBuzzer mirrorFrom;

    /// <summary>
    /// Pressed when this buzzer or the mirrorFrom buzzer has a touching collider. With no
    /// mirrorFrom, the second test is false.
    /// </summary>
    public bool Collision => _collisions.Count > 0 || mirrorFrom?._collisions?.Count > 0;
    private bool _prevCollision;

    private void Start()
    {
        baseRenderer.material = material;
        buttonRenderer.material = material;

        light.color = material.color;
    }

    private void Update()
    {
        // A collider disabled or destroyed inside the trigger sends no exit, so it is dropped here.
        _collisions.RemoveAll(collider => !collider || !collider.enabled || !collider.gameObject.activeInHierarchy);

        if (!Application.isPlaying)
        {
            baseRenderer.material = material;
            buttonRenderer.material = material;

            light.color = material.color;
        }

        if (Application.isPlaying)
        {
            // Unpressed parts are dimmed to a quarter of the colour, so (1, 0.8, 0.4) becomes
            // (0.25, 0.2, 0.1).
            baseRenderer.material.color = Collision ? material.color : Color.Lerp(Color.black, material.color, 0.25f);
            buttonRenderer.material.color = Collision ? material.color : Color.Lerp(Color.black, material.color, 0.25f);

            light.enabled = Collision;
        }

        buttonPivot.localPosition = Vector3.forward * (Collision ? 0 : pushDistance);

        // Fires only on the frame Collision turns true, so holding a press does not repeat
        // OnPressed.
        if (_prevCollision != Collision && Collision)
        {
            OnPressed.Invoke();
        }

        _prevCollision = Collision;
    }

    private void OnTriggerEnter(Collider collider)
    {
        if (collider.GetComponentInParent<Leap.Unity.Interaction.InteractionManager>() != null)
        {
            if (!_collisions.Contains(collider))
            {
                _collisions.Add(collider);
            }
        }
    }

    private void OnTriggerExit(Collider collider)
    {
        if (collider.GetComponentInParent<Leap.Unity.Interaction.InteractionManager>() != null)
        {
            _collisions.Remove(collider);
        }
    }
}
