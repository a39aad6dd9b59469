/*
 * Makes a grid-style value editor that accepts and renders any type and, when read-only, hands its
 * trimmed text to Process.Start on a left-button release.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;


namespace DalnoLio
{
	public class LinkTextEditor : Infragistics.Windows.Editors.ValueEditor
	{
		static LinkTextEditor()
		{
			// Gives this type its own default style key so it looks up its own style rather than
			// the base editor's.
			FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(LinkTextEditor), new FrameworkPropertyMetadata(typeof(LinkTextEditor)));
		}

		public override bool CanEditType(System.Type type)
		{
			return true;
		}

		public override bool CanRenderType(System.Type type)
		{
			return true;
		}

		protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
		{
			base.OnPreviewMouseLeftButtonUp(e);

			if (DesignerProperties.GetIsInDesignMode(this)) return;

			// Only read-only editors with non-empty text launch, so clicks in an editable editor
			// stay plain edits.
			if (!IsReadOnly || Value == null || string.IsNullOrEmpty(Value.ToString())) return;

			var sUrl = Value.ToString().Trim();

			try
			{
				Process.Start(sUrl);
			}
			catch (System.Exception)
			{
			}

		}
	}
}
