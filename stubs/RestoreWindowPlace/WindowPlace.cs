// Stand-in for the RestoreWindowPlace package, which the package registry does not serve.
// Only the members the program calls are here. The program registers no window, so Save has
// nothing to write.
namespace RestoreWindowPlace
{
    public class WindowPlace
    {
        public WindowPlace(string configFilePath)
        {
        }

        public void Save()
        {
        }
    }
}
