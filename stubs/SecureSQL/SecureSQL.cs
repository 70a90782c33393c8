// Stand-in for ABS.RALSAVEL.SecureSQL, the maker's library that checks and installs the TLS
// certificate of a SQL Server instance. It installs no certificate: it keeps, per instance name,
// the expiry date of the certificate it "installed" in a small file under the temp folder.
using System;
using System.Globalization;
using System.IO;

namespace ABS.RALSAVEL
{
    public class SecureSQL
    {
        public enum TStatusCheckCertificateOnServer
        {
            UnknownCheckOnServer,
            CertificateValid,
            CertificateNotValid
        }

        public enum TStatusInstallCertificateOnServer
        {
            UnknownInstallOnServer,
            ServiceStarted,
            InstallFailed
        }

        private static string ExpiryFile(string instanceName)
            => Path.Combine(Path.GetTempPath(), "SecureSQL-" + instanceName + ".txt");

        public void CheckCertificateOnServer(string instanceName, ref TStatusCheckCertificateOnServer status)
        {
            var file = ExpiryFile(instanceName);
            status = File.Exists(file) && DateTime.Parse(File.ReadAllText(file), CultureInfo.InvariantCulture) > DateTime.Now
                ? TStatusCheckCertificateOnServer.CertificateValid
                : TStatusCheckCertificateOnServer.CertificateNotValid;
        }

        public void InstallCertificateOnServer(string instanceName, ushort validYears, ref TStatusInstallCertificateOnServer status)
        {
            try
            {
                File.WriteAllText(ExpiryFile(instanceName), DateTime.Now.AddYears(validYears).ToString("o", CultureInfo.InvariantCulture));
                status = TStatusInstallCertificateOnServer.ServiceStarted;
            }
            catch (Exception)
            {
                status = TStatusInstallCertificateOnServer.InstallFailed;
            }
        }
    }
}
