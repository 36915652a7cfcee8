/*
 * Joins three strings, in argument order, into one.
 */
namespace DirectoryMonitorConsole
{
  internal sealed class ThreeStringConcatenator
  {
    internal static string Concat( string first, string second, string third )
    {
      // A null argument adds nothing to the result.
      return first + second + third;
    }
  }
}
