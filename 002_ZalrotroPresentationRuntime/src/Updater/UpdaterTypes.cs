/*
 * Enums for the self-updater's download state, manifest result, install preconditions and phase,
 * each numbered by position from 0.
 */
using System;

namespace Zalrotro.Presentation.Runtime.Updater
{
  public enum DownloadState
  {
    NotStarted,
    Running,
    Succeeded,
    Failed,
    Cancelled,
  }

  /// <summary>
  /// Ok is the default, so an unset manifest result reads as valid.
  /// </summary>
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
}
