/*
 * Direction of a transaction, either received or sent.
 */
namespace RENRITIA.Library.Domain
{

    public enum TransactionDirectionEnum
    {
        Receive,
        Send
    }
}
