-- One bare <row> element a user table: its rows and its data, unused and index space in MB.
SELECT s.name AS SchemaName,
       t.name AS TableName,
       SUM(CASE WHEN i.index_id < 2 AND a.type = 1 THEN p.rows ELSE 0 END) AS Row_Count,
       CAST(SUM(CASE WHEN i.index_id < 2 THEN a.data_pages ELSE 0 END) * 8 / 1024.0 AS decimal(18, 2)) AS data_mb,
       CAST(SUM(a.total_pages - a.used_pages) * 8 / 1024.0 AS decimal(18, 2)) AS unused_mb,
       CAST(SUM(CASE WHEN i.index_id < 2 THEN a.used_pages - a.data_pages ELSE a.used_pages END) * 8 / 1024.0 AS decimal(18, 2)) AS index_size_mb
FROM sys.tables t
JOIN sys.schemas s ON s.schema_id = t.schema_id
JOIN sys.indexes i ON i.object_id = t.object_id
JOIN sys.partitions p ON p.object_id = i.object_id AND p.index_id = i.index_id
JOIN sys.allocation_units a ON a.container_id = p.partition_id
WHERE t.is_ms_shipped = 0
GROUP BY s.name, t.name
FOR XML PATH('row')
