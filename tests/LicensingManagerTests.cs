/*
 * Drives the licensing manager against a local Python server whose refusals every test expects,
 * checking what each call reports and what it leaves behind. The class fixture shares one server
 * process across the class, while each test gets its own manager and agent key file name.
 */
using System;
using System.Diagnostics;
using System.IO;
using AutoMate.Constructs.v11.Licensing;
using AutoMate.Licensing;
using Xunit;

/// <summary>
/// Starts the licence-server stand-in, which refuses every request, on a free port.
/// </summary>
public class LicenseServer : IDisposable
{
    /// <summary>
    /// The constructor reads the port from the first line the script writes, which is why output is
    /// redirected and shell execution is off.
    /// </summary>
    readonly Process m_Process = Process.Start(new ProcessStartInfo("python3", "license_server.py 0")
    {
        WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
        UseShellExecute = false,
        RedirectStandardOutput = true
    });

    public readonly string Url;

    public LicenseServer()
    {
        Url = "http://127.0.0.1:" + m_Process.StandardOutput.ReadLine() + "/";
    }

    /// <summary>
    /// xUnit disposes a class fixture after the class's last test, so the server lives for all of
    /// them.
    /// </summary>
    public void Dispose() => m_Process.Kill();
}

public class LicensingManagerTests : IClassFixture<LicenseServer>, IDisposable
{
    const string REFUSED = "The licence server refused the request.";
    /// <summary>
    /// A new Guid per test instance keeps the tests from seeing each other's agent key file.
    /// </summary>
    readonly string m_AgentKeyFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".key");
    readonly LicensingManager m_Manager;

    public LicensingManagerTests(LicenseServer server)
    {
        m_Manager = new LicensingManager(server.Url, m_AgentKeyFile);
    }

    public void Dispose() => m_Manager.Dispose();

    [Fact]
    public void RefusedApplyStopsAtTheFirstKeyWritesNoFileAndAppliesNothing()
    {
        // The reported key is the first, trimmed of its surrounding whitespace and newline, and it
        // is the one the server refused.
        Assert.False(m_Manager.ApplyLicenseKey("\n KEY-1 ;KEY-2", out LicenseKeyInfo info));
        Assert.Equal("KEY-1", info.LicenseKey);
        Assert.Equal(REFUSED, info.Message);
        Assert.False(File.Exists(m_AgentKeyFile));
        m_Manager.GetLicenseKeyInfo(out info);
        Assert.False(info.IsValid);
        Assert.Equal("No licence key is applied.", info.Message);
    }

    [Fact]
    public void ApplyWithoutAKeyAsksNoServer()
    {
        // Only whitespace and a separator are given, so no key is left after trimming.
        Assert.False(m_Manager.ApplyLicenseKey(" ;\r\n", out LicenseKeyInfo info));
        Assert.Equal("No licence key was given.", info.Message);
    }

    [Fact]
    public void GetLicenseKeyInfo2AsksTheServerAboutThatKey()
    {
        m_Manager.GetLicenseKeyInfo2("KEY-3", out LicenseKeyInfo info);
        Assert.Equal("KEY-3", info.LicenseKey);
        Assert.False(info.IsValid);
        Assert.Equal(REFUSED, info.Message);
    }

    [Fact]
    public void TrialNoticeNamesTheHardwareId()
    {
        Assert.Contains("HW-1", m_Manager.GetTrialRequestNotice("HW-1"));
    }

    [Fact]
    public void RefusedTrialRequestGivesNoKey()
    {
        Assert.Null(m_Manager.RequestTrialLicenseKey("HW-1"));
    }

    [Fact]
    public void RestoreAppliesTheAgentKeyFileThroughTheServer()
    {
        m_Manager.RestoreAgentKeyFromFile(out LicenseKeyInfo info);
        Assert.Equal("There is no agent key file.", info.Message);
        // Deleting the file before the asserts keeps a failing assert from leaving it behind.
        File.WriteAllText(m_AgentKeyFile, "KEY-4");
        m_Manager.RestoreAgentKeyFromFile(out info);
        File.Delete(m_AgentKeyFile);
        Assert.Equal("KEY-4", info.LicenseKey);
        Assert.Equal(REFUSED, info.Message);
    }
}
