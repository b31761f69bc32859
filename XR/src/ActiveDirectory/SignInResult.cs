/*
 * Lists the outcomes a sign-in attempt can report; None is the default.
 */
namespace ActiveDirectory
{
    public enum SignInResult
    {
        None,
        SignedIn,
        Failed,
        FailedWithCache,
        FailedWithBadID
    }
}
