using System;

namespace AutoMate.Constructs.v11.Licensing
{
    /// <summary>
    /// Details of one licence key, as the licence server answers them.
    /// </summary>
    public class LicenseKeyInfo
    {
        public string LicenseKey { get; set; }
        public bool IsValid { get; set; }
        public DateTime ExpirationDate { get; set; }
        public string Message { get; set; }
    }
}
