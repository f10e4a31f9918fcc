-- <table><row> a user stored procedure, with its dates and definition.
SELECT s.name AS SchemaName,
       p.name AS Name,
       p.create_date AS CreatedDate,
       p.modify_date AS ModifiedDate,
       ISNULL(m.definition, '') AS Definition
FROM sys.procedures p
JOIN sys.schemas s ON s.schema_id = p.schema_id
LEFT JOIN sys.sql_modules m ON m.object_id = p.object_id
WHERE p.is_ms_shipped = 0
FOR XML PATH('row'), ROOT('table')
