/*
 * Lists five load categories across nodes, members and surfaces.
 */
namespace AxisBridge.Loads
{
    public enum LoadKind
    {
        Nodal,
        MemberPoint,
        MemberDist,
        SurfaceArea,
        SurfacePoint
    }
}
