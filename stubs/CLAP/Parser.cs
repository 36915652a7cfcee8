// Stand-in for the CLAP command-line parser library, which no package registry serves: only the
// members this program calls, written from its callers.
namespace CLAP
{
    using System;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.ExceptionServices;
    using System.Text;

    /// <summary>
    /// Runs the verb that the command line names.
    /// </summary>
    public static class Parser
    {
        /// <summary>
        /// Calls the static verb method of <typeparamref name="T"/> named by the first argument,
        /// ignoring case; with no arguments the <see cref="EmptyAttribute"/> handler, with -? the
        /// <see cref="HelpAttribute"/> handler and for an unknown verb the
        /// <see cref="ErrorAttribute"/> handler, each given the help text.
        /// </summary>
        /// <typeparam name="T">The type that holds the verbs.</typeparam>
        /// <param name="args">The command-line arguments.</param>
        public static void Run<T>(string[] args)
        {
            var methods = typeof(T).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            var verbs = methods.Where(method => method.IsDefined(typeof(VerbAttribute), true)).ToList();

            var help = new StringBuilder();

            foreach (var verb in verbs)
            {
                var attribute = (VerbAttribute)verb.GetCustomAttributes(typeof(VerbAttribute), true)[0];

                help.AppendFormat("  {0,-12}{1}", verb.Name.ToLowerInvariant(), attribute.Description).AppendLine();
            }

            Type handler = typeof(ErrorAttribute);

            if (args == null || args.Length == 0)
            {
                handler = typeof(EmptyAttribute);
            }
            else if (args[0] == "-?")
            {
                handler = typeof(HelpAttribute);
            }
            else
            {
                var named = verbs.FirstOrDefault(verb => string.Equals(verb.Name, args[0], StringComparison.OrdinalIgnoreCase));

                if (named != null)
                {
                    Invoke(named, null);
                    return;
                }
            }

            Invoke(methods.First(method => method.IsDefined(handler, false)), new object[] { help.ToString() });
        }

        /// <summary>
        /// Calls a static method, throwing what the method throws.
        /// </summary>
        /// <param name="method">The method.</param>
        /// <param name="parameters">The arguments.</param>
        private static void Invoke(MethodInfo method, object[] parameters)
        {
            try
            {
                method.Invoke(null, parameters);
            }
            catch (TargetInvocationException exception)
            {
                ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
            }
        }
    }
}
