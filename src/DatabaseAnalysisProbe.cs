/*
 * Gathers database facts into a ReportAnalysis by one of two paths chosen by DBType: for SQL
 * Server, named scripts return XML for tables, views, stored procedures, backup date and version;
 * for Progress, the text output of proutil dbanalys and describe is parsed. RunInternal runs three
 * collection actions in parallel, each writing its own local or its own report properties, then
 * fills sizes, custom and user-defined tables, views and procedures from their results. View and
 * procedure definitions are saved as .sql files, and views get a keyword-based complexity score.
 * Most helpers log and swallow their errors, returning null or empty values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.IO;
using System.Threading.Tasks;
using Brironix.ERPAnalyser.Core;
using Brironix.ERPAnalyser.Schema;
using Newtonsoft.Json;
using Formatting = Newtonsoft.Json.Formatting;
using System.Data;

namespace Brironix.ERPAnalyser.Probe
{
	public class DatabaseAnalysisProbe: ProbeBase
	{
		/// <summary>
		/// Serves both as the divisor in the view complexity score and as the number of tables kept
		/// in TopLargestTables.
		/// </summary>
		private const int SqlComplexityFactor = 25;
		/// <summary>
		/// Tracks which block summary of the dbanalys output the parser is inside; None means lines
		/// are not read as rows.
		/// </summary>
		private enum ProgressCurrentArea
		{
			TableSchema,
			IndexSchema,
			None
		}

		public override string ProbeName { get { return "Database Analyser"; } }

		private DatabaseAnalysisProbe()
		{
		}

		private void RunDBAnalysis()
		{

		}

		private void RunSQLAnalysis()
		{

		}
		
		protected override void RunInternal(ReportAnalysis reportAnalysis)
		{
			// Chooses the parse path for the whole run; every other DBType value, Sql2000
			// included, takes the SQL Server path.
			var bProgress = Settings.Current.CurrentEnvironment.DBType == AppServerDBType.Progress;

			DatabaseAnalysisData dbAnalysis = null;
			DBInfo dbInfo = null;

			// The three actions run concurrently and share no writable state: the first sets
			// dbInfo and, for SQL, LastFullDBBackup and the version fields; the second sets
			// dbAnalysis; the third writes LastFullDBBackup only for Progress and LastDBSHBackup
			// otherwise, so no backup property ever has two writers.
			Action[] runAsyncActions = {
				delegate
				{
					if (!bProgress)
					{
						DateTime? lastFullBackupDate;
						// RunSQLDatabase catches its own errors, so a failure here appears as a
						// DBInfo with null Tables rather than as an exception.
						dbInfo = RunSQLDatabase(out lastFullBackupDate);
						Logger.DebugLogInformation($"dbInfo : {JsonConvert.SerializeObject(dbInfo, Formatting.Indented)}");

						reportAnalysis.Environment.SoftwareAndPlatform.LastFullDBBackup = lastFullBackupDate;
						Logger.DebugLogInformation($"lastFullBackupDate : {lastFullBackupDate}");

						var sqlVersionTable = Utils.ExecuteSQLScriptIntoTable(Settings.Current.CurrentEnvironment.SQLDefaultConnectionString, "SQLVersion");
						Logger.DebugLogInformation($"sqlVersionTable : {JsonConvert.SerializeObject(sqlVersionTable, Formatting.Indented)}");

						// A null table makes the lifted comparison false, so missing version data
						// leaves the three fields unset.
						if (sqlVersionTable?.Rows.Count > 0)
						{
							reportAnalysis.Environment.SoftwareAndPlatform.SQLEdition = sqlVersionTable.Rows[0]["Edition"].ToString();
							reportAnalysis.Environment.SoftwareAndPlatform.SQLServerName = sqlVersionTable.Rows[0]["Hostname"].ToString();
							// Keeps only the text before the first hyphen, trimmed, so "A - B"
							// becomes "A"; a value without a hyphen is kept whole.
							reportAnalysis.Environment.SoftwareAndPlatform.SQLVersion = sqlVersionTable.Rows[0]["Version"].ToString().Split('-')[0].Trim();
							Logger.DebugLogInformation($"SQLEdition : {reportAnalysis.Environment.SoftwareAndPlatform.SQLEdition}");
							Logger.DebugLogInformation($"SQLServerName : {reportAnalysis.Environment.SoftwareAndPlatform.SQLServerName}");
							Logger.DebugLogInformation($"SQLVersion : {reportAnalysis.Environment.SoftwareAndPlatform.SQLVersion}");
						}
					}
					else
					{
						dbInfo = RunProgressDatabase();
					}
				},
				delegate { dbAnalysis = Utils.RunProbeScript<DatabaseAnalysisData>("CustomTables"); },
				delegate { if (Settings.Current.CurrentEnvironment.IsPreE10)
					{
						// Read for every pre-E10 environment, SQL ones included; there the
						// describe date is stored as LastDBSHBackup instead of LastFullDBBackup.
						var progressLastFullBackupDate = GetProgressLastFullBackupDate();
						Logger.DebugLogInformation($"lastFullBackupDate : {progressLastFullBackupDate}");

						if (bProgress)
						{
							reportAnalysis.Environment.SoftwareAndPlatform.LastFullDBBackup = progressLastFullBackupDate;
						}
						else
						{
							reportAnalysis.Environment.SoftwareAndPlatform.LastDBSHBackup = progressLastFullBackupDate;
						}
					}
				}
			};

			try
			{
				// ForEach returns only after all three actions have ended, so the locals read
				// below are complete by then.
				Parallel.ForEach(runAsyncActions, a =>
				{
					a();
				});
			}
			catch (AggregateException ex)
			{
				// Parallel.ForEach wraps action failures in an AggregateException; rethrowing its
				// first inner exception gives callers the failing action's own exception type, and
				// any further inner exceptions are not passed on.
				if (ex.InnerException != null)
				{
					Utils.PreserveStackTrace(ex.InnerException);
					throw ex.InnerException;
				}
				else
					throw ex;
			}

			// RunSQLDatabase returns a DBInfo with null Tables after a failure or when the table
			// script gives no rows, so both are checked.
			if (dbInfo?.Tables == null)
				throw new NullReferenceException("Unable to Retrieve DB Info.");

			Logger.DebugLogInformation($"obj : {JsonConvert.SerializeObject(dbAnalysis, Formatting.Indented)}");

			reportAnalysis.Environment.SoftwareAndPlatform.Unicode = Settings.Current.CurrentEnvironment.DBType == AppServerDBType.Sql2000;
			Logger.DebugLogInformation($"Unicode : {reportAnalysis.Environment.SoftwareAndPlatform.Unicode}");

			reportAnalysis.Environment.SoftwareAndPlatform.DatabaseName = Settings.Current.CurrentEnvironment.DatabaseName;
			Logger.DebugLogInformation($"DatabaseName : {reportAnalysis.Environment.SoftwareAndPlatform.DatabaseName}");

			reportAnalysis.Environment.SoftwareAndPlatform.DatabaseType = Settings.Current.CurrentEnvironment.DBType.ToString();
			Logger.DebugLogInformation($"DatabaseType : {reportAnalysis.Environment.SoftwareAndPlatform.DatabaseType}");

			reportAnalysis.Environment.SoftwareAndPlatform.Name = Settings.Current.CurrentEnvironment.EnvironmentName;
			Logger.DebugLogInformation($"Name : {reportAnalysis.Environment.SoftwareAndPlatform.Name}");

			// ProPath and the .pf configuration path are reported only for pre-E10 environments.
			if (Settings.Current.CurrentEnvironment.IsPreE10)
			{
				reportAnalysis.Environment.SoftwareAndPlatform.ProPath = Settings.Current.CurrentEnvironment.ProPath;
				Logger.DebugLogInformation($"ProPath : {reportAnalysis.Environment.SoftwareAndPlatform.ProPath}");

				reportAnalysis.Environment.SoftwareAndPlatform.Configurationfile = Settings.Current.CurrentEnvironment.ProPFPath;
				Logger.DebugLogInformation($"Configurationfile : {reportAnalysis.Environment.SoftwareAndPlatform.Configurationfile}");
			}

			// Only tables flagged Custom are listed. A SQL table counts as a base table when the
			// CustomTables script lists it, by name ignoring case, as not user-defined; Progress
			// tables are always UnknownBaseTable, because the bProgress test short-circuits before
			// dbAnalysis is read.
			reportAnalysis.Custom.CustomTables = dbInfo.Tables.Where(r => r.Custom).Select(r => new Brironix.ERPAnalyser.Schema.CustomTable
			{
				SchemaName = r.SchemaName,
				Name = r.Name,
				RowCount = r.Records,
				TableType = !bProgress && dbAnalysis.CustomTables.Any(ct => !ct.UserDefinedTable && ct.DBTableName.Equals(r.Name, StringComparison.InvariantCultureIgnoreCase)) ? CustomTableType.BaseBrironixTable : CustomTableType.UnknownBaseTable
			}).ToList();

			Logger.DebugLogInformation($"CustomTables : {JsonConvert.SerializeObject(reportAnalysis.Custom.CustomTables, Formatting.Indented)}");

			// Views and StoredProcedures are null for Progress or when their SQL queries failed,
			// and each block is then skipped.
			if (dbInfo.Views != null)
			{
				reportAnalysis.Custom.SQLViews.AddRange(dbInfo.Views.Select(r =>
				{
					var sqlView = new SQLView
					{
						Name = r.Name,
						Definition = FileAsset.CreateFileAsset(r.DefinitionFile, CloudFolderCategoryType.SQLView, ""),
						LinesOfCode = r.LinesOfCode
					};
					// The rating comes from the DBView built in SQLViews, whose Complexity was set
					// there from the keyword count.
					sqlView.SetComplexity(r.ComplexityRating());
					return sqlView;
				}));

				Logger.DebugLogInformation($"Views : {dbInfo.Views.Count()} records added.");
			}

			if (dbInfo.StoredProcedures != null)
			{
				reportAnalysis.Custom.SQLStoredProcedures.AddRange(dbInfo.StoredProcedures.Select(r => new SQLStoredProcedure
				{
					Name = r.Name,
					Definition = FileAsset.CreateFileAsset(r.DefinitionFile, CloudFolderCategoryType.SQLStoredProcedure, ""),
					LinesOfCode = r.LinesOfCode
				}));
				Logger.DebugLogInformation($"StoredProcedures : {dbInfo.StoredProcedures.Count()} records added.");
			}

			reportAnalysis.Environment.SoftwareAndPlatform.DatabaseTableSizeMB = dbInfo.TotalTableSizeMB;
			reportAnalysis.Environment.SoftwareAndPlatform.DatabaseIndexSizeMB = dbInfo.TotalIndexSizeMB;
			// The total is the sum of the two summed sizes, not a separate measurement; 800 MB of
			// tables plus 200 MB of indexes gives 1000.
			reportAnalysis.Environment.SoftwareAndPlatform.DatabaseTotalSizeMB = reportAnalysis.Environment.SoftwareAndPlatform.DatabaseTableSizeMB + reportAnalysis.Environment.SoftwareAndPlatform.DatabaseIndexSizeMB;

			Logger.DebugLogInformation($"TotalTableSizeMB : {dbInfo.TotalTableSizeMB}.");
			Logger.DebugLogInformation($"TotalIndexSizeMB : {dbInfo.TotalIndexSizeMB}.");
			Logger.DebugLogInformation($"DatabaseTotalSizeMB : {JsonConvert.SerializeObject(reportAnalysis.Environment.SoftwareAndPlatform.DatabaseTotalSizeMB, Formatting.Indented)}");

			// Takes the 25 largest tables by TotalSizeMB, then re-sorts them ascending so the
			// array ends with the largest; with 30 tables the 5 smallest are left out.
			reportAnalysis.Environment.SoftwareAndPlatform.TopLargestTables = dbInfo.Tables.OrderByDescending(r => r.TotalSizeMB).Take(SqlComplexityFactor).OrderBy(r => r.TotalSizeMB).Select(r => new DatabaseTable
			{
				SchemaName = r.SchemaName,
				TableName = r.Name,
				TableSizeMB = r.TableSizeMB,
				IndexSizeMB = r.IndexSizeMB,
				Rows = r.Records
			}).ToArray();
			Logger.DebugLogInformation($"TopLargestTables : {JsonConvert.SerializeObject(reportAnalysis.Environment.SoftwareAndPlatform.TopLargestTables, Formatting.Indented)}");

			// Columns are matched to their table by exact, case-sensitive name equality. This
			// query and udFields below are deferred, so AddRange and the logging call each
			// enumerate them and build separate object instances.
			var userDefinedTables = dbAnalysis.CustomTables.Where(t => t.UserDefinedTable).Select(t => new Brironix.ERPAnalyser.Schema.CustomTable
			{
				TableType = CustomTableType.UserDefined,
				Name = t.DBTableName,
				Columns = dbAnalysis.CustomColumns.Where(c => c.DBTableName == t.DBTableName).Select(c => new Brironix.ERPAnalyser.Schema.CustomColumn
				{
					ColumnName = c.ColumnName, 
					ColumnType = Brironix.ERPAnalyser.Schema.CustomColumn.ConvertStringToColumnType(c.DataType)
				}).ToList()
			});
			reportAnalysis.Custom.CustomTables.AddRange(userDefinedTables);
			Logger.DebugLogInformation($"userDefinedTables : {JsonConvert.SerializeObject(userDefinedTables, Formatting.Indented)}");

			// Groups extension columns by table name, giving one UserDefinedExtension entry per
			// table; Name is the group key read from the first row, and a group always has at
			// least one row.
			var udFields = dbAnalysis.UDColumns.GroupBy(g => g.DBTableName).Select(g => new Brironix.ERPAnalyser.Schema.CustomTable
			{
				TableType = CustomTableType.UserDefinedExtension,
				Compatible = true,
				Name = g.First().DBTableName,
				Columns = g.Select(c => new Brironix.ERPAnalyser.Schema.CustomColumn
				{
					ColumnType = Brironix.ERPAnalyser.Schema.CustomColumn.ConvertStringToColumnType(c.DataType), 
					ColumnName = c.ColumnName, 
					Description = c.Description
				}).ToList()
			});

			Logger.DebugLogInformation($"udFields : {JsonConvert.SerializeObject(udFields, Formatting.Indented)}");

			reportAnalysis.Custom.CustomTables.AddRange(udFields);
		}

		/// <summary>
		/// Runs proutil describe and reads its Last Full Backup Date line; an absent line, or text
		/// that does not match the exact invariant pattern, gives null.
		/// </summary>
		private DateTime? GetProgressLastFullBackupDate()
		{
			var data = ProgressHelper.RunProgressCommand("proutil.bat", string.Format("\"{0}\" -C describe", Settings.Current.CurrentEnvironment.OpenEdgeDBPath), "");
			Logger.DebugLogInformation($"GetProgressLastFullBackupDate() : data : {JsonConvert.SerializeObject(data, Formatting.Indented)}");

			var lines = data.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
			Logger.DebugLogInformation($"GetProgressLastFullBackupDate (): lines : {JsonConvert.SerializeObject(lines, Formatting.Indented)}");

			var lastFullBackupDateText = GetLineValue(lines, "Last Full Backup Date");
			Logger.DebugLogInformation($"GetProgressLastFullBackupDate() : lastFullBackupDateText : {JsonConvert.SerializeObject(lastFullBackupDateText, Formatting.Indented)}");

			var lastIncrementalBackupText = GetLineValue(lines, "Last Incremental Backup");
			Logger.DebugLogInformation($"GetProgressLastFullBackupDate() : lastIncrementalBackupText : {JsonConvert.SerializeObject(lastIncrementalBackupText, Formatting.Indented)}");

			// The pattern needs an English abbreviated weekday and month, a two-digit day and a
			// 24-hour time, so any other layout yields null rather than an exception.
			if (DateTime.TryParseExact(lastFullBackupDateText, "ddd MMM dd HH:mm:ss yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var lastFullBackupDate))
			{
				Logger.DebugLogInformation($"lastFullBackupDate : {JsonConvert.SerializeObject(lastFullBackupDate, Formatting.Indented)}");
				return lastFullBackupDate;
			}

			return null;
		}

		/// <summary>
		/// Returns the text after the first colon of the first line containing fieldName, ignoring
		/// case, trimmed of spaces and of the carriage return left by splitting on '\n'. Splitting
		/// into at most two parts keeps later colons, so a value holding a time stays whole. With
		/// no matching line or no colon the result is an empty string.
		/// </summary>
		private string GetLineValue(IEnumerable<string> lines, string fieldName)
		{
			var line = lines.FirstOrDefault(r => r.IndexOf(fieldName, StringComparison.InvariantCultureIgnoreCase) > -1);
			var parts = line?.Split(new[] { ':' }, 2);
			if (parts == null || parts.Length <= 1)
			{
				return string.Empty;
			}

			return parts[1].Trim();
		}

		/// <summary>
		/// Walks the dbanalys report line by line as a small state machine, building one DBTable
		/// per Schema.Table name across both summaries; the result carries no views or stored
		/// procedures.
		/// </summary>
		private DBInfo RunProgressDatabase()
		{
			var data = ProgressHelper.RunProgressCommand("proutil.bat", string.Format("\"{0}\" -C dbanalys", Settings.Current.CurrentEnvironment.OpenEdgeDBPath), "");
			Logger.DebugLogInformation($"RunProgressDatabase() : data : {JsonConvert.SerializeObject(data, Formatting.Indented)}");

			var lines = data.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

			var lineNumber = -1;
			var tableList = new List<DBTable>();
			DBTable currentTable = null;

			var isAnonymous = false;

			var currentArea = ProgressCurrentArea.None;

			foreach (var line in lines)
			{
				if (line.StartsWith("RECORD BLOCK SUMMARY FOR AREA"))
				{
					currentArea = ProgressCurrentArea.TableSchema;
					lineNumber = 0;
				}
				else if (line.StartsWith("INDEX BLOCK SUMMARY FOR AREA"))
				{
					currentArea = ProgressCurrentArea.IndexSchema;
					lineNumber = 0;
				}
				else if (lineNumber > 5 && line.IndexOf("-----------------") > -1)
				{
					currentArea = ProgressCurrentArea.None;
					lineNumber = -1;
				}

				// The closing dashed line has already set -1 here, so it is neither counted nor
				// parsed.
				if (lineNumber > -1)
					lineNumber++;

				if (lineNumber >= 5)
				{
					var splitLine = line.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);

					switch (currentArea)
					{
						case ProgressCurrentArea.TableSchema:
							{
								// A table's data may share its name line or follow alone on the
								// next line. isAnonymous records that a name-only line was just
								// seen; the next line then has no name token, so schemaOffset -1
								// reads the record count and size from tokens 0 and 1 instead of 1
								// and 2.
								int schemaOffset = 0;
								if (splitLine.Length == 1 || !isAnonymous)
								{
									//Schemaname.Tablename line 
									var nameSplit = splitLine[0].Split('.');
									if (nameSplit.Length == 2)
									{
										// Lookup is by exact schema and name, so a table met again
										// in another area reuses its entry, and its Records and
										// TableSizeMB are overwritten by the later area.
										currentTable = tableList.FirstOrDefault(r => r.SchemaName.Equals(nameSplit[0]) && r.Name.Equals(nameSplit[1]));
										isAnonymous = splitLine.Length == 1;
										if (currentTable == null)
										{
											currentTable = new DBTable();
											currentTable.SchemaName = nameSplit[0];
											currentTable.Name = nameSplit[1];
											tableList.Add(currentTable);
										}
									}
									else
									{
										// A first token without exactly one dot, such as a totals
										// line, clears currentTable so the data that follows is
										// ignored.
										currentTable = null;
									}
								}
								else
								{
									schemaOffset = -1; //Anonymous
									isAnonymous = false;
								}

								// Name-only lines carry no sizes yet, and rows without a current
								// table are dropped; continue moves on to the next line of the
								// loop.
								if (splitLine.Length == 1 || currentTable == null)
									continue;

								//Read the table size
								int records;
								// An unparsable count gives 0.
								int.TryParse(splitLine[1 + schemaOffset], out records);
								currentTable.Records = records;
								currentTable.TableSizeMB = CalculateSizeMB(splitLine[2 + schemaOffset]);
							}
							break;
						case ProgressCurrentArea.IndexSchema:
							{
								// Here a single-token line names the table, and each following row
								// with more than five tokens is one index whose size token at
								// position 5 is added, so IndexSizeMB sums the table's indexes
								// over all areas.
								if (splitLine.Length == 1)
								{
									//Schemaname.Tablename line 
									var nameSplit = splitLine[0].Split('.');
									if (nameSplit.Length == 2)
									{
										currentTable = tableList.FirstOrDefault(r => r.SchemaName.Equals(nameSplit[0]) && r.Name.Equals(nameSplit[1]));
										if (currentTable == null)
										{
											currentTable = new DBTable();
											currentTable.SchemaName = nameSplit[0];
											currentTable.Name = nameSplit[1];
											tableList.Add(currentTable);
										}
									}
									else
									{
										currentTable = null;
									}
								}
								else if (splitLine.Length > 5)
								{
									if (currentTable != null)
									{
										//Read the index size
										currentTable.IndexSizeMB += CalculateSizeMB(splitLine[5]);
									}
								}
							}
							break;
					}
				}
			}

			Logger.DebugLogInformation($"RunProgressDatabase() : tableInfoList.ToArray() : {JsonConvert.SerializeObject(tableList.ToArray(), Formatting.Indented)}");
			// Views and stored procedures are null for Progress, which RunInternal checks before
			// using them.
			return new DBInfo(tableList.ToArray(), null, null);
		}

		/// <summary>
		/// Runs the SQL collectors in sequence and takes the backup date from the SQLDBInfo script.
		/// Any exception here, even one from parsing that XML after the tables were read, discards
		/// everything and returns a DBInfo with null parts, which RunInternal turns into its
		/// exception.
		/// </summary>
		private DBInfo RunSQLDatabase(out DateTime? lastFullBackupDate)
		{
			lastFullBackupDate = null;
			try
			{
				// The permission details are only logged.
				var permissionDetails = GetPermissionDetailsForUser();
				Logger.DebugLogInformation($"permissionDetails : {permissionDetails}");

				var tables = SQLTables();
				Logger.DebugLogInformation($"RunSQLDatabase() : tables : {JsonConvert.SerializeObject(tables, Formatting.Indented)}");

				var views = SQLViews();
				Logger.DebugLogInformation($"RunSQLDatabase() : views : {JsonConvert.SerializeObject(views, Formatting.Indented)}");

				var storedProcs = SQLStoredProcedures();
				Logger.DebugLogInformation($"RunSQLDatabase() : storedProcs : {JsonConvert.SerializeObject(storedProcs, Formatting.Indented)}");

				var sqlDBInfoData = Utils.ExecuteSQLScript(Settings.Current.CurrentEnvironment.SQLDefaultConnectionString, "SQLDBInfo");
				Logger.DebugLogInformation($"RunSQLDatabase() : sqlDBInfoData : {JsonConvert.SerializeObject(sqlDBInfoData, Formatting.Indented)}");

				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.XmlResolver = null;
				xmlDoc.LoadXml(sqlDBInfoData);

				//Check for backups
				//A database that has never been backed up returns these columns empty.
				DateTime backupDatabaseFinishDate;
				// Parsed with the current culture; a missing node throws into the catch below,
				// while an empty value leaves the date null.
				if (DateTime.TryParse(xmlDoc.SelectSingleNode("Table/BackupDatabaseFinishDate").InnerText, out backupDatabaseFinishDate))
				{
					lastFullBackupDate = backupDatabaseFinishDate;
				}

				return new DBInfo(tables, views, storedProcs);
			}
			catch (Exception ex)
			{
				Logger.LogInformation("RunSQLDatabase Exception : ", ex);
			}

			return new DBInfo(null, null, null);
		}

		/// <summary>
		/// Reads stored procedure rows from the SQLStoredProcInfo XML, saves each non-empty
		/// definition as Schema_Name.sql in a SQLStoredProcedures folder under the backup data
		/// directory and counts its lines; returns null for empty output or on any error.
		/// </summary>
		private DBStoredProcedureInfo[] SQLStoredProcedures()
		{
			try
			{
				var sqlStoredProcData = Utils.ExecuteSQLScript(Settings.Current.CurrentEnvironment.SQLDefaultConnectionString, "SQLStoredProcInfo");
				Logger.DebugLogInformation($"SQLStoredProcedures() : sqlStoredProcData : {sqlStoredProcData}");

				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.XmlResolver = null;
				// NUL characters are removed because XmlDocument rejects them.
				var xmlText = sqlStoredProcData.Replace("\0", "");
				Logger.DebugLogInformation($"SQLStoredProcedures() : xmlText : {JsonConvert.SerializeObject(xmlText, Formatting.Indented)}");

				if (!string.IsNullOrEmpty(xmlText) || xmlText.Trim().Length > 0)
				{
					xmlDoc.LoadXml(xmlText);

					// Missing child elements become null through ?., and unparsable dates become
					// DateTime.MinValue via TryParseDateTime. InnerText already decodes one level
					// of XML entities; the Replace chain decodes a second, with &amp; first, so
					// "&amp;lt;" ends as "<".
					var storedProcs = xmlDoc.SelectNodes("table/row").Cast<XmlNode>().Select(r => new DBStoredProcedureInfo
					{
						SchemaName = r.SelectSingleNode("SchemaName")?.InnerText,
						Name = r.SelectSingleNode("Name")?.InnerText,
						CreatedDate = TryParseDateTime(r.SelectSingleNode("CreatedDate")?.InnerText),
						ModifiedDate = TryParseDateTime(r.SelectSingleNode("ModifiedDate")?.InnerText),
						Definition = r.SelectSingleNode("Definition")?.InnerText.Replace("&amp;", "&").Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&#39;", "'")
					}).ToArray();

					Logger.DebugLogInformation($"SQLStoredProcedures() : storedProcs : {JsonConvert.SerializeObject(storedProcs, Formatting.Indented)}");

					// Procedures without a definition keep a null DefinitionFile and an unset line
					// count; the folder is created only when at least one definition exists.
					foreach (var sp in storedProcs.Where(v => v.Definition?.Length > 0))
					{
						var sqlSProcsLocation = Path.Combine(Settings.Current.BackupDataDirectory, "SQLStoredProcedures");
						if (!Directory.Exists(sqlSProcsLocation))
						{
							Directory.CreateDirectory(sqlSProcsLocation);
						}

						var fileName = Utils.MakeValidFileName(string.Format("{0}_{1}.sql", sp.SchemaName, sp.Name));
						var fullSProcFile = Path.Combine(sqlSProcsLocation, fileName);
						// WriteAllText replaces any existing file of the same name.
						File.WriteAllText(fullSProcFile, sp.Definition);

						sp.DefinitionFile = fullSProcFile;
						sp.LinesOfCode = Utils.CountLines(sp.Definition);
					}

					Logger.DebugLogInformation($"SQLStoredProcedures() : final storedProcs : {JsonConvert.SerializeObject(storedProcs, Formatting.Indented)}");

					return storedProcs;
				}
			}
			catch (Exception ex)
			{
				Logger.LogInformation("SQLStoredProcedures Exception : ", ex);
			}

			return null;
		}

		/// <summary>
		/// Same flow as SQLStoredProcedures, for views, plus a complexity score; with no
		/// empty-output check, empty text makes LoadXml throw and the method returns null.
		/// </summary>
		private DBView[] SQLViews()
		{
			try
			{
				var sqlViewInfoData = Utils.ExecuteSQLScript(Settings.Current.CurrentEnvironment.SQLDefaultConnectionString, "SQLViewInfo");
				Logger.DebugLogInformation($"SQLViews() : sqlViewInfoData : {sqlViewInfoData}");

				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.XmlResolver = null;
				var xmlText = sqlViewInfoData.Replace("\0", "");
				Logger.DebugLogInformation($"SQLViews() : xmlText : {JsonConvert.SerializeObject(xmlText, Formatting.Indented)}");

				xmlDoc.LoadXml(xmlText);

				var views = xmlDoc.SelectNodes("table/row").Cast<XmlNode>().Select(r => new DBView
				{
					SchemaName = r.SelectSingleNode("SchemaName")?.InnerText,
					Name = r.SelectSingleNode("Name")?.InnerText,
					CreatedDate = TryParseDateTime(r.SelectSingleNode("CreatedDate")?.InnerText),
					ModifiedDate = TryParseDateTime(r.SelectSingleNode("ModifiedDate")?.InnerText),
					Definition = r.SelectSingleNode("Definition")?.InnerText.Replace("&amp;", "&").Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&#39;", "'")
				}).ToArray();

				Logger.DebugLogInformation($"SQLViews() : views : {JsonConvert.SerializeObject(views, Formatting.Indented)}");

				foreach (var view in views.Where(v => v.Definition?.Length > 0))
				{
					var sqlViewsLocation = Path.Combine(Settings.Current.BackupDataDirectory, "SQLViews");
					if (!Directory.Exists(sqlViewsLocation))
					{
						Directory.CreateDirectory(sqlViewsLocation);
					}

					var fileName = Utils.MakeValidFileName(string.Format("{0}_{1}.sql", view.SchemaName, view.Name));
					var fullViewFile = Path.Combine(sqlViewsLocation, fileName);
					File.WriteAllText(fullViewFile, view.Definition);

					view.DefinitionFile = fullViewFile;
					view.LinesOfCode = Utils.CountLines(view.Definition);

					// Keywords match as plain substrings, ignoring case, so words that merely
					// contain one, such as a column named overall, also count.
					Regex joinMatch = new Regex(@"(join)|(where)|(having)|(order by)|(case)|(group by)|(over)|(for )", RegexOptions.IgnoreCase);
					int matchCount = joinMatch.Matches(view.Definition).Count;

					// Score is keyword count times line count over 25; 4 matches in 50 lines gives
					// 4 * 50 / 25 = 8.
					view.Complexity = matchCount * view.LinesOfCode / SqlComplexityFactor;
				}

				Logger.DebugLogInformation($"SQLViews() : final views : {JsonConvert.SerializeObject(views, Formatting.Indented)}");

				return views;
			}
			catch (Exception ex)
			{
				Logger.LogInformation("SQLViews Exception : ", ex);
			}

			return null;
		}

		/// <summary>
		/// Reads table sizes from the SQLTableInfo script, whose output is a run of row elements
		/// with no root; returns null when no row appears or on any error, which makes RunInternal
		/// throw.
		/// </summary>
		private DBTable[] SQLTables()
		{
			try
			{
				var systemTables = Utils.GetSystemTables();

				var sqlTableInfoData = Utils.ExecuteSQLScript(Settings.Current.CurrentEnvironment.SQLDefaultConnectionString, "SQLTableInfo");
				Logger.DebugLogInformation($"SQLTables(): sqlTableInfoData : {JsonConvert.SerializeObject(sqlTableInfoData, Formatting.Indented)}");

				var startPos = sqlTableInfoData.IndexOf("<row>");
				DBTable[] tables = null;
				if (startPos > -1)
				{
					// The added root element makes the fragments loadable; every space and newline
					// is removed first, including spaces inside values such as names.
					sqlTableInfoData = "<table>" + sqlTableInfoData.Replace(" ", "") + "</table>";
					sqlTableInfoData = sqlTableInfoData.Replace(Environment.NewLine, "");

					Logger.DebugLogInformation($"SQLTables() : sqlTableInfoData :  startPos : {JsonConvert.SerializeObject(sqlTableInfoData, Formatting.Indented)}");


					var xmlDoc = new XmlDocument();
					xmlDoc.XmlResolver = null;
					xmlDoc.LoadXml(sqlTableInfoData);

					// Every listed element must exist, since a missing one throws on InnerText and
					// the catch returns null. Table size is data plus unused space, and a table is
					// custom unless it is in the system table list, ignoring case, or its name
					// ends in _UD, so Customer_UD is never custom.
					tables = xmlDoc.SelectNodes("table/row").Cast<XmlNode>().Select(r => new DBTable
					{
						SchemaName = r.SelectSingleNode("SchemaName").InnerText,
						Name = r.SelectSingleNode("TableName").InnerText,
						Records = TryParseInt(r.SelectSingleNode("Row_Count").InnerText),
						TableSizeMB = TryParseDec(r.SelectSingleNode("data_mb").InnerText) + TryParseDec(r.SelectSingleNode("unused_mb").InnerText),
						IndexSizeMB = TryParseDec(r.SelectSingleNode("index_size_mb").InnerText),
						Custom = !systemTables.Contains(r.SelectSingleNode("TableName").InnerText, StringComparer.InvariantCultureIgnoreCase) && !r.SelectSingleNode("TableName").InnerText.EndsWith("_UD", StringComparison.InvariantCultureIgnoreCase)
					}).ToArray();
				}

				Logger.DebugLogInformation($"SQLTables() : tables : {JsonConvert.SerializeObject(sqlTableInfoData, Formatting.Indented)}");

				return tables;
			}
			catch (Exception ex)
			{
				Logger.LogInformation("SQLTables() Exception ", ex);
				return null;
			}
		}

		/// <summary>
		/// Returns 0 when text is null or not an integer in the current culture, since TryParse
		/// leaves the out value at 0.
		/// </summary>
		private int TryParseInt(string text)
		{
			int sizeVal;
			int.TryParse(text, out sizeVal);

			return sizeVal;
		}


		/// <summary>
		/// Gives 0 when text is null or not a decimal in the current culture.
		/// </summary>
		private decimal TryParseDec(string text)
		{
			decimal sizeVal;
			decimal.TryParse(text, out sizeVal);

			return sizeVal;
		}

		/// <summary>
		/// Gives DateTime.MinValue when text is null or not a date in the current culture.
		/// </summary>
		private DateTime TryParseDateTime(string text)
		{
			DateTime datetimeVal;
			DateTime.TryParse(text, out datetimeVal);

			return datetimeVal;
		}


		/// <summary>
		/// Turns a size token with a one-letter unit suffix into megabytes using powers of 1000:
		/// "512K" gives 0.512, "1.5G" gives 1500, and "2M" or an unknown suffix comes back
		/// unchanged. An empty token makes Substring throw, and an unparsable number gives 0.
		/// </summary>
		private decimal CalculateSizeMB(string sSizeText)
		{
			decimal sizeVal;

			var sSize = sSizeText.Substring(0, sSizeText.Length - 1);
			decimal.TryParse(sSize, out sizeVal);

			var unit = sSizeText.Substring(sSizeText.Length - 1);

			switch (unit)
			{
				case "B":
					sizeVal /= 1000000;
					break;
				case "K":
					sizeVal /= 1000;
					break;
				case "G":
					sizeVal *= 1000;
					break;
				case "T":
					sizeVal *= 1000000;
					break;
			}

			return sizeVal;
		}

		/// <summary>
		/// Finds the login name in the connection string and queries its server role; any failure
		/// gives an empty string.
		/// </summary>
		public string GetPermissionDetailsForUser()
		{
			try
			{
				var loginName = string.Empty;

				// Takes the first segment containing "User ID" and keeps the untrimmed text
				// between its first and second '='; with no such segment the name stays empty.
				foreach (var sData in Settings.Current.CurrentEnvironment.SQLDefaultConnectionString.Split(';'))
				{
					if (sData.Contains("User ID"))
					{
						loginName = sData.Split('=')[1];
						break;
					}
				}

				// Quotes in the name are doubled so it stays one string literal; since it goes to
				// LIKE, % and _ in it act as wildcards. The CASE reports the first listed role the
				// login holds, so a sysadmin that is also dbcreator shows sysadmin, and a.type <>
				// 'R' leaves out server roles.
				var sqlQuery =
					string.Format(@"SELECT a.name as LoginName,a.type_desc AS LoginType, a.default_database_name AS DefaultDBName,
                                    CASE WHEN b.sysadmin = 1 THEN 'sysadmin'
                                              WHEN b.securityadmin = 1 THEN 'securityadmin'
                                              WHEN b.serveradmin = 1 THEN 'serveradmin'
                                              WHEN b.setupadmin = 1 THEN 'setupadmin'
                                              WHEN b.processadmin = 1 THEN 'processadmin'
                                              WHEN b.diskadmin = 1 THEN 'diskadmin'
                                              WHEN b.dbcreator = 1 THEN 'dbcreator'
                                              WHEN b.bulkadmin = 1 THEN 'bulkadmin'
                                              ELSE 'Public' END AS 'ServerRole'
                                    FROM sys.server_principals a  JOIN master..syslogins b ON a.sid = b.sid WHERE a.type <> 'R' and a.name like '{0}'", loginName.Replace("'", "''"));

				return Utils.ExecuteSQLQuery(Settings.Current.CurrentEnvironment.SQLDefaultConnectionString, sqlQuery);
			}
			catch (Exception ex)
			{
				Logger.LogInformation("GetPermissionDetailsForUser() Exception ", ex);
			}

			return string.Empty;
		}
	}
}
