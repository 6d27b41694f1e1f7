/*
 * Registers the dependency-service IOrientation implementation, whose portrait request has an
 * empty body.
 */
using Xamarin.Forms;
using PelroLin.Persistence;
[assembly: Dependency(typeof(Orientation))]
namespace PelroLin.Persistence
{
	public class Orientation : IOrientation
	{
		public void setPortraitOrientation()
		{

		}
	}
}
