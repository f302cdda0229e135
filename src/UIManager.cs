/*
 * Each frame, updates the settings and results UI from the current exercise and the stored
 * parameters. It shows or hides element groups, enables or disables sliders and buttons, and sets
 * the mirror buttons' state. Every serialized field and array must be assigned in the inspector,
 * as Update dereferences them without null checks.
 */
using Solvira.Utility.UI;
using UnityEngine;
using VIVE.OpenXR.Samples.Hand;
using Solvira;
using Solvira.Device.Leap;

public class UIManager : MonoBehaviour
{
	public SliderBlock skinColorSlider = null;
	public DropdownBlock patientPosition = null;
	public SliderBlock tableHeight = null;
	public SliderBlock handScale = null;
	public GameObject[] mirrorAndBallElements = null;
	public SliderBlock[] mirrorAndBallSequencedObjects = null;
	public GameObject[] mirrorAndBallResults = null;
	public GameObject[] mirrorAndObjectsElements = null;
	public GameObject[] notMirroredMovementElements = null;
	public ButtonBlock newBallButton = null;
	public GameObject newBallErrorMessage = null;
	public ManualStartPauseStopButtons mirrorButtons = null;

	void Update()
	{
		foreach (GameObject go in mirrorAndBallElements)
		{
			// Ball-only elements are hidden in the object exercise, and the reverse holds for the
			// object group below.
			go.SetActiveIfNeeded(Variables.CurrentExercice == Mode.Mirror_Ball);
		}

		foreach (GameObject go in mirrorAndBallResults)
		{
			go.SetActiveIfNeeded(Variables.CurrentExercice == Mode.Mirror_Ball);
		}

		foreach (GameObject go in mirrorAndObjectsElements)
		{
			go.SetActiveIfNeeded(Variables.CurrentExercice == Mode.Mirror_Object);
		}

		// The skin colour slider only applies to the Skin hand type.
		skinColorSlider.interactable = Variables.HandSkin == SkinType.Skin;

		foreach (SliderBlock sb in mirrorAndBallSequencedObjects)
		{
			// These sliders show only when the ball exercise runs in Sequence mode.
			sb.gameObject.SetActiveIfNeeded(Variables.CurrentExercice == Mode.Mirror_Ball && Variables.Sequence == SequenceType.Sequence);
		}

		newBallButton.interactable = HandTrackingUtils.IsAnyHandTracked();
		// The error message shows only when no hand is tracked and the ball exercise is active.
		newBallErrorMessage.SetActiveIfNeeded(!newBallButton.interactable && Variables.CurrentExercice == Mode.Mirror_Ball);

		patientPosition.gameObject.SetActiveIfNeeded(Variables.CurrentExercice != Mode.Mirror_Object);
		// Table height can be edited only when the patient is seated.
		tableHeight.interactable = Variables.PatientPosition == Position.Seated;

		// The first two arguments are opposites, taken from whether the mirror is enabled; the
		// third is always false.
		mirrorButtons.ManualState(Singleton<HandsManager>.Instance.mirrorEnabled, !Singleton<HandsManager>.Instance.mirrorEnabled, false);

		handScale.gameObject.SetActiveIfNeeded(!Variables.AutomaticHandScaling);
	}

	public void SetTableHeight(float value)
	{
		Variables.TableHeight = value;
	}

	public void CalibrateFingers()
	{
		Singleton<GameManager>.Instance.CalibrateFingers();
	}
}
