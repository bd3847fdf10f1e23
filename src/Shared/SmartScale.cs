/*
 * Turns per-worker session counts into one SiteCollectionState per tenant, site collection and
 * minute, and scales a site collection's Azure workers from the newest such state. The three
 * Consolidate methods differ in where the counts come from and which minute they are filed under;
 * all pass them to SaveStates. AutoScale calls Scale once a minute on its own background thread,
 * and Scale starts or deallocates machines through LinkedAzureVm.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using static Shared.TenantConfiguration.SiteCollectionConfiguration;

namespace Shared;

public static class SmartScale
{
    private static readonly TimeSpan Minute = TimeSpan.FromMinutes(1);

    public static void ConsolidateSessionData(DateTime fromUtc, int minutesBack = 0)
    {
        // Only whole minutes are kept, up to but excluding the current one. Example: fromUtc
        // 12:03:40, minutesBack 1 and now 12:05:10 give 12:02:00 to 12:05:00.
        var startUtc = Tools.Time.RoundDown(fromUtc.AddMinutes(-minutesBack), Minute);
        var endUtc = Tools.Time.RoundDown(DateTime.UtcNow, Minute);
        // Times compare as text in SQL ("12:00:00.5Z" < "12:00:00Z"), so the exact bounds are applied here.
        var queryFromUtc = startUtc - Minute;
        var queryToUtc = endUtc + Minute;
        using (var db = new ScContext())
        {
            var sessionStates = db.SessionStates.Where(s => s.TimeUtc >= queryFromUtc && s.TimeUtc < queryToUtc).ToList()
                .Where(s => s.TimeUtc >= startUtc && s.TimeUtc < endUtc);
            // Each minute is saved on its own, and a minute with no rows gets no state at all, not
            // a zero one.
            foreach (var minute in sessionStates.GroupBy(s => Tools.Time.RoundDown(s.TimeUtc, Minute)))
            {
                SaveStates(db, minute.Key, minute);
            }
        }
    }

    public static void ConsolidateSessionDataV2(int secondsBack)
    {
        var sinceUtc = DateTime.UtcNow.AddSeconds(-secondsBack);
        using (var db = new ScContext())
        {
            // Rows from every tenant within secondsBack are filed under the current minute, so a
            // worker whose rows span older minutes still counts once, with its newest value.
            SaveStates(db, Tools.Time.RoundDown(DateTime.UtcNow, Minute), db.SessionStates.Where(s => s.TimeUtc >= sinceUtc).ToList());
        }
    }

    public static void ConsolidateSessionDataV3()
    {
        var sinceUtc = DateTime.UtcNow - Minute;
        using (var db = new ScContext())
        {
            // Takes each worker's current count instead of SessionState rows; workers not seen in
            // the last minute are left out.
            var workers = db.Workers.Where(w => w.LastOnlineUtc >= sinceUtc).ToList();
            SaveStates(db, Tools.Time.RoundDown(DateTime.UtcNow, Minute), workers.Select(w =>
                new SessionState { Tenant = w.Tenant, SiteCollection = w.SiteCollection, Worker = w.Name, TimeUtc = w.LastOnlineUtc, Sessions = w.Sessions }));
        }
    }

    // Replaces the states at that time: per tenant and site the sum of each worker's newest count.
    private static void SaveStates(ScContext db, DateTime timeUtc, IEnumerable<SessionState> sessionStates)
    {
        foreach (var site in sessionStates.GroupBy(s => new { s.Tenant, s.SiteCollection }))
        {
            // Example: w1 with 5 at :10 and 7 at :40, and w2 with 3 at :00.5, give Sessions 7 + 3
            // = 10 and Workers 2.
            var counts = site.GroupBy(s => s.Worker).Select(w => w.OrderByDescending(s => s.TimeUtc).First().Sessions).ToList();
            // Removing the stored state for this key and minute first lets a second run replace it
            // rather than add a duplicate.
            db.SiteCollectionStates.RemoveRange(db.SiteCollectionStates.Where(s =>
                s.Tenant == site.Key.Tenant && s.SiteCollection == site.Key.SiteCollection && s.LocalTime == timeUtc));
            db.SiteCollectionStates.Add(new SiteCollectionState
            {
                Tenant = site.Key.Tenant, SiteCollection = site.Key.SiteCollection, LocalTime = timeUtc, Sessions = counts.Sum(), Workers = counts.Count
            });
        }
        db.SaveChanges();
    }

    public class AutoScale
    {
        private TimeZoneInfo _timeZone;

        public Guid Tenant { get; set; }
        public string SiteCollection { get; set; }
        public bool Break { get; set; }
        public bool CitrixMode { get; set; }
        public ScaleParameter ScaleParameters { get; set; }
        public List<Schedule> AlwaysOffConditions { get; set; }
        public List<Schedule> Schedules { get; set; }
        public SmartScaleLicense SmartScaleLicense { get; set; }

        /// <summary>
        /// The thread starts before the object initializer sets ScaleParameters and the other
        /// properties, and it first scales a minute later. Setting Break ends it at the next
        /// wake-up without scaling again, and it logs any exception from Scale and goes on.
        /// </summary>
        public AutoScale(Guid tenant, string siteCollection)
        {
            Tenant = tenant;
            SiteCollection = siteCollection;
            new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(Minute);
                    if (Break) return;
                    try
                    {
                        Scale();
                    }
                    catch (Exception e)
                    {
                        Log.Error(Tenant, $"Scaling {SiteCollection} failed: {e.Message}", "AutoScale");
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void UpdateTimeZone()
        {
            // Takes the zone of the first schedule, or of the first always-off condition when
            // there are no schedules, else UTC; the TimeZone of every later entry is not read.
            var first = (Schedules?.Count > 0 ? Schedules : AlwaysOffConditions)?.FirstOrDefault();
            _timeZone = first == null ? TimeZoneInfo.Utc : TimeZoneInfo.FindSystemTimeZoneById(first.TimeZone);
        }

        public void Scale()
        {
            if (_timeZone == null) UpdateTimeZone();
            var now = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _timeZone);
            // Active on the listed days from From inclusive to To exclusive in local time, so a
            // window with From after To never matches.
            bool IsActive(Schedule s) => s.Days.Contains(now.DayOfWeek) && s.From <= now.TimeOfDay && now.TimeOfDay < s.To;

            List<Worker> workers;
            int sessions;
            using (var db = new ScContext())
            {
                // Only workers with a known power state are managed, sorted by name and cut to the
                // licence's WorkerCount.
                workers = db.Workers.Where(w => w.Tenant == Tenant && w.SiteCollection == SiteCollection && w.PowerState != null)
                    .OrderBy(w => w.Name).Take(SmartScaleLicense.WorkerCount).ToList();
                sessions = db.SiteCollectionStates.Where(s => s.Tenant == Tenant && s.SiteCollection == SiteCollection)
                    .OrderByDescending(s => s.LocalTime).Select(s => s.Sessions).FirstOrDefault();
            }
            var wanted = 0;
            if (AlwaysOffConditions?.Any(IsActive) != true)
            {
                var minimum = Schedules?.FirstOrDefault(IsActive)?.MinWorkers ?? ScaleParameters.MinWorkers;
                var perWorker = ScaleParameters.SessionsPerWorker;
                // Integer division rounds up: 35 sessions, no spare and 10 per worker give (35 +
                // 9) / 10 = 4, then at least the minimum.
                wanted = Math.Max(minimum, (sessions + ScaleParameters.SpareSessions + perWorker - 1) / perWorker);
            }

            var running = workers.Where(w => w.PowerState == "Running").ToList();
            // A zero or negative count starts nothing. Example: wanted 4, w1 running, and w1 and
            // w2 as the only managed workers start just w2.
            foreach (var worker in workers.Where(w => w.PowerState == "Deallocated").Take(wanted - running.Count))
            {
                Log.Info(Tenant, $"Starting {worker.Name} of {SiteCollection}: {sessions} sessions want {wanted} workers", "AutoScale");
                new LinkedAzureVm().Start(Tenant, worker.Name);
            }
            // Only idle running workers are deallocated, last name first, at most running minus
            // wanted of them. Example: wanted 1, with w1 idle and w2 holding 3 sessions,
            // deallocates w1.
            foreach (var worker in running.Where(w => w.Sessions == 0).Reverse().Take(running.Count - wanted))
            {
                Log.Info(Tenant, $"Deallocating {worker.Name} of {SiteCollection}: {sessions} sessions want {wanted} workers", "AutoScale");
                new LinkedAzureVm().Deallocate(Tenant, worker.Name);
            }
        }
    }
}
