using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Script ScorePanel pour l'affichage du panel du score en jeu
/// </summary>
public class ScorePanel : MonoBehaviour
{
    public GameObject canvas;
    public Text score;

    void Start()
    {
        Update();
    }

    void Update()
    {

        canvas.SetActiveIfNeeded(Variables.CurrentExercice == Mode.Mirror_Ball);


        // Shows successes over total attempts. Example: 5 bounces and 2 failures display "5 / 7".
        int successes = Variables.BackBounces + Variables.PalmBounces;
        int failures = Variables.Falls + Variables.BounceErrors;
        score.text = successes.ToString() + " / " + (failures + successes).ToString();
    }
}
