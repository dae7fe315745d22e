-- The program's tables on SQL Server, and the ETHUSDT settings that TransactionJob reads.
CREATE TABLE MyTransactionConfig (
    Id int IDENTITY PRIMARY KEY,
    Coin nvarchar(20) NOT NULL,
    Quantity decimal(18, 8) NOT NULL,
    RsiToBuy int NOT NULL,
    RsiToSell int NOT NULL,
    PercentageToSell decimal(18, 8) NOT NULL,
    TransactionJobDisable bit NOT NULL
);

CREATE TABLE MyTransaction (
    Id bigint IDENTITY PRIMARY KEY,
    Coin nvarchar(20) NOT NULL,
    Quantity decimal(18, 8),
    BuyAt datetime2,
    BuyOrderId bigint,
    BuyAtPrice decimal(18, 8),
    TotalBuy decimal(18, 8),
    BuyOrderStatus nvarchar(20),
    SellAt datetime2,
    SellOrderId bigint,
    SellAtPrice decimal(18, 8),
    TotalSell decimal(18, 8),
    SellOrderStatus nvarchar(20)
);

INSERT INTO MyTransactionConfig (Coin, Quantity, RsiToBuy, RsiToSell, PercentageToSell, TransactionJobDisable)
VALUES ('ETHUSDT', 0, 30, 70, 1, 0);
