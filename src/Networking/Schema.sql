-- SQL Server schema of the Networking back end, with its seed rows.
-- The database uses a case-insensitive collation. GO separates the batches (sqlcmd, SSMS).

-- ---------------------------------------------------------------- settings / counters
CREATE TABLE ApplicationProperty (
    Name  NVARCHAR(255) NOT NULL PRIMARY KEY,
    [Value] NVARCHAR(MAX) NULL
);

CREATE TABLE Counter (
    Name    NVARCHAR(255) NOT NULL PRIMARY KEY,
    [Value] INT NOT NULL
);

CREATE TABLE SecurityKey (
    Name  NVARCHAR(255) NOT NULL PRIMARY KEY,
    Level INT NOT NULL
);

-- ---------------------------------------------------------------- reference data
CREATE TABLE CashRegister (
    Id   INT IDENTITY(1,1) PRIMARY KEY,
    Name NVARCHAR(255) NULL
);

CREATE TABLE Country (
    Id   INT IDENTITY(1,1) PRIMARY KEY,
    Name NVARCHAR(255) NOT NULL,
    Code NVARCHAR(10)  NULL                     -- not unique
);

CREATE TABLE Warehouse (
    Id   INT NOT NULL PRIMARY KEY,
    Name NVARCHAR(255) NOT NULL
);

CREATE TABLE DocumentCategory (
    Id          INT NOT NULL PRIMARY KEY,       -- 1 purchase, 2 sales, 3 inventory count
    Name        NVARCHAR(255) NOT NULL,
    LanguageKey NVARCHAR(255) NOT NULL
);

CREATE TABLE DocumentType (
    Id                 INT NOT NULL PRIMARY KEY,
    Code               NVARCHAR(50)  NOT NULL,
    Name               NVARCHAR(255) NOT NULL,
    StockDirection     INT NOT NULL,            -- 0 none, 1 in, 2 out
    EditorType         INT NOT NULL,
    PrintTemplate      NVARCHAR(255) NULL,
    PriceType          INT NOT NULL,
    LanguageKey        NVARCHAR(255) NOT NULL,
    DocumentCategoryId INT NOT NULL REFERENCES DocumentCategory(Id),
    WarehouseId        INT NOT NULL REFERENCES Warehouse(Id)
);

CREATE TABLE [User] (
    Id          INT IDENTITY(1,1) PRIMARY KEY,  -- 1 = administrator
    FirstName   NVARCHAR(255) NULL,
    LastName    NVARCHAR(255) NULL,
    AccessLevel INT NOT NULL,
    IsEnabled   BIT NOT NULL,
    Email       NVARCHAR(255) NULL,
    Password    VARBINARY(256) NULL             -- PWDENCRYPT hash
);

-- ---------------------------------------------------------------- company / customers
CREATE TABLE Company (
    Id                   INT IDENTITY(1,1) PRIMARY KEY,   -- the company is the row with Id 1
    Name                 NVARCHAR(255) NOT NULL,
    StreetName           NVARCHAR(255) NULL,
    AdditionalStreetName NVARCHAR(255) NULL,
    BuildingNumber       NVARCHAR(50)  NULL,
    PlotIdentification   NVARCHAR(50)  NULL,
    CitySubdivisionName  NVARCHAR(255) NULL,
    PostalCode           NVARCHAR(50)  NULL,
    City                 NVARCHAR(255) NULL,
    CountrySubentity     NVARCHAR(255) NULL,
    CountryId            INT NULL REFERENCES Country(Id),
    TaxNumber            NVARCHAR(50)  NULL,
    Email                NVARCHAR(255) NULL,
    PhoneNumber          NVARCHAR(50)  NULL,
    Logo                 VARBINARY(MAX) NULL,
    BankAccountNumber    NVARCHAR(255) NULL,
    BankDetails          NVARCHAR(MAX) NULL
);

CREATE TABLE Customer (
    Id                   INT IDENTITY(1,1) PRIMARY KEY,   -- 1 = default customer
    Code                 NVARCHAR(50)  NULL,
    Name                 NVARCHAR(255) NOT NULL,
    TaxNumber            NVARCHAR(50)  NULL,
    StreetName           NVARCHAR(255) NULL,
    AdditionalStreetName NVARCHAR(255) NULL,
    BuildingNumber       NVARCHAR(50)  NULL,
    PlotIdentification   NVARCHAR(50)  NULL,
    CitySubdivisionName  NVARCHAR(255) NULL,
    PostalCode           NVARCHAR(50)  NULL,
    City                 NVARCHAR(255) NULL,
    CountrySubentity     NVARCHAR(255) NULL,
    CountryId            INT NULL REFERENCES Country(Id),
    Email                NVARCHAR(255) NULL,
    PhoneNumber          NVARCHAR(50)  NULL,
    IsEnabled            BIT NOT NULL,
    IsCustomer           BIT NOT NULL,
    IsSupplier           BIT NOT NULL DEFAULT 0,
    DueDatePeriod        INT NOT NULL DEFAULT 0,
    IsTaxExempt          BIT NOT NULL,
    DateCreated          DATETIME NULL,
    DateUpdated          DATETIME NULL
);

CREATE TABLE CustomerDiscount (
    CustomerId INT NOT NULL REFERENCES Customer(Id) ON DELETE CASCADE,
    [Type]     INT NOT NULL,                    -- 0 product, 1 product group
    Uid        INT NOT NULL,                    -- Product.Id or ProductGroup.Id, 0 = all products
    [Value]    FLOAT NOT NULL
);

CREATE TABLE LoyaltyCard (
    CustomerId INT NOT NULL REFERENCES Customer(Id) ON DELETE CASCADE,
    CardNumber NVARCHAR(100) NOT NULL
);

-- ---------------------------------------------------------------- catalogue
CREATE TABLE Tax (
    Id           INT IDENTITY(1,1) PRIMARY KEY,
    Code         NVARCHAR(10)  NULL,
    Name         NVARCHAR(255) NOT NULL,
    Rate         DECIMAL(18,4) NOT NULL,
    IsFixed      BIT NOT NULL,
    IsTaxOnTotal BIT NOT NULL,
    IsEnabled    BIT NOT NULL
);

CREATE TABLE ProductGroup (
    Id            INT IDENTITY(1,1) PRIMARY KEY,
    Name          NVARCHAR(255) NOT NULL,
    ParentGroupId INT NULL,                       -- no FK: a group is deleted before its subgroups
    Color         NVARCHAR(50)  NULL,
    [Image]       VARBINARY(MAX) NULL,
    Rank          INT NOT NULL
);

CREATE TABLE Product (
    Id                     INT IDENTITY(1,1) PRIMARY KEY,
    ProductGroupId         INT NULL REFERENCES ProductGroup(Id),
    Name                   NVARCHAR(255) NOT NULL,
    Code                   NVARCHAR(50)  NULL,
    PLU                    INT NOT NULL,
    Price                  FLOAT NOT NULL,
    IsTaxInclusivePrice    BIT NOT NULL,
    MeasurementUnit        NVARCHAR(50)  NULL,
    IsPriceChangeAllowed   BIT NOT NULL,
    IsService              BIT NOT NULL,
    IsUsingDefaultQuantity BIT NOT NULL,
    IsEnabled              BIT NOT NULL,
    Description            NVARCHAR(MAX) NULL,
    Cost                   FLOAT NOT NULL,
    Markup                 DECIMAL(18,4) NOT NULL,
    LastPurchasePrice      FLOAT NOT NULL,
    [Image]                VARBINARY(MAX) NULL,
    Color                  NVARCHAR(50)  NULL,
    AgeRestriction         INT NULL,
    Rank                   INT NOT NULL,
    DateCreated            DATETIME NOT NULL,
    DateUpdated            DATETIME NOT NULL
);

CREATE TABLE ProductTax (
    ProductId INT NOT NULL REFERENCES Product(Id) ON DELETE CASCADE,
    TaxId     INT NOT NULL REFERENCES Tax(Id),
    PRIMARY KEY (ProductId, TaxId)
);

CREATE TABLE Barcode (
    Id        INT IDENTITY(1,1) PRIMARY KEY,
    ProductId INT NOT NULL REFERENCES Product(Id) ON DELETE CASCADE,
    [Value]   NVARCHAR(128) NOT NULL
);

CREATE TABLE ProductComment (
    ProductId INT NOT NULL REFERENCES Product(Id) ON DELETE CASCADE,
    Comment   NVARCHAR(300) NOT NULL
);

CREATE TABLE FiscalItem (                      -- items programmed into the fiscal printer
    PLU     INT NOT NULL PRIMARY KEY,
    Name    NVARCHAR(255) NOT NULL,
    TaxCode NVARCHAR(10) NULL
);

-- ---------------------------------------------------------------- payments
CREATE TABLE PaymentType (
    Id                 INT IDENTITY(1,1) PRIMARY KEY,
    Name               NVARCHAR(255) NOT NULL,
    Code               NVARCHAR(50)  NULL,
    IsCustomerRequired BIT NOT NULL,
    IsFiscal           BIT NOT NULL,
    IsSlipRequired     BIT NOT NULL DEFAULT 0,
    IsChangeAllowed    BIT NOT NULL,
    Ordinal            INT NOT NULL,
    IsEnabled          BIT NOT NULL,
    IsQuickPayment     BIT NOT NULL,
    OpenCashDrawer     BIT NOT NULL,
    ShortcutKey        NVARCHAR(50) NULL,
    MarkAsPaid         BIT NOT NULL
);

-- ---------------------------------------------------------------- documents
CREATE TABLE ZReport (
    Id             INT IDENTITY(1,1) PRIMARY KEY,
    CashRegisterId INT NOT NULL REFERENCES CashRegister(Id),
    Number         INT NOT NULL,                        -- numbered per cash register
    FromDocumentId INT NULL,                            -- no FK: documents are deleted before Z reports
    ToDocumentId   INT NULL,
    DateCreated    DATETIME NOT NULL
);

CREATE TABLE Document (
    Id                      INT IDENTITY(1,1) PRIMARY KEY,
    Number                  NVARCHAR(50)  NOT NULL,
    UserId                  INT NOT NULL REFERENCES [User](Id),
    CustomerId              INT NULL REFERENCES Customer(Id),
    CashRegisterId          INT NULL REFERENCES CashRegister(Id),
    DocumentTypeId          INT NOT NULL REFERENCES DocumentType(Id),
    WarehouseId             INT NOT NULL REFERENCES Warehouse(Id),
    OrderNumber             NVARCHAR(50)  NULL,
    ReferenceDocumentNumber NVARCHAR(50)  NULL,
    [Date]                  DATETIME NOT NULL,
    DueDate                 DATETIME NOT NULL,
    StockDate               DATETIME NOT NULL,
    Total                   FLOAT NOT NULL,
    Discount                FLOAT NOT NULL,
    DiscountType            INT NOT NULL,
    DiscountApplyRule       INT NOT NULL,
    PaidStatus              INT NOT NULL,
    InternalNote            NVARCHAR(MAX) NULL,
    Note                    NVARCHAR(MAX) NULL,
    IsClockedOut            BIT NOT NULL DEFAULT 0,
    DateCreated             DATETIME NOT NULL,
    DateUpdated             DATETIME NOT NULL
);

CREATE TABLE DocumentItem (
    Id                          INT IDENTITY(1,1) PRIMARY KEY,
    DocumentId                  INT NOT NULL REFERENCES Document(Id) ON DELETE CASCADE,
    ProductId                   INT NOT NULL REFERENCES Product(Id),
    Quantity                    FLOAT NOT NULL,
    ExpectedQuantity            FLOAT NOT NULL,
    Discount                    FLOAT NOT NULL,
    DiscountType                INT NOT NULL,
    DiscountApplyRule           INT NOT NULL,
    PriceBeforeTax              FLOAT NOT NULL,
    PriceBeforeTaxAfterDiscount FLOAT NOT NULL,
    Price                       FLOAT NOT NULL,
    PriceAfterDiscount          FLOAT NOT NULL,
    Total                       FLOAT NOT NULL,
    TotalAfterDocumentDiscount  FLOAT NOT NULL,
    ProductCost                 FLOAT NULL
);

CREATE TABLE DocumentItemTax (
    DocumentItemId INT NOT NULL REFERENCES DocumentItem(Id) ON DELETE CASCADE,
    TaxId          INT NOT NULL REFERENCES Tax(Id),
    Amount         FLOAT NOT NULL
);

CREATE TABLE Payment (
    Id            INT IDENTITY(1,1) PRIMARY KEY,
    DocumentId    INT NOT NULL REFERENCES Document(Id) ON DELETE CASCADE,
    PaymentTypeId INT NOT NULL REFERENCES PaymentType(Id),
    UserId        INT NOT NULL REFERENCES [User](Id),
    Amount        FLOAT NOT NULL,
    [Date]        DATETIME NOT NULL,
    DateCreated   DATETIME NULL,
    ZReportId     INT NULL REFERENCES ZReport(Id)    -- NULL = open
);

CREATE TABLE StartingCash (
    Id               INT IDENTITY(1,1) PRIMARY KEY,
    UserId           INT NOT NULL REFERENCES [User](Id),
    CashRegisterId   INT NULL REFERENCES CashRegister(Id),
    Amount           FLOAT NOT NULL,
    Description      NVARCHAR(MAX) NULL,
    StartingCashType INT NOT NULL,
    ZReportNumber    INT NULL,                       -- ZReport.Number, not Id; NULL = open
    DateCreated      DATETIME NOT NULL
);

-- ---------------------------------------------------------------- stock
CREATE TABLE Stock (
    ProductId   INT NOT NULL REFERENCES Product(Id) ON DELETE CASCADE,
    WarehouseId INT NOT NULL REFERENCES Warehouse(Id),
    Quantity    FLOAT NOT NULL,
    PRIMARY KEY (ProductId, WarehouseId)
);

-- ---------------------------------------------------------------- open orders, promotions, voids (cleared by the database reset)
CREATE TABLE PosOrder  (Id INT IDENTITY(1,1) PRIMARY KEY);
CREATE TABLE Promotion (
    Id        INT IDENTITY(1,1) PRIMARY KEY,
    Name      NVARCHAR(100) NOT NULL,
    Discount  DECIMAL(18,4) NOT NULL,               -- percent off every sale
    StartDate DATETIME NOT NULL,
    EndDate   DATETIME NOT NULL
);
CREATE TABLE PosVoid   (Id INT IDENTITY(1,1) PRIMARY KEY);
GO

-- ---------------------------------------------------------------- functions and views
-- Names of the payment types of a document, comma separated (NULL without payments).
CREATE FUNCTION dbo.DocumentPaymentTypes (@DocumentId INT)
RETURNS NVARCHAR(MAX)
AS
BEGIN
    DECLARE @Result NVARCHAR(MAX);
    SELECT @Result = COALESCE(@Result + N', ', N'') + PT.Name
      FROM Payment P INNER JOIN PaymentType PT ON PT.Id = P.PaymentTypeId
     WHERE P.DocumentId = @DocumentId;
    RETURN @Result;
END
GO

-- One row per document item.
CREATE VIEW DocumentItemPriceView
AS
SELECT DI.Id AS DocumentItemId
  FROM DocumentItem DI;
GO

-- ---------------------------------------------------------------- seed rows
INSERT INTO Warehouse (Id, Name) VALUES (1, N'Main warehouse');

INSERT INTO DocumentCategory (Id, Name, LanguageKey) VALUES (1, N'Expenses', N'DocumentCategory.Expenses');
INSERT INTO DocumentCategory (Id, Name, LanguageKey) VALUES (2, N'Sales', N'DocumentCategory.Sales');
INSERT INTO DocumentCategory (Id, Name, LanguageKey) VALUES (3, N'Inventory', N'DocumentCategory.Inventory');

INSERT INTO DocumentType (Id, Code, Name, StockDirection, EditorType, PrintTemplate, PriceType, LanguageKey, DocumentCategoryId, WarehouseId)
VALUES (1, N'PUR', N'Purchase', 1, 0, NULL, 0, N'DocumentType.Purchase', 1, 1);
INSERT INTO DocumentType (Id, Code, Name, StockDirection, EditorType, PrintTemplate, PriceType, LanguageKey, DocumentCategoryId, WarehouseId)
VALUES (2, N'SAL', N'Sales', 2, 0, NULL, 1, N'DocumentType.Sales', 2, 1);
INSERT INTO DocumentType (Id, Code, Name, StockDirection, EditorType, PrintTemplate, PriceType, LanguageKey, DocumentCategoryId, WarehouseId)
VALUES (3, N'INV', N'Inventory count', 1, 1, NULL, 0, N'DocumentType.InventoryCount', 3, 1);
INSERT INTO DocumentType (Id, Code, Name, StockDirection, EditorType, PrintTemplate, PriceType, LanguageKey, DocumentCategoryId, WarehouseId)
VALUES (4, N'REF', N'Refund', 1, 0, NULL, 1, N'DocumentType.Refund', 2, 1);

-- Id 1 in a new database
INSERT INTO Customer (Name, IsEnabled, IsCustomer, IsSupplier, DueDatePeriod, IsTaxExempt)
VALUES (N'Customer', 1, 1, 0, 0, 0);

-- Id 1 in a new database; without a password until one is saved
INSERT INTO [User] (FirstName, LastName, AccessLevel, IsEnabled, Email, Password)
VALUES (N'Admin', NULL, 9, 1, NULL, NULL);

-- Id 1 in a new database
INSERT INTO CashRegister (Name) VALUES (N'Cash register 1');
GO
