/*
 * Enumerates three extend modes, Line, Arc and Tangent, as named values.
 */
namespace InsightDraw.Commands
{
    public enum ExtendMode { Line, Arc, Tangent }
}
