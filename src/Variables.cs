/*
 * Holds the app's enums and a static facade over settings and results kept by GPv3. Each parameter
 * property reads its value through TryGetParameter with a default and writes it through
 * TrySetParameter, with enums stored as ints. The result properties read through GetResult, give 0
 * when that throws, and write through TrySetResult. Setting any bounce or fall count recomputes
 * Score.
 */
using System;
using Solvira.PatientManager;
using UnityEngine;
using Solvira;
using Solvira.Tools;

public enum SkinType { Blue, Skin, Robot, None }
public enum Mode { Mirror_Ball, Mirror_Object }
public enum Position { Standing, Seated }
public enum T { A, B }
public enum Responder { Space, Mouse, Manette }
public enum MiniGame { Free, Buzzers, Slots, Shapes }
public enum Hand { Left, Right }
public enum HandPose { Hide, Opened, Spread }
public enum HandVisibility { Visible, Hidden, Frozen }
public enum SequenceType { Sequence, Alternative, Random }
public static class Variables
{
	/// <summary>
	/// The project index maps to the enum's order: 0 is Mirror_Ball and 1 is Mirror_Object.
	/// </summary>
	public static Mode CurrentExercice => (Mode)Tools.Projects.GetProjectIndex();
	public static Position PatientPosition
	{
		// The object exercise always reports Seated, whatever value is stored; the setter still
		// writes to the store.
		get => CurrentExercice == Mode.Mirror_Object ? Position.Seated : (Position)GPv3.TryGetParameter<int>("position", (int)Position.Standing);
		set => GPv3.TrySetParameter<int>("position", (int)value);
	}

	public static SkinType HandSkin
	{
		// Enum-typed parameters are cast from the stored int, so the int must lie within the
		// enum's range.
		get => (SkinType)GPv3.TryGetParameter<int>("handSkin", (int)SkinType.Blue);
		set => GPv3.TrySetParameter<int>("handSkin", (int)value);
	}

	public static float SkinBlending
	{
		get => GPv3.TryGetParameter<float>("skinBlending", 0f);
		set => GPv3.TrySetParameter<float>("skinBlending", value);
	}

	public static Hand MainHand
	{
		get => (Hand)GPv3.TryGetParameter<int>("mainHand", (int)Hand.Left);
		set => GPv3.TrySetParameter<int>("mainHand", (int)value);
	}

	public static HandPose HandPose
	{
		get => (HandPose)GPv3.TryGetParameter<int>("handPose", (int)HandPose.Hide);
		set => GPv3.TrySetParameter<int>("handPose", (int)value);
	}

	public static HandVisibility MainHandVisibility
	{
		get => (HandVisibility)GPv3.TryGetParameter<int>("mainHandVisibility", (int)HandVisibility.Visible);
		set => GPv3.TrySetParameter<int>("mainHandVisibility", (int)value);
	}

	public static float BounceHeight
	{
		get => GPv3.TryGetParameter<float>("bounceHeight", 0.3f);
		set => GPv3.TrySetParameter<float>("bounceHeight", value);
	}

	public static float BounceSpeed
	{
		get => GPv3.TryGetParameter<float>("bounceSpeed", 1f);
		set => GPv3.TrySetParameter<float>("bounceSpeed", value);
	}

	public static SequenceType Sequence
	{
		get => (SequenceType)GPv3.TryGetParameter<int>("sequenceType", (int)SequenceType.Sequence);
		set => GPv3.TrySetParameter<int>("sequenceType", (int)value);
	}

	public static int SequencePalmCount
	{
		get => GPv3.TryGetParameter<int>("sequencePalmCount", 1);
		set => GPv3.TrySetParameter<int>("sequencePalmCount", value);
	}

	public static int SequenceBackCount
	{
		get => GPv3.TryGetParameter<int>("sequenceBackCount", 1);
		set => GPv3.TrySetParameter<int>("sequenceBackCount", value);
	}

	public static bool Loop
	{
		get => GPv3.TryGetParameter<bool>("loop", true);
		set => GPv3.TrySetParameter<bool>("loop", value);
	}

	public static bool BallCantFall
	{
		get => GPv3.TryGetParameter<bool>("ballCantFall", true);
		set => GPv3.TrySetParameter<bool>("ballCantFall", value);
	}

	public static float TableHeight
	{
		// The default table height is 0.76.
		get => GPv3.TryGetParameter<float>("tableHeight", 0.76f);
		set => GPv3.TrySetParameter<float>("tableHeight", value);
	}

	public static bool NotMirroredMovement
	{
		get => GPv3.TryGetParameter<bool>("notMirroredMovement", false);
		set => GPv3.TrySetParameter<bool>("notMirroredMovement", value);
	}

	public static MiniGame MiniGame
	{
		get => (MiniGame)GPv3.TryGetParameter<int>("miniGame", (int)MiniGame.Free);
		set => GPv3.TrySetParameter<int>("miniGame", (int)value);
	}

	public static bool AutomaticHandScaling
	{
		get => GPv3.TryGetParameter<bool>("automaticHandScaling", true);
		set => GPv3.TrySetParameter<bool>("automaticHandScaling", value);
	}

	public static float HandScale
	{
		// The default hand scale is 100.
		get => GPv3.TryGetParameter<float>("handScale", 100f);
		set => GPv3.TrySetParameter<float>("handScale", value);
	}

    public static int PalmBounces
    {
        get
        {
            // A result that GetResult cannot return, for example one never set, is read as 0.
            try
            {
                return GPv3.GetResult<int>("palmBounces");
            }
            catch (Exception)
            {
                return 0;
            }
        }
        set
        {
            // Writing the count then recomputes the score from the stored results.
            GPv3.TrySetResult("palmBounces", value);
            UpdateScore();
        }
    }

    public static int BackBounces
    {
        get
        {
            try
            {
                return GPv3.GetResult<int>("backBounces");
            }
            catch (Exception)
            {
                return 0;
            }
        }
        set
        {
            GPv3.TrySetResult("backBounces", value);
            UpdateScore();
        }
    }

    public static int BounceErrors
    {
        get
        {
            try
            {
                return GPv3.GetResult<int>("bounceErrors");
            }
            catch (Exception)
            {
                return 0;
            }
        }
        set
        {
            GPv3.TrySetResult("bounceErrors", value);
            UpdateScore();
        }
    }

    public static int HandRotations
    {
        get
        {
            try
            {
                return GPv3.GetResult<int>("handRotations");
            }
            catch (Exception)
            {
                return 0;
            }
        }
        // Hand rotations do not count toward the score, so this setter does not call UpdateScore.
        set => GPv3.TrySetResult("handRotations", value);
    }

    public static int Falls
    {
        get
        {
            try
            {
                return GPv3.GetResult<int>("falls");
            }
            catch (Exception)
            {
                return 0;
            }
        }
        set
        {
            GPv3.TrySetResult("falls", value);
            UpdateScore();
        }
    }

    public static int Score
    {
        get
        {
            try
            {
                return GPv3.GetResult<int>("score");
            }
            catch (Exception)
            {
                return 0;
            }
        }
        // Normally written by UpdateScore rather than by callers.
        set => GPv3.TrySetResult("score", value);
    }

    public static void SendParametersToGPv3()
    {
        // Delegates the push of all parameters to Communication.
        Communication.UpdateAllParameters();
    }

    public static void SendResultsToGPv3()
    {
        // Delegates the push of all results to Communication.
        Communication.UpdateAllResults();
    }

    /// <summary>
    /// The score is the percentage of successful bounces among bounces, falls and errors, and 0
    /// when all are zero, which avoids dividing by zero.
    /// </summary>
    public static void UpdateScore()
    {
        int total = PalmBounces + BackBounces;
        int totalError = Falls + BounceErrors + total;
        // Example: 3 palm and 1 back bounce with 1 fall and 3 errors give 4 out of 8, so the score
        // is 50.
        Score = totalError == 0 ? 0 : Mathf.RoundToInt(100 * total / (float)totalError);
    }
}
