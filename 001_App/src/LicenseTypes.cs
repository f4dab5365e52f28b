using System;
using System.Collections.Generic;

namespace ActivationCodes
{
    /// <summary>What the licence server says about a key on this device.</summary>
    public enum ActivationStatus
    {
        Error,
        Activated,
        Expired,
        NotFound,
        NotActivated,
        Deactivated,
        ActivatedElsewhere,
        Blocked,
    }

    /// <summary>The licence server's answer, as sent and as kept in the activation cache.</summary>
    public sealed class ActivationResponse
    {
        public ActivationStatus Status { get; set; }
        /// <summary>The activation key the answer is for.</summary>
        public Guid LicenseId { get; set; }
        /// <summary>When the licence runs out.</summary>
        public DateTime? ExpiresAt { get; set; }
        /// <summary>The window in which this confirmation counts without asking the server again.</summary>
        public DateTime? ConfirmedFrom { get; set; }
        public DateTime? ConfirmedUntil { get; set; }
        public int PlanMonths { get; set; }
        public bool AutoRenew { get; set; }
        public Dictionary<string, string> Properties { get; set; }
    }

    /// <summary>The licence's plan: its length in months (PM) and whether it renews itself (ARn).</summary>
    public struct PlanInfo
    {
        public int PM;
        public bool ARn;
    }

    /// <summary>
    /// What identifies this computer to the licence server: computer name, processor id, product,
    /// a hash of them all, and the machine id.
    /// </summary>
    public sealed class DeviceIdentity
    {
        public string CN { get; set; }
        public string PI { get; set; }
        public string PR { get; set; }
        public string h { get; set; }
        public string MID { get; set; }
    }

    /// <summary>The body of a request to the licence server: the key and the device it is used on.</summary>
    public struct DeviceRequest
    {
        public Guid Key { get; set; }
        public DeviceIdentity Device { get; set; }
    }
}

/// <summary>A licence as the program uses it. IssuedAt holds the licence's expiry.</summary>
public struct LicenseRecord
{
    public ActivationCodes.ActivationStatus Status;
    public DateTime IssuedAt;
    public ActivationCodes.PlanInfo Plan;
    public Guid LicenseId;
    public Dictionary<string, string> Properties;
}

/// <summary>Turns the licence server's answers into licences, and this device into a request.</summary>
public static class LicenseCrypto
{
    public static LicenseRecord ConvertToLicense(ActivationCodes.ActivationResponse response)
    {
        TryGetPlan(response, out DateTime expiry, out ActivationCodes.PlanInfo plan);
        return new LicenseRecord
        {
            Status = response.Status,
            IssuedAt = expiry,
            Plan = plan,
            LicenseId = response.LicenseId,
            Properties = response.Properties,
        };
    }

    /// <summary>The expiry and plan the answer carries; false when it has no expiry.</summary>
    public static bool TryGetPlan(ActivationCodes.ActivationResponse response, out DateTime expiry, out ActivationCodes.PlanInfo plan)
    {
        plan = new ActivationCodes.PlanInfo { PM = response?.PlanMonths ?? 0, ARn = response?.AutoRenew ?? false };
        expiry = response?.ExpiresAt ?? default(DateTime);
        return response?.ExpiresAt != null;
    }

    public static ActivationCodes.DeviceRequest? GetDeviceDataForRequest(Guid key, ActivationCodes.DeviceIdentity device)
    {
        return new ActivationCodes.DeviceRequest { Key = key, Device = device };
    }
}

/// <summary>Checks that an answer confirms the licence of a key.</summary>
public static class LicenseValidator
{
    /// <summary>
    /// The window in which the answer confirms the key's licence; null when the answer is not an
    /// activation of that key or names no window.
    /// </summary>
    public static DateRange? TryLoadLicense(ActivationCodes.ActivationResponse response, Guid key)
    {
        if (response == null || response.Status != ActivationCodes.ActivationStatus.Activated || response.LicenseId != key
            || response.ConfirmedFrom == null || response.ConfirmedUntil == null)
            return null;
        return new DateRange(response.ConfirmedFrom.Value, response.ConfirmedUntil.Value);
    }
}

/// <summary>
/// Where now stands against a licence and the window of its last confirmation. Active and Current
/// are one status: the licence holds now.
/// </summary>
public enum RecordingStatus
{
    Active,
    Current = Active,
    Expired,
    Missing,
    NotStarted,
    Ended,
}
