/*
 * Checks licence keys against a licence server and keeps the last accepted one both in memory and
 * in the agent key file. Every server call goes through RequestLicenseServer, which posts a JSON
 * object on one shared WebClient and reads a LicenseKeyInfo back. ApplyLicenseKey checks each key
 * in a compound string through GetLicenseKeyInfo2. On success it stores the result for
 * GetLicenseKeyInfo and writes the text to the file, which RestoreAgentKeyFromFile later feeds
 * back through ApplyLicenseKey.
 */
using AutoMate.Constructs.v11.Licensing;
using BrareRa.Licensing;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Runtime.Versioning;
using System.Web.Script.Serialization;

namespace AutoMate.Licensing
{
    #region Interfaces

    public interface ILicensingManager : IDisposable
    {
        bool ApplyLicenseKey(string compoundLicenseKeys, out LicenseKeyInfo licenseKeyInfo);
        void GetLicenseKeyInfo(out LicenseKeyInfo licenseKeyInfo);
        void GetLicenseKeyInfo2(string licenseKey, out LicenseKeyInfo licenseKeyInfo);
        string GetTrialRequestNotice(string hardwareId);
        string RequestTrialLicenseKey(string hardwareId);
        void RestoreAgentKeyFromFile(out LicenseKeyInfo licenseKeyInfo);
    }

    #endregion


#pragma warning disable CA1416 // Validate platform compatibility

    #region Classes

    /// <summary>
    /// Client of the licence server, which checks keys and grants trials.
    /// </summary>
    public class LicensingManager : ILicensingManager
    {
        const string NO_KEY_GIVEN = "No licence key was given.";
        const string NO_KEY_APPLIED = "No licence key is applied.";
        const string KEY_EXPIRED = "The licence key has expired.";
        const string NO_AGENT_KEY_FILE = "There is no agent key file.";
        const string TRIAL_REQUEST_NOTICE = "Requesting a trial licence key sends this hardware ID to the licence server: {0}";
        /// <summary>
        /// These separators let a compound string hold keys joined by semicolons or on separate
        /// lines; for example "A; B\r\nC" splits into "A", " B", "" and "C".
        /// </summary>
        static readonly char[] KEY_SEPARATORS = { ';', '\r', '\n' };

        readonly string m_LicenseServerUrl;
        readonly string m_AgentKeyFile;
        /// <summary>
        /// One WebClient serves every server call and is released in Dispose, and a WebClient runs
        /// one request at a time, so calls into this class must not overlap.
        /// </summary>
        readonly WebClient m_WebClient = new WebClient();
        readonly JavaScriptSerializer m_Serializer = new JavaScriptSerializer();
        /// <summary>
        /// Set only by a successful ApplyLicenseKey and null until then, which GetLicenseKeyInfo
        /// reports as no key applied.
        /// </summary>
        LicenseKeyInfo m_AppliedKeyInfo;

        public LicensingManager(string licenseServerUrl, string agentKeyFile)
        {
            m_LicenseServerUrl = licenseServerUrl;
            m_AgentKeyFile = agentKeyFile;
        }

        private LicenseKeyInfo RequestLicenseServer(object request)
        {
            // The content type is set before each post so that the server reads the body as JSON.
            m_WebClient.Headers[HttpRequestHeader.ContentType] = "application/json";
            // UploadString blocks until the reply arrives and throws on a network or HTTP failure,
            // so callers get that exception instead of a LicenseKeyInfo.
            string answer = m_WebClient.UploadString(m_LicenseServerUrl, m_Serializer.Serialize(request));
            return m_Serializer.Deserialize<LicenseKeyInfo>(answer);
        }

        public bool ApplyLicenseKey(string compoundLicenseKeys, out LicenseKeyInfo licenseKeyInfo)
        {
            // This starting value stands when the string holds only separators and blanks, because
            // no key then reaches the server.
            licenseKeyInfo = new LicenseKeyInfo { Message = NO_KEY_GIVEN };
            foreach (string part in compoundLicenseKeys.Split(KEY_SEPARATORS))
            {
                string licenseKey = part.Trim();
                if (licenseKey.Length == 0)
                    continue;
                GetLicenseKeyInfo2(licenseKey, out licenseKeyInfo);
                // The first rejected key ends the loop and its answer is returned; when every key
                // passes, the last key's answer is the one applied.
                if (!licenseKeyInfo.IsValid)
                    break;
            }
            if (!licenseKeyInfo.IsValid)
                return false;

            m_AppliedKeyInfo = licenseKeyInfo;
            // The whole compound string is saved, not just the last key, so that a restore checks
            // every key again.
            File.WriteAllText(m_AgentKeyFile, compoundLicenseKeys);
            return true;
        }

        /// <summary>
        /// Network time, so that the machine's clock can't lengthen a key.
        /// </summary>
        public void GetLicenseKeyInfo(out LicenseKeyInfo licenseKeyInfo)
        {
            // Expiry is checked on each call against network time rather than once at apply time,
            // so an applied key reports as expired without being applied again. The expired copy
            // carries over only the key and the date.
            if (m_AppliedKeyInfo == null)
                licenseKeyInfo = new LicenseKeyInfo { Message = NO_KEY_APPLIED };
            else if (m_AppliedKeyInfo.ExpirationDate < NetworkTime_Static.Now())
            {
                licenseKeyInfo = new LicenseKeyInfo
                {
                    LicenseKey = m_AppliedKeyInfo.LicenseKey,
                    ExpirationDate = m_AppliedKeyInfo.ExpirationDate,
                    Message = KEY_EXPIRED
                };
            }
            else
                licenseKeyInfo = m_AppliedKeyInfo;
        }

        public void GetLicenseKeyInfo2(string licenseKey, out LicenseKeyInfo licenseKeyInfo)
        {
            // The anonymous object serializes to a JSON body with a single LicenseKey property.
            licenseKeyInfo = RequestLicenseServer(new { LicenseKey = licenseKey });
        }

        public string GetTrialRequestNotice(string hardwareId)
        {
            return string.Format(TRIAL_REQUEST_NOTICE, hardwareId);
        }

        public string RequestTrialLicenseKey(string hardwareId)
        {
            // A trial request carries only the hardware ID, and the returned key is not applied
            // here, so a caller must pass it to ApplyLicenseKey.
            LicenseKeyInfo answer = RequestLicenseServer(new { HardwareId = hardwareId });
            return answer.IsValid ? answer.LicenseKey : null;
        }

        /// <summary>
        /// The file is applied again, so the server checks it and nothing in it is trusted.
        /// </summary>
        public void RestoreAgentKeyFromFile(out LicenseKeyInfo licenseKeyInfo)
        {
            // ApplyLicenseKey's return value is dropped because the outcome is already in
            // licenseKeyInfo; a valid file is written back with the same text.
            if (File.Exists(m_AgentKeyFile))
                ApplyLicenseKey(File.ReadAllText(m_AgentKeyFile), out licenseKeyInfo);
            else
                licenseKeyInfo = new LicenseKeyInfo { Message = NO_AGENT_KEY_FILE };
        }

        public void Dispose()
        {
            m_WebClient.Dispose();
        }
    }

    #endregion
}
