using System;
using ROAHelper.Model;
using ROAHelper.Utils;

namespace ROAHelper.Example
{
    /// <summary>
    /// Does the application's part around a sign-in with the library's default dependencies
    /// (ProxyToQb over the host's FeaturesBridge DLL): lists the saved accounts of earlier
    /// installations, migrates the one named on the command line, prints its header and auth id,
    /// signs it out and prints the header again.
    /// </summary>
    class Program
    {
        // The running application's major version; token files of versions up to ten below it
        // are read.
        private const int CurrentMajorVersion = 33;

        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: mono ROAHelper.Example.exe <user email>");
                return 2;
            }
            string user = args[0];

            int counter = 0;
            string[] emails = MigrateDatFile.GetAllEmails(CurrentMajorVersion, ref counter);
            Console.WriteLine("Saved accounts of earlier installations (" + counter + "): " + string.Join(", ", emails ?? new string[0]));

            bool migrated = MigrateDatFile.Migrate(user, true, string.Empty, CurrentMajorVersion, false, string.Empty);
            Console.WriteLine("Migrated " + user + ": " + migrated);

            string header = DRATETIAHelper.GetOAuth2HeaderInfo(false, user);
            Console.WriteLine("Authorization header: " + header.Trim());

            // Under Mono the library's error log of a failed user lookup needs the WPF assemblies,
            // so the auth id is asked for only while the user is signed in.
            Console.WriteLine("Auth id: " + (header.Length > 0 ? DRATETIAHelper.GetAuthID(user) : string.Empty));

            DRATETIAHelper.SignOutSync(new DRATETIAOptions(user));
            Console.WriteLine("Signed out " + user);
            Console.WriteLine("Authorization header: " + DRATETIAHelper.GetOAuth2HeaderInfo(false, user).Trim());
            return 0;
        }
    }
}
