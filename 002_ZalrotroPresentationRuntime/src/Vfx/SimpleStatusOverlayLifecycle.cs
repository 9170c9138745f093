/*
 * Tracks one status overlay's visual state. Applying the status makes it Active; expiry chooses
 * PoppingOut if the status ended early, FadingOut otherwise.
 */
namespace Zalrotro.Presentation.Runtime.Vfx
{
    public sealed class SimpleStatusOverlayLifecycle
    {
        public enum OverlayState { Active, FadingOut, PoppingOut }

        public OverlayState State { get; private set; } = OverlayState.Active;

        public void OnStatusApplied() { State = OverlayState.Active; }

        public void OnStatusExpired(bool endedEarly)
        {
            State = endedEarly ? OverlayState.PoppingOut : OverlayState.FadingOut;
        }
    }
}
