/*
 * Declares platform queries that return the app version and build number as strings.
 */
namespace PelroLin.Persistence
{
    public interface IAppVersion
    {
        string GetVersion();
        string GetBuild();
    }
}
