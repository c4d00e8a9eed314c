-- ePlanner schema and starting data (SQL Server).
CREATE TABLE Line (
    ID int IDENTITY(1,1) PRIMARY KEY,
    Name nvarchar(50) NOT NULL,
    Type nvarchar(50) NULL,
    Status bit NOT NULL
);

CREATE TABLE ProductInfo (
    ID int IDENTITY(1,1) PRIMARY KEY,
    PartNumber nvarchar(50) NOT NULL,
    PartNumberSAP nvarchar(50) NULL,
    LineID smallint NOT NULL REFERENCES Line(ID),
    CycleTime float NOT NULL,
    Setup nvarchar(100) NULL
);

CREATE TABLE Shift (
    ID int IDENTITY(1,1) PRIMARY KEY,
    ShiftNo int NOT NULL,
    ShiftDate datetime NOT NULL,
    ShiftStart datetime NOT NULL
);

CREATE TABLE [Plan] (
    ID int IDENTITY(1,1) PRIMARY KEY,
    ProductID int NOT NULL REFERENCES ProductInfo(ID),
    QtyPlanned int NOT NULL,
    QtyDone int NOT NULL,
    StatusID int NOT NULL,
    CommentPlanner nvarchar(255) NULL,
    CommentProduction nvarchar(255) NULL,
    [Order] int NOT NULL,
    PlanBegin datetime NULL,
    PlanEnd datetime NULL,
    ShiftID int NULL REFERENCES Shift(ID)
);

INSERT INTO Line (Name, Type, Status) VALUES ('SMT 1', 'SMT', 1);
INSERT INTO Line (Name, Type, Status) VALUES ('SMT 2', 'SMT', 1);
INSERT INTO Line (Name, Type, Status) VALUES ('THT 1', 'THT', 1);
INSERT INTO Line (Name, Type, Status) VALUES ('THT 2', 'THT', 0);

INSERT INTO ProductInfo (PartNumber, PartNumberSAP, LineID, CycleTime, Setup) VALUES ('A100', 'SAP-A100', 1, 10, 'Setup A');
INSERT INTO ProductInfo (PartNumber, PartNumberSAP, LineID, CycleTime, Setup) VALUES ('A100', 'SAP-A100', 2, 1, 'Setup A');
INSERT INTO ProductInfo (PartNumber, PartNumberSAP, LineID, CycleTime, Setup) VALUES ('B200', 'SAP-B200', 1, 1, 'Setup B');
INSERT INTO ProductInfo (PartNumber, PartNumberSAP, LineID, CycleTime, Setup) VALUES ('B200', 'SAP-B200', 2, 10, 'Setup B');
INSERT INTO ProductInfo (PartNumber, PartNumberSAP, LineID, CycleTime, Setup) VALUES ('C300', 'SAP-C300', 3, 2.5, 'Setup C');
