/*
 * Declares an Entry subtype with no added behaviour, so platform renderers can be registered
 * against this type alone.
 */
using Xamarin.Forms;

namespace PelroLin
{
    public class NoHelperEntry : Xamarin.Forms.Entry
    {
        public NoHelperEntry()
        {
        }
    }
 }
