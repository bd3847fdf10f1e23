// Stand-in for Azure and the members of its management library (Microsoft.Azure.Management.Fluent) that
// LinkedAzureVm calls; Azure cannot be reached here. The subscription's VMs are the lines
// "<name> <PowerState>" (Running or Deallocated) of azure-vms.txt in the current directory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.Azure.Management.Fluent;

public enum AzureEnvironment { AzureGlobalCloud }

public class AzureCredentials(string clientId, string clientSecret)
{
    public readonly string ClientId = clientId, ClientSecret = clientSecret;
}

public class AzureCredentialsFactory
{
    /// <summary>
    /// The tenant id and environment are ignored in this stub; the library's factory uses them to
    /// choose the directory and the cloud that the service principal signs in to.
    /// </summary>
    public AzureCredentials FromServicePrincipal(string clientId, string clientSecret, string tenantId, AzureEnvironment environment) =>
        new AzureCredentials(clientId, clientSecret);
}

public static class SdkContext
{
    public static AzureCredentialsFactory AzureCredentialsFactory { get; } = new();
}

public class Azure
{
    public VirtualMachines VirtualMachines { get; } = new();

    public static Azure Authenticate(AzureCredentials credentials)
    {
        if (string.IsNullOrEmpty(credentials.ClientId) || string.IsNullOrEmpty(credentials.ClientSecret))
        {
            throw new UnauthorizedAccessException("Azure refused the login: empty client id or secret");
        }
        return new Azure();
    }

    public Azure WithDefaultSubscription() => this;
}

public class VirtualMachines
{
    public IEnumerable<VirtualMachine> List() => File.ReadAllLines("azure-vms.txt").Select(l => l.Split(' '))
        .Where(p => p.Length == 2).Select(p => new VirtualMachine { Name = p[0], PowerState = p[1] });
}

public class VirtualMachine
{
    private static readonly object FileLock = new();

    public string Name { get; internal set; }
    public string PowerState { get; internal set; }

    public void Start() => SetPowerState("Running");

    public void Deallocate() => SetPowerState("Deallocated");

    private void SetPowerState(string powerState)
    {
        lock (FileLock)
        {
            var lines = File.ReadAllLines("azure-vms.txt").Select(l => l.Split(' ')[0] == Name ? Name + " " + powerState : l).ToList();
            File.WriteAllLines("azure-vms.txt", lines);
        }
        PowerState = powerState;
    }
}
