/*
 * Declares a platform call that puts the display in portrait orientation.
 */
namespace PelroLin.Persistence
{
    public interface IOrientation
    {
        void setPortraitOrientation();

    }
}
