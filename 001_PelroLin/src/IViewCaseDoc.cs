/*
 * Declares a platform call that takes document bytes and a name and returns a string.
 */
namespace PelroLin
{
    public interface IViewCaseDoc
    {
        string ShowDoc(byte[] bytes, string Name);
    }
}
