namespace SyroNor.DirectoryMonitor.Console
{
    using System;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using SyroNor.Core.Logging;

    /// <summary>
    /// Checks that the running executable is a registered copy: one that carries an Authenticode
    /// signature from a certificate that is not self-signed.
    /// </summary>
    internal static class RegistrationCheck
    {
        /// <summary>
        /// Ends the process with exit code 1 unless the running executable is registered.
        /// </summary>
        internal static readonly Action Verify = VerifySignature;

        /// <summary>
        /// Reads the signing certificate of the running executable and ends the process, saying
        /// why, when it is missing or self-signed.
        /// </summary>
        private static void VerifySignature()
        {
            var executable = typeof(RegistrationCheck).Assembly.Location;

            try
            {
                var certificate = X509Certificate.CreateFromSignedFile(executable);

                if (certificate.Subject != certificate.Issuer)
                {
                    return;
                }

                Log.Fatal(@"This copy is not registered: '{Path}' is signed by the self-signed certificate '{Subject}'.", executable, certificate.Subject);
            }
            catch (CryptographicException exception)
            {
                Log.Fatal(exception, @"This copy is not registered: '{Path}' carries no valid signature.", executable);
            }

            Environment.Exit(1);
        }
    }
}
