/*
 * Score is the share of good bounces among all attempts. With no attempts it is 0; 6 palm and 2
 * back bounces out of 6 + 2 + 1 fall + 1 error give 8 / 10 = 80. Parallel runs are turned off
 * because scenes, counters and the console are process-wide.
 */
using Solvira.PatientManager;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ScoreTests
{
    [Fact]
    public void ScoreIsThePercentOfGoodBouncesAmongAllAttempts()
    {
        GPv3.Load(null);
        Variables.UpdateScore();
        Assert.Equal(0, Variables.Score);

        Variables.PalmBounces = 6;
        Variables.BackBounces = 2;
        Variables.Falls = 1;
        Variables.BounceErrors = 1;
        Assert.Equal(80, Variables.Score);
    }
}
