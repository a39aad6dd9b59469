using System;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Infragistics.Windows.Editors;
using DalnoLio;
using SmVcLib4;

namespace SmcbnvLib.Components {
	/// <summary>
	/// Đối có chất nhận thêm vào Edit chứng từ để nhắc việc lần sau hiển thị 
	/// Làm sao khi thông và Save chứng từ có khai báo tự đóng lại
	/// Bổ sung ô ngày nhắc việc 2014-03-13 10h39
	/// </summary>
	public partial class VcNhacviec
	{
		public VcNhacviec()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Kiểm trạng thái EditMode
		/// </summary>
		public bool IsEditMode
		{
			// Bound one-way from the hosting FormTrans on load, so the reminder fields follow the
			// form's edit mode.
			get { return (bool)GetValue(IsEditModeProperty); }
			set { SetValue(IsEditModeProperty, value); }
		}

		/// <summary>
		/// Thay đổi ngôn ngữ
		/// </summary>
		void OnChangeLanguage()
		{
			if (DesignerProperties.GetIsInDesignMode(this))
				return;

			// Phải thay đổi ngoài nay để thay đổi TabControlHeader
			if (StartupBase.IsVie)
				return;

			chkNhacVc.Content = "Reminder";
			lblNhacND.Text = "Content";
			lblNhacNgay.Text = "Date";
			// Đổi tên tab control 
			Dispatcher.BeginInvoke(new Action(() =>
			{
				// The tab header is renamed after the control is placed, by walking up the logical
				// parents to the enclosing TabItem.
				var tab = GetTabItem(Parent as FrameworkElement);
				if (tab == null)
					return;
				UpdateHeaderText(tab, "Reminder");

			}), System.Windows.Threading.DispatcherPriority.Background);
		}

		/// <summary>
		/// Chứng từ sẽ gọi khi cần LƯU NHẮC
		/// </summary>
		/// <param name="stt_rec">Số sẽ LƯU</param>
		/// <param name="ma_ct">Mã chứng từ</param>
		public void Save(string stt_rec, string ma_ct)
		{
			// Nothing is saved without both the record number and the voucher code.
			if (string.IsNullOrEmpty(stt_rec) || string.IsNullOrEmpty(ma_ct))
				return;

			object Ngay = DBNull.Value;
			// An empty or invalid date is stored as NULL instead of failing the save.
			if (txtNhacNgay.IsValueValid && txtNhacNgay.Value != null)
				Ngay = txtNhacNgay.dValue;

			using (var sql = new SqlCommand("EXEC Smtlcbnv_SaveCtcbnv @Stt_rec, @Ma_ct, @Nhac, @Noi_dung, @Ngay, @Ma_dvcs"))
			{
				sql.Parameters.Add("@Stt_rec", SqlDbType.VarChar).Value = stt_rec;
				sql.Parameters.Add("@Ma_ct", SqlDbType.VarChar).Value = ma_ct;
				sql.Parameters.Add("@Nhac", SqlDbType.Bit).Value = chkNhacVc.IsChecked.GetValueOrDefault();
				sql.Parameters.Add("@Noi_dung", SqlDbType.NVarChar).Value = txtNhacND.Text.Trim();
				sql.Parameters.Add("@Ngay", SqlDbType.SmallDateTime).Value = Ngay;
				sql.Parameters.Add("@Ma_dvcs", SqlDbType.VarChar).Value = StartupBase.SysObj.DvcsCode.Trim();
				Sql.ExcuteNonQuery(sql);
			}
		}

		/// <summary>
		/// Kiếm tra các Control có hợp lệ hay không
		/// </summary>
		/// <returns></returns>
		public bool CheckValid()
		{
            if (!txtNhacNgay.IsValueValid)
            {
				// Only the date is validated; content may be empty.
				Notify.Msg.Show(1, "Ngày nhắc việc không hợp lệ!", MessageBoxButton.OK, MessageBoxImage.Information);
				return false;	
			}
			
			return true;
		}

		#region -----  Private   -----

		private void VcNhacviec_Loaded(object sender, RoutedEventArgs e)
		{
			if (DesignerProperties.GetIsInDesignMode(this))
				return;

			// Outside a FormTrans window no edit-mode binding is made and the language is not
			// changed.
			var win = Window.GetWindow(this) as FormTrans;
			if (win == null)
				return;

			// Dễ dàng binding lên Parent VC4
			SetBinding(IsEditModeProperty,
				new Binding("IsEditMode")
				{
					Source = win,
					Mode = BindingMode.OneWay
				});

			OnChangeLanguage();
		}
		private TabItem GetTabItem(FrameworkElement item)
		{
			if (item == null || item is TabItem)
				return item as TabItem;

			return GetTabItem(item.Parent as FrameworkElement);
		}
		private static void UpdateHeaderText(TabItem item, string newheader)
		{
			// Tách xem header có chứa dữ liệu số hay không?
			var header = item.Header.ToString().Trim('_');
			var data = header.Split('.');
			if (data.Length < 2)
				item.Header = newheader;
			else
				item.Header = string.Format("_{0}. {1}", data[0], newheader);

		}

		#endregion
		public void OnNew() { chkNhacVc.IsChecked = false; }
		#region -----  Dependency   -----
		public static readonly DependencyProperty IsEditModeProperty =
			DependencyProperty.Register("IsEditMode", typeof(bool), typeof(VcNhacviec), new PropertyMetadata(false));
		#endregion
	}
}
