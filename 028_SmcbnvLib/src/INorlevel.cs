using System;

namespace SmcbnvLib {
	/// <summary>
	/// Mọi sự kiện có cảnh báo, nhắc việc và thông báo sẽ được KẾ THỪA giao diện này
	/// </summary>
	public interface INorlevel {
		/// <summary>
		/// Ghi lại khóa nhận diện, Type+Document
		/// </summary>
		string Name { get; set; }
		/// <summary>
		/// Chiều giá trị tìm kiếm
		/// </summary>
		/// <param name="name">csNorlevelBase, csNhacViec, csThongbao</param>
		string this[string name] { get; }
		/// <summary>
		/// Cờ kích hoạt lên giá trị này
		/// </summary>
		bool IsCheck { get; set; }
		/// <summary>
		/// Có popup ra không, dành cho thông báo
		/// </summary>
		bool IsNotify { get; }
        /// <summary>
        /// Dòng hiển thị nội dung
        /// </summary>
        string Text { get; set; }
		/// <summary>
		/// Dòng nội dung hiển thị lên Popup hoặc tooltip
		/// </summary>
		string NotifyDisplayText { get; }

		/// <summary>
		/// Khi Click gọi sự kiện xử lý
		/// </summary>
		void OnClick(object sender, EventArgs e);
	}
}
