/*
 * Stores the trading lifecycle of MyTransaction rows through a MyFFJobContext given by the caller,
 * and reads each coin's MyTransactionConfig. A row is created as BuyInProgress and moves to
 * BuyDone, then SellInProgress and SellDone. The cancel methods null the buy or sell columns
 * instead of setting a cancelled status, and that is how the open-transaction queries stop or
 * resume matching a row. Each update loads the row by Id, saves at once and does nothing when the
 * Id is not found.
 */
using Microsoft.EntityFrameworkCore;
using MyFFJob.Helpers.Models;
using MyFFJob.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MyFFJob.Services
{
    public class TransactionService
    {
        private MyFFJobContext _dataContext;
        public TransactionService(MyFFJobContext dataContext)
        {
            _dataContext = dataContext;
        }

        public async Task<MyTransactionConfig> GetTransactionConfig(string coin)
        {
            var config = await _dataContext.MyTransactionConfig.FirstOrDefaultAsync(x => x.Coin == coin);
            return config;
        }

        public async Task StartBuyTransactionAsync(string coinCode, decimal price, decimal quantity, long orderId)
        {
            // TotalBuy is quantity times price, so 0.2 at 1800 gives 360.
            MyTransaction myTransaction = new MyTransaction
            {
                Coin = coinCode,
                Quantity = quantity,
                BuyAt = DateTime.Now,
                BuyOrderId = orderId,
                BuyAtPrice = price,
                TotalBuy = quantity * price,
                BuyOrderStatus = TransactionStatus.BuyInProgress.ToString()
            };
            await _dataContext.MyTransaction.AddAsync(myTransaction);
            await _dataContext.SaveChangesAsync();
        }

        public async Task<bool> IsBuyTransactionExistingAsync(string coinCode)
        {
            // True when the coin has a row with a buy in progress or done and no sell started;
            // TransactionJob uses it to keep one open buy per coin.
            var result = await _dataContext.MyTransaction
                .AnyAsync(x => x.BuyOrderId != null
                && x.Coin == coinCode
                && x.SellOrderId == null
                && x.SellOrderStatus == null 
                && (x.BuyOrderStatus == TransactionStatus.BuyInProgress.ToString() || x.BuyOrderStatus == TransactionStatus.BuyDone.ToString()));
            return result;
        }

        public async Task<MyTransaction> GetBuyTransactionDoneAsync(string coinCode)
        {
            // Returns the first matching row with no ordering applied, or null when none matches.
            var transaction = await _dataContext.MyTransaction
                .FirstOrDefaultAsync(x => x.BuyOrderId != null
                && x.Coin == coinCode
                && x.SellOrderId == null
                && x.SellOrderStatus == null
                && (x.BuyOrderStatus == TransactionStatus.BuyDone.ToString()));
            return transaction;
        }

        public async Task FinishBuyTransactionAsync(long myTransactionId)
        {
            var trans = await _dataContext.MyTransaction.FirstOrDefaultAsync(x => x.Id == myTransactionId);
            if(trans != null)
            {
                trans.BuyOrderStatus = TransactionStatus.BuyDone.ToString();
                await _dataContext.SaveChangesAsync();
            }
        }

        public async Task<List<MyTransaction>> GetAllCurrentTransactionAsync()
        {
            // Matches rows whose buy is active with no sell yet, plus rows with a sell in
            // progress, for all coins; rows whose buy status was nulled by a cancel, and SellDone
            // rows, are left out.
            var result = await _dataContext.MyTransaction
                .Where(x => ((x.BuyOrderStatus == TransactionStatus.BuyDone.ToString() || x.BuyOrderStatus == TransactionStatus.BuyInProgress.ToString())  && x.SellOrderStatus == null)
                    || (x.SellOrderStatus == TransactionStatus.SellInProgress.ToString()))
                .ToListAsync();
            return result;
        }

        public async Task StartSellTransactionAsync(long myTransactionId, decimal price, decimal quantity, long orderId)
        {
            var trans = await _dataContext.MyTransaction.FirstOrDefaultAsync(x => x.Id == myTransactionId);
            if(trans != null)
            {
                trans.SellOrderId = orderId;
                trans.SellOrderStatus = TransactionStatus.SellInProgress.ToString();
                trans.SellAt = DateTime.Now;
                trans.SellAtPrice = price;
                // TransactionJob passes the quantity recorded at the buy, so TotalSell is that
                // quantity times the sell price.
                trans.TotalSell = price * quantity;
                await _dataContext.SaveChangesAsync();
            }
        }

        public async Task FinishSellTransactionAsync(long myTransactionId)
        {
            var trans = await _dataContext.MyTransaction.FirstOrDefaultAsync(x => x.Id == myTransactionId);
            if (trans != null)
            {
                trans.SellOrderStatus = TransactionStatus.SellDone.ToString();
                await _dataContext.SaveChangesAsync();
            }
        }

        public async Task CancelSellTransactionAsync(long myTransactionId)
        {
            var trans = await _dataContext.MyTransaction.FirstOrDefaultAsync(x => x.Id == myTransactionId);
            if (trans != null)
            {
                // Nulling the sell columns while BuyDone stays makes the row look bought and
                // unsold again, so it reappears in GetAllCurrentTransactionAsync and blocks new
                // buys through IsBuyTransactionExistingAsync.
                trans.SellOrderStatus = null;
                trans.SellOrderId = null;
                trans.SellAtPrice = null;
                trans.TotalSell = null;
                await _dataContext.SaveChangesAsync();
            }
        }

        public async Task CancelBuyTransactionAsync(long myTransactionId)
        {
            var trans = await _dataContext.MyTransaction.FirstOrDefaultAsync(x => x.Id == myTransactionId);
            if (trans != null)
            {
                // With the buy status null, the row no longer matches either open-transaction
                // query, which frees the coin for a new buy.
                trans.BuyOrderId = null;
                trans.BuyOrderStatus = null;
                trans.BuyAtPrice = null;
                trans.TotalBuy = null;
                await _dataContext.SaveChangesAsync();
            }
        }

    }
}
