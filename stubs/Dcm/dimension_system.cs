// Stand-in for the native DCM constraint solver type `dimension_system` (the solver's dimension system the constraints live in).
// Opaque: FrustumConstraintManager only holds pointers to it; the solver itself is not available.
public struct dimension_system
{
}
