namespace ActiveDirectory
{
    /// <summary>
    /// Outcome of a sign-in attempt together with the returned user details and tokens
    /// </summary>
    public struct ADSignInResult
    {
        /// <summary>
        /// The user name and tokens are set only when result reports a sign-in.
        /// </summary>
        public SignInResult result;
        public string userName;
        public string idToken;
        public string accessToken;
    }
}
