/*
 * Dialog that asks whether goods get the VAT reduction, setting Giam_ck to 1 or 0 when the user
 * picks a button. Search passes the text box to a shared Classifier, shows its result table in the
 * grid, takes its prediction as Giam_ck, and writes a Vietnamese or English note depending on
 * whether any rows were found. The static Search(string) fills the text, runs the lookup before
 * showing the dialog, and returns -1 when ShowDialog returns false.
 */
using System.Windows;
using System.Windows.Input;
using DalnoLio;
using Norvinex;

namespace InvtLib4
{
    public partial class FrmGiamthue : Form
    {
        /// <summary>
        /// Created on the first search and then shared by every instance of the form.
        /// </summary>
        static Classifier cls;
        public int Giam_ck { get; set; }

        public FrmGiamthue()
        {
            InitializeComponent();
        }
        protected override bool IsEnterToPassObject(object sender)
        {
            // Enter in the search box runs a search through txtSearch_KeyDown instead of passing
            // focus on.
            if (sender == txtSearch) return false;
            return base.IsEnterToPassObject(sender);
        }
        private void btnCoGiam_Click(object sender, RoutedEventArgs e)
        {
            Giam_ck = 1;
            DialogResult = true;
        }
        private void btnKoGiam_Click(object sender, RoutedEventArgs e)
        {
            Giam_ck = 0;
            DialogResult = true;
        }
        private void btnSearch_Click(object sender, RoutedEventArgs e)
        {
            Search();
        }
        private void Search()
        {
            if (cls == null) cls = Classifier.Create();
            var x = cls.Predict(txtSearch.Text);
            var t = cls.ToTable(x);
            brw.DataSource = t.DefaultView;
            // When Predict returns null, Giam_ck keeps its previous value.
            if (x != null) this.Giam_ck = x.Predict;
            if (t.Rows.Count == 0)
            {
                if (DalnoLio.StartupBase.IsVie) lblNote.Text = "Không tìm thấy các mặt hàng giảm thuế và không giảm thuế gtgt theo phụ lục I, II, III của nghị định 94/2023/NĐ-CP và phụ lục QĐ 43/2018/QĐ-TTg.";
                else lblNote.Text = "Not found goods reduction and no non-reduction of VAT are according to Appendix I, II, III of Decree 94/2023/ND-CP and Appendix Decision 43/2018/QĐ-TTg.";
            }
            else
            {
                if (DalnoLio.StartupBase.IsVie) lblNote.Text= "Kết quả tra cứu các mặt hàng giảm thuế và không giảm thuế gtgt theo phụ lục I, II, III của nghị định 94/2023/NĐ-CP và phụ lục QĐ 43/2018/QĐ-TTg.";
                else lblNote.Text = "The results of searching for goods to reduction and non-reduction of VAT are according to Appendix I, II, III of Decree 94/2023/ND-CP and Appendix Decision 43/2018/QĐ-TTg.";
            }
        }
        public static int Search(string text)
        {
            var r = new FrmGiamthue();
            r.txtSearch.Text = text;
            r.Search();
            // Giam_ck may hold the prediction from the search above, or the value set by whichever
            // button the user clicked.
            if (r.ShowDialog() == false) return -1;
            return r.Giam_ck;
        }
        private void txtSearch_KeyDown(object sender, KeyEventArgs e)
        {
            if (Keyboard.Modifiers != ModifierKeys.None) return;
            if (e.Key == Key.Return) Search();
        }
    }
}
