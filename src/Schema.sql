-- The tables this service reads and writes on SQL Server.
CREATE TABLE [dbo].[TerminalElvinix] (
    [TerminalCompanyName] nvarchar(100) NULL,
    [TerminalName]        nvarchar(100) NULL,
    [ElvinixName]         nvarchar(50)  NOT NULL,
    [TerminalPort]        int           NOT NULL,
    [TerminalIP]          nvarchar(50)  NOT NULL,
    [RemoteIP]            nvarchar(50)  NULL,
    [UcGuid]              uniqueidentifier NULL,
    [ElvinixCompanyID]    int           NOT NULL,
    [Active]              bit           NOT NULL
);

CREATE TABLE [dbo].[CalmeniaFactor] (
    [ID]           bigint IDENTITY(1,1) PRIMARY KEY,
    [MemoryNumber] nvarchar(50) NULL,
    [Time]         nvarchar(50) NULL,
    [Date]         nvarchar(50) NULL,
    [ScaleName]    nvarchar(50) NULL,
    [Cashier]      nvarchar(50) NULL,
    [Number]       nvarchar(50) NULL,
    [SumTotal]     nvarchar(50) NULL,
    [ProductCount] nvarchar(50) NULL,
    [Tax]          nvarchar(50) NULL,
    [Off]          nvarchar(50) NULL,
    [SumAll]       nvarchar(50) NULL
);

CREATE TABLE [dbo].[CalmeniaFactorItem] (
    [ID]            bigint IDENTITY(1,1) PRIMARY KEY,
    [MemoryNumber]  nvarchar(50) NULL,
    [WeightOrCount] nvarchar(50) NULL,
    [UnitPrice]     nvarchar(50) NULL,
    [Price]         nvarchar(50) NULL,
    [ProductCode]   nvarchar(50) NULL,
    [FactorID]      bigint NOT NULL REFERENCES [dbo].[CalmeniaFactor] ([ID])
);
