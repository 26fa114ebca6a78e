-- SQLite schema of the local database (src/Storage/Local and src/Pos/Stock/Local), with the seed rows
-- a new database file starts with.
--
-- Conventions
--   * Keys read back after an insert (last_insert_rowid()) are INTEGER PRIMARY KEY AUTOINCREMENT.
--     Document, Product and ProductGroup must be AUTOINCREMENT: their last issued id is read from
--     sqlite_sequence.
--   * Lookup tables (DocumentCategory, DocumentType, Warehouse) use plain INTEGER PRIMARY KEY: their
--     ids are fixed values the code relies on.
--   * Ids are read back as Int64 (the services compare Id.Equals(1L), Id.Equals(2L) ...).
--   * BOOLEAN / DATETIME / NUMERIC give NUMERIC affinity; System.Data.SQLite maps them to Boolean /
--     DateTime / Decimal. Dates are stored as the provider's ISO-8601 text, which the
--     STRFTIME('%Y' | '%m' | '%H', ...) queries rely on.
--   * Columns read with a non-nullable getter are NOT NULL; columns that some INSERT leaves out get
--     a DEFAULT.
--   * Foreign keys are enforced on every connection; a violation is SQLite error 19, which the
--     services report as a DataViolationException.

PRAGMA foreign_keys = ON;

-- ---------------------------------------------------------------- settings / counters
CREATE TABLE ApplicationProperty (
    Name  TEXT NOT NULL PRIMARY KEY,          -- INSERT OR REPLACE keys on Name
    Value TEXT
);

CREATE TABLE Counter (
    Name  TEXT    NOT NULL PRIMARY KEY,       -- INSERT OR REPLACE keys on Name
    Value INTEGER NOT NULL                    -- read as long
);

-- ---------------------------------------------------------------- reference data
CREATE TABLE Country (
    Id   INTEGER PRIMARY KEY AUTOINCREMENT,
    Code TEXT,                                -- not unique (the first match wins)
    Name TEXT NOT NULL
);

CREATE TABLE Warehouse (
    Id   INTEGER PRIMARY KEY,                 -- seed row Id 1 (StockService default)
    Name TEXT NOT NULL
);

CREATE TABLE DocumentCategory (
    Id          INTEGER PRIMARY KEY,          -- seed rows 1 purchase/expenses, 2 sales, 3 inventory
    Name        TEXT NOT NULL,
    LanguageKey TEXT NOT NULL
);

CREATE TABLE DocumentType (
    Id                 INTEGER PRIMARY KEY,   -- Id 1 = purchase type (hard-coded)
    Code               TEXT    NOT NULL,
    Name               TEXT    NOT NULL,
    StockDirection     INTEGER NOT NULL,      -- 0 none, 1 in, 2 out
    EditorType         INTEGER NOT NULL,
    PrintTemplate      TEXT,
    PriceType          INTEGER NOT NULL,
    LanguageKey        TEXT    NOT NULL,
    DocumentCategoryId INTEGER NOT NULL REFERENCES DocumentCategory(Id),
    WarehouseId        INTEGER NOT NULL REFERENCES Warehouse(Id)
);

CREATE TABLE MeasurementUnit (
    Id   INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL
);

CREATE TABLE "User" (
    Id          INTEGER PRIMARY KEY AUTOINCREMENT,
    FirstName   TEXT,
    LastName    TEXT,
    AccessLevel INTEGER NOT NULL,
    IsEnabled   BOOLEAN NOT NULL,
    Email       TEXT,
    Password    TEXT                      -- SHA-256 hash (hex); sign-in is by password alone
);

CREATE TABLE SecurityKey (
    Name  TEXT    NOT NULL PRIMARY KEY,
    Level INTEGER NOT NULL
);

-- ---------------------------------------------------------------- company / customers
CREATE TABLE Company (
    Id                   INTEGER PRIMARY KEY,  -- always 1 (INSERT OR REPLACE ... VALUES (1, ...))
    Name                 TEXT NOT NULL,
    StreetName           TEXT,
    AdditionalStreetName TEXT,
    BuildingNumber       TEXT,
    PlotIdentification   TEXT,
    CitySubdivisionName  TEXT,
    PostalCode           TEXT,
    City                 TEXT,
    CountrySubentity     TEXT,
    CountryId            INTEGER REFERENCES Country(Id),   -- INNER JOIN in SELECT: NULL hides the company
    TaxNumber            TEXT,
    Email                TEXT,
    PhoneNumber          TEXT,
    Logo                 BLOB,
    BankAccountNumber    TEXT,
    BankDetails          TEXT
);

CREATE TABLE Customer (
    Id                   INTEGER PRIMARY KEY AUTOINCREMENT,  -- Id 1 = default customer
    Code                 TEXT,
    Name                 TEXT    NOT NULL,
    TaxNumber            TEXT,
    StreetName           TEXT,
    AdditionalStreetName TEXT,
    BuildingNumber       TEXT,
    PlotIdentification   TEXT,
    CitySubdivisionName  TEXT,
    PostalCode           TEXT,
    City                 TEXT,
    CountrySubentity     TEXT,
    CountryId            INTEGER REFERENCES Country(Id),
    Email                TEXT,
    PhoneNumber          TEXT,
    IsEnabled            BOOLEAN NOT NULL,
    IsCustomer           BOOLEAN NOT NULL,
    IsSupplier           BOOLEAN NOT NULL DEFAULT 0,   -- not written by INSERT_CSV_CUSTOMER
    DueDatePeriod        INTEGER NOT NULL DEFAULT 0,   -- not written by INSERT_CSV_CUSTOMER
    IsTaxExempt          BOOLEAN NOT NULL,
    DateCreated          DATETIME,
    DateUpdated          DATETIME
);

CREATE TABLE CustomerDiscount (
    CustomerId INTEGER NOT NULL REFERENCES Customer(Id) ON DELETE CASCADE,
    Type       INTEGER NOT NULL,               -- DiscountTarget: 0 product, 1 product group
    Uid        INTEGER NOT NULL,               -- Product.Id or ProductGroup.Id; 0 = all products (no FK)
    Value      NUMERIC NOT NULL,
    UNIQUE (CustomerId, Type, Uid)             -- what INSERT OR REPLACE keys on
);

CREATE TABLE LoyaltyCard (
    CustomerId INTEGER NOT NULL REFERENCES Customer(Id) ON DELETE CASCADE,
    CardNumber TEXT    NOT NULL                -- no unique key: duplicates are inserted as given
);

-- ---------------------------------------------------------------- catalogue
CREATE TABLE Tax (
    Id           INTEGER PRIMARY KEY AUTOINCREMENT,
    Code         TEXT,
    Name         TEXT    NOT NULL,
    Rate         NUMERIC NOT NULL,
    IsFixed      BOOLEAN NOT NULL,
    IsTaxOnTotal BOOLEAN NOT NULL,
    IsEnabled    BOOLEAN NOT NULL
);

CREATE TABLE ProductGroup (
    Id            INTEGER PRIMARY KEY AUTOINCREMENT,   -- sqlite_sequence is read
    Name          TEXT    NOT NULL,
    ParentGroupId INTEGER,                 -- deliberately no FK: Delete removes the parent first
    Color         TEXT,
    Image         BLOB,
    Rank          INTEGER NOT NULL
);

CREATE TABLE Product (
    Id                     INTEGER PRIMARY KEY AUTOINCREMENT,   -- sqlite_sequence is read
    ProductGroupId         INTEGER REFERENCES ProductGroup(Id),
    Name                   TEXT    NOT NULL,
    Code                   TEXT,
    PLU                    INTEGER NOT NULL,
    Price                  NUMERIC NOT NULL,
    IsTaxInclusivePrice    BOOLEAN NOT NULL,
    MeasurementUnit        TEXT,           -- the unit's Name, not an id
    IsPriceChangeAllowed   BOOLEAN NOT NULL,
    IsService              BOOLEAN NOT NULL,
    IsUsingDefaultQuantity BOOLEAN NOT NULL,
    IsEnabled              BOOLEAN NOT NULL,
    Description            TEXT,
    Cost                   NUMERIC NOT NULL,
    Markup                 NUMERIC NOT NULL,
    LastPurchasePrice      NUMERIC NOT NULL,
    Image                  BLOB,
    Color                  TEXT,
    AgeRestriction         INTEGER,
    Rank                   INTEGER NOT NULL,
    -- INSERT_PRODUCT does not write the two dates, but ProductExtractor reads them with GetDateTime
    DateCreated            DATETIME NOT NULL DEFAULT (datetime('now','localtime')),
    DateUpdated            DATETIME NOT NULL DEFAULT (datetime('now','localtime'))
);

CREATE TABLE ProductTax (
    ProductId INTEGER NOT NULL REFERENCES Product(Id) ON DELETE CASCADE,
    TaxId     INTEGER NOT NULL REFERENCES Tax(Id),
    UNIQUE (ProductId, TaxId)   -- ProductService.ReplaceTax maps error 19 to "duplicate taxes on product"
);

CREATE TABLE Barcode (
    Id        INTEGER PRIMARY KEY AUTOINCREMENT,
    ProductId INTEGER NOT NULL REFERENCES Product(Id) ON DELETE CASCADE,
    Value     TEXT    NOT NULL
);

CREATE TABLE ProductComment (
    ProductId INTEGER NOT NULL REFERENCES Product(Id) ON DELETE CASCADE,
    Comment   TEXT    NOT NULL
);

CREATE TABLE FiscalItem (                     -- items programmed into the fiscal printer
    PLU  INTEGER NOT NULL PRIMARY KEY,        -- delete-then-insert keeps one row per PLU
    Name TEXT    NOT NULL,
    VAT  TEXT
);

-- ---------------------------------------------------------------- payments
CREATE TABLE PaymentType (
    Id                 INTEGER PRIMARY KEY AUTOINCREMENT,
    Name               TEXT    NOT NULL,
    Code               TEXT,
    IsCustomerRequired BOOLEAN NOT NULL,
    IsFiscal           BOOLEAN NOT NULL,
    IsSlipRequired     BOOLEAN NOT NULL DEFAULT 0,   -- read but never written
    IsChangeAllowed    BOOLEAN NOT NULL,
    Ordinal            INTEGER NOT NULL,
    IsEnabled          BOOLEAN NOT NULL,
    IsQuickPayment     BOOLEAN NOT NULL,
    OpenCashDrawer     BOOLEAN NOT NULL,
    ShortcutKey        TEXT,
    MarkAsPaid         BOOLEAN NOT NULL
);

-- ---------------------------------------------------------------- documents
CREATE TABLE ZReport (
    Id             INTEGER PRIMARY KEY AUTOINCREMENT,
    Number         INTEGER NOT NULL,
    FromDocumentId INTEGER,            -- no FK: document ids are compared as a range only
    ToDocumentId   INTEGER,
    DateCreated    DATETIME NOT NULL
);

CREATE TABLE Document (
    Id                      INTEGER PRIMARY KEY AUTOINCREMENT,   -- sqlite_sequence is read
    Number                  TEXT     NOT NULL,
    UserId                  INTEGER  NOT NULL REFERENCES "User"(Id),
    CustomerId              INTEGER  REFERENCES Customer(Id),
    DocumentTypeId          INTEGER  NOT NULL REFERENCES DocumentType(Id),
    WarehouseId             INTEGER  NOT NULL REFERENCES Warehouse(Id),
    OrderNumber             TEXT,
    ReferenceDocumentNumber TEXT,
    Date                    DATETIME NOT NULL,
    DueDate                 DATETIME NOT NULL,
    StockDate               DATETIME NOT NULL,
    Total                   NUMERIC  NOT NULL,
    Discount                NUMERIC  NOT NULL,
    DiscountType            INTEGER  NOT NULL,
    DiscountApplyRule       INTEGER  NOT NULL,
    PaidStatus              INTEGER  NOT NULL,
    InternalNote            TEXT,
    Note                    TEXT,
    IsClockedOut            BOOLEAN  NOT NULL DEFAULT 0,   -- not in INSERT_DOCUMENT
    DateCreated             DATETIME NOT NULL,
    DateUpdated             DATETIME NOT NULL
);

CREATE TABLE DocumentItem (
    Id                          INTEGER PRIMARY KEY AUTOINCREMENT,
    DocumentId                  INTEGER NOT NULL REFERENCES Document(Id) ON DELETE CASCADE,
    ProductId                   INTEGER NOT NULL REFERENCES Product(Id),   -- blocks product delete (error 19)
    Quantity                    NUMERIC NOT NULL,
    ExpectedQuantity            NUMERIC NOT NULL,
    Discount                    NUMERIC NOT NULL,
    DiscountType                INTEGER NOT NULL,
    DiscountApplyRule           INTEGER NOT NULL,
    PriceBeforeTax              NUMERIC NOT NULL,
    PriceBeforeTaxAfterDiscount NUMERIC NOT NULL,
    Price                       NUMERIC NOT NULL,
    PriceAfterDiscount          NUMERIC NOT NULL,
    Total                       NUMERIC NOT NULL,
    TotalAfterDocumentDiscount  NUMERIC NOT NULL,
    ProductCost                 NUMERIC NOT NULL
);

CREATE TABLE DocumentItemTax (
    DocumentItemId INTEGER NOT NULL REFERENCES DocumentItem(Id) ON DELETE CASCADE,
    TaxId          INTEGER NOT NULL REFERENCES Tax(Id),
    Amount         NUMERIC NOT NULL
);

CREATE TABLE Payment (
    Id            INTEGER PRIMARY KEY AUTOINCREMENT,
    DocumentId    INTEGER  NOT NULL REFERENCES Document(Id) ON DELETE CASCADE,
    PaymentTypeId INTEGER  NOT NULL REFERENCES PaymentType(Id),  -- blocks payment-type delete (error 19)
    UserId        INTEGER  NOT NULL REFERENCES "User"(Id),
    Amount        NUMERIC  NOT NULL,
    Date          DATETIME NOT NULL,
    DateCreated   DATETIME,
    ZReportId     INTEGER  REFERENCES ZReport(Id)                 -- NULL = open (not yet in a Z report)
);

-- One row per document with the names of its payment types.
CREATE VIEW PaymentsView AS
    SELECT P.DocumentId AS DocumentId,
           GROUP_CONCAT(PT.Name, ', ') AS PaymentTypes
      FROM Payment P
           INNER JOIN PaymentType PT ON PT.Id = P.PaymentTypeId
     GROUP BY P.DocumentId;

CREATE TABLE StartingCash (
    Id               INTEGER PRIMARY KEY AUTOINCREMENT,
    UserId           INTEGER  NOT NULL REFERENCES "User"(Id),
    Amount           NUMERIC  NOT NULL,
    Description      TEXT,
    StartingCashType INTEGER  NOT NULL,
    ZReportNumber    INTEGER,            -- a ZReport.Number (not Id); NULL = open record
    DateCreated      DATETIME NOT NULL
);

-- ---------------------------------------------------------------- stock
CREATE TABLE Stock (
    ProductId   INTEGER NOT NULL REFERENCES Product(Id) ON DELETE CASCADE,
    WarehouseId INTEGER NOT NULL REFERENCES Warehouse(Id),
    Quantity    NUMERIC NOT NULL,
    PRIMARY KEY (ProductId, WarehouseId)   -- one row per product and warehouse
);

-- ---------------------------------------------------------------- promotions
CREATE TABLE Promotion (
    Id        INTEGER PRIMARY KEY AUTOINCREMENT,
    Name      TEXT     NOT NULL,
    Discount  NUMERIC  NOT NULL,       -- percent off every sale
    StartDate DATETIME NOT NULL,
    EndDate   DATETIME NOT NULL
);

-- ---------------------------------------------------------------- seed rows
INSERT INTO Warehouse (Id, Name) VALUES (1, 'Main warehouse');

INSERT INTO DocumentCategory (Id, Name, LanguageKey) VALUES (1, 'Expenses', 'DocumentCategory.Expenses');
INSERT INTO DocumentCategory (Id, Name, LanguageKey) VALUES (2, 'Sales', 'DocumentCategory.Sales');
INSERT INTO DocumentCategory (Id, Name, LanguageKey) VALUES (3, 'Inventory', 'DocumentCategory.Inventory');

INSERT INTO DocumentType (Id, Code, Name, StockDirection, EditorType, PrintTemplate, PriceType, LanguageKey, DocumentCategoryId, WarehouseId)
VALUES (1, 'PUR', 'Purchase', 1, 0, NULL, 0, 'DocumentType.Purchase', 1, 1);
INSERT INTO DocumentType (Id, Code, Name, StockDirection, EditorType, PrintTemplate, PriceType, LanguageKey, DocumentCategoryId, WarehouseId)
VALUES (2, 'SAL', 'Sales', 2, 0, NULL, 1, 'DocumentType.Sales', 2, 1);
INSERT INTO DocumentType (Id, Code, Name, StockDirection, EditorType, PrintTemplate, PriceType, LanguageKey, DocumentCategoryId, WarehouseId)
VALUES (3, 'INV', 'Inventory count', 1, 1, NULL, 0, 'DocumentType.InventoryCount', 3, 1);
INSERT INTO DocumentType (Id, Code, Name, StockDirection, EditorType, PrintTemplate, PriceType, LanguageKey, DocumentCategoryId, WarehouseId)
VALUES (4, 'REF', 'Refund', 1, 0, NULL, 1, 'DocumentType.Refund', 2, 1);

-- Id 1: the default customer
INSERT INTO Customer (Name, IsEnabled, IsCustomer, IsSupplier, DueDatePeriod, IsTaxExempt)
VALUES ('Customer', 1, 1, 0, 0, 0);

-- Id 1: the administrator; the password is set on first use
INSERT INTO "User" (FirstName, LastName, AccessLevel, IsEnabled, Email, Password)
VALUES ('Admin', NULL, 9, 1, NULL, NULL);
