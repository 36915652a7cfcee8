namespace DirectoryMonitorConsole
{
  internal sealed class MenuFactory
  {
    /// <summary>
    /// Joins four strings in order; null arguments contribute nothing, so all-null returns an empty
    /// string.
    /// </summary>
    internal static string FindConfig( string first, string second, string third, string fourth )
    {
      return first + second + third + fourth;
    }
  }
}
