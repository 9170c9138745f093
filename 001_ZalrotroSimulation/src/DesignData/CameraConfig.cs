/*
 * Immutable holder for world camera settings: the constructor copies each argument into a readonly
 * field and does nothing else, so the values are fixed once the object is built.
 */
namespace Zalrotro.Simulation.DesignData
{
    /// <summary>
    /// World camera constants from <c>camera.json</c>, so the client hardcodes none.
    /// </summary>
    public sealed class CameraConfig
    {
        /// <summary>
        /// Projection is kept as a free-form string; no set of allowed values is checked here.
        /// </summary>
        public readonly string Projection;
        public readonly double VerticalFovDegrees;
        public readonly double PitchDegrees;
        public readonly double DefaultYawDegrees;
        public readonly double DistanceMinCells;
        /// <summary>
        /// The minimum, maximum and default distances are stored as given; nothing in this class
        /// enforces any order or range between them.
        /// </summary>
        public readonly double DistanceMaxCells;
        public readonly double DistanceDefaultCells;
        public readonly double RotateSensitivityDegreesPerPixel;
        public readonly double ZoomStepDistanceCellsPerScrollNotch;

        /// <summary>
        /// Parameters follow the field declaration order and are assigned without validation or
        /// defaults, so any value passed in, null included, is stored unchanged.
        /// </summary>
        public CameraConfig(
            string projection,
            double verticalFovDegrees,
            double pitchDegrees,
            double defaultYawDegrees,
            double distanceMinCells,
            double distanceMaxCells,
            double distanceDefaultCells,
            double rotateSensitivityDegreesPerPixel,
            double zoomStepDistanceCellsPerScrollNotch)
        {
            Projection = projection;
            VerticalFovDegrees = verticalFovDegrees;
            PitchDegrees = pitchDegrees;
            DefaultYawDegrees = defaultYawDegrees;
            DistanceMinCells = distanceMinCells;
            DistanceMaxCells = distanceMaxCells;
            DistanceDefaultCells = distanceDefaultCells;
            RotateSensitivityDegreesPerPixel = rotateSensitivityDegreesPerPixel;
            ZoomStepDistanceCellsPerScrollNotch = zoomStepDistanceCellsPerScrollNotch;
        }
    }
}
