/*
 * Runs a console host that brings a local database and its license state up to date, then loops
 * forever over the active tenants. A System.Timers timer calls UpdateData every ten seconds to
 * consolidate session data at most once per reference minute, using one of three consolidation
 * routines chosen by ConsolidationMode. The main loop refreshes workers from Azure for each tenant
 * and keeps one long-lived SmartScale.AutoScale per tenant and site collection pair, updating its
 * settings from the tenant configuration on each pass. Initialize must run before the loop, since
 * it sets the license that new AutoScale objects receive.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Entity;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Timers;
using Crypto;
using Microsoft.Win32.TaskScheduler;
using Shared;
using static Shared.SmartScale;
using Action = Microsoft.Win32.TaskScheduler.Action;
using Timer = System.Timers.Timer;
using System.Diagnostics;
using System.IO;

namespace IxraVex.ControlUnit
{
    class Program
    {
        /// <summary>
        /// Set while a consolidation call is in progress so overlapping timer ticks skip instead of
        /// starting a second run.
        /// </summary>
        private static bool _updateDataTaskIsRunning = false;
        /// <summary>
        /// Counts consecutive skipped minutes while the running flag is set; UpdateData clears the
        /// flag once this passes 9.
        /// </summary>
        private static int _updateDataTaskIsRunningCount = 0;
        /// <summary>
        /// Starts ten years in the past so the first minute comparison in UpdateData always passes.
        /// </summary>
        private static DateTime _updateTaskLastRuntimeUtc = DateTime.UtcNow.AddYears(-10);
        /// <summary>
        /// Holds a default license until Initialize replaces it; each AutoScale created in Main
        /// gets this instance.
        /// </summary>
        public static SmartScaleLicense _SmartScaleLicense = new SmartScaleLicense();  
        /// <summary>
        /// Defaults to 2 when the setting is absent; a non-numeric value makes int.Parse throw
        /// while the class initializes, as with the two settings below.
        /// </summary>
        public static int ConsolidationMode = int.Parse(ConfigurationManager.AppSettings["ConsolidationMode"] ?? "2");
        public static int ConsolidationV2SecondsBack = int.Parse(ConfigurationManager.AppSettings["AzureControl-ConsolidateV2SessionDataLastCompleteTimeInSeconds"] ?? "100");
        public static int ScaleSiteCollectionsActiveInTheLastDays = int.Parse(ConfigurationManager.AppSettings["AzureControl-ScaleSiteCollectionsActiveInTheLastDays"] ?? "7");

        /// <summary>
        /// Timer handler that ignores sender and event args, so Initialize can also call it
        /// directly with nulls.
        /// </summary>
        private static void UpdateData(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            // SessionStates sind nach max 40 sec fertig beziehungsweise konsistent.
            var seconds = ConsolidationMode == 3 ? 0 : -45;
            var referenceTimeUtc = DateTime.UtcNow.AddSeconds(seconds);

            // With both times passed through RoundDown to one-minute steps, work starts only when
            // the reference time has entered a later minute than the last run. Example in mode 2:
            // a run at reference 12:03:20 makes a tick at 12:03:50 do nothing, while a tick at
            // 12:04:00 proceeds.
            if (Tools.Time.RoundDown(referenceTimeUtc, TimeSpan.FromMinutes(1)) >
                Tools.Time.RoundDown(_updateTaskLastRuntimeUtc, TimeSpan.FromMinutes(1)))
            {
                if (!_updateDataTaskIsRunning)
                {
                    _updateDataTaskIsRunning = true;
                    // The last run time is set before consolidating, so ticks that arrive during a
                    // long run compare against this minute.
                    _updateTaskLastRuntimeUtc = referenceTimeUtc;

                    // Mode 3 runs V3 without a time argument, every mode of 2 or more except 3
                    // runs V2 with the configured seconds, and 1 or less runs the original
                    // routine.
                    if (ConsolidationMode == 3)
                    {
                        Log.Info("ARM","UpdateData");
                        SmartScale.ConsolidateSessionDataV3();
                    }
                    else if (ConsolidationMode > 1)
                    {
                        SmartScale.ConsolidateSessionDataV2(ConsolidationV2SecondsBack);
                    }
                    else
                    {
                        // The start passed in is nine minutes before the current reference minute;
                        // a reference time of 12:04:30 yields 11:55.
                        SmartScale.ConsolidateSessionData(Tools.Time.RoundDown(referenceTimeUtc, TimeSpan.FromMinutes(1))
                            .AddMinutes(-9));
                    }

                    // These resets happen only after the chosen routine returns; if it throws, the
                    // flag stays set and the skip counter below clears it later.
                    _updateDataTaskIsRunning = false;
                    _updateDataTaskIsRunningCount = 0;
                    return;
                }

                // The last run time also moves forward on a skip, so the next attempt waits for
                // another new minute.
                Log.Error("An UpdateData task is running. Skipping new task.", "UpdateData");
                _updateDataTaskIsRunningCount++;
                _updateTaskLastRuntimeUtc = referenceTimeUtc;
                // The flag is cleared on the tenth consecutive skipped minute, so a run that never
                // cleared it blocks consolidation for about ten minutes.
                if (_updateDataTaskIsRunningCount > 9)
                {
                    _updateDataTaskIsRunning = false;
                    _updateDataTaskIsRunningCount = 0;
                    Log.Error("Programmatically setting _updateDataTaskIsRunning to false", "UpdateData");
                }
            }
        }

        private static void Initialize()
        {
            // The database is initialized before any license, tenant or state lookups use it.
            new ScContext().Database.Initialize(true);

            // Decrypt and set licence
            var strLicense = Environment.GetEnvironmentVariable("LicenseKey") ?? ConfigurationManager.AppSettings["LicenseKey"] ?? "";
            // The environment variable takes precedence over the app setting; with neither present
            // an empty string is decrypted.
            _SmartScaleLicense = new SmartScaleLicense().DecryptFromLicenseKey(strLicense);

            // Check if current and the license hostnames match
            var strThisMachineName = Environment.GetEnvironmentVariable("WEBSITE_HOSTNAME") ?? Environment.GetEnvironmentVariable("Computername") ?? "";
            // Keeps only the text before the first dot, so a host name such as "abc.def" is
            // compared as "abc".
            if (strThisMachineName.Split('.').Length > 0) strThisMachineName = strThisMachineName.Split('.')[0];
            // A license host of "*" matches any machine; otherwise names are compared
            // case-insensitively, and the expiry date is checked only after a host match.
            if (_SmartScaleLicense.HostName == "*" || strThisMachineName.ToLower() == _SmartScaleLicense.HostName.ToLower())
            {
                if (_SmartScaleLicense.ValidTo > DateTime.UtcNow) { Log.Info($"License key found and matched to the current system and time. Allowing up to {_SmartScaleLicense.WorkerCount} managed workers.", "Initialize"); }
                else {
                    // invalid license due to date -> reset license
                    var licenseHostName = _SmartScaleLicense.HostName;
                    // Both failure paths replace the decrypted license with a default instance,
                    // whose WorkerCount is what gets logged.
                    _SmartScaleLicense = new SmartScaleLicense();
                    Log.Error($"The license key is invalid for this system/time: {strThisMachineName} is not {licenseHostName}. Using default values for max. number of managed workers ({_SmartScaleLicense.WorkerCount}).", "Initialize");
                }
            }
            else
            {
                // invalid license due to wrong host -> reset license
                var licenseHostName = _SmartScaleLicense.HostName;
                _SmartScaleLicense = new SmartScaleLicense();
                Log.Error($"The license key is invalid for this system/time: {strThisMachineName} is not {licenseHostName}. Using default values for max. number of managed workers ({_SmartScaleLicense.WorkerCount}).", "Initialize");
            }

            // The default tenant entry is created only when the setting parses as a GUID and no
            // endpoint entry exists yet, so a restart does not add a duplicate.
            if (Guid.TryParse(ConfigurationManager.AppSettings["cfg:DefaultTenantGuid"], out Guid tenantGuid))
            {
                var endPoint = new EndPointKey(tenantGuid);
                if (endPoint.Tenant == Guid.Empty) // no endpoint key entry found
                {
                    Log.Info($"Creating default database entry for cfg:DefaultTenantGuid={tenantGuid}", "Initialize");
                    endPoint.Guid = tenantGuid;
                    endPoint.Tenant = tenantGuid;
                    endPoint.IsEnabled = true;
                    endPoint.Configuration = "\r\n{\"SiteCollectionConfigurations\":[]}";
                    // Setting the last Azure update a year back leaves it well in the past.
                    endPoint.LastUpdateFromAzureUtc = DateTime.UtcNow.AddYears(-1);
                    var randomBytes = new byte[32];
                    using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(randomBytes);
                    // The key is the MD5 hash of 32 random bytes in Base64 form, generated once
                    // per new entry.
                    endPoint.Key = Tools.GetMd5Hash(Convert.ToBase64String(randomBytes));
                    endPoint.LoginAzureAdId = Guid.Empty.ToString();
                    endPoint.LoginClientId = Guid.Empty.ToString();
                    endPoint.LoginClientKey = "";
                    endPoint.SaveAdd();
                }
            }

            // Determine weather a historical repair is necessary
            if (ConsolidationMode < 2)
            {
                using (var smartScaleDbContext = new ScContext())
                {
                    // Only the newest SiteCollectionState by LocalTime is loaded; with an empty
                    // table no repair runs.
                    var states = smartScaleDbContext.SiteCollectionStates.OrderByDescending(s => s.LocalTime).Take(1).ToList();
                    if (states.Any() && states[0].LocalTime < DateTime.UtcNow.AddDays(-1))
                    { // last state is more than 1 day old -> fix last 31 days.
                        Log.Info("Building SiteCollectionState after a longer break", "Initialize");
                        // 44640 equals 31 × 1440, the number of minutes in the 31 days named
                        // above.
                        SmartScale.ConsolidateSessionData(DateTime.UtcNow.AddMinutes(-3), 44640);
                    }
                }
            }

            // Initialize timer
            var timer = new Timer { Interval = 10000 };
            timer.Elapsed += UpdateData;
            timer.Start();
            // The direct call starts the first consolidation at once instead of after the first
            // ten-second interval.
            UpdateData(null, null);
        }

        private static void Main(string[] args)
        {
            Log.Info("Application started - Version: " + Assembly.GetEntryAssembly()?.GetName().Version.ToString(), "Main");
            Log.Info(Guid.Empty, "Consolidation-Mode: " + ConsolidationMode.ToString(), "Main");

            // Startup waits four seconds before parsing arguments or touching the database.
            Thread.Sleep(4000);

            // The -install switch is matched case-insensitively and ends the process after
            // registration, so Initialize and the main loop never run in that mode.
            if (args.Any(x => x.ToLower() == "-install"))
            {
                // Add new Task

                using (var ts = new TaskService())
                {
                    var taskName = "SYDELIX-MySmartScaleAgent-ControlUnit";
                    var taskDescription = "Starts the " + taskName;
                    var runFile = Process.GetCurrentProcess().MainModule.FileName;
                    var directory = Directory.GetCurrentDirectory();
                    Log.Info("Create scheduled task for " + directory + "\\" + runFile, "Main");

                    // Create a new task definition
                    TaskDefinition td = ts.NewTask();
                    td.RegistrationInfo.Description = taskDescription;
                    td.Settings.DisallowStartIfOnBatteries = false;
                    // A zero time limit removes the execution limit, which this endless process
                    // needs.
                    td.Settings.ExecutionTimeLimit = TimeSpan.Zero;

                    // Trigger startup
                    td.Triggers.Add(new BootTrigger());

                    // Start application
                    td.Actions.Add(new ExecAction(runFile, "", directory));

                    // Register the task definition in the root folder.
                    ts.RootFolder.RegisterTaskDefinition(taskName, td, TaskCreation.CreateOrUpdate, "SYSTEM", null, TaskLogonType.ServiceAccount);
                    Log.Info("Starting/restarting scheduled task", "Main");
                    // Stopping and then running the task restarts an instance that the scheduler
                    // already runs.
                    ts.FindTask(taskName).Stop();
                    ts.FindTask(taskName).Run();
                    Log.Info("Done.", "Main");
                    Environment.Exit(0);
                }
            }

            Initialize();

            // Kept for the whole process lifetime; entries are matched by tenant and
            // case-insensitive site collection name and are only added to in this method, never
            // removed.
            var autoScaleList = new List<SmartScale.AutoScale>();

            while (true)
            {
                foreach (var tenant in new EndPointKey().GetAllActiveTenants())
                {
                    Log.Info(tenant, "Updating configuration and Azure VMs", "Main");

                    // Workers are refreshed from Azure before the site names are read, so the
                    // lookup below sees the current worker list.
                    new LinkedAzureVm().UpdateWorkersFromAzure(tenant);

                    // Get site names
                    var siteCollectionNames = new Worker().GetDistinctSiteCollectionNamesOnlineLastHours(tenant, ScaleSiteCollectionsActiveInTheLastDays * 24);

                    var tenantConfiguration = new TenantConfiguration().GetTenantConfiguration(tenant);

                    foreach (var siteCollecionName in siteCollectionNames)
                    {
                        var siteCollectionConfiguration = new TenantConfiguration.SiteCollectionConfiguration();
                        // A null name or a tenant without a configuration list is logged and
                        // skipped instead of failing the whole tenant.
                        if ((siteCollecionName == null) || (tenantConfiguration.SiteCollectionConfigurations == null))
                        {
                            // Failsave in Log
                            Log.Error(tenant, $"There is an invalid siteCollectionName ({siteCollecionName == null}) or an empty configuration.SiteCollectionConfigurations ({tenantConfiguration.SiteCollectionConfigurations == null})", "Main");
                            continue;
                        }

                        // Get site by name
                        if (tenantConfiguration.SiteCollectionConfigurations.Find(n => string.Equals(n.Name, siteCollecionName, StringComparison.CurrentCultureIgnoreCase)) != null)
                        {
                            Log.Info(tenant, $"Found configuration for site {siteCollecionName}", "Main");

                            // Update siteCollection in autoScale class
                            var autoscalingClass = autoScaleList.Find(t =>
                                t.Tenant == tenant &&
                                string.Equals(t.SiteCollection, siteCollecionName,
                                    StringComparison.CurrentCultureIgnoreCase));

                            // The first pass for a pair builds a new AutoScale with Break off and
                            // the current license; later passes refresh the same instance.
                            if (autoscalingClass == null)
                            {
                                autoscalingClass = new SmartScale.AutoScale(tenant, siteCollecionName)
                                {
                                    Break = false,
                                    CitrixMode = tenantConfiguration.CitrixMode,
                                    ScaleParameters = tenantConfiguration.SiteCollectionConfigurations.FirstOrDefault(n =>
                                        string.Equals(n.Name, siteCollecionName, StringComparison.CurrentCultureIgnoreCase)).ScaleParameters,
                                    AlwaysOffConditions = tenantConfiguration.SiteCollectionConfigurations.FirstOrDefault(n =>
                                        string.Equals(n.Name, siteCollecionName, StringComparison.CurrentCultureIgnoreCase)).AlwaysOffConditions,
                                    Schedules = tenantConfiguration.SiteCollectionConfigurations.FirstOrDefault(n =>
                                        string.Equals(n.Name,
                                            siteCollecionName, StringComparison.CurrentCultureIgnoreCase)).Schedules,
                                    SmartScaleLicense = _SmartScaleLicense
                                };
                                autoScaleList.Add(autoscalingClass);
                            }
                            else
                            {
                                // Refreshing in place keeps the existing object and applies
                                // changed configuration, after which UpdateTimeZone is called on
                                // it.
                                autoscalingClass.CitrixMode = tenantConfiguration.CitrixMode;
                                autoscalingClass.ScaleParameters = tenantConfiguration.SiteCollectionConfigurations.FirstOrDefault(n => string.Equals(n.Name, siteCollecionName, StringComparison.CurrentCultureIgnoreCase)).ScaleParameters;
                                autoscalingClass.AlwaysOffConditions = tenantConfiguration.SiteCollectionConfigurations.FirstOrDefault(n => string.Equals(n.Name, siteCollecionName, StringComparison.CurrentCultureIgnoreCase)).AlwaysOffConditions;
                                autoscalingClass.Schedules = tenantConfiguration.SiteCollectionConfigurations.FirstOrDefault(n => string.Equals(n.Name, siteCollecionName, StringComparison.CurrentCultureIgnoreCase)).Schedules;
                                autoscalingClass.UpdateTimeZone();
                            }
                        }
                        else
                        {
                            siteCollectionConfiguration.ScaleParameters = new TenantConfiguration.SiteCollectionConfiguration.ScaleParameter();
                            Log.Warning(tenant, $"Don't found configuration for site {siteCollecionName}", "Main");
                        }

                    }


                }

                // The pause between passes comes from a minutes setting; a value of 5 sleeps
                // 300000 ms, and a missing setting makes int.Parse throw.
                Thread.Sleep(int.Parse(ConfigurationManager.AppSettings["AzureControl-RefreshConfigurationEachMinutes"]) * 1000 * 60);

            }


        }

    }
}
