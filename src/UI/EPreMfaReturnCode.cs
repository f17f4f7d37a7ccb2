namespace ROAHelper.UI
{
    /// <summary>
    /// Outcome of the pre-MFA check, handed to the application as an int.
    /// </summary>
    public enum EPreMfaReturnCode
    {
        IS_NOT_ABOUT_TO_EXPIRE,
        ECR_NOT_SUBMITTED,
        ECR_SUBMITTED,
        ECR_API_ERR,
        ECR_DONT_SHOW
    }
}
