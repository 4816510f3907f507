// Stand-in for the native DCM constraint solver type `NativeHandle` (the handle of the solver session a FrustumConstraintManager owns).
// Opaque: FrustumConstraintManager only holds pointers to it; the solver itself is not available.
public struct NativeHandle
{
}
