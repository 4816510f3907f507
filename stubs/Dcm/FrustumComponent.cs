// Stand-in for the native DCM constraint solver type `FrustumComponent` (one component as the solver sees it; used for the fixed component).
// Opaque: FrustumConstraintManager only holds pointers to it; the solver itself is not available.
public struct FrustumComponent
{
}
