using System;

namespace Zalrotro.Presentation.Runtime.Updater
{
  public enum DownloadFailure
  {
    None,
    Network,
    DiskFull,
    HashMismatch,
  }

  public enum DownloadState
  {
    NotStarted,
    Running,
    Succeeded,
    Failed,
    Cancelled,
  }

  public interface IPackageFetch : IDisposable
  {
    bool IsDone { get; }
    long BytesDownloaded { get; }
    string Error { get; }
    bool DiskFull { get; }
    void Abort();
  }

  public enum LaunchAction
  {
    Proceed,
    WriteMarker,
    FinishStuck,
    RecordFailure,
    Wait,
    StartRecovery,
    Block,
  }

  public enum ManifestKind
  {
    Ok,
    Bad,
    SchemaGate,
  }

  public enum PreconditionFailure
  {
    None,
    NotDedicatedFolder,
    NotWritable,
    OneDrive,
    Translocated,
    DiskSpace,
    Busy,
  }

  public enum UpdatePhase
  {
    None,
    Checking,
    Required,
    Preparing,
    Downloading,
    Installing,
    Failed,
    Blocked,
    CannotSelfUpdate,
    ServerUpdating,
    Finishing,
    Starting,
  }

  public enum UpdateState
  {
    Normal,
    UpdateRequired,
    UpdateFailed,
    BlockedOffline,
    CannotSelfUpdate,
  }
}
