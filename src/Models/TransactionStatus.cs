/*
 * TransactionStatus names are stored as text in MyTransaction's buy and sell status columns.
 */
namespace MyFFJob.Models
{
    public enum TransactionStatus
    {
        BuyInProgress,
        BuyDone,
        BuyCancelled,
        SellInProgress,
        SellDone,
        SellCancelled
    }

    public enum TransactionType
    {
        BUY,SELL
    }
}
