namespace ZalveMex
{
    /// <summary>
    /// Buttons a confirm panel shows, as ConfirmGridView.ButtonType takes them: OK alone (1) for
    /// a form opened to view.
    /// </summary>
    public enum FormButtonType
    {
        OK = 1
    }
}
