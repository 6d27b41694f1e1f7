/*
 * Declares an effect that Xamarin.Forms resolves to the platform effect registered as
 * Effects.ClearEntryEffect.
 */
using Xamarin.Forms;

namespace PelroLin
{
    public class ClearEntryEffect : RoutingEffect
    {
        public ClearEntryEffect() : base("Effects.ClearEntryEffect")
        {

        }
    }
}
