/*
 * Joins four strings, in argument order, into one.
 */
namespace DirectoryMonitorConsole
{
  internal sealed class FourStringConcatenator
  {
    internal static string Concat( string first, string second, string third, string fourth )
    {
      // Any null argument counts as an empty string here.
      return first + second + third + fourth;
    }
  }
}
