namespace epswebapp.Models
{
    public static class Constants
    {
        /// <summary>
        /// Patch status ids; -1 is all statuses, 1 installed.
        /// </summary>
        public enum PATCH_STATUS
        {
            MISSING = 0
        }

        /// <summary>
        /// Patch severity ids; 4 is unspecified and -1 all severities.
        /// </summary>
        public enum SEVERITY
        {
            LOW = 0,
            MODERATE = 1,
            IMPORTANT = 2,
            CRITICAL = 3
        }

        /// <summary>
        /// Content types of the data-at-rest scan; 0 is all content types.
        /// </summary>
        public enum EnumProtectionType
        {
            ConfidentialData = 2,
            UserDefinedDict = 3
        }
    }
}
