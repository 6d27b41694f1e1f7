using System;
using Xamarin.Forms;

namespace PelroLin
{
    /// <summary>
    /// Licence page that pageMain pushes while the "EULA" property is missing. Accepting stores
    /// the property and pops back; pageMain runs its first-run set-up when it appears again.
    /// </summary>
    public partial class pageEULA : ContentPage
    {
        public pageEULA()
        {
            InitializeComponent();
        }

        async void Clicked_Accept(object sender, EventArgs e)
        {
            // A second tap while the properties are being saved would pop pageMain as well.
            bttnAccept.IsEnabled = false;
            Application.Current.Properties["EULA"] = "1";
            await Application.Current.SavePropertiesAsync();
            await Navigation.PopAsync(false);
        }
    }
}
