/*
 * Contract a mail source fills: recipient, subject, HTML body, QR data and a caller-defined
 * identity.
 */
namespace QRCODE_SENDER
{
    /// <summary>
    /// mail manager interface
    /// </summary>
    public interface IMailManager
    {

        string GenerateMailObject();
        string GenerateMailContent();
        string GetDataQRCODE();
        string GetMailToSend();
        object GetIdentity();
    }
}
