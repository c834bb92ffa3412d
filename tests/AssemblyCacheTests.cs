/*
 * Builds a temporary assembly cache in the Mono layout, points MONO_GAC_PREFIX at it and checks
 * what ConnEngine reports about the assemblies there. The finally block clears the variable and
 * deletes the folder.
 */
using System;
using System.IO;
using Quest.Tuning.SQLSvr.Connection.Engine;
using Xunit;

public class AssemblyCacheTests
{
    private const string CONST_CONN_INFO = "Microsoft.SqlServer.ConnectionInfo";

    /// <summary>
    /// Makes the folder ROOT/NAME/FOLDER and, when aWithDll is set, an empty NAME.dll inside it, so
    /// a test can build a folder that has no dll.
    /// </summary>
    private static void AddToCache(string aGac, string aName, string aFolder, bool aWithDll)
    {
        string dir = Path.Combine(aGac, aName, aFolder);
        Directory.CreateDirectory(dir);
        if (aWithDll)
        {
            File.WriteAllText(Path.Combine(dir, aName + ".dll"), "");
        }
    }

    [Fact]
    public void AssemblyCache_ListsEveryVersionOfTheName_AndTheNewestClientVersion()
    {
        string prefix = Path.Combine(Path.GetTempPath(), "gac" + Guid.NewGuid().ToString("N"));
        string gac = Path.Combine(prefix, "lib", "mono", "gac");
        AddToCache(gac, CONST_CONN_INFO, "13.0.0.0__89845dcd8080cc91", true);
        AddToCache(gac, CONST_CONN_INFO, "v4.0_15.0.0.0_de_89845dcd8080cc91", true);
        // Version 16 has no dll, so only 13 and 15 are expected in the list, and 15 is expected as
        // the newest client version. The v4.0_ prefix is dropped, and 13's empty culture shows as
        // neutral.
        AddToCache(gac, CONST_CONN_INFO, "16.0.0.0__89845dcd8080cc91", false);
        AddToCache(gac, "Other.Assembly", "1.0.0.0__0123456789abcdef", true);
        // The first prefix names a folder that does not exist, so the search has to pass over a
        // missing root and still find the real one.
        Environment.SetEnvironmentVariable("MONO_GAC_PREFIX", Path.Combine(prefix, "missing") + Path.PathSeparator + prefix);
        try
        {
            ConnEngine engine = new ConnEngine();

            string[] list = engine.GetAssemblyList(CONST_CONN_INFO);

            Assert.Equal(2, list.Length);
            Assert.Contains(CONST_CONN_INFO + ", Version=13.0.0.0, Culture=neutral, PublicKeyToken=89845dcd8080cc91", list);
            Assert.Contains(CONST_CONN_INFO + ", Version=15.0.0.0, Culture=de, PublicKeyToken=89845dcd8080cc91", list);
            Assert.True(ConnEngine.IsTraceAPIAvailable);
            Assert.Equal("15.0.0.0", ConnEngine.CurrentClinetVersion);
            Assert.Empty(engine.GetAssemblyList("No.Such.Assembly"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("MONO_GAC_PREFIX", null);
            Directory.Delete(prefix, true);
        }
    }
}
