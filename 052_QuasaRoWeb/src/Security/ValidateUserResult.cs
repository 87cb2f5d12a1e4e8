namespace QuasaRo.Web.Security
{
    /// <summary>
    /// Outcome of checking a user's credentials; one shared instance per status.
    /// </summary>
    public class ValidateUserResult
    {
        public static readonly ValidateUserResult Ok = new ValidateUserResult(ValidateUserStatus.Ok);
        public static readonly ValidateUserResult LoginFailed = new ValidateUserResult(ValidateUserStatus.LoginFailed);
        public static readonly ValidateUserResult AccountLockedOut = new ValidateUserResult(ValidateUserStatus.AccountLockedOut);
        public static readonly ValidateUserResult AccountIsNotApproved = new ValidateUserResult(ValidateUserStatus.AccountIsNotApproved);

        private ValidateUserResult(ValidateUserStatus status)
        {
            Status = status;
        }

        public ValidateUserStatus Status { get; }

        public bool Succeeded => Status == ValidateUserStatus.Ok;
    }
}
