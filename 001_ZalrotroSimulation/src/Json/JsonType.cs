/*
 * Kinds of JSON value, one for each JSON grammar type; Object is the zero default.
 */
namespace Zalrotro.Simulation.Json
{
    public enum JsonType
    {
        Object,
        Array,
        String,
        Number,
        Bool,
        Null,
    }
}
