CREATE TABLE Item (ID int NOT NULL, Name nvarchar(50) NULL, Qty int NULL)
GO
CREATE TABLE Person (ID int identity(1,1) PRIMARY KEY, Name nvarchar(50) NULL, Age int NULL)
GO
