/*
 * Values 0 to 3; DoNothing equals Skip and UseOriginal equals Overwrite.
 */
namespace TORTELIO.Storage.Server.Common
{
    public enum CopyRules
    {
        Overwrite,

        Skip,

        Copy,

        None = 3,
        DoNothing = Skip,
        UseOriginal = Overwrite
    }
}
