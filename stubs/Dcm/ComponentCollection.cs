// Stand-in for the native DCM constraint solver type `ComponentCollection` (the solver-side collection of the model's components).
// Opaque: FrustumConstraintManager only holds pointers to it; the solver itself is not available.
public struct ComponentCollection
{
}
