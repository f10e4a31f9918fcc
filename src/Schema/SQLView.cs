/*
 * Describes the SQL views and stored procedures that a probe finds. Each one points to its
 * definition file through a FileAsset tagged with a folder category, and carries its line count;
 * views also carry a complexity.
 */
namespace Brironix.ERPAnalyser.Schema
{
    public enum CloudFolderCategoryType
    {
        SQLView,
        SQLStoredProcedure
    }

    /// <summary>
    /// A file written by a probe, kept with the category of the folder it belongs in.
    /// </summary>
    public class FileAsset
    {
        public string FilePath { get; set; }
        public CloudFolderCategoryType Category { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// Only sets the three properties; nothing here checks the path.
        /// </summary>
        public static FileAsset CreateFileAsset(string filePath, CloudFolderCategoryType category, string description)
        {
            return new FileAsset { FilePath = filePath, Category = category, Description = description };
        }
    }

    public class SQLView
    {
        public string Name { get; set; }
        public FileAsset Definition { get; set; }
        public int LinesOfCode { get; set; }
        public ComplexityType ComplexityType { get; set; }
        public int Complexity { get; set; }

        /// <summary>
        /// Copies both parts of a rating; ComplexityRating.Default sets Calculated with a score of
        /// 0.
        /// </summary>
        public void SetComplexity(IComplexityRating rating)
        {
            ComplexityType = rating.Type;
            Complexity = rating.Score;
        }
    }

    public class SQLStoredProcedure
    {
        public string Name { get; set; }
        public FileAsset Definition { get; set; }
        public int LinesOfCode { get; set; }
    }
}
