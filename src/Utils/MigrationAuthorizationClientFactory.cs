/*
 * Forwards to AuthorizationClientFactory, giving callers one static entry point that builds an
 * AuthorizationClient from DRATETIAOptions.
 */
using Intuit.Spc.Authorization;
using ROAHelper.Model;

namespace ROAHelper.Utils
{
    public class MigrationAuthorizationClientFactory
    {
        public static AuthorizationClient CreateAuthorizationClient(DRATETIAOptions options)
        {
            return AuthorizationClientFactory.CreateAuthorizationClient(options);
        }
    }
}
