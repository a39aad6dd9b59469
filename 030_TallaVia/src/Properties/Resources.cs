namespace TallaVia.Properties
{
    /// <summary>Messages and labels of the feedback form.</summary>
    internal static class Resources
    {
        internal static string KiemTra_CCEmail { get { return "Không tìm thấy tệp {0}."; } }
        internal static string KiemTra_CauHinhPC { get { return "Vui lòng nhập tên máy tính (IP)."; } }
        internal static string KiemTra_TenNguoiGui { get { return "Vui lòng nhập email người gửi."; } }
        internal static string KiemTra_Email { get { return "Địa chỉ email không hợp lệ."; } }
        internal static string KiemTra_Dienthoai { get { return "Vui lòng nhập số điện thoại."; } }
        internal static string GuiMail_Thanhcong { get { return "Gửi góp ý thành công."; } }
        internal static string GuiMail_Thatbai { get { return "Gửi góp ý không thành công:\n{0}"; } }
        internal static string FileMa { get { return "Tệp hỗ trợ ({0})|{0}"; } }
        internal static string ValidFileMaximumSize { get { return "Tệp đính kèm vượt quá 20 MB."; } }
        internal static string WelcomTo { get { return "Chào mừng {0}"; } }
        internal static string Alert { get { return "Cảm ơn bạn đã sử dụng chức năng góp ý."; } }
    }
}
