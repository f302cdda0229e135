/// <summary>
/// Side of the hand facing up. Palm and Back are +1 and -1, so GameManager can cast a sign to it
/// and negate it.
/// </summary>
public enum HandOrientation
{
    NotDefined = 0,
    Palm = 1,
    Back = -1
}
