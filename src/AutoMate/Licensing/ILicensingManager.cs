using AutoMate.Constructs.v11.Licensing;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using System.Web.Script.Serialization;

namespace AutoMate.Licensing
{
    #region Interfaces

    /// <summary>
    /// Disposable, so callers own the manager and should dispose it after licensing calls.
    /// </summary>
    public interface ILicensingManager : IDisposable
    {
        /// <summary>
        /// One string may carry several keys; the bool reports whether applying succeeded.
        /// </summary>
        bool ApplyLicenseKey(string compoundLicenseKeys, out LicenseKeyInfo licenseKeyInfo);
        void GetLicenseKeyInfo(out LicenseKeyInfo licenseKeyInfo);
        /// <summary>
        /// Variant that reads details of a given key rather than the currently applied one.
        /// </summary>
        void GetLicenseKeyInfo2(string licenseKey, out LicenseKeyInfo licenseKeyInfo);
        string GetTrialRequestNotice(string hardwareId);
        string RequestTrialLicenseKey(string hardwareId);
        void RestoreAgentKeyFromFile(out LicenseKeyInfo licenseKeyInfo);
    }

    #endregion


#pragma warning disable CA1416 // Validate platform compatibility
}
