/*
 * Declares a platform call that returns a folder for documents as a string.
 */
namespace PelroLin
{
    public interface IGetDocFolder
    {
        string getFolder4Doc();
    }
}
