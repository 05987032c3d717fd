namespace epswebapp.Models
{
    /// <summary>
    /// Data loss prevention channel ids (0 is all channels, 2 the applications channel).
    /// </summary>
    public enum ChannelType
    {
        Application = 2
    }
}
