namespace GalvoBex.ViewModels
{
    /// <summary>
    /// What the update popup shows: an update is required when the app is below the minimum version.
    /// </summary>
    public class VersionViewModel
    {
        public VersionViewModel(double current, double minimum, double latest)
        {
            Current = current;
            Minimum = minimum;
            Latest = latest;
        }

        public double Current { get; }
        public double Minimum { get; }
        public double Latest { get; }

        public bool IsUpdateRequired => Current < Minimum;

        public string Warning => IsUpdateRequired ? "This version is no longer supported. Please update." : "A new version is available.";
    }
}
