/*
 * Starts the built ControlUnit program from the test output folder against the shared database and
 * the file-based stubs, and calls a few library methods directly. Parallel runs are disabled
 * because Reset empties the one database that every test, and each program a test starts, uses.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Shared;
using Xunit;
using static IxraVex.ControlUnit.Tests.TestData;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxraVex.ControlUnit.Tests;

public class ServiceTests
{
    private static readonly string AppHost = Path.Combine(AppContext.BaseDirectory, "ControlUnit");

    [Fact]
    public void ServiceStartConsolidatesAndStartsTheSecondWorker()
    {
        var tenant = Reset();
        var now = DateTime.UtcNow;
        Add(EndPoint(tenant, "{'SiteCollectionConfigurations':[{'Name':'Sales','ScaleParameters':{'MinWorkers':1,'SessionsPerWorker':10}}]}"),
            Worker(tenant, "w1", 12, now), Worker(tenant, "w2", 0, now), Worker(tenant, "w3", 0, now),
            State(tenant, "w1", now.AddSeconds(-50), 10), State(tenant, "w1", now.AddSeconds(-5), 12),
            State(tenant, "w2", now.AddSeconds(-30), 0), State(tenant, "w3", now.AddSeconds(-300), 7));
        // The program's working directory is this folder, so the Azure stub reads and writes this
        // azure-vms.txt.
        var folder = Directory.CreateTempSubdirectory().FullName;
        var vms = Path.Combine(folder, "azure-vms.txt");
        File.WriteAllText(vms, "w1 Running\nw2 Deallocated\nw3 Deallocated\n");

        var process = Process.Start(new ProcessStartInfo(AppHost) { WorkingDirectory = folder, RedirectStandardOutput = true });
        // Polls for up to 150 seconds, because AutoScale first scales a minute after it starts.
        for (var i = 0; i < 150 && !File.ReadAllText(vms).Contains("w2 Running"); i++) Thread.Sleep(1000);
        process.Kill();
        var log = process.StandardOutput.ReadToEnd();

        Assert.Contains("managed workers (2)", log);
        Assert.Contains("Starting w2", log);
        // 12 sessions at 10 per worker round up to 2 wanted; with w1 running and w2 the only other
        // managed worker, w2 starts and w3 stays deallocated.
        Assert.Equal("w1 Running\nw2 Running\nw3 Deallocated\n", File.ReadAllText(vms));
        using (var db = new ScContext())
        {
            Assert.Equal(32, db.EndPointKeys.Single(e => e.Tenant != tenant && e.IsEnabled).Key.Length);
            var state = db.SiteCollectionStates.OrderBy(s => s.LocalTime).First();
            // The state sums w1's newest 12 and w2's 0 from 2 workers; w3's five-minute-old row is
            // outside the window.
            Assert.Equal((12, 2), (state.Sessions, state.Workers));
        }
    }

    [Fact]
    public void InstallRegistersTheBootTaskAndRestartsIt()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // The task stub writes name.task into its current directory, which is this folder.
        var task = Path.Combine(folder, "SYDELIX-MySmartScaleAgent-ControlUnit.task");
        int Install()
        {
            var process = Process.Start(new ProcessStartInfo(AppHost, "-install") { WorkingDirectory = folder });
            Assert.True(process.WaitForExit(60000) && process.ExitCode == 0);
            return int.Parse(File.ReadAllLines(task).Single(l => l.StartsWith("Pid=")).Substring(4));
        }
        // Gone, or a zombie that nobody reaps, counts as ended.
        bool Running(int pid) => File.Exists($"/proc/{pid}/stat") && !File.ReadAllText($"/proc/{pid}/stat").Contains(") Z ");

        var first = Install();
        Assert.Contains("Path=" + AppHost, File.ReadAllLines(task));
        Assert.Contains("Trigger=BootTrigger", File.ReadAllLines(task));
        Assert.True(Running(first));
        // A second install must end the first instance and start another; the stub keeps the Pid
        // line across registration, which lets Stop find it.
        var second = Install();
        Assert.False(Running(first));
        Assert.True(Running(second));
        // Kills the second instance so that no process is left running after the test.
        Process.GetProcessById(second).Kill();
    }

    [Theory]
    [InlineData("")]
    [InlineData("not a licence key")]
    public void InvalidOrEmptyLicenceKeyGivesTheDefaultLicence(string licenseKey)
    {
        // The second key fails to decode as Base64, and the catch in DecryptFromLicenseKey turns
        // that into the default.
        var license = new SmartScaleLicense().DecryptFromLicenseKey(licenseKey);
        Assert.Equal(("", DateTime.MinValue, 2), (license.HostName, license.ValidTo, license.WorkerCount));
    }

    [Fact]
    public void Test123PrintsHalloAndReturnsNull()
    {
        // Swaps Console.Out for a StringWriter to capture what Test123 prints, then puts it back
        // before comparing.
        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        Assert.Null(ControlUnit.Test123());
        Console.SetOut(console);
        Assert.Equal("Hallo", output.ToString().Trim());
    }
}

internal static class TestData
{
    // Empties the database that the tests share with the programs they start; returns a new tenant.
    public static Guid Reset()
    {
        using (var db = new ScContext())
        {
            // Forcing the initializer runs the schema script again, even if this process has used
            // the database before.
            db.Database.Initialize(true);
            db.Database.ExecuteSqlCommand("DELETE FROM EndPointKeys; DELETE FROM Workers; DELETE FROM SessionStates; DELETE FROM SiteCollectionStates;");
        }
        return Guid.NewGuid();
    }

    public static void Add(params object[] rows)
    {
        using (var db = new ScContext())
        {
            // Looking up the set by runtime type lets rows of any entity type go in with one
            // SaveChanges.
            foreach (var row in rows) db.Set(row.GetType()).Add(row);
            db.SaveChanges();
        }
    }

    /// <summary>
    /// The client id and key are non-empty, so the Azure stub accepts them, and the client id is
    /// never the all-zero value that LinkedAzureVm skips.
    /// </summary>
    public static EndPointKey EndPoint(Guid tenant, string configuration) => new EndPointKey
    {
        Guid = Guid.NewGuid(), Tenant = tenant, IsEnabled = true, Configuration = configuration,
        LoginAzureAdId = Guid.NewGuid().ToString(), LoginClientId = Guid.NewGuid().ToString(), LoginClientKey = "secret"
    };

    /// <summary>
    /// PowerState is null by default, which Scale treats as unmanaged until something sets it.
    /// </summary>
    public static Worker Worker(Guid tenant, string name, int sessions, DateTime lastOnlineUtc, string powerState = null) =>
        new Worker { Tenant = tenant, Name = name, SiteCollection = "Sales", Sessions = sessions, LastOnlineUtc = lastOnlineUtc, PowerState = powerState };

    public static SessionState State(Guid tenant, string worker, DateTime timeUtc, int sessions) =>
        new SessionState { Tenant = tenant, Worker = worker, SiteCollection = "Sales", TimeUtc = timeUtc, Sessions = sessions };
}
