/*
 * Context menu that runs a command when one of its items is clicked. It takes the Command stored
 * in the item's Tag and passes its procedure, menu id and x86 flag to the owning MainWindow's
 * ExecuteCommand.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZalveMex;

namespace App
{
	internal class SysContextMenu : ContextMenu
	{
		MainWindow parentWindow = null;
		public SysContextMenu(MainWindow curWindow)
		{
			this.parentWindow = curWindow;
			this.PreviewMouseLeftButtonUp += new MouseButtonEventHandler(SysContextMenu_PreviewMouseLeftButtonUp);
		}

		private void SysContextMenu_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			// Acts only when the original click source is itself a MenuItem with a Tag. Empty
			// procedures and any exception are ignored.
			var menu = e.OriginalSource as MenuItem;
			if (menu == null || menu.Tag == null) return;
			try
			{
				var cmd = menu.Tag as Command;
				if (string.IsNullOrEmpty(cmd.procedure)) return;
				parentWindow.ExecuteCommand(cmd.procedure, cmd.menu_id, true, cmd.x86);
			}
			catch (Exception)
			{ }
		}
	}
}
