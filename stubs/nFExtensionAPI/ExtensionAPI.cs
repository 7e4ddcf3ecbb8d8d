// Stand-in for the host's ExtensionAPI: a database folder, its settings file and key=value lookups.
using System.IO;
using System.Linq;

namespace nFExtensionAPI
{
    public class ExtensionAPI
    {
        readonly string databaseFolder;

        public ExtensionAPI(string databaseFolder)
        {
            this.databaseFolder = databaseFolder;
        }

        public string GetDatabaseFolderPath()
        {
            return databaseFolder;
        }

        public string GetUserSettings()
        {
            return File.ReadAllText(Path.Combine(databaseFolder, "settings.txt"));
        }

        public string FetchData(string data, string key)
        {
            string line = data.Split('\n').Select(l => l.TrimEnd('\r')).FirstOrDefault(l => l.StartsWith(key + "="));
            return line?.Substring(key.Length + 1);
        }
    }
}
