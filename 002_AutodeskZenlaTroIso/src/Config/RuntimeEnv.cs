/*
 * Lists three runtime environment values; Prod is first, so it is the enum's default value.
 */
namespace Autodesk.ZenlaTro.Iso.Config
{
    public enum RuntimeEnv
    {
        Prod,
        Stg,
        Dev
    }
}
