namespace PelroLin
{
    public class cViewCaseDoc
    {
        /// <summary>
        /// Static slot for the platform-specific implementation; it stays null until something
        /// outside this class assigns it.
        /// </summary>
        public static IViewCaseDoc _viewCaseDoc;
        public cViewCaseDoc()
		{

		}
    }
}
