namespace FastEInvoiceService
{
    /// <summary>
    /// Reads the passwords that the e-invoice settings store; a text it did not make throws.
    /// </summary>
    public class EInvoiceService
    {
        public static string DecryptString(string text)
        {
            return EvleRia.CryptoDES.Decrypt(text);
        }
    }
}
