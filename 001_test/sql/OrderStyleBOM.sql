CREATE TABLE OrderStyleBOM (
    ID int NOT NULL,
    UID uniqueidentifier NOT NULL PRIMARY KEY,
    SubmitDate datetime NULL,
    LastModifiedMemo nvarchar(200) NULL,
    Remark nvarchar(max) NULL
)
GO
CREATE TABLE Digits (D int NOT NULL)
GO
INSERT INTO Digits (D) VALUES (0), (1), (2), (3), (4), (5), (6), (7), (8), (9)
GO
INSERT INTO OrderStyleBOM (ID, UID, SubmitDate, LastModifiedMemo, Remark)
VALUES (0, 'F25701F7-D877-46CB-986D-991090168B97', getdate(), 'seed', NULL)
GO
INSERT INTO OrderStyleBOM (ID, UID, SubmitDate, LastModifiedMemo, Remark)
SELECT a.D * 1000 + b.D * 100 + c.D * 10 + d.D + 1, newid(), getdate(), 'seed', 'row'
FROM Digits a, Digits b, Digits c, Digits d
WHERE a.D < 5
GO
DROP TABLE Digits
GO
