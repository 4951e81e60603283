/*
 * Runner subclass whose constructor presets Name to a fixed placeholder text.
 */
namespace GalvoBex.Models
{
    public class RunnerMock : Runner
    {
        public RunnerMock()
        {
            Name = "Should To Win";
        }
    }
}
