namespace epswebapp.Enums
{
    /// <summary>
    /// Report type ids that the report pages post back.
    /// </summary>
    public enum e_ReportType
    {
        TABULAR = 1,
        CHART = 2
    }
}
