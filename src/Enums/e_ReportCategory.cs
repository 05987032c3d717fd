namespace epswebapp.Enums
{
    /// <summary>
    /// Vulnerability report categories: 0 is all vulnerabilities and 3 the top vulnerabilities.
    /// </summary>
    public enum e_ReportCategory
    {
        SEVERITY = 1,
        VENDOR = 2
    }
}
