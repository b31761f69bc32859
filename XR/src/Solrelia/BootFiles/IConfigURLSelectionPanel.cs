/*
 * Tells a panel which configuration file URL has been chosen.
 */
using Solrelia.BootFiles;


namespace Solrelia.BootFiles
{
    public interface IConfigURLSelectionPanel
    {
        void ConfigURLSelected(ConfigurationFileURL configurationFileURL);

    }
}
