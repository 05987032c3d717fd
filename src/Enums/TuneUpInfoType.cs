namespace epswebapp.Enums
{
    /// <summary>
    /// Tune-up states that are not a day count; the values stay below zero so that no real
    /// number of days matches them.
    /// </summary>
    public enum TuneUpInfoType
    {
        Today = -1,
        Yesterday = -2,
        never = -3,
        tunedUp = -4
    }
}
