/*
 * Pairs a complexity type with an integer score, which SQLView.SetComplexity copies into a view.
 */
namespace Brironix.ERPAnalyser.Schema
{
    public enum ComplexityType
    {
        Calculated
    }

    public interface IComplexityRating
    {
        ComplexityType Type { get; }
        int Score { get; }
    }

    public class ComplexityRating : IComplexityRating
    {
        /// <summary>
        /// One shared immutable rating: Calculated with a score of 0.
        /// </summary>
        public static ComplexityRating Default { get; } = new ComplexityRating(ComplexityType.Calculated, 0);

        public ComplexityType Type { get; }
        public int Score { get; }

        public ComplexityRating(ComplexityType type, int score)
        {
            Type = type;
            Score = score;
        }
    }
}
