-- <Table><BackupDatabaseFinishDate> of the current database's newest full backup, empty if none.
SELECT ISNULL(CONVERT(nvarchar(30), MAX(b.backup_finish_date), 126), '') AS BackupDatabaseFinishDate
FROM msdb.dbo.backupset b
WHERE b.database_name = DB_NAME() AND b.type = 'D'
FOR XML PATH('Table')
