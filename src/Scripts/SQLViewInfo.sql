-- <table><row> a user view, with its dates and definition.
SELECT s.name AS SchemaName,
       v.name AS Name,
       v.create_date AS CreatedDate,
       v.modify_date AS ModifiedDate,
       ISNULL(m.definition, '') AS Definition
FROM sys.views v
JOIN sys.schemas s ON s.schema_id = v.schema_id
LEFT JOIN sys.sql_modules m ON m.object_id = v.object_id
WHERE v.is_ms_shipped = 0
FOR XML PATH('row'), ROOT('table')
