using System.Windows.Forms;

namespace HartLevelMonitor.UI.Shell;

/// <summary>Утилиты видимости вкладок <see cref="TabControl"/> при смене прибора или роли.</summary>
public static class ShellTabs
{
	/// <summary>Оставляет только указанные вкладки (остальные убираются из видимого набора).</summary>
	public static void KeepOnly(TabControl tabs, params string[] pageNames)
	{
		// Only pages still present are considered, so a page removed by an earlier call cannot
		// come back through a later one. An empty name list clears every tab.
		ArgumentNullException.ThrowIfNull(tabs);
		ArgumentNullException.ThrowIfNull(pageNames);

		// Takes a snapshot before Clear. Kept pages keep their current tab order, not the order of
		// pageNames. Names with no matching page are ignored.
		var keep = tabs.TabPages.Cast<TabPage>().Where(page => pageNames.Contains(page.Name)).ToList();
		tabs.TabPages.Clear();
		foreach (var page in keep)
		{
			tabs.TabPages.Add(page);
		}
	}
}
