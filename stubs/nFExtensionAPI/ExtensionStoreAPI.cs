// Stand-in for the host's extension store client: the store can't be had here, so it never reports an update and opens no connection.
namespace nFExtensionAPI
{
    public class ExtensionStoreAPI
    {
        public ExtensionStoreAPI(string key, string address)
        {
        }

        public bool CheckForUpdate(string source, string name, bool install)
        {
            return false;
        }
    }
}
