/*
 * Shows the patient and practitioner mirror popups while HandsManager reports a mirror collision,
 * and bobs the patient popup's arrows.
 */
using UnityEngine;
using Solvira;
using Solvira.Device.Leap;

/// <summary>
/// Popup que le meilleurs fonctionne avec limite du miroir
/// </summary>
public class PopupManager : MonoBehaviour
{
    public GameObject patientMirrorPopUp;
    public RectTransform patientMirrorPopUp_LeftArrow;
    public RectTransform patientMirrorPopUp_RightArrow;
    public GameObject practitionerMirrorPopUp;

    void Start()
    {
        patientMirrorPopUp.SetActive(false);
    }

    void Update()
    {
        this.patientMirrorPopUp.SetActive(HandsManager.Instance.MirrorCollisionDetected());
        this.practitionerMirrorPopUp.SetActive(HandsManager.Instance.MirrorCollisionDetected());

        float movementSpeed = 3;
        float padding = 16;
        // t = |sin(3·time)| repeats about every 1.05 s, moving the arrows between x = ±80 at t = 0
        // and x = ±64 at t = 1.
        float t = Mathf.Abs(Mathf.Sin(movementSpeed * Time.time));
        this.patientMirrorPopUp_LeftArrow.anchoredPosition = new Vector2(Mathf.Lerp(-64 - padding, -64, t), 0);
        this.patientMirrorPopUp_RightArrow.anchoredPosition = new Vector2(Mathf.Lerp(64 + padding, 64, t), 0);
    }
}
