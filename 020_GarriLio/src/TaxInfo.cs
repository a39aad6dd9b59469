namespace GarriLio
{
    /// <summary>
    /// Thông tin từ api tra cứu mã số thuế.
    /// </summary>
    public class TaxInfo
    {
        // Tên công ty
        public string tenCongTy { get; set; }
        // Tên quốc tế.
        public string tenQuocTe { get; set; }
        // Tên viết tắt.
        public string tenVietTat { get; set; }
        // Mã số thế.
        public string maSoThue { get; set; }
        // Địa chỉ trụ sở.
        public string diaChi { get; set; }
        // Người đại diện.
        public string nguoiDaiDien { get; set; }
        // Điện thoại liên hệ.
        public string dienThoai { get; set; }
        // Ngày hoạt động.
        public string ngayHoatDong { get; set; }
        // Quản lý bởi loại thuế nào (Công/Ngoài/Cá nhân/HKD).
        public string quanLyBoi { get; set; }
        // Loại hình doanh nghiệp.
        public string loaiHinhDN { get; set; }
        // Tình trạng.
        public string tinhTrang { get; set; }
        // Ngày cập nhật.
        public string ngayCapNhap { get; set; }
    }

    /// <summary>
    /// Authentication để gọi api.
    /// </summary>
    public class Authenticate
    {
        /// <summary>
        /// Credentials for calling the tax-ID api. Both are plain settable strings with no checks
        /// here, so null or empty values reach the caller unchanged.
        /// </summary>
        public string username { get; set; }
        public string password { get; set; }
    }
}
