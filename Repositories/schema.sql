-- Tables for MoneyStatusController, TransactionDataController and TransactionDetailtsDataController.
-- Dates written through DateTimeTypeHandler are seconds since 1970 (REAL); the transaction log's
-- other values arrive as text, and Guids as their hyphenated text (GuidTypeHandler).
CREATE TABLE IF NOT EXISTS MoneyStatus (
    Id INTEGER PRIMARY KEY,
    Denomination TEXT,
    Count INTEGER,
    MaxCount INTEGER,
    CreatedAt REAL,
    UpdatedAt REAL
);
CREATE TABLE IF NOT EXISTS _Transaction (
    Id TEXT PRIMARY KEY,
    TransactionTypeId INTEGER,
    RequestedAmount NUMERIC,
    AcceptedAmount NUMERIC,
    TransactionStatus TEXT,
    Message TEXT,
    CreatedAt REAL,
    UpdatedAt REAL
);
CREATE TABLE IF NOT EXISTS TransactionDetails (
    Id INTEGER PRIMARY KEY,
    Denomination TEXT,
    _Count INTEGER,
    CreatedAt REAL,
    TransactionId TEXT
);
