/*
 * Tests SmartScale's consolidation and scaling against the shared database, with the Azure stub
 * reading and writing azure-vms.txt in the current directory.
 */
using System;
using System.IO;
using System.Linq;
using Shared;
using Xunit;
using static IxraVex.ControlUnit.Tests.TestData;
using static Shared.TenantConfiguration.SiteCollectionConfiguration;

namespace IxraVex.ControlUnit.Tests;

public class SmartScaleTests
{
    [Fact]
    public void ConsolidatesWholeMinutesFromEachWorkersNewestCountAndReplacesOnASecondPass()
    {
        var tenant = Reset();
        var current = Tools.Time.RoundDown(DateTime.UtcNow, TimeSpan.FromMinutes(1));
        var minute = current.AddMinutes(-3);
        // Minute m is three minutes back: w1's 100 falls in the minute before, w2's 3 lands just
        // past the boundary, and w1 has 5 then 7. At m+1:30 w1 has 4, and w1's 9 is in the current
        // minute.
        Add(State(tenant, "w1", minute.AddSeconds(-30), 100), State(tenant, "w2", minute.AddSeconds(0.5), 3),
            State(tenant, "w1", minute.AddSeconds(10), 5), State(tenant, "w1", minute.AddSeconds(40), 7),
            State(tenant, "w1", minute.AddMinutes(1.5), 4), State(tenant, "w1", current.AddSeconds(0.5), 9));

        // Going back one minute from m+1 gives the window from m up to the current minute. Minute
        // m gives 7 + 3 = 10 from 2 workers, m+1 gives 4 from 1, and m+2 has no rows, so it gets
        // no state.
        SmartScale.ConsolidateSessionData(minute.AddMinutes(1), 1);
        // The second pass must replace both states rather than add copies.
        SmartScale.ConsolidateSessionData(minute.AddMinutes(1), 1);

        using (var db = new ScContext())
        {
            Assert.Equal(new[] { (minute, 10, 2), (minute.AddMinutes(1), 4, 1) },
                db.SiteCollectionStates.OrderBy(s => s.LocalTime).ToList().Select(s => (s.LocalTime, s.Sessions, s.Workers)));
        }
    }

    [Fact]
    public void ConsolidationV3LeavesOutOfflineWorkers()
    {
        var tenant = Reset();
        var now = DateTime.UtcNow;
        Add(Worker(tenant, "w1", 5, now), Worker(tenant, "w2", 3, now.AddSeconds(-20)), Worker(tenant, "w3", 9, now.AddMinutes(-5)));

        // w1 and w2 were online within the last minute, giving 5 + 3 = 8 sessions from 2 workers;
        // w3, last seen five minutes ago, is left out.
        SmartScale.ConsolidateSessionDataV3();

        using (var db = new ScContext())
        {
            var state = db.SiteCollectionStates.Single();
            Assert.Equal(("Sales", 8, 2), (state.SiteCollection, state.Sessions, state.Workers));
        }
    }

    // Workers are "name PowerState Sessions"; MinWorkers 1, 10 sessions a worker, the default licence of two workers.
    [Theory]
    [InlineData(35, "w1 Running 12,w2 Deallocated 0,w3 Deallocated 0", null, "w1 Running,w2 Running,w3 Deallocated")]
    [InlineData(0, "w1 Running 0,w2 Running 0", null, "w1 Running,w2 Deallocated")]
    [InlineData(0, "w1 Running 0,w2 Running 3", null, "w1 Deallocated,w2 Running")]
    [InlineData(30, "w1 Running 0,w2 Running 3", "always off", "w1 Deallocated,w2 Running")]
    [InlineData(0, "w1 Deallocated 0,w2 Deallocated 0", "Asia/Tokyo", "w1 Running,w2 Running")]
    public void ScaleStartsAndDeallocatesManagedWorkers(int sessions, string workers, string schedule, string expected)
    {
        var tenant = Reset();
        // The endpoint exists so that LinkedAzureVm finds an enabled login, and this state's
        // Sessions is the count that Scale reads as newest.
        Add(EndPoint(tenant, "{}"), new SiteCollectionState { Tenant = tenant, SiteCollection = "Sales", LocalTime = DateTime.UtcNow, Sessions = sessions });
        foreach (var worker in workers.Split(',').Select(w => w.Split(' ')))
        {
            Add(Worker(tenant, worker[0], int.Parse(worker[2]), DateTime.UtcNow, worker[1]));
        }
        // The VM file keeps each name and power state and drops the session count after the last
        // space.
        File.WriteAllLines("azure-vms.txt", workers.Split(',').Select(w => w.Substring(0, w.LastIndexOf(' '))));
        var days = Enum.GetValues<DayOfWeek>().ToList();
        // UpdateTimeZone takes Tokyo from this schedule, so Scale sees the window as active and
        // wants at least two workers.
        var tokyo = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, "Asia/Tokyo").TimeOfDay;
        var autoScale = new SmartScale.AutoScale(tenant, "Sales")
        {
            Break = true, ScaleParameters = new ScaleParameter { MinWorkers = 1, SessionsPerWorker = 10 }, SmartScaleLicense = new SmartScaleLicense(),
            AlwaysOffConditions = schedule == "always off" ? new() { new Schedule { TimeZone = "UTC", Days = days, To = TimeSpan.FromDays(1) } } : null,
            // A minimum of two for the minutes around now in Tokyo, which are not now in UTC.
            Schedules = schedule == "Asia/Tokyo" ? new() { new Schedule { TimeZone = schedule, Days = days, From = tokyo.Add(TimeSpan.FromMinutes(-1)), To = tokyo.Add(TimeSpan.FromMinutes(1)), MinWorkers = 2 } } : null
        };

        // Break ends the constructor's thread at its first wake-up, so only this call scales. 35
        // sessions want 4, but only w1 and w2 are licensed, so w2 starts. 0 sessions want the
        // minimum of 1, so the last idle worker by name goes. Always off wants 0, yet w2 keeps
        // running because it has sessions.
        autoScale.Scale();

        Assert.Equal(expected, string.Join(",", File.ReadAllLines("azure-vms.txt")));
    }
}
