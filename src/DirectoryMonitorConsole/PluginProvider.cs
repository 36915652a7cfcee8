namespace DirectoryMonitorConsole
{
  using System.CodeDom.Compiler;
  using System.ComponentModel;
  using System.Diagnostics;
  using System.Diagnostics.CodeAnalysis;
  using System.Globalization;
  using System.Reflection;
  using System.Resources;

  [DebuggerNonUserCode]
  [GeneratedCode( "System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0" )]
  internal sealed class PluginProvider
  {
    private static global::System.Resources.ResourceManager resourceMan;
    private static global::System.Globalization.CultureInfo resourceCulture;

    [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
    internal PluginProvider()
    {
    }

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    internal static global::System.Resources.ResourceManager ResourceManager => ReferenceEquals( resourceMan, null ) ? ( resourceMan = new global::System.Resources.ResourceManager( "DirectoryMonitorConsole.PluginProvider", typeof( PluginProvider ).Assembly ) ) : resourceMan;

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    internal static global::System.Globalization.CultureInfo Culture
    {
      get => resourceCulture;
      set => resourceCulture = value;
    }

    internal static string COLUMN_DIRECTORY => ResourceManager.GetString( "COLUMN_DIRECTORY", resourceCulture );

    internal static string COLUMN_EVENTS => ResourceManager.GetString( "COLUMN_EVENTS", resourceCulture );

    internal static string COLUMN_ID => ResourceManager.GetString( "COLUMN_ID", resourceCulture );

    internal static string COLUMN_PROPS => ResourceManager.GetString( "COLUMN_PROPS", resourceCulture );

    internal static string COLUMN_SNAPS => ResourceManager.GetString( "COLUMN_SNAPS", resourceCulture );

    internal static string COLUMN_STATE => ResourceManager.GetString( "COLUMN_STATE", resourceCulture );

    internal static string COLUMN_SUBS => ResourceManager.GetString( "COLUMN_SUBS", resourceCulture );

    internal static string COLUMN_TYPES => ResourceManager.GetString( "COLUMN_TYPES", resourceCulture );

    internal static string COLUMN_USERS => ResourceManager.GetString( "COLUMN_USERS", resourceCulture );

    internal static string CONSOLE_ZERO_MONITORS => ResourceManager.GetString( "CONSOLE_ZERO_MONITORS", resourceCulture );

    internal static string DELETIONS => ResourceManager.GetString( "DELETIONS", resourceCulture );

    internal static string DIRECTORIES => ResourceManager.GetString( "DIRECTORIES", resourceCulture );

    internal static string ERROR => ResourceManager.GetString( "ERROR", resourceCulture );

    internal static string EVENT_CODES => ResourceManager.GetString( "EVENT_CODES", resourceCulture );

    internal static string FILE_ACCESS => ResourceManager.GetString( "FILE_ACCESS", resourceCulture );

    internal static string FILES => ResourceManager.GetString( "FILES", resourceCulture );

    internal static string GLOBAL_SINGLE_USER => ResourceManager.GetString( "GLOBAL_SINGLE_USER", resourceCulture );

    internal static string GLOBAL_VERBOSE => ResourceManager.GetString( "GLOBAL_VERBOSE", resourceCulture );

    internal static string INVALID_PARAMETERS => ResourceManager.GetString( "INVALID_PARAMETERS", resourceCulture );

    internal static string MODIFICATIONS => ResourceManager.GetString( "MODIFICATIONS", resourceCulture );

    internal static string MSG_ALREADY_RUNNING => ResourceManager.GetString( "MSG_ALREADY_RUNNING", resourceCulture );

    internal static string MSG_CONFIRM_DELETE => ResourceManager.GetString( "MSG_CONFIRM_DELETE", resourceCulture );

    internal static string MSG_DELETED => ResourceManager.GetString( "MSG_DELETED", resourceCulture );

    internal static string MSG_MONITORING_HOSTS_NOT_FOUND => ResourceManager.GetString( "MSG_MONITORING_HOSTS_NOT_FOUND", resourceCulture );

    internal static string MSG_NOTIFYING_HOSTS => ResourceManager.GetString( "MSG_NOTIFYING_HOSTS", resourceCulture );

    internal static string MSG_OPERATION_FAIL => ResourceManager.GetString( "MSG_OPERATION_FAIL", resourceCulture );

    internal static string MSG_OPERATION_SUCCESS => ResourceManager.GetString( "MSG_OPERATION_SUCCESS", resourceCulture );

    internal static string MSG_PLEASE_WAIT => ResourceManager.GetString( "MSG_PLEASE_WAIT", resourceCulture );

    internal static string MSG_PRO_ONLY => ResourceManager.GetString( "MSG_PRO_ONLY", resourceCulture );

    internal static string MSG_START_FAIL => ResourceManager.GetString( "MSG_START_FAIL", resourceCulture );

    internal static string MSG_STARTED => ResourceManager.GetString( "MSG_STARTED", resourceCulture );

    internal static string MSG_STOPPED => ResourceManager.GetString( "MSG_STOPPED", resourceCulture );

    internal static string MSG_TERMINATING => ResourceManager.GetString( "MSG_TERMINATING", resourceCulture );

    internal static string MSG_WINDOW_SIZE => ResourceManager.GetString( "MSG_WINDOW_SIZE", resourceCulture );

    internal static string NEW_FILES => ResourceManager.GetString( "NEW_FILES", resourceCulture );

    internal static string OFFLINE => ResourceManager.GetString( "OFFLINE", resourceCulture );

    internal static string ONLINE => ResourceManager.GetString( "ONLINE", resourceCulture );

    internal static string PARAM_ACCESS => ResourceManager.GetString( "PARAM_ACCESS", resourceCulture );

    internal static string PARAM_ADD_PATH => ResourceManager.GetString( "PARAM_ADD_PATH", resourceCulture );

    internal static string PARAM_DELETE => ResourceManager.GetString( "PARAM_DELETE", resourceCulture );

    internal static string PARAM_DELETE_PATH => ResourceManager.GetString( "PARAM_DELETE_PATH", resourceCulture );

    internal static string PARAM_DIRECTORIES => ResourceManager.GetString( "PARAM_DIRECTORIES", resourceCulture );

    internal static string PARAM_EDIT_ID => ResourceManager.GetString( "PARAM_EDIT_ID", resourceCulture );

    internal static string PARAM_FILES => ResourceManager.GetString( "PARAM_FILES", resourceCulture );

    internal static string PARAM_MODIFY => ResourceManager.GetString( "PARAM_MODIFY", resourceCulture );

    internal static string PARAM_NEW_FILE => ResourceManager.GetString( "PARAM_NEW_FILE", resourceCulture );

    internal static string PARAM_PASSWORD => ResourceManager.GetString( "PARAM_PASSWORD", resourceCulture );

    internal static string PARAM_PATH_ID_PAUSE => ResourceManager.GetString( "PARAM_PATH_ID_PAUSE", resourceCulture );

    internal static string PARAM_PATH_ID_RESUME => ResourceManager.GetString( "PARAM_PATH_ID_RESUME", resourceCulture );

    internal static string PARAM_PROPERTIES => ResourceManager.GetString( "PARAM_PROPERTIES", resourceCulture );

    internal static string PARAM_RENAME => ResourceManager.GetString( "PARAM_RENAME", resourceCulture );

    internal static string PARAM_SNAPSHOTS => ResourceManager.GetString( "PARAM_SNAPSHOTS", resourceCulture );

    internal static string PARAM_SUB_DIRS => ResourceManager.GetString( "PARAM_SUB_DIRS", resourceCulture );

    internal static string PARAM_USER_INFO => ResourceManager.GetString( "PARAM_USER_INFO", resourceCulture );

    internal static string PARAM_USER_NAME => ResourceManager.GetString( "PARAM_USER_NAME", resourceCulture );

    internal static string PAUSED => ResourceManager.GetString( "PAUSED", resourceCulture );

    internal static string PLUGIN_ERROR => ResourceManager.GetString( "PLUGIN_ERROR", resourceCulture );

    internal static string RENAMES => ResourceManager.GetString( "RENAMES", resourceCulture );

    internal static string TITLE => ResourceManager.GetString( "TITLE", resourceCulture );

    internal static string TYPE_CODES => ResourceManager.GetString( "TYPE_CODES", resourceCulture );

    internal static string UNKNOWN => ResourceManager.GetString( "UNKNOWN", resourceCulture );

    internal static string VERB_ADD => ResourceManager.GetString( "VERB_ADD", resourceCulture );

    internal static string VERB_DELETE => ResourceManager.GetString( "VERB_DELETE", resourceCulture );

    internal static string VERB_EDIT => ResourceManager.GetString( "VERB_EDIT", resourceCulture );

    internal static string VERB_LIST => ResourceManager.GetString( "VERB_LIST", resourceCulture );

    internal static string VERB_MONITOR => ResourceManager.GetString( "VERB_MONITOR", resourceCulture );

    internal static string VERB_PAUSE => ResourceManager.GetString( "VERB_PAUSE", resourceCulture );

    internal static string VERB_RESUME => ResourceManager.GetString( "VERB_RESUME", resourceCulture );
  }
}
