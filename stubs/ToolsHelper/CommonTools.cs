// Stand-in for the maker's ToolsHelper.Tool library (not to be had): the tool's own data folder and its temporary folder.
using System;
using System.IO;

namespace ToolsHelper.Tool
{
    public static class CommonTools
    {
        public static string GetAPPDATAPath()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create);
            if (string.IsNullOrEmpty(appData))
                appData = Path.GetTempPath();
            return Directory.CreateDirectory(Path.Combine(appData, "calriVio")).FullName;
        }

        public static string GetAppDataTempPath()
        {
            return Directory.CreateDirectory(Path.Combine(GetAPPDATAPath(), "Temp")).FullName;
        }
    }
}
