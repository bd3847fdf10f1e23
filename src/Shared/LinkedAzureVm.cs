/*
 * Keeps the power state of a tenant's workers in step with the Azure virtual machines of the same
 * name, and starts or deallocates one such machine. Each call opens its own ScContext, takes the
 * tenant's first enabled EndPointKey, signs in with that key's service principal and lists every
 * machine of the default subscription before matching by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Azure.Management.Fluent;

namespace Shared;

public class LinkedAzureVm
{
    public void UpdateWorkersFromAzure(Guid tenant)
    {
        try
        {
            using (var db = new ScContext())
            {
                var endPoint = db.EndPointKeys.First(e => e.Tenant == tenant && e.IsEnabled);
                // A client id of all zeros means no Azure login is set, so the workers and
                // LastUpdateFromAzureUtc are left untouched.
                if (endPoint.LoginClientId == Guid.Empty.ToString())
                {
                    Log.Info(tenant, "No Azure login is set", "LinkedAzureVm");
                    return;
                }
                var vms = ListVms(endPoint);
                foreach (var worker in db.Workers.Where(w => w.Tenant == tenant).ToList())
                {
                    // A worker with no machine of its name gets null, which
                    // SmartScale.AutoScale.Scale treats as not managed.
                    worker.PowerState = vms.FirstOrDefault(vm => vm.Name == worker.Name)?.PowerState;
                }
                endPoint.LastUpdateFromAzureUtc = DateTime.UtcNow;
                db.SaveChanges();
            }
        }
        catch (Exception e)
        {
            Log.Error(tenant, "Azure failed: " + e.Message, "LinkedAzureVm");
        }
    }

    public void Start(Guid tenant, string name) => Change(tenant, name, true);

    public void Deallocate(Guid tenant, string name) => Change(tenant, name, false);

    private static void Change(Guid tenant, string name, bool start)
    {
        using (var db = new ScContext())
        {
            // Throws when there is no enabled endpoint or no machine of that name; nothing here
            // catches it, unlike UpdateWorkersFromAzure.
            var vm = ListVms(db.EndPointKeys.First(e => e.Tenant == tenant && e.IsEnabled)).First(v => v.Name == name);
            if (start) vm.Start(); else vm.Deallocate();
            db.Workers.Where(w => w.Tenant == tenant && w.Name == name).ToList().ForEach(w => w.PowerState = vm.PowerState);
            db.SaveChanges();
        }
    }

    private static List<VirtualMachine> ListVms(EndPointKey endPoint)
    {
        var credentials = SdkContext.AzureCredentialsFactory.FromServicePrincipal(endPoint.LoginClientId, endPoint.LoginClientKey,
            endPoint.LoginAzureAdId, AzureEnvironment.AzureGlobalCloud);
        return Azure.Authenticate(credentials).WithDefaultSubscription().VirtualMachines.List().ToList();
    }
}
