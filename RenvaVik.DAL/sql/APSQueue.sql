-- Print queue schema and the four stored procedures that RenvaVik.DAL calls.
-- PrintStatus values are RenvaVik.Parser.PrintQueue.PrintStatus: 0 Queued, 1 InProcess, 2 Printed, 3 Error.

CREATE TABLE dbo.PrintRequestQueue
(
    Id               INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    PrintRequestData NVARCHAR(MAX)     NOT NULL,
    PrintStatus      INT               NOT NULL DEFAULT 0,
    RetryCount       INT               NOT NULL DEFAULT 0,
    PrintSuccess     INT               NOT NULL DEFAULT 0,
    ErrorMessage     NVARCHAR(MAX)     NULL,
    CreatedOn        DATETIME          NOT NULL DEFAULT GETDATE(),
    UpdatedOn        DATETIME          NOT NULL DEFAULT GETDATE()
);
GO

-- Stores a print request as Queued.
CREATE PROCEDURE dbo.QueuePrintRequest
    @PrintRequestData NVARCHAR(MAX)
AS
BEGIN
    INSERT INTO dbo.PrintRequestQueue (PrintRequestData, PrintStatus, RetryCount)
    VALUES (@PrintRequestData, 0, 0);
END
GO

-- Moves the oldest request in @PrintStatus to @UpdatedPrintStatus, then returns it
-- (Id, RetryCount, PrintRequestData): the update is counted before the row is read.
CREATE PROCEDURE dbo.FetchPrintRequest
    @PrintStatus        INT,
    @UpdatedPrintStatus INT
AS
BEGIN
    DECLARE @Id INT;
    SELECT TOP 1 @Id = Id FROM dbo.PrintRequestQueue WITH (UPDLOCK, READPAST)
    WHERE PrintStatus = @PrintStatus ORDER BY Id;

    UPDATE dbo.PrintRequestQueue SET PrintStatus = @UpdatedPrintStatus, UpdatedOn = GETDATE()
    WHERE Id = @Id;

    SELECT Id, RetryCount, PrintRequestData FROM dbo.PrintRequestQueue WHERE Id = @Id;
END
GO

-- Records the outcome of a print attempt.
CREATE PROCEDURE dbo.UpdatePrintRequest
    @Id           INT,
    @RetryCount   INT,
    @PrintStatus  INT,
    @PrintSuccess INT,
    @ErrorMessage NVARCHAR(MAX)
AS
BEGIN
    UPDATE dbo.PrintRequestQueue
    SET RetryCount = @RetryCount, PrintStatus = @PrintStatus, PrintSuccess = @PrintSuccess,
        ErrorMessage = @ErrorMessage, UpdatedOn = GETDATE()
    WHERE Id = @Id;
END
GO

-- Requests left InProcess by an earlier run go back to Queued, or to Error once they have waited
-- longer than @DelayBeforeMovingToError seconds.
CREATE PROCEDURE dbo.CleanUpPrintRequest
    @DelayBeforeMovingToError INT
AS
BEGIN
    UPDATE dbo.PrintRequestQueue
    SET PrintStatus = CASE WHEN DATEDIFF(SECOND, UpdatedOn, GETDATE()) > @DelayBeforeMovingToError THEN 3 ELSE 0 END,
        UpdatedOn = GETDATE()
    WHERE PrintStatus = 1;
END
GO
