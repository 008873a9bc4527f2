/*
 * Defines the two languages the patcher's texts can switch between.
 */
namespace Patcher.Source_files
{
    internal enum PatcherLanguage : int
    {
        Hungarian = 0,
        English = 1
    }
}
