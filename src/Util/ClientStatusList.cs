namespace epswebapp.Util
{
    /// <summary>
    /// Bits of client_master.client_status. The value is concatenated into SQL, so it stays a number.
    /// </summary>
    public static class ClientStatusList
    {
        public const int CSP_CSTATUS_DELETED = 8;
    }
}
