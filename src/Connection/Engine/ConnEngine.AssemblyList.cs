using System.Collections.Generic;
using System.Data.SqlClient ;

using Quest.Tuning.SQLSvr.Connection.Engine;

namespace Quest.Tuning.SQLSvr.Connection.Engine
{
    public partial class ConnEngine
    {
        public string [] GetAssemblyList(string strAssembly)
        {
            List<string> retList = ConnEngine.LoadAssemblyList(strAssembly);
            return retList.ToArray();
        }

        static List<string> FConnInfoExtendedAssemblies = null;
        private static List<string> LoadAssemblyList(string strAssembly)
        {
            return Quest.Tuning.SQLSvr.GAC.AssemblyCacheEnum.LoadAssemblyList(strAssembly);
        }
    }
}
