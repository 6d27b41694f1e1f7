/*
 * Holds data for a grouped list. A groupCase is a List of classCase rows with a title and a short
 * title. Each classCase carries one row's text, alignment, colours, images and document link.
 */
using System.Collections.Generic;

using Xamarin.Forms;

namespace PelroLin
{
    public class groupCase : List<classCase>
    {
        public string Title { get; set; }
        public string ShortTitile { get; set; }
        public groupCase(string title, string shortTitle)
        {
            Title = title;
            ShortTitile = shortTitle;
        }

       
    }

    public class classCase
    {
        public FormattedString formatedTxt { get; set; }
        public TextAlignment txtAlign { get; set; }
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public Color bckColor { get; set; }
        public Color txtColor { get; set; }

        /// <summary>
        /// Left padding and the right image size start at the shared
        /// cConstants._nIconSizeInCaseForm, while imageLeftSize has no initializer and starts at 0.
        /// </summary>
        public int nImageLeftPadding { get; set; } = cConstants._nIconSizeInCaseForm;
        public int imageLeftSize { get; set; }
        public int imageRightSize { get; set; } = cConstants._nIconSizeInCaseForm;
        public string ImageLeft { get; set; }
        public string ImageRight { get; set; }
        public int nSection { get; set; } = 0;
        public int nRowIdx { get; set; } = 0;
        public string doc_link { get; set; }
    }
}
