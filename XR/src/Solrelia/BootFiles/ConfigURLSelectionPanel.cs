/*
 * Derives from BaseConfigURLSelectionPanel without adding or overriding any members.
 */
namespace Solrelia.BootFiles
{
	public class ConfigURLSelectionPanel : BaseConfigURLSelectionPanel
	{
	}
}
