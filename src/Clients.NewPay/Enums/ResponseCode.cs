/*
 * Numeric codes for the payment service's overall answer and its error reason.
 */
namespace Clients.NewPay.Enums
{
    public enum ResponseCode
    {
        Success = 0,
        Error = 1
    }

    public enum ResponseCodeError
    {
        None = 0,
        InvalidAmount = 1
    }
}
