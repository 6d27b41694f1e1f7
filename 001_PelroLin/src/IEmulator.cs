/*
 * Declares a platform check that reports whether the app runs on an emulator.
 */
namespace PelroLin
{
    public interface IEmulator
    {
        bool IsEmulator();
    }
}
