using Xamarin.Forms;

namespace GalvoBex.ViewModels
{
    /// <summary>
    /// The views of one runner row on the market page (a runner, a fancy runner or the dutch row),
    /// kept so the row can be found by its name and updated in place.
    /// </summary>
    public class RunnerUI
    {
        public Label Name { get; set; }
        public Label BackPrice { get; set; }
        public Label BackSize { get; set; }
        public Label LayPrice { get; set; }
        public Label LaySize { get; set; }
        public Label Profit { get; set; }

        /// <summary>
        /// The fancy runner's icon that opens its book of run positions.
        /// </summary>
        public Image RunPositions { get; set; }
    }
}
