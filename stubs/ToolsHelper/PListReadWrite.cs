// Stand-in for the maker's ToolsHelper.Plist library (not to be had): hands on to plist-cil.
using System.IO;
using Claunia.PropertyList;

namespace ToolsHelper.Plist
{
    public static class PListReadWrite
    {
        /// <summary>XML or binary plist as .NET objects: a dictionary as Dictionary&lt;string, object&gt;, a date as DateTime.</summary>
        public static object readPlist(string path)
        {
            return PropertyListParser.Parse(new FileInfo(path)).ToObject();
        }

        public static void writeBinary(object value, string path)
        {
            BinaryPropertyListWriter.Write(new FileInfo(path), NSObject.Wrap(value));
        }
    }
}
