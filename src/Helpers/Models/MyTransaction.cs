/*
 * One buy-then-sell round trip for a coin. The buy fields fill in when a buy is booked and the
 * sell fields later, each with an order id and status text. The nullable fields stay null until
 * that step happens. The tests use statuses BuyInProgress, BuyDone, SellInProgress and SellDone.
 */
using System;

namespace MyFFJob.Helpers.Models
{
    public class MyTransaction
    {
        public long Id { get; set; }
        public string Coin { get; set; }
        public decimal? Quantity { get; set; }
        public DateTime? BuyAt { get; set; }
        public long? BuyOrderId { get; set; }
        public decimal? BuyAtPrice { get; set; }
        public decimal? TotalBuy { get; set; }
        public string BuyOrderStatus { get; set; }
        public DateTime? SellAt { get; set; }
        public long? SellOrderId { get; set; }
        public decimal? SellAtPrice { get; set; }
        public decimal? TotalSell { get; set; }
        public string SellOrderStatus { get; set; }
    }
}
