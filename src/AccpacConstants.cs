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
}
