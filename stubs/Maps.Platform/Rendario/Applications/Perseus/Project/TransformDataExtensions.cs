// Stand-in for the application core's helpers on transform histories: the product of their matrices, copying.
using System.Collections.Generic;
using System.Windows.Media;

namespace Rendario.Applications.Perseus.Project
{
    public static class TransformDataExtensions
    {
        /// <summary>All transforms of the history in order, as one matrix (identity for none).</summary>
        public static Matrix Aggregate(this IEnumerable<TransformData> history)
        {
            Matrix result = Matrix.Identity;
            foreach (TransformData transform in history)
            {
                result.Append(transform.Transform);
            }
            return result;
        }

        /// <summary>Adds copies of all entries of the history to <paramref name="target"/>.</summary>
        public static void CopyTo(this IEnumerable<TransformData> history, ICollection<TransformData> target)
        {
            foreach (TransformData transform in history)
            {
                target.Add(new TransformData(transform.Transform, transform.Description, transform.Points));
            }
        }
    }
}
