/*
 * Reads a licence from its key: StringCipher decrypts it with the fixed pass phrase and the JSON
 * sets the fields. An empty, undecryptable or unparsable key, or JSON null, gives a licence with
 * the defaults below.
 */
using System;
using Crypto;
using Newtonsoft.Json;

namespace Shared;

public class SmartScaleLicense
{
    private const string PassPhrase = "ControlUnit-SmartScaleLicense";

    public string HostName { get; set; } = "";
    public DateTime ValidTo { get; set; } = DateTime.MinValue;
    public int WorkerCount { get; set; } = 2;

    public SmartScaleLicense DecryptFromLicenseKey(string licenseKey)
    {
        if (string.IsNullOrEmpty(licenseKey)) return new SmartScaleLicense();
        try
        {
            return JsonConvert.DeserializeObject<SmartScaleLicense>(StringCipher.Decrypt(licenseKey, PassPhrase)) ?? new SmartScaleLicense();
        }
        catch (Exception)
        {
            return new SmartScaleLicense();
        }
    }
}
