// Stand-in for the RestoreWindowPlace package, which the package registry does not serve.
// Only the members the program calls are here. The program registers no window, so Save has
// nothing to write.
namespace RestoreWindowPlace
{
    public class WindowPlace
    {
        private readonly string _configFilePath;

        public WindowPlace(string configFilePath)
        {
            _configFilePath = configFilePath;
        }

        /// <summary>
        /// Writes the placement of the registered windows to the config file; none are registered.
        /// </summary>
        public void Save()
        {
        }
    }
}
