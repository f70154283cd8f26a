namespace LansaTra.AccpacAPI
{
    /// <summary>
    /// Members take implicit values from 0 in declared order; reordering or inserting changes
    /// stored numbers.
    /// </summary>
    public enum AccpacUserAccountStatus
    {
        Active,

        Inactive
    }

    public enum AccpacUserAccountType
    {
        Normal,

        Administrator,

        TimeCard
    }

    public enum AccpacUserAuthenticationMethod
    {
        Sage300,

        Windows,

        Both
    }

    public enum AccpacOrgType
    {
        System,

        Company,

        Combined

    }

    public class AccpacConstants
    {
        /// <summary>
        /// Return codes of the user calls; each takes its value from Ecodes so that codes from
        /// the native side compare equal.
        /// </summary>
        public enum AccpacReturnCodes
        {
            RetSuccess = Ecodes.SUCCESS,

            RetEOF = Ecodes.EOF,

            RetOpenError = Ecodes.OPEN
        }
    }
}
