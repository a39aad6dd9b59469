/*
 * Shows comma-separated cell text as a row of separate text items that look like links when
 * drill-down is on. LinkCellStyle gives a XamTextEditor a template holding a LinkEditor whose
 * OriginalText is bound to the editor's Value through TrimConverter. Each change of that text
 * rebuilds the items, and each item takes LinkItemStyle.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using DalnoLio;
using Infragistics.Windows.Editors;

namespace GarriLio
{
	public class LinkEditor : TextBlock
	{
		// PROPERTIES USED FOR SETTING THE ENTIRE TEXT;
		public static readonly DependencyProperty OriginalTextProperty =
			DependencyProperty.Register("OriginalText", typeof(string), typeof(LinkEditor), new UIPropertyMetadata("", OnOriginalTextChanged));
		
		public string OriginalText
		{
			get { return (string)GetValue(OriginalTextProperty); }
			set { SetValue(OriginalTextProperty, value); }
		}


		/// <summary>
		/// Trims the whole text, splits it on commas and adds ", " back to every item but the last;
		/// for example, "A, B,C" gives "A, ", " B, " and "C", with each item keeping its own inner
		/// spaces.
		/// </summary>
		private static void OnOriginalTextChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
		{
			LinkEditor editor = sender as LinkEditor;
			string[] strLinkItemTexts = editor.OriginalText.Trim().Split(',');
			editor.Inlines.Clear();
			if (strLinkItemTexts.Length == 0) return;

			for ( int i = 0 ; i < strLinkItemTexts.Length ; i ++ )
			{
				string strLinkItemText = strLinkItemTexts[i];
				if (i != strLinkItemTexts.Length - 1 ) strLinkItemText += ", ";
				TextBlock textBlock = new TextBlock() { Text = strLinkItemText, Style = LinkItemStyle };
				editor.Inlines.Add(textBlock);
			}
		}

		// PROPERTIES USED FOR ASSIGNING IN THE XAMGRID;
		public static Style LinkCellStyle
		{
			get 
			{
				Style style = null;

				// Define Template
				ControlTemplate ctrlTemplate = new ControlTemplate(typeof(XamTextEditor));

				// Create LinkEditor			
				FrameworkElementFactory factory = new FrameworkElementFactory(typeof(LinkEditor));
				factory.SetBinding(OriginalTextProperty, new BindingEx("Value")
				{
					RelativeSource = RelativeSource.TemplatedParent,
					Converter = new TrimConverter()
				});
		
				ctrlTemplate.VisualTree = factory;

				// Create Style
				style = new Style(typeof(XamTextEditor));
				style.Setters.Add(new Setter(Control.TemplateProperty, ctrlTemplate));

				return style;
			}
		}

		/// <summary>
		/// Builds a new style on each access; items are underlined, blue and show a hand cursor on
		/// hover only when BrowseHelper.DrillDownType is "1", and otherwise the style is empty.
		/// </summary>
		public static Style LinkItemStyle
		{
			get
			{
				Style style = null;
				style = new Style(typeof(TextBlock)); 
				if (BrowseHelper.DrillDownType == "1")
				{
					style.Setters.Add(new Setter(TextBlock.TextDecorationsProperty, System.Windows.TextDecorations.Underline));
					style.Setters.Add(new Setter(TextBlock.ForegroundProperty, Brushes.Blue));
					Trigger trigger = new Trigger();
					trigger.Property = TextBlock.IsMouseOverProperty;
					trigger.Value = true;
					trigger.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Hand));
					style.Triggers.Add(trigger); 
				}
				return style;
			}
		}
	}
}
