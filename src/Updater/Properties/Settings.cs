/*
 * Supplies the parameterless constructor of the generated settings class.
 */
namespace Updater.Properties {
    internal sealed partial class Settings {
        
        public Settings() {
        }
    }
}
