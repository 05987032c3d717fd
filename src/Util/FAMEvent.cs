namespace epswebapp.Util
{
    /// <summary>
    /// File activity monitor events and drive locations; 0 is all of them.
    /// </summary>
    public static class FAMEvent
    {
        public enum EventId
        {
            copyFile = 1,
            deleteFile = 2,
            renameFile = 3
        }

        public enum LocationId
        {
            local = 1,
            removable = 2,
            network = 3
        }
    }
}
