/*
 * Drives a scene's start and pause buttons and the flags isStarted, isPaused and isStopped. Start
 * fills the button labels from translations, with a built-in fallback. It resizes the pause button
 * to leave room for stop when displayStopButton is set, and wires clicks to StartAction and
 * PauseAction. Update then shows start while not started, and shows pause (plus stop, if enabled)
 * while started. StartAction and PauseAction switch the mirror through GameManager before raising
 * their events.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Solvira;
using Solvira.PatientManager;
using Solvira.PatientManager.Settings;

/// <summary>
/// Boutons d'une scene, pour manuellement start/pause/stop
/// </summary>
public class ManualStartPauseStopButtons : MonoBehaviour
{
    public bool displayStopButton = false;
    public Button start;
    public Button pause;
    public Button stop;

    public bool isStarted { get; private set; } = false;
    public bool isPaused { get; private set; } = false;
    /// <summary>
    /// The flags start in the stopped state. Update reads only isStarted, so the paused and stopped
    /// states both show the start button.
    /// </summary>
    public bool isStopped { get; private set; } = true;

    public UnityEvent OnStart = new UnityEvent();
    public UnityEvent OnPause = new UnityEvent();
    public UnityEvent OnStop = new UnityEvent();

    void Start()
    {
        ApplyLocalization(true);
        ApplyTransforms();
        ApplyListeners();
    }

    void Update()
    {
        start.gameObject.SetActiveIfNeeded(!isStarted);
        pause.gameObject.SetActiveIfNeeded(isStarted);
        stop.gameObject.SetActiveIfNeeded(displayStopButton && isStarted);
    }

    void ApplyTransforms()
    {
        if (pause)
        {
            // With stop shown, the pause button narrows by 72 units and moves 36 left. With a
            // centred pivot its left edge stays put and 72 units free up on the right.
            pause.GetComponent<RectTransform>().sizeDelta = new Vector2(displayStopButton ? -72 : 0, 0);
        }
        if (pause)
        {
            pause.GetComponent<RectTransform>().anchoredPosition = new Vector2(displayStopButton ? -36 : 0, 0);
        }
    }

    void ApplyLocalization(bool verbose = false)
    {
        string startButtonLabel = Solvira.PatientManager.GPv3.GetTranslation("start_button_label");
        // A result equal to the key counts as a missing translation and is replaced by a
        // language-based fallback. verbose is true only from Start, so the warning is logged once.
        if (startButtonLabel == "start_button_label")
        {
            if (verbose)
            {
                Debug.LogWarning("Please add the key start_button_label to the translation list");
            }
            startButtonLabel = Solvira.PatientManager.Settings.CommonSettings.GetLanguage() == Language.FR ? "COMMENCER" : "START";
        }

        string pauseButtonLabel = Solvira.PatientManager.GPv3.GetTranslation("pause_button_label");
        if (pauseButtonLabel == "pause_button_label")
        {
            if (verbose)
            {
                Debug.LogWarning("Please add the key pause_button_label to the translation list");
            }
            pauseButtonLabel = Solvira.PatientManager.Settings.CommonSettings.GetLanguage() == Language.FR ? "PAUSE" : "PAUSE";
        }

        if (start)
        {
            start.GetComponentInChildren<Text>().text = startButtonLabel;
        }
        if (pause)
        {
            pause.GetComponentInChildren<Text>().text = pauseButtonLabel;
        }
    }

    void ApplyListeners()
    {
        start.onClick.AddListener(StartAction);
        pause.onClick.AddListener(PauseAction);
    }

    void OnDestroy()
    {
        // Removes every listener on these buttons, including any added outside this class.
        start.onClick.RemoveAllListeners();
        pause.onClick.RemoveAllListeners();
        stop.onClick.RemoveAllListeners();
    }

    //Les boutons appellent juste les methodes de manager generique qui donnent les instructions a la scene
    public void StartAction()
    {
        isStarted = true;
        isPaused = false;
        isStopped = false;

        // The mirror is switched before the event, so OnStart listeners already see it enabled.
        GameManager.Instance.EnableMirror();
        OnStart.Invoke();
    }
    public void PauseAction()
    {
        isStarted = false;
        isPaused = true;
        isStopped = false;

        GameManager.Instance.DisableMirror();
        OnPause.Invoke();
    }
    void StopAction()
    {
        isStarted = false;
        isPaused = false;
        isStopped = true;

        OnStop.Invoke();
    }

    /// <summary>
    /// Sets the flags as given, with no events and no mirror change. Any mix is accepted, and
    /// Update follows only play.
    /// </summary>
    public void ManualState(bool play, bool pause, bool stop)
    {
        isStarted = play;
        isPaused = pause;
        isStopped = stop;
    }
}
