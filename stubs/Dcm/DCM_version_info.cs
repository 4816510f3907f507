// Stand-in for the native DCM constraint solver type `DCM_version_info` (the solver's version record).
// Opaque: FrustumConstraintManager only holds pointers to it; the solver itself is not available.
public struct DCM_version_info
{
}
