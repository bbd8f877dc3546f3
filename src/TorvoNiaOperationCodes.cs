namespace Brarovo.Front.Api.TorvoNia
{
    /// <summary>
    /// Operation codes of the register's packet protocol: the byte that follows the request header's version.
    /// </summary>
    public enum TorvoNiaOperationCodes : byte
    {
        GetStatus = 1,
        Login = 2,
        Logout = 3,
        Sale = 4,
        Refund = 6,
        PrintReport = 9,
        GetReceiptInfo = 10,
        CashInOut = 11,
        DataSync = 14,
        ValidateEmark = 16
    }
}
