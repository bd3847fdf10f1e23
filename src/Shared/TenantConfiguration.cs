/*
 * Holds a tenant's scaling settings, read from the JSON in the Configuration of its enabled
 * EndPointKey. For each site collection these are a scale rule, always-off windows and schedules
 * with their own minimum of workers, the types that SmartScale.AutoScale evaluates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Shared;

public class TenantConfiguration
{
    public bool CitrixMode { get; set; }
    public List<SiteCollectionConfiguration> SiteCollectionConfigurations { get; set; }

    public TenantConfiguration GetTenantConfiguration(Guid tenant)
    {
        using (var db = new ScContext())
        {
            var endPoint = db.EndPointKeys.FirstOrDefault(e => e.Tenant == tenant && e.IsEnabled);
            // With no enabled endpoint the result has CitrixMode false and a null list, not an
            // empty one.
            return endPoint == null ? new TenantConfiguration() : JsonConvert.DeserializeObject<TenantConfiguration>(endPoint.Configuration);
        }
    }

    public class SiteCollectionConfiguration
    {
        public string Name { get; set; }
        public ScaleParameter ScaleParameters { get; set; }
        public List<Schedule> AlwaysOffConditions { get; set; }
        public List<Schedule> Schedules { get; set; }

        public class ScaleParameter
        {
            public int MinWorkers { get; set; }
            public int SessionsPerWorker { get; set; }
            public int SpareSessions { get; set; }
        }

        public class Schedule
        {
            public string TimeZone { get; set; }
            public List<DayOfWeek> Days { get; set; }
            /// <summary>
            /// From and To are times of day in TimeZone; AutoScale.Scale treats To as exclusive.
            /// </summary>
            public TimeSpan From { get; set; }
            public TimeSpan To { get; set; }
            public int MinWorkers { get; set; }
        }
    }
}
