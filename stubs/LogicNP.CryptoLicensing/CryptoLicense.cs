// Stand-in for the commercial LogicNP CryptoLicensing library, which no package registry serves.
// Only the members the program calls are here. It validates nothing: every licence code is not
// valid, no feature is present and no evaluation is granted, so the program stops at its licence
// dialog.
using System.Security.Cryptography;
using System.Text;

namespace LogicNP.CryptoLicensing
{
    public enum LicenseStatus
    {
        Valid,
        NotValidated
    }

    public class CryptoLicense
    {
        public string? ValidationKey { get; set; }

        public string? LicenseCode { get; set; }

        /// <summary>
        /// Never Valid: the stand-in cannot check a code.
        /// </summary>
        public LicenseStatus Status => LicenseStatus.NotValidated;

        public bool IsEvaluationLicense() => false;

        public bool IsFeaturePresentEx(int featureNumber) => false;

        public bool IsFeaturePresent(int featureNumber, bool addToConfig) => false;

        /// <summary>
        /// The same code on every call on one machine: a hash of the machine name.
        /// </summary>
        public string GetLocalMachineCodeAsString()
            => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName)), 0, 10);
    }
}
