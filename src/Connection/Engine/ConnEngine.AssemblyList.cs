/*
 * Wraps AssemblyCacheEnum.LoadAssemblyList and hands its matches for the given assembly name back
 * to COM callers as an array.
 */
using System.Collections.Generic;

namespace Quest.Tuning.SQLSvr.Connection.Engine
{
    public partial class ConnEngine
    {
        public string [] GetAssemblyList(string strAssembly)
        {
            return LoadAssemblyList(strAssembly).ToArray();
        }

        /// <summary>
        /// Lookup cache for IsTraceAPIAvailable; null means the lookup has not run yet, and once
        /// set it is kept for the life of the process.
        /// </summary>
        static List<string> FConnInfoExtendedAssemblies = null;
        private static List<string> LoadAssemblyList(string strAssembly)
        {
            return Quest.Tuning.SQLSvr.GAC.AssemblyCacheEnum.LoadAssemblyList(strAssembly);
        }
    }
}
