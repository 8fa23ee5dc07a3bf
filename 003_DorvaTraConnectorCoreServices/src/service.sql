-- Script d'installation de la base locale BTG_DOS, exécuté par SyncService.RunBaseScriptAsync.
-- Chaque lot est séparé par une ligne de séparation ; le mot de séparation ne doit apparaître nulle part ailleurs.
IF NOT EXISTS (SELECT 1 FROM sys.change_tracking_databases WHERE database_id = DB_ID(N'BTG_DOS'))
    ALTER DATABASE [BTG_DOS] SET CHANGE_TRACKING = ON (CHANGE_RETENTION = 7 DAYS, AUTO_CLEANUP = ON);
GO
IF OBJECT_ID(N'dbo.DorvaTra', N'U') IS NULL
    CREATE TABLE dbo.DorvaTra (LastSynchVersion BIGINT NOT NULL, LastUpdateTimestamp DATETIME NULL);
GO
IF NOT EXISTS (SELECT 1 FROM dbo.DorvaTra)
    INSERT INTO dbo.DorvaTra (LastSynchVersion, LastUpdateTimestamp) VALUES (ISNULL(CHANGE_TRACKING_CURRENT_VERSION(), 0), GETDATE());
GO
