/*
 * Runs each licensing call once against the server and agent key file named on the command line,
 * printing every result so the calls can be compared side by side.
 */
using System;
using AutoMate.Constructs.v11.Licensing;
using AutoMate.Licensing;

/// <summary>
/// Arguments: licence server URL, agent key file, compound licence keys.
/// </summary>
class Program
{
    static void Main(string[] args)
    {
        // The using block disposes the manager after the last call, even if a call throws.
        using (ILicensingManager manager = new LicensingManager(args[0], args[1]))
        {
            LicenseKeyInfo info;
            Console.WriteLine("ApplyLicenseKey: " + manager.ApplyLicenseKey(args[2], out info));
            Print("ApplyLicenseKey", info);
            manager.GetLicenseKeyInfo(out info);
            Print("GetLicenseKeyInfo", info);
            // Only the key before the first semicolon is queried; with no semicolon it is the
            // whole third argument.
            manager.GetLicenseKeyInfo2(args[2].Split(';')[0], out info);
            Print("GetLicenseKeyInfo2", info);
            Console.WriteLine("GetTrialRequestNotice: " + manager.GetTrialRequestNotice(Environment.MachineName));
            Console.WriteLine("RequestTrialLicenseKey: " + (manager.RequestTrialLicenseKey(Environment.MachineName) ?? "(none)"));
            manager.RestoreAgentKeyFromFile(out info);
            Print("RestoreAgentKeyFromFile", info);
        }
    }

    static void Print(string call, LicenseKeyInfo info)
    {
        Console.WriteLine("{0}: LicenseKey={1} IsValid={2} Message={3}", call, info.LicenseKey, info.IsValid, info.Message);
    }
}
