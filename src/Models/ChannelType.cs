namespace epswebapp.Models
{
    /// <summary>
    /// Data loss prevention channel ids; 0 is all channels.
    /// </summary>
    public enum ChannelType
    {
        RemovableDevices = 1,
        Application = 2,
        NetworkShare = 3,
        Clipboard = 4,
        PrintScreen = 5,
        PrinterActivity = 6
    }
}
