-- One row: the server's edition, machine name and version text.
SELECT CAST(SERVERPROPERTY('Edition') AS nvarchar(128)) AS Edition,
       CAST(SERVERPROPERTY('MachineName') AS nvarchar(128)) AS Hostname,
       @@VERSION AS Version
