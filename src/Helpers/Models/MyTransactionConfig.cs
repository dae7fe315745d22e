/*
 * Per-coin trading settings: order quantity, RSI thresholds for buying and selling, a sell
 * percentage, and a flag that stops the transaction job for that coin.
 */
namespace MyFFJob.Helpers.Models
{
    public class MyTransactionConfig
    {
        public int Id { get; set; }
        public string Coin { get; set; }
        public decimal Quantity { get; set; }
        public int RsiToBuy { get; set; }
        public int RsiToSell { get; set; }
        public decimal PercentageToSell { get; set; }
        public bool TransactionJobDisable { get; set; }
    }
}
