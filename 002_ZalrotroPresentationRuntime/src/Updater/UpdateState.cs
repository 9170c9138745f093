namespace Zalrotro.Presentation.Runtime.Updater
{
    // The state a single update check ends in.
    public enum UpdateState
    {
        Normal = 0,
        // The manifest is schema-gated: this install cannot self-update.
        CannotSelfUpdate = 1,
        // A verified manifest names a build other than the running one.
        UpdateRequired = 2,
        // The verified target already failed to install once.
        UpdateFailed = 3,
        UpdateAvailable = 4,
        // Offline, with an accepted build other than the running one on record.
        BlockedOffline = 5,
    }
}
