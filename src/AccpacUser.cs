using System;

namespace LansaTra.AccpacAPI
{
    /// <summary>
    /// Plain record of user account details; fields are public and unvalidated.
    /// </summary>
    public class AccpacUser
    {
        public String UserId;
        public String UserName;
        public AccpacUserAccountType AccountType;
        public AccpacUserAccountStatus AccountStatus;
        public String LanguageId;
        public String PhoneNumber;
        public String Email1;
        public String Email2;
        public AccpacUserAuthenticationMethod AuthenticationMethod;
    }
}
