/// <summary>
/// Reduces activation flags to one user-facing message, in priority order: cleared gives null, then
/// revoked and blocked, then a non-blank server message, then a generic failure text.
/// </summary>
internal sealed class ActivationReport
{
    public bool IsCleared;
    public bool IsActive;
    public bool IsRevoked;
    public bool IsBlocked;
    public string key;
    public string machineName;
    public string message;

    public string GetMessage()
    {
        if (IsCleared)
        {
            return null;
        }
        // Must come before the single checks; otherwise a report that is both revoked and blocked
        // would show only the revocation text.
        if (IsRevoked && IsBlocked)
        {
            return "This license has been revoked and this device has been blocked.";
        }
        if (IsRevoked)
        {
            return "This license has been revoked.";
        }
        if (IsBlocked)
        {
            return "This device has been blocked.";
        }
        if (!string.IsNullOrWhiteSpace(message))
        {
            return message;
        }
        return "License activation failed.";
    }

    public override string ToString()
    {
        return string.Format("Cleared={0}, Active={1}, Key={2}, Machine={3}", new object[] { IsCleared, IsActive, key, machineName });
    }
}
