namespace Solvira.Device.Leap
{
    /// <summary>
    /// Tracking device in use, as HandsManager detects it from the USB devices present.
    /// </summary>
    public enum HandTrackingTechnology
    {
        None,
        Leap,
        SteamVR
    }
}
