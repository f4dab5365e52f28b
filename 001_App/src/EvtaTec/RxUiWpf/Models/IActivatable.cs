namespace EvtaTec.RxUiWpf.Models
{
    /// <summary>Whether this version of the program is still current; an outdated one points to the website.</summary>
    public interface IActivatable
    {
        bool IsActive();
    }

    /// <summary>
    /// The version is current until the update check finds a newer one and sets NewerVersionFound.
    /// </summary>
    public sealed class CurrentVersion : IActivatable
    {
        public bool NewerVersionFound { get; set; }

        public bool IsActive() => !NewerVersionFound;
    }
}
