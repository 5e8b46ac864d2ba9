using System.Windows;

namespace Calvarex.UI
{
    /// <summary>
    /// Standard calvarex window - does not defined styling
    /// </summary>
    public class CalvarexWindow : Window
    {
        /// <summary>
        /// Adds nothing to Window yet, so deriving from it changes no behaviour or styling.
        /// </summary>
        public CalvarexWindow()
            : base()
        {

        }
    }
}
